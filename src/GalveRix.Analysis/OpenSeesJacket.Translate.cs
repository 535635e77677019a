using System.Text.Json;
using System.Text.Json.Nodes;
using static GalveRix.Analysis.OpenSeesRunner;

namespace GalveRix.Analysis;

/// <summary>
/// Offshore jacket pushover &amp; earthquake studies on the OpenSees backend. They model the
/// jacket's beam members only (shells and solids are left out). The base is fixed, or piles
/// are driven into the offshore soil profile as p-y/t-z/Q-z springs. The pushover needs a
/// regular design wave. The earthquake run needs a ground motion record.
/// </summary>
public static partial class OpenSeesJacket
{
    /// <summary>
    /// Only these two study types are routed here.
    /// </summary>
    public static bool Handles(string studyType) => studyType is "JacketPushover" or "JacketTimeHistory";

    /// <summary>
    /// This only checks the project and names the backend. Blockers stop the run, notes only
    /// inform, and the payload carries just the analysis and solver names.
    /// </summary>
    public static Translation Translate(FeaProject p, string studyType, int? studyId)
    {
        var label = studyType == "JacketPushover" ? "Jacket pushover" : "Jacket earthquake";
        var s = ModelTranslator.FindStudy(p, studyType, studyId);
        if (s is null)
            return new Translation(new JsonObject(), new[] { $"The model has no {label} study." },
                Array.Empty<string>(), new StudyInfo(null, label, studyType));
        var info = new StudyInfo(s.Id, s.Name, studyType);
        var blockers = new List<string>();
        var notes = new List<string>();
        var opts = JacketOptions.From(s.Options);

        if (!p.Mesh.Elements.Any(e => e.Type is "Beam" or "Truss"))
            blockers.Add("The " + label.ToLowerInvariant() + " needs beam members: mesh the model first.");
        // Anything whose type is a 2-D/3-D element is out of scope here.
        if (p.Mesh.Elements.Any(e => e.Type is "Shell" or "Triangle" or "Quad" or "Tetra" or "Hexa"))
            notes.Add(label + ": shells and solids are left out (the jacket studies model the beam members only).");

        // Supports: a fixed base, or piles driven into the offshore soil profile.
        var hasPiles = p.Geometry.Curves.Any(c => c.Offshore?.Pile == true) && !opts.FixedBase;
        // With FixedBase set, piled curves count as no piles, so constraints are then required.
        if (!hasPiles && p.Constraints.Count == 0)
            blockers.Add("The " + label.ToLowerInvariant() + " needs supports or piles " +
                "(curves marked as piles, with the soil profile).");
        if (hasPiles && (p.Offshore?.Soil.Count ?? 0) == 0)
            blockers.Add("The piles need the soil profile (Offshore → Soil layer) for their p-y, " +
                "t-z and Q-z springs.");
        if (hasPiles && p.Geometry.Curves.Any(c => c.Offshore is { Pile: true, SoilModel: "pisa" }))
            notes.Add(label + ": PISA piles get API p-y, t-z and Q-z springs on OpenSees.");

        // Rigid links with a rotational spring (semi-rigid joints) are treated as rigid.
        if (p.RigidLinks.Any(l => l.Spring is not null))
            notes.Add(label + ": rigid links with a rotational spring (semi-rigid joints) are treated as rigid.");

        // Loads: the pushover needs a regular design wave unless a load point is set, the
        // earthquake needs a ground motion record.
        if (studyType == "JacketPushover")
        {
            // A load point replaces the wave, so the offshore checks apply only without one.
            if (opts.Point is null)
            {
                if (p.Offshore is null)
                    blockers.Add("The jacket pushover needs the offshore environment " +
                        "(Offshore → Environment) and a 100-year design case or regular design wave.");
                else if (!p.Offshore.SeaStates.Any(s => s.Kind == "regular"))
                    blockers.Add("The jacket pushover needs a regular design wave (the 100-year " +
                        "wave, Offshore → Sea states).");
            }
        }
        // Uses the same filtering as the run, so a record that would be dropped there cannot pass
        // here.
        if (studyType == "JacketTimeHistory" && Records(s.Options).Count == 0)
            blockers.Add("The jacket earthquake needs a ground motion record: Loads › Ground motion › " +
                "Import or Generate (ISO 19901-2 ALE / API DLE level).");

        var payload = new JsonObject
        {
            ["analysis"] = studyType == "JacketPushover" ? "jacketpushover" : "jackettimehistory",
            ["solver"] = "opensees",
        };
        return new Translation(payload, blockers, notes, info);
    }

    /// <summary>The ground-motion records from the study options: name, time step and the
    /// ground acceleration per step. Records without a positive time step or with fewer than
    /// two steps are skipped.</summary>
    internal static List<(string Name, double Dt, double[] Accel)> Records(StudyOptions? o)
    {
        // A missing or non-array ThRecords gives no records.
        if (o?.ThRecords is not JsonArray arr) return new();
        return arr.OfType<JsonObject>().Select(r =>
        {
            var name = r["name"]?.GetValue<string>() ?? "record";
            // A non-numeric dt becomes 0 and the record is dropped below. Non-numeric samples
            // become 0.0, so the step count is kept.
            double dt = r["dt"] is JsonValue dv && dv.TryGetValue<double>(out var d) ? d : 0;
            double[] acc = r["accel"] is JsonArray a
                ? a.Select(x => x is JsonValue v && v.TryGetValue<double>(out var g) ? g : 0.0).ToArray()
                : Array.Empty<double>();
            return (name, dt, acc);
        }).Where(r => r.dt > 0 && r.acc.Length > 1).ToList();
    }

    // ---- little vector math ------------------------------------------------------------------

    // Sub, Dot, Cross and Len are OpenSeesRunner's.
    private static double[] Unit(double[] a) { double l = Len(a); return l > 0 ? new[] { a[0]/l, a[1]/l, a[2]/l } : new[] { 0.0, 0.0, 1.0 }; }

    /// <summary>(OD, wall) for a pipe-section beam, the wall capped at half the OD, else (0,0).</summary>
    private static (double OD, double Wall) Pipe(BeamProfile p) =>
        p.Shape != "Pipe" || p.Dims.Length < 2 || p.Dims[0] <= 0 || p.Dims[1] <= 0
            ? (0.0, 0.0) : (p.Dims[0], Math.Min(p.Dims[1], p.Dims[0] / 2.0));
}
