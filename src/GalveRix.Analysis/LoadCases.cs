using System;
using System.Collections.Generic;
using System.Linq;

namespace GalveRix.Analysis;

/// <summary>
/// Load cases: each load carries a case name; a combination scales each case
/// by its factor.
/// </summary>
public static class LoadCases
{
    public const string Default = "Default";

    /// <summary>
    /// Standard gravity [m/s²] used as the magnitude of a self-weight case's
    /// Gravity load along global -Z.
    /// </summary>
    public const double SelfWeightGravity = 9.81;

    /// <summary>
    /// Loads a project's self-weight load cases contribute: each case flagged as
    /// self-weight with a non-blank name becomes one Gravity load along global -Z,
    /// tagged with its trimmed case name. Ids are synthetic and negative.
    /// </summary>
    public static IEnumerable<FeaLoad> SelfWeight(IReadOnlyList<FeaLoadCase> cases)
    {
        // A null case table gives no loads. The index counts only the cases that pass the filter,
        // so the first self-weight case gets id -1, the second -2.
        return (cases ?? Array.Empty<FeaLoadCase>())
            .Where(c => (c.SelfWeight ?? false) && !string.IsNullOrWhiteSpace(c.Name))
            .Select((c, i) => new FeaLoad
            {
                Id = -(i + 1),
                Type = "Gravity",
                Magnitude = SelfWeightGravity,
                Direction = new double[] { 0, 0, -1 },
                Case = c.Name.Trim()
            });
    }

    /// <summary>The case a load contributes in (default if unset).</summary>
    private static string CaseOf(FeaLoad l) =>
        string.IsNullOrWhiteSpace(l.Case) ? Default : l.Case!.Trim();

    /// <summary>
    /// Every known load-case name: the project's case table first (in its
    /// order), then any case a load names that the table lacks.
    /// </summary>
    public static List<string> Names(FeaProject p)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are compared ignoring case, and the first spelling seen is kept. Table names come
        // before load names, so the table's spelling wins. Blank table names are dropped.
        foreach (var n in p.LoadCases.Select(c => c.Name.Trim()).Concat(p.Loads.Select(CaseOf)))
            if (n.Length > 0 && seen.Add(n)) names.Add(n);
        return names;
    }

    /// <summary>
    /// Whether the case has loads — its own loads, or the self-weight flag in the case table.
    /// </summary>
    public static bool HasLoads(FeaProject p, string name) =>
        p.Loads.Any(l => string.Equals(CaseOf(l), name, StringComparison.OrdinalIgnoreCase)) ||
        p.LoadCases.Any(c => (c.SelfWeight ?? false) && string.Equals(c.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The loads of the combined condition: the given loads plus the self-weight
    /// loads (see <see cref="SelfWeight"/>). Without a combination all of them are
    /// returned; otherwise each load whose case has a non-zero factor is scaled by
    /// that factor, and loads of other cases are dropped.
    /// </summary>
    public static List<FeaLoad> Combine(
        IReadOnlyList<FeaLoad> loads,
        IReadOnlyDictionary<string, double>? combination,
        List<string> warnings,
        IReadOnlyList<FeaLoadCase>? definitions = null)
    {
        // A new list, so the self-weight loads never enter the caller's list.
        var materialized = loads.ToList();
        materialized.AddRange(SelfWeight(definitions));
        loads = materialized;

        // With no combination every load is returned, self-weight loads included.
        if (combination == null || combination.Count == 0)
            return loads.ToList();

        var cases = loads.Select(CaseOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The self-weight loads count here, so a self-weight case with no other loads draws no
        // warning.
        foreach (var k in combination.Keys.Where(k => !cases.Contains(k)))
            warnings.Add($"Load case \"{k}\" of the study's combination has no loads.");

        // The copy matches case names ignoring case: "dead" in the combination picks up loads of
        // case "Dead". Two keys that differ only in case make this constructor throw.
        var scale = new Dictionary<string, double>(combination, StringComparer.OrdinalIgnoreCase);
        var result = new List<FeaLoad>();
        foreach (var load in loads)
            if (scale.TryGetValue(CaseOf(load), out double s) && s != 0)
                result.Add(load.Scaled(s));
        return result;
    }
}
