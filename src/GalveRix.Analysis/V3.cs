using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>A 3-D vector in the global frame (default is the zero vector).</summary>
public readonly struct V3
{
    public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static V3 operator /(V3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>Newell's sum over a polygon loop, right-hand rule, not normalised:
    /// its length is twice the polygon's area.</summary>
    public static V3 Newell(V3[] pts)
    {
        var n = new V3(0, 0, 0);
        for (int i = 0; i < pts.Length; i++)
        {
            // The modulo wraps the last point back to the first, so the loop closes without
            // repeating a point. A unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0) gives (0,0,2).
            // Empty or single-point input gives the zero vector.
            V3 a = pts[i], b = pts[(i + 1) % pts.Length];
            n += new V3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
        }
        return n;
    }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// A zero vector has length 0, so every component comes out NaN (0/0).
    /// </summary>
    public V3 Normalized => this / Length;

    /// <summary>[x, y, z]</summary>
    public JsonArray ToJson() => new(X, Y, Z);
}
