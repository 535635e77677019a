/*
 * Turns a uniform initial stress from a thermal strain into consistent nodal loads for bars, flat
 * shells, tetrahedra and hexahedra. Each method takes corner coordinates in x, the matching node
 * ids in nodes, and a scalar stress term, and reports every nodal contribution through the
 * AddForce callback. Continuum elements integrate the shape-function gradients over the element,
 * then scale by the stress, so each element's nodal forces sum to zero.
 */
using System.Collections.Generic;

namespace GalveRix.Analysis;

/// <summary>Consistent nodal loads for an initial (thermal) strain in bars, shells and solids.</summary>
internal static class Thermal
{
    /// <summary>
    /// Called once per element node; a node shared by several elements is reported once per
    /// element, so the receiver must add up the values.
    /// </summary>
    public delegate void AddForce(int node, V3 force, V3 moment);

    /// <summary>A bar: equal and opposite axial forces at its two ends, with moments from an optional offset.</summary>
    public static void Bar(double force, V3[] x, List<int> nodes, AddForce add, V3? offset = null)
    {
        V3 axis = (x[1] - x[0]).Normalized;
        V3 o = offset ?? new V3(0, 0, 0);
        // The end forces are equal and opposite, so the bar is self-balanced. For example, force
        // 10 on a bar from (0,0,0) to (2,0,0) gives (−10,0,0) at node 0 and (+10,0,0) at node 1.
        // The moment is the offset crossed with that force.
        add(nodes[0], axis * -force, V3.Cross(o, axis * -force));
        add(nodes[1], axis * +force, V3.Cross(o, axis * +force));
    }

    /// <summary>
    /// A flat shell: consistent in-plane forces for a uniform initial strain,
    /// integrated with 2×2 Gauss points for quads (exact for triangles).
    /// <paramref name="stressTimesThickness"/> carries the force through as (σ·t).
    /// </summary>
    public static void Shell(double stressTimesThickness, V3[] x, List<int> nodes, AddForce add)
    {
        // Only the direction of the Newell vector is kept. A zero length means a degenerate
        // polygon, which gets no load.
        V3 n = V3.Newell(x);
        double area = n.Length;
        if (area <= 0) return;
        n /= area;
        if (x.Length == 3)
        {
            // CST: constant gradients, B·A = ½ n × (opposite edge).
            for (int k = 0; k < 3; k++)
            {
                // For node k, the edge opposite runs from node k+1 to node k+2. For example, node
                // 0 uses x[2]−x[1]. The three edges sum to zero, so the three forces cancel.
                V3 b = V3.Cross(n, x[(k + 2) % 3] - x[(k + 1) % 3]) / 2.0;
                add(nodes[k], b * stressTimesThickness, new V3());
            }
            return;
        }
        // Project onto the mean plane and accumulate [B]·A over the Gauss points.
        V3 e1 = (x[1] - x[0] + x[2] - x[3]).Normalized;
        V3 e2 = V3.Cross(n, e1);
        // These are in-plane coordinates with x[0] as the origin, measured along e1 and e2.
        double[] lx = x.Select(p => V3.Dot(p - x[0], e1)).ToArray();
        double[] ly = x.Select(p => V3.Dot(p - x[0], e2)).ToArray();
        double r = 1.0 / Math.Sqrt(3.0);
        var integral = new V3[4];
        foreach (double xi in new[] { -r, r })
        {
            foreach (double eta in new[] { -r, r })
            {
                // These are derivatives of the bilinear shape functions for corners at natural
                // points (−1,−1), (1,−1), (1,1), (−1,1), in that order.
                var dNxi = new[] { -(1 - eta) / 4, (1 - eta) / 4, (1 + eta) / 4, -(1 + eta) / 4 };
                var dNeta = new[] { -(1 - xi) / 4, -(1 + xi) / 4, (1 + xi) / 4, (1 - xi) / 4 };
                double dxdxi = 0, dydxi = 0, dxdeta = 0, dydeta = 0;
                for (int a = 0; a < 4; a++)
                {
                    dxdxi += dNxi[a] * lx[a]; dydxi += dNxi[a] * ly[a];
                    dxdeta += dNeta[a] * lx[a]; dydeta += dNeta[a] * ly[a];
                }
                // Each 2×2 Gauss weight is 1, so det alone is the area weight at this point.
                double det = dxdxi * dydeta - dydxi * dxdeta;
                for (int a = 0; a < 4; a++)
                {
                    double dLdx = (dydeta * dNxi[a] - dydxi * dNeta[a]) / det;
                    double dLdy = (-dxdeta * dNxi[a] + dxdxi * dNeta[a]) / det;
                    integral[a] += (e1 * dLdx + e2 * dLdy) * det;     // [B]·A = J·(dL/dx, dL/dy)
                }
            }
        }
        for (int a = 0; a < 4; a++) add(nodes[a], integral[a] * stressTimesThickness, new V3());
    }

    /// <summary>Constant-strain tet: B·V (gradients fixed over the element).</summary>
    public static void Tetra(double s0, V3[] x, List<int> nodes, AddForce add)
    {
        // The scalar triple product det equals six times the signed volume. The cross products
        // divided by it give the gradients of barycentric coordinates L1–L3.
        V3 d1 = x[1] - x[0], d2 = x[2] - x[0], d3 = x[3] - x[0];
        double det = V3.Dot(d1, V3.Cross(d2, d3));
        if (det == 0) return;
        var c1 = V3.Cross(d2, d3) / det; // ∂L1
        var c2 = V3.Cross(d3, d1) / det;
        var c3 = V3.Cross(d1, d2) / det;
        // L0 = 1 − L1 − L2 − L3, so its gradient is the negated sum.
        var g = new[] { (c1 + c2 + c3) * -1, c1, c2, c3 };
        double vol = Math.Abs(det) / 6.0;
        for (int i = 0; i < 4; i++)
            add(nodes[i], g[i] * (s0 * vol), new V3());
    }

    public static void Hexa(double s0, V3[] x, List<int> nodes, AddForce add)
    {
        // These are the corner signs in natural coordinates: the bottom face (ζ=−1) is listed
        // first, then the top face, both in the same turn order.
        int[][] sign ={
            new[]{-1,-1,-1}, new[]{1,-1,-1}, new[]{1,1,-1}, new[]{-1,1,-1},
            new[]{-1,-1, 1}, new[]{1,-1, 1}, new[]{1,1, 1}, new[]{-1,1, 1} };
        double r = 1.0 / Math.Sqrt(3.0);
        var integral = new V3[8];
        foreach (double xi in new[] { -r, r })
        {
            foreach (double eta in new[] { -r, r })
            {
                foreach (double zeta in new[] { -r, r })
                {
                    var dLdxi = new V3[8]; // ∂L/∂ξ (divide by 8)
                    for (int i = 0; i < 8; i++)
                    {
                        int xs = sign[i][0], ys = sign[i][1], zs = sign[i][2];
                        dLdxi[i] = new V3(
                            xs * (1 + ys * eta) * (1 + zs * zeta),
                            ys * (1 + xs * xi) * (1 + zs * zeta),
                            zs * (1 + xs * xi) * (1 + ys * eta)) / 8.0;
                    }
                    // J = Σ x·(∂L/∂ξ); dL/dx = J⁻¹·∂L/∂ξ; [B]·V = (dL/dx)·|J|
                    V3 j0 = new V3(0, 0, 0), j1 = new V3(0, 0, 0), j2 = new V3(0, 0, 0);
                    for (int i = 0; i < 8; i++)
                    {
                        j0 += x[i] * dLdxi[i].X;
                        j1 += x[i] * dLdxi[i].Y;
                        j2 += x[i] * dLdxi[i].Z;
                    }
                    double det = V3.Dot(j0, V3.Cross(j1, j2));
                    // A Gauss point with a singular Jacobian adds nothing.
                    if (det == 0) continue;
                    // These are the rows of the inverse Jacobian, built from cross products of its
                    // columns.
                    V3 d0 = V3.Cross(j1, j2) / det, d1 = V3.Cross(j2, j0) / det, d2 = V3.Cross(j0, j1) / det;
                    for (int i = 0; i < 8; i++)
                        integral[i] += (d0 * dLdxi[i].X + d1 * dLdxi[i].Y + d2 * dLdxi[i].Z) * Math.Abs(det);
                }
            }
        }
        // s0 is applied once, after all eight Gauss points are summed.
        for (int i = 0; i < 8; i++)
            add(nodes[i], integral[i] * s0, new V3());
    }
}
