namespace GalveRix.Analysis;

/// <summary>
/// Shell normals on a 3-D surface (global frame, normalised). The surface normal
/// uses Newell's formula
/// n = Σ [ (yᵢ−yⱼ)(zᵢ+zⱼ), (zᵢ−zⱼ)(xᵢ+xⱼ), (xᵢ−xⱼ)(yᵢ+yⱼ) ], sign-fixed so an
/// upward surface normalises to +Z.
/// </summary>
public static class ShellAxes
{
    /// <summary>Surface normal of a planar polygon loop (vertices in order; either winding). Sign-fixed to point upward (+Z).</summary>
    public static V3 SurfaceNormal(V3[] pts)
    {
        var n = V3.Newell(pts).Normalized;
        // Only a clearly downward normal is flipped. A vertical surface (Z ≈ 0) keeps the sign its
        // winding gives.
        return n.Z < -1e-6 ? n * -1 : n;
    }

    /// <summary>Element face normal: cross product of the diagonals for a quad, of two edges for a triangle.</summary>
    public static V3 ElementNormal(V3[] x)
    {
        // Any loop that is not four nodes is treated as a triangle from its first three nodes.
        return (x.Length == 4 ? V3.Cross(x[2] - x[0], x[3] - x[1]) : V3.Cross(x[1] - x[0], x[2] - x[0])).Normalized;
    }

    /// <summary>The offset, negated when the element normal points against the surface normal.</summary>
    public static double ElementOffset(V3[] surface, V3[] element, double offset)
    {
        // A perpendicular pair (dot = 0) keeps the offset's sign.
        return V3.Dot(SurfaceNormal(surface), ElementNormal(element)) >= 0 ? offset : -offset;
    }
}
