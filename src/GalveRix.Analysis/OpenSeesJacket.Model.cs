/*
 * Holds the settings, model containers and result trackers for the nonlinear jacket analysis.
 * JacketOptions.From turns the study's "jacket" JSON node into typed settings, filling in defaults
 * and clamping values. JModel, JElem and JPile collect the nodes, elements, supports, links, piles
 * and masses as the model is built. NodalLoads sums six-component forces per node. DirectionRun
 * keeps the step history for one load heading, and ThTrack reads tagged output lines into peaks,
 * pile demands and limit events.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Nonlinear jacket analysis run through OpenSees: options, model, loads and per-direction results.
/// </summary>
public static partial class OpenSeesJacket
{
    // ===== options =====================================================================

    internal sealed partial class JacketOptions
    {
        /// <summary>
        /// Every lookup is null-conditional, so a null StudyOptions or a missing Jacket node yields
        /// the default for every setting.
        /// </summary>
        public static JacketOptions From(StudyOptions o)
        {
            var j = o?.Jacket;
            // Missing or null ⇒ the fallback.
            double Num(string k, double d)
                => (j?[k] as JsonValue) is { } v && v.TryGetValue<double>(out var x) ? x : d;

            // Entries that are not numbers become NaN and are dropped. If nothing usable remains,
            // Directions falls back to eight headings 45° apart.
            var dirs = (j?["directions"] as JsonArray)?
                .Select(x => x is JsonValue v && v.TryGetValue<double>(out var d) ? d : double.NaN)
                .Where(double.IsFinite).ToList();

            (int, double[])? point = null;
            // A point load is set only when "node" reads as an integer and "force" is an array.
            // Otherwise Point stays null.
            if (j?["point"] is JsonObject pt
                && (pt["node"] as JsonValue) is { } nv && nv.TryGetValue<int>(out var node)
                && pt["force"] is JsonArray fa)
            {
                // Entries that are not numbers count as 0. Padding with three zeros and then
                // taking three always gives a length-3 vector, so [5] becomes [5,0,0] and
                // [1,2,3,4] becomes [1,2,3].
                point = (node, fa.Select(x => x is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0.0)
                   .Concat(new double[3]).Take(3).ToArray());
            }

            // Steps is clamped to 10–2000, so 5000 becomes 2000 and 3 becomes 10. PhaseSteps is
            // clamped to 8–360. A negative imperfection or vertical value becomes 0, and a
            // targetDrift of zero or less reverts to 0.04. Case and Cyclic stay null when they are
            // absent or of the wrong JSON type.
            return new JacketOptions
            {
                Case = (j?["case"] as JsonValue) is { } cv && cv.TryGetValue<int>(out var c) ? c : null,
                Directions = dirs is { Count: > 0 } ? dirs : new List<double> { 0, 45, 90, 135, 180, 225, 270, 315 },
                Imperfection = Math.Max(0, Num("imperfection", 0.001)),
                TargetDrift = Num("targetDrift", 0.04) is var t && t > 0 ? t : 0.04,
                Steps = (int)Math.Clamp(Num("steps", 150), 10, 2000),
                FixedBase = j?["piles"]?.GetValue<string>() == "fixed",
                Cyclic = (j?["cyclic"] as JsonValue) is { } bv && bv.TryGetValue<bool>(out var b) ? b : null,
                Heading = Num("heading", 0),
                Vertical = Math.Max(0, Num("vertical", 0)),
                PhaseSteps = (int)Math.Clamp(Num("phaseSteps", 36), 8, 360),
                Point = point,
            };
        }
    }

    // ===== model / results -----------------------------------------------------------

    internal sealed class JElem
    {
        public int Id, Orig, I, J, Curve;
        public string Kind = "elastic";
        public BeamProfile? Prof;
        public FeaMaterial? Mat;
        public double Fy, Radius, Length;
        public double[] Vecxz = { 0, 0, 1 };
    }

    internal sealed class JPile
    {
        public int Curve;
        public double D, T, Fy, E, CapC, CapT;
        public List<int> Nodes = new();
        public int HeadElement, HeadNode, TipNode;
        public List<PileSpring> Springs = new();
        public double[] Up = { 0, 0, 1 };          // unit vector, seabed → head
        public List<(int Node, int Ground, int TzE, int QzE)> Written = new();
    }

    internal sealed class JModel
    {
        public int NextNode, NextElem, RefNode;
        public double Height, MudlineZ, Msl;
        public int Bowed;
        public Dictionary<int, double[]> Pos = new();
        public List<int> NodeIds = new();
        public List<JElem> Elems = new();
        public List<(int Node, bool[] Dof)> Fixes = new();
        public List<(int Retained, int Constrained)> Links = new();
        public List<JPile> Piles = new();
        public int NextMat = 100;                  // pile-spring materials
        public SortedDictionary<int, double[]> Mass = new();
        public List<string> Warnings = new();
    }

    internal sealed class NodalLoads : Dictionary<int, double[]>
    {
        /// <summary>
        /// The first load on a node creates a zeroed six-slot array, and later loads are summed
        /// into it slot by slot. Entries beyond six are ignored, and shorter arrays add only the
        /// slots they have. For example, adding [1,0,0] twice gives 2 in slot 0.
        /// </summary>
        public void Add(int node, double[] f)
        {
            if (!TryGetValue(node, out var a)) this[node] = a = new double[6];
            for (int d = 0; d < 6 && d < f.Length; d++) a[d] += f[d];
        }

        /// <summary>
        /// Sums only the first three slots of each node, so any moment components are left out of
        /// the total.
        /// </summary>
        public double[] Total()
        {
            var t = new double[3];
            foreach (var f in Values) for (int d = 0; d < 3; d++) t[d] += f[d];
            return t;
        }
    }

    internal sealed record RunOutput(bool Ok, string? Error, string Text, List<string> Lines, string? Version = null);

    private sealed class DirectionRun
    {
        public double Heading, EnvShear;
        public double[] Dir = { 1, 0, 0 };
        /// <summary>
        /// Steps and Lambda start with a 0 entry, so each history begins at the unloaded state
        /// before the first analysis step.
        /// </summary>
        public List<int> Steps = new() { 0 };
        public List<double> Lambda = new() { 0 };
        public List<double[]> Ref = new();
        public double[] Ref0 = new double[3];
        public Dictionary<int, Dictionary<int, double[]>> State = new();
        public Dictionary<int, Dictionary<int, double[]>> Watch = new();
        public Dictionary<int, Dictionary<int, double[]>> Nodes = new();
        public string Reason = "target";
        public string? Error = "", Version = "";
        public List<string> Log = new();
    }

    internal sealed class ThTrack
    {
        public Dictionary<int, (double Compression, double Tension, double Lateral)> Piles = new();
        public Dictionary<(int Head, string Limit), (int Step, double Time)> Events = new();
        public (int Step, double Time, double Value)? Deck, Shear;

        /// <summary>
        /// Returns true when the token line was consumed. Unknown tags, and known tags with fewer
        /// than five tokens, return false. A PK line whose label is neither "deck" nor "shear"
        /// still returns true. A repeated PP pile or PE (head, limit) key overwrites the earlier
        /// entry.
        /// </summary>
        public bool Read(string[] t)
        {
            switch (t[0])
            {
                case "PK" when t.Length >= 5:
                {
                    var v = (int.Parse(t[2], CultureInfo.InvariantCulture), ParseDouble(t[3]), ParseDouble(t[4]));
                    if (t[1] == "deck") Deck = v; else if (t[1] == "shear") Shear = v;
                    return true;
                }
                case "PP" when t.Length >= 5:
                    Piles[int.Parse(t[1], CultureInfo.InvariantCulture)] = (ParseDouble(t[2]), ParseDouble(t[3]), ParseDouble(t[4])); return true;
                case "PE" when t.Length >= 5:
                    Events[(int.Parse(t[2], CultureInfo.InvariantCulture), t[1])] =
                        (int.Parse(t[3], CultureInfo.InvariantCulture), ParseDouble(t[4])); return true;
            }
            return false;
        }
    }
}
