using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>P-M data as four moment arrays (Myp, Myn, Mzp, Mzn) sharing one sorted axial axis N.</summary>
public sealed record PmTable(double[] N, double[] Myp, double[] Myn, double[] Mzp, double[] Mzn)
{
    /// <summary>(Myp, Myn, Mzp, Mzn) at zero axial.</summary>
    public (double, double, double, double) AtZero() =>
        (At(Myp, 0), At(Myn, 0), At(Mzp, 0), At(Mzn, 0));

    /// <summary>Linear interpolation of a moment array at N (axial), on the sorted N axis; outside the axis the end values are returned.</summary>
    public double At(double[] m, double n)
    {
        if (n <= N[0]) return m[0];
        if (n >= N[^1]) return m[^1];
        // The end checks guarantee i ≥ 1 with N[i-1] ≤ n < N[i], so the divisor stays positive
        // even with repeated N.
        int i = Array.FindIndex(N, x => x > n);
        // E.g. N 0..100, m 10..20, n 25: t 0.25, result 12.5.
        double t = (n - N[i - 1]) / (N[i] - N[i - 1]);
        return m[i - 1] + t * (m[i] - m[i - 1]);
    }

    public JsonObject ToJson(string label) => new()
    {
        ["label"] = label, ["N"] = Arr(N), ["Myp"] = Arr(Myp), ["Myn"] = Arr(Myn),
        ["Mzp"] = Arr(Mzp), ["Mzn"] = Arr(Mzn),
    };

    private static JsonArray Arr(double[] v) => new(v.Select(x => (JsonNode)x).ToArray());
}
