/*
 * Collects bookkeeping for fiber sections and slip springs, and turns energy records from analysis
 * output into JSON. EnergyReader is fed one tokenized line at a time through Read, which stores
 * group names, energies per sample, work and strain pairs per group, and final totals. Series and
 * Totals then build JSON from that state, so they reflect only lines read before the call. Both
 * pass energies through Split, which routes groups flagged by IsDampingGroup into supplemental
 * energy and adds the rest to restoring and strain energy.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    public sealed partial record Member
    {
        public double T { get; init; } = T;
        public double Zo { get; init; } = Zo;
        public double Beta { get; init; } = Beta;
    }

    /// <summary>
    /// Init-only tags are fixed once the object is created, while the section tag, elastic
    /// properties and shear values are settable and can change afterwards.
    /// </summary>
    private sealed class FiberWatch
    {
        public List<(double y, double z)> Steel { get; } = new();
        public List<(double y, double z)> Core { get; } = new();
        public List<int> Elements { get; } = new();
        public Dictionary<(int element, int end), int> SlipElements { get; } = new();
        public Dictionary<int, List<(int sec, int end)>> Ends { get; } = new();
        public int IntegrationTag { get; init; }
        public int SteelTag { get; init; }
        public int CoreTag { get; init; }
        public double Ey { get; init; }
        public double Ecu { get; init; }
        public int ElasticTag { get; init; }

        public int SectionTag { get; set; }
        public int SlipSection { get; set; }
        public double ElasticE { get; set; }
        public double ElasticA { get; set; }
        public double ElasticIz { get; set; }
        public double ElasticIy { get; set; }
        public double ElasticG { get; set; }
        public double ElasticJ { get; set; }
        public double ShearArea { get; set; }
        public double ShearG { get; set; }
        public double Vy { get; set; }
        public double Vz { get; set; }
    }

    internal sealed class EnergyReader
    {
        private string[] _groups = [];
        private readonly SortedDictionary<int, double[]> _en = new();
        private readonly Dictionary<int, double[]> _eg = new();
        private int _skippedBeams;
        private int _skippedWalls;
        private int _elastic;
        private double[]? _totals;

        /// <summary>
        /// Returns false for an unknown tag or a line with too few tokens, leaving it to the
        /// caller. A repeated sample index overwrites the earlier entry, and a non-integer index
        /// makes Int throw a FormatException.
        /// </summary>
        public bool Read(string[] p)
        {
            switch (p[0])
            {
                // The order of these names sets which pair in each group record belongs to which
                // group.
                case "EGN": _groups = [.. p.Skip(1)]; return true;
                case "EGX":
                    if (p.Length >= 4) { _skippedBeams = Int(p[1]); _skippedWalls = Int(p[2]); _elastic = Int(p[3]); return true; }
                    break;
                case "EN":
                    // At least seven tokens means the tag, the index and five numbers; Series
                    // reads positions 0 through 4 of the parsed array.
                    if (p.Length >= 7) { _en[Int(p[1])] = Numbers(p, 2); return true; }
                    break;
                case "EG":
                    // There is no length check, so the number of values may not match the group
                    // count; Split pads missing pairs with zero and ignores extra ones.
                    _eg[Int(p[1])] = Numbers(p, 2);
                    return true;
                case "ENT":
                    // The first seven numbers are fixed totals, and Totals reads group pairs from
                    // position 7 on.
                    if (p.Length >= 8) { _totals = Numbers(p, 1); return true; }
                    break;
            }
            return false;
        }

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// The pairs in eg are flattened in group order as work then strain. Example: groups A and
        /// D, with D a damping group, wel 10 and eg [3,1,2,0] give restoring 13, strain 11 and
        /// supplemental 2.
        /// </summary>
        private (double Restoring, double Strain, double Supplemental, (string Group, double Work, double Strain)[]) Split(double wel, double[] eg)
        {
            var groups = _groups.Select((g, i) => (g, 2 * i < eg.Length ? eg[2 * i] : 0, 2 * i + 1 < eg.Length ? eg[2 * i + 1] : 0.0)).ToArray();
            double restoring = wel, strain = wel, sup = 0;
            foreach (var (g, w, s) in groups)
            {
                if (IsDampingGroup(g)) sup += w;
                else { restoring += w; strain += s; }
            }
            return (restoring, strain, sup, groups);
        }

        private JsonArray Notes()
        {
            var notes = new JsonArray();
            if (_skippedBeams > 0)
                notes.Add($"{_skippedBeams} beam-column elements have sections with shear springs: their recoverable strain energy is not separated (all their work is counted as hysteretic).");
            if (_skippedWalls > 0)
                notes.Add($"{_skippedWalls} wall elements (SFI-MVLEM) have no strain energy estimate: all their work is counted as hysteretic.");
            return notes;
        }

        /// <summary>
        /// Samples are taken in ascending index order because _en is sorted. Each series starts
        /// with a 0 for time zero, and a sample with no group record gets zero work for every
        /// group.
        /// </summary>
        public JsonObject? Series()
        {
            if (_en.Count == 0) return null;
            var samples = _en.Keys.ToList();
            var t = new List<double> { 0 };

            var map = new Dictionary<string, List<double>>();
            foreach (var name in new[] { "input", "kinetic", "damping", "supplemental", "restoring", "strain", "hysteretic", "error" })
                map[name] = [0];
            // ToDictionary throws if _groups holds a duplicate name.
            var work = _groups.ToDictionary(g => g, _ => new List<double> { 0 });
            var strain = _groups.ToDictionary(g => g, _ => new List<double> { 0 });

            foreach (int i in samples)
            {
                var e = _en[i];
                var (restoring, es, sup, groups) = Split(e[4], _eg.GetValueOrDefault(i) ?? []);
                t.Add(e[0]);
                map["input"].Add(e[1]);
                map["kinetic"].Add(e[2]);
                map["damping"].Add(e[3]);
                map["supplemental"].Add(sup);
                map["restoring"].Add(restoring);
                map["strain"].Add(es);
                map["hysteretic"].Add(restoring - es);
                // The balance residual, e.g. input 20, kinetic 3, damping 4, supplemental 2 and
                // restoring 10 give error 1.
                map["error"].Add(e[1] - e[2] - e[3] - sup - restoring);
                foreach (var (g, w, s) in groups) { work[g].Add(w); strain[g].Add(s); }
            }

            var root = new JsonObject { ["time"] = Series(t) };
            foreach (var (name, v) in map) root[name] = Series(v);
            root["groups"] = new JsonArray(_groups.Select(g => (JsonNode)new JsonObject
            {
                ["id"] = g,
                ["label"] = EnergyGroups.FirstOrDefault(x => x.Id == g).Label ?? g,
                ["damping"] = IsDampingGroup(g),
                ["work"] = Series(work[g]),
                ["strain"] = Series(strain[g])
            }).ToArray());
            root["elasticElements"] = _elastic;
            var notes = Notes();
            if (notes.Count > 0) root["notes"] = notes;
            return root;
        }

        public JsonObject? Totals()
        {
            if (_totals == null) return null;
            var t = _totals;
            var (restoring, es, sup, groups) = Split(t[4], t.Skip(7).ToArray());
            var byGroup = new JsonObject();
            foreach (var (g, w, s) in groups) byGroup[g] = new JsonObject { ["work"] = Sig(w), ["strain"] = Sig(s) };
            return new JsonObject
            {
                ["time"] = t[0],
                ["input"] = Sig(t[1]), ["kinetic"] = Sig(t[2]), ["damping"] = Sig(t[3]),
                ["supplemental"] = Sig(sup), ["restoring"] = Sig(restoring), ["strain"] = Sig(es),
                ["hysteretic"] = Sig(restoring - es),
                ["error"] = Sig(t[1] - t[2] - t[3] - sup - restoring),
                ["maxError"] = t[6] < 0 ? null : (JsonNode)Sig(t[5] > 0 ? Math.Max(t[6], Math.Abs(t[1] - t[2] - t[3] - sup - restoring)) / t[5] : 0),
                ["dampingByDifference"] = t[6] < 0,
                ["groups"] = byGroup
            };
        }

        internal static JsonArray Series(IEnumerable<double> v) =>
            new(v.Select(x => (JsonNode)Sig(x)).ToArray());
    }

    public sealed record ImkEnd(int Element, int End, int Spring, double ThetaYy, double ThetaYz, double Vy, double Vz);

    public sealed partial record ImkSpec(string Material, double K, double My, double McMy, double ThetaP, double ThetaPc, double ThetaU, double Residual, double Lambda)
    {
        /// <summary>
        /// Example: My 200 and K 40000 give 0.005. A K of zero gives an infinite or NaN result,
        /// following double division.
        /// </summary>
        public double ThetaY => My / K;
    }
}
