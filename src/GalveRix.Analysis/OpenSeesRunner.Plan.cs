using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// What the script builder decided while it wrote the model: the node and element ids, the members with their
// properties, the tags it handed out and the parts the run's parsers read back.
public static partial class OpenSeesRunner
{
    public sealed partial record Member(string Kind, int Id, int[] Nodes, double E, double Nu, double A, double Iy, double Iz,
        double Cy, double Cz, double Eps0, double T, double Zo, double Beta);

    /// <summary>
    /// Everything the later writers and parsers read about the model is kept here, so each field
    /// must be filled before the part of the script that reads it is written.
    /// </summary>
    public sealed class Plan
    {
        public required string Analysis { get; init; }
        public int Ndf { get; init; }
        public List<int> NodeIds { get; init; } = new();
        public List<Member> Members { get; init; } = new();
        public List<int> SupportNodes { get; init; } = new();
        public int Modes { get; init; }
        public Dictionary<int, double[]> Positions { get; init; } = new();

        // The last tags in use: the builder hands out new nodes, elements and materials above them.
        public int LastNode { get; set; }
        public int LastElement { get; set; }
        /// <summary>
        /// The first NewMaterial() returns FirstMaterial (800001). The private setter means only
        /// NewMaterial advances this tag, while LastNode and LastElement may be set directly to the
        /// model's highest ids.
        /// </summary>
        public int LastMaterial { get; private set; } = FirstMaterial - 1;
        /// <summary>
        /// Pre-increment returns the new tag: with LastNode at 120 the call returns 121 and leaves
        /// 121 as the last one in use.
        /// </summary>
        public int NewNode() => ++LastNode;
        public int NewElement() => ++LastElement;
        public int NewMaterial() => ++LastMaterial;

        // Above the tags the scripts fix themselves (the model's materials, 100000+, 450000+, 460000+, 600000+, 950000+i, 999997+).
        private const int FirstMaterial = 800001;

        /// <summary>
        /// Starts out null and must be assigned before the first call.
        /// </summary>
        public Func<int, int> NdfOf { get; set; } = null!;

        // Condensed-away nodes: the written nodes and weights they are interpolated from; beams merged into one element.
        public Dictionary<int, (int, double)[]> Interp { get; } = new();
        public Dictionary<int, (int Member, double, double)> MergedBeams { get; } = new();
        public List<string> Notes { get; } = new();
        public List<string> Warnings { get; } = new();
        public Dictionary<int, double> NodeMass { get; } = new();

        public HashSet<(int, int)>? HingeEnds { get; set; }
        public List<ImkEnd> ImkEnds { get; } = new();
        public bool ImkRigidDefined { get; set; }
        public HashSet<int> Springs { get; } = new();
        public Dictionary<(int, int), int> EndSection { get; } = new();

        public double WallEy { get; set; }
        public double WallEcu { get; set; }
        public JsonArray? WallGauges { get; set; }
        public List<int> WallBase { get; } = new();
        public Dictionary<int, (int Concrete, int Steel, double Fc)> WallPierMaterials { get; } = new();

        // A node copy → the node it copies.
        public Dictionary<int, int> CopyOf { get; } = new();
        /// <summary>
        /// Resolves one level only: a node with no entry is its own original, and a copy of a copy
        /// returns the intermediate copy.
        /// </summary>
        public int Own(int node) => CopyOf.TryGetValue(node, out var original) ? original : node;
        public HashSet<int> Tied { get; } = new();
        public List<(int Node, int Spring)> Joints { get; } = new();
        public HashSet<int> Bearings { get; } = new();
        public HashSet<int> Dashpots { get; } = new();
        public List<List<int>> Piles { get; } = new();
        public Dictionary<int, double> BridgeDelays { get; } = new();
        public bool BridgeMultiSupport { get; set; }

        public double[]? FreeMass { get; set; }
        public PushoverPlan? Pushover { get; set; }
        public TimeHistoryPlan? TimeHistory { get; set; }
        public CollapsePlan? Collapse { get; set; }
        public Dictionary<(int, int), int> Curves { get; } = new();

        // The nodes of the results: the model's nodes, then the condensed-away ones.
        public List<int> OutputNodeIds => [.. NodeIds, .. Interp.Keys];
    }

    public sealed class PushoverPlan
    {
        /// <summary>
        /// Weights of the push direction (Dof) and the other horizontal dof. The recorded control
        /// displacement is ShakeC·u(Dof) + ShakeS·u(other), and each floor's lateral load is split
        /// between the two in the same ratio.
        /// </summary>
        public double ShakeC { get; init; }
        public double ShakeS { get; init; }
        public int ControlNode { get; init; }
        /// <summary>
        /// 1 puts ShakeC along dof 1 and ShakeS along dof 2; any other value swaps them.
        /// </summary>
        public int Dof { get; init; }
        public double Height { get; init; }
        public required List<double> Targets { get; init; }
        public bool Cyclic { get; init; }
        public double Target { get; init; }
        public int Steps { get; init; }
        public required string Pattern { get; init; }
        /// <summary>
        /// Must not be empty: the pushover takes the minimum height over these nodes.
        /// </summary>
        public required List<int> BaseNodes { get; init; }
    }

    // One column-removal scenario of the collapse study (input["collapse"]).
    public sealed class CollapsePlan
    {
        public required string Procedure { get; init; }
        public required JsonNode Scenario { get; init; }
        public string? Name { get; init; }
        public int Node { get; init; }
        public double Limit { get; init; }
        public double Damping { get; init; }
        public double Omega { get; init; }
    }
}
