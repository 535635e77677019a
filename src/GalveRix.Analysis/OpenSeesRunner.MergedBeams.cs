using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The end forces of the beams merged away (plan.MergedBeams), from the element each went into.</summary>
    /// <remarks>The element carries no span load (the loads of the inner nodes went to its ends), so along it the axial force,
    /// shears and torsion stay those of its first end and the bending moments change with the shears. Each beam's entry
    /// is written as BuildFrames writes one (end 1 with reversed sign), in place of the whole element's.</remarks>
    private static void MergedBeamForces(Plan plan, Dictionary<int, double[]> forces, JsonArray beams)
    {
        // Entries written under a merged beam's id are taken out first, so each id ends with only
        // the one entry added below; ToList lets beams change while the matches are walked.
        foreach (var whole in beams.Where(b => plan.MergedBeams.ContainsKey(b!["id"]!.GetValue<int>())).ToList()) beams.Remove(whole);
        foreach (var (id, (member, from, to)) in plan.MergedBeams.OrderBy(m => m.Key))
        {
            if (!forces.TryGetValue(member, out var f) || f.Length < 12 || plan.Members.FirstOrDefault(m => m.Id == member) is not { } element) continue;
            double length = Len(Sub(plan.Positions[element.Nodes[1]], plan.Positions[element.Nodes[0]]));
            // The local forces on the part of the element beyond the station x.
            double[] At(double x) => [f[0], f[1], f[2], f[3], f[4] + x * f[2], f[5] - x * f[1]];
            var o = new JsonArray();
            // from and to are fractions of the element's length: from 0.25 on a 4 m element gives
            // x = 1, so My = f[4] + f[2].
            foreach (double v in At(from * length).Concat(At(to * length))) o.Add(Sig(-v));
            beams.Add(new JsonObject { ["id"] = id, ["f"] = o });
        }
    }
}
