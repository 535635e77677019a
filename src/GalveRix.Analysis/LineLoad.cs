namespace GalveRix.Analysis;

/// <summary>Nodal loads equivalent to a line load on a member.</summary>
internal static class LineLoad
{
    /// <summary>
    /// A load per unit length on a two-node element: the fixed-end forces (q·L/2 each node);
    /// a beam element also gets the fixed-end moments (q·L²/12). <paramref name="projected"/>
    /// converts the plain-length load to its projection on the member.
    /// </summary>
    public static void Apply(V3 a, V3 b, V3 q,
        bool beam, int nodeA, int nodeB, Thermal.AddForce add, bool projected = false)
    {
        V3 axis = b - a;
        double lm = axis.Length;
        // A zero-length member takes no load; the division by its length below would fail
        // otherwise.
        if (lm <= 0) return;
        if (projected && q.Length > 0)
        {
            // The cross product of the two unit vectors has the sine of their angle as its length,
            // so a load at 30° to the member keeps half its value.
            var sinb = V3.Cross(axis / lm, q.Normalized);         // sine factor between them
            q = q * sinb.Length;
        }
        var half = q * (lm / 2.0);
        var moment = beam ? V3.Cross(axis / lm, q) * (lm * lm / 12.0) : default;
        add(nodeA, half, moment);
        // The two ends get equal forces and opposite fixed-end moments.
        add(nodeB, half, moment * -1.0);
    }
}
