using System;

namespace GalveRix.Analysis;

/// <summary>
/// The frame-member local axes. At roll 0 local z is global Z made normal to
/// the member axis (global X for vertical members); the roll angle turns it
/// about the member axis.
/// </summary>
public static class MemberAxes
{
    /// <summary>Local-z direction after rolling by <paramref name="rollDeg"/> degrees.</summary>
    public static V3 RolledZ(V3 a, V3 b, double rollDeg)
    {
        V3 axis = (b - a).Normalized;
        // Removes the part of global Z along the member. For a member along X this leaves (0, 0,
        // 1).
        V3 z0 = new V3(0, 0, 1) - axis * axis.Z;
        // A vertical member leaves almost nothing of Z, so global X is made normal to it instead.
        if (z0.Length < 1e-6) z0 = new V3(1, 0, 0) - axis * axis.X;
        z0 = z0.Normalized;

        V3 y0 = V3.Cross(z0, axis);
        double roll = rollDeg * Math.PI / 180.0;
        // Turns z0 about the member axis: a roll of 90° gives -y0.
        return z0 * Math.Cos(roll) - y0 * Math.Sin(roll);
    }

    /// <summary>Global offset of a section point given in local (y, z).</summary>
    public static V3 Offset(V3 a, V3 b, double rollDeg, double oy, double oz)
    {
        V3 axis = (b - a).Normalized;
        V3 z = RolledZ(a, b, rollDeg);
        return V3.Cross(z, axis) * oy + z * oz;
    }
}
