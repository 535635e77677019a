using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

// The small helpers of the script builder and the parsers: numbers in and out of the script, the input's JSON
// values, vector math, the study kinds, the script's line patterns and the option lists.
public static partial class OpenSeesRunner
{
    // ---- numbers in the script and in the log ----

    /// A number as the script writes it: round-trip precision, invariant culture.
    internal static string D(double x) => x.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', whatever the thread culture, so the script
    /// reads the same number on any machine.
    /// </summary>
    internal static string D(double x, string format) => x.ToString(format, CultureInfo.InvariantCulture);

    /// A number for the run log: six significant digits.
    internal static string Fmt(double x) => Sig(x).ToString(CultureInfo.InvariantCulture);

    // ---- the input's values ----

    /// A JSON number; <paramref name="fallback"/> when absent or not a number.
    internal static double Num(JsonNode? n, double fallback = 0)
    {
        // Anything but a JSON value, including an array, an object or null, gives the fallback. A
        // string such as "3" also gives the fallback, because neither numeric read accepts it.
        if (n is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out var d)) return d;
        // The int read is a second chance for values that do not answer as double.
        if (v.TryGetValue<int>(out var i)) return i;
        return fallback;
    }

    /// A JSON array of numbers (a point or a vector); the zero 3-vector when absent.
    internal static double[] Vec(JsonNode? n) => n is JsonArray a ? [.. a.Select(x => Num(x))] : new double[3];

    /// A JSON string; <paramref name="fallback"/> when absent.
    internal static string? Text(JsonNode? n, string? fallback = null) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    /// An element's node ids (its "n" array).
    internal static int[] ElementNodes(JsonObject e) => [.. e["n"]!.AsArray().Select(x => x!.GetValue<int>())];

    // ---- vectors ----

    internal static double[] Sub(double[] a, double[] b) => [a[0] - b[0], a[1] - b[1], a[2] - b[2]];
    /// <summary>
    /// Like Sub, these read only the first three components. A shorter array throws
    /// IndexOutOfRangeException and longer ones are cut to three.
    /// </summary>
    internal static double[] Add(double[] a, double[] b) => [a[0] + b[0], a[1] + b[1], a[2] + b[2]];
    internal static double[] Scale(double[] a, double s) => [a[0] * s, a[1] * s, a[2] * s];
    internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    internal static double[] Cross(double[] a, double[] b) =>
        [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
    /// <summary>
    /// Zero for the zero vector, so a caller that divides by it gets infinities or NaN.
    /// </summary>
    internal static double Len(double[] a) => Math.Sqrt(Dot(a, a));

    // ---- the study kinds ----

    /// The frame studies on fibre sections.
    internal static bool IsFrameAnalysis(string analysis) => analysis is "framepushover" or "frametimehistory" or "framecollapse";

    /// The studies whose script defines fea_state: dynamic, spectrum and nonlinear.
    internal static bool IsLinearFamily(string analysis) => analysis is "dynamic" or "spectrum" or "nonlinear";

    /// Concentrated (IMK) hinges in place of the fibre hinges: the members option "imk" of a frame study.
    internal static bool ImkMode(JsonObject input) => Flag(MembersOf(input), "imk");

    /// Concrete with tension (Concrete02 over Concrete01): the "concTension" parameter.
    internal static bool ConcreteTension() => P("concTension", 0) > 0;

    /// The collapse study's beams are corotational (catenary action) unless it turns catenary off.
    internal static bool CollapseCatenary(JsonObject input) =>
        input["collapse"] is JsonObject c && c["catenary"]?.GetValue<bool>() != false;

    // ---- the script's lines ----

    /// An element line of the script: type (group 1) and tag (group 2).
    internal static readonly Regex AnyElement = new(@"^[ \t]*element[ \t]+(\S+)[ \t]+(\d+)\b", RegexOptions.Multiline);

    /// A link element line (springs, bearings, dampers, trusses): type (group 1) and tag (group 2).
    internal static readonly Regex LinkElement = new(
        @"^[ \t]*element[ \t]+(zeroLength|zeroLengthSection|twoNodeLink|truss|corotTruss|Truss|singleFPBearing|TripleFrictionPendulum|flatSliderBearing|elastomericBearingBoucWen|elastomericBearingPlasticity)[ \t]+(\d+)\b",
        RegexOptions.Multiline);

    /// A fix line: node (group 1) and its flags (group 2).
    internal static readonly Regex FixLine = new(@"^[ \t]*fix[ \t]+(\d+)((?:[ \t]+[01])+)[ \t]*\r?$", RegexOptions.Multiline);

    /// A rigid link: retained (group 1) and constrained node (group 2).
    internal static readonly Regex LinkLine = new(@"^[ \t]*rigidLink[ \t]+(?:beam|bar)[ \t]+(\d+)[ \t]+(\d+)", RegexOptions.Multiline);

    /// A rigid diaphragm: retained node (group 1) and the constrained nodes (group 2).
    internal static readonly Regex DiaphragmLine = new(@"^[ \t]*rigidDiaphragm[ \t]+\d+[ \t]+(\d+)((?:[ \t]+\d+)+)", RegexOptions.Multiline);

    // ---- the choices of the analysis settings and the outputs ----

    internal static readonly string[] TestTypes =
        ["NormDispIncr", "NormUnbalance", "EnergyIncr", "RelativeNormDispIncr", "RelativeNormUnbalance", "RelativeEnergyIncr", "RelativeTotalNormDispIncr"];
    /// <summary>
    /// Each entry is one word or phrase of the script. "Newton -initial" and similar entries carry
    /// their flag inside the same string.
    /// </summary>
    internal static readonly string[] Systems = ["UmfPack", "BandGeneral", "BandSPD", "ProfileSPD", "SparseGeneral", "SparseSYM", "FullGeneral", "Mumps"];
    internal static readonly string[] Numberers = ["RCM", "Plain", "AMD"];
    internal static readonly string[] Handlers = ["Transformation", "Penalty", "Lagrange"];
    internal static readonly string[] Integrators = ["Newmark", "HHT", "TRBDF2", "CentralDifference", "ExplicitDifference"];
    internal static readonly string[] Algorithms =
        ["Newton", "Newton -initial", "ModifiedNewton", "ModifiedNewton -initial", "KrylovNewton", "NewtonLineSearch", "BFGS", "Broyden", "SecantNewton"];
    /// <summary>
    /// ReadOutputSpec drops any recorder whose type is not in this list. The kinds ending in
    /// "Drift" take node pairs rather than ids.
    /// </summary>
    internal static readonly string[] RecorderTypes = ["Node", "Element", "EnvelopeNode", "EnvelopeElement", "Drift", "EnvelopeDrift"];

    /// The groups of the energy balance, in the order the results list them.
    internal static readonly (string Id, string Label)[] EnergyGroups =
    [
        ("frame", "Frame members"), ("brace", "Braces"), ("wall", "Walls"), ("bearing", "Bearings"), ("joint", "Joints"),
        ("hinge", "Hinges"), ("damper", "Dampers"), ("dashpot", "Dashpots"), ("spring", "Springs"),
    ];
}
