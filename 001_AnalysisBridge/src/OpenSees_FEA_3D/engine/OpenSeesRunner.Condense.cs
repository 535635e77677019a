using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The condensed analysis model of a structure of many repeated storeys (Condense) and the state its steps share.
public static partial class OpenSeesRunner
{
    internal sealed class Condensed
    {
        public JsonObject Input { get; set; } = null!;
        public int MaxNode { get; set; }
        public int MaxElement { get; set; }
        // A condensed-away node → the written nodes and weights its results are interpolated from.
        public Dictionary<int, (int, double)[]> Interp { get; } = new();
        // A beam merged away → the element it went into and its span along that element (from, to, as fractions).
        public Dictionary<int, (int Member, double, double)> MergedBeams { get; } = new();
        public List<string> Notes { get; } = new();
        // The rigid floors: their level and their nodes.
        public List<(double Z, List<int> Nodes)> Diaphragms { get; } = new();
    }

    private sealed class CondenseScope
    {
        public bool hinged;
        public JsonObject inp = null!;
        public Condensed res = null!;
        public Dictionary<int, double[]> pos = null!;
        public Dictionary<int, double[]> forces = null!;
        public HashSet<int> keep = null!;
        public HashSet<int> written = null!;
        public Dictionary<int, int> refs = null!;
        public Dictionary<int, int> parent = null!;
        public Dictionary<int, int> fiberOf = null!;
        public JsonArray secs = null!;

        public IEnumerable<JsonNode> ElementsOf(string collection) => (inp[collection] as JsonArray ?? new JsonArray()).Select(e => e!);

        public void AddForce(int node, double[] f, double[]? m)
        {
            if (!forces.TryGetValue(node, out var sum)) forces[node] = sum = new double[6];
            for (int k = 0; k < 3; k++)
            {
                sum[k] += f[k];
                if (m != null) sum[3 + k] += m[k];
            }
        }

        // The nodes of the devices (a list of devices) or of the soil springs (their footings) stay in the model.
        public void KeepDevices(JsonNode? block)
        {
            foreach (var d in block as JsonArray ?? block?["footings"] as JsonArray ?? new JsonArray())
                foreach (var n in d?["nodes"] as JsonArray ?? new JsonArray()) keep.Add(n!.GetValue<int>());
        }

        public double[] PositionOf(int node) => pos[node];

        public void AddRef(int node) => refs[node] = refs.GetValueOrDefault(node) + 1;

        public bool IsUnreferenced(int node) => !refs.ContainsKey(node);

        public int RootOf(int node)
        {
            while (parent[node] != node) node = parent[node];
            return node;
        }

        public IEnumerable<(int, double)> ResolveInterp(int key, int depth) =>
            throw new NotImplementedException("frame pushover: CondenseScope.ResolveInterp is filled by the issue on frame pushover");

        public bool KeepsWeight((int, double) weight) =>
            throw new NotImplementedException("frame pushover: CondenseScope.KeepsWeight is filled by the issue on frame pushover");

        public bool IsFoldedAway(int node) => !written.Contains(node);

        public bool IsWrittenNode((int id, double[] p) node) => written.Contains(node.id);

        public bool IsWrittenForce(KeyValuePair<int, double[]> force) => written.Contains(force.Key);

        public bool IsWrittenRef(JsonNode? node) => node is not null && written.Contains(node.GetValue<int>());
    }

    // The inverse-distance weights of a condensed node over the nodes left around it.
    private sealed class InterpScope
    {
        public CondenseScope outer = null!;
        public double[] p = null!;
        public double sum;

        public (int node, double dist) DistanceTo(int node) => (node, Len(Sub(outer.pos[node], p)));

        public (int, double) Weight((int node, double dist) near) => (near.node, 1 / near.dist / sum);
    }

    private sealed class BeamScope
    {
        public CondenseScope outer = null!;
        public Dictionary<int, List<JsonObject>> beamRefs = null!;
        public HashSet<int> gone = null!;

        public bool IsChainJoint(int node) =>
            throw new NotImplementedException("frame pushover: BeamScope.IsChainJoint is filled by the issue on frame pushover");

        public bool IsKept(JsonNode? element) => element is not null && !gone.Contains(element.GetValue<int>());
    }

    // A run of beams merged into one element: stations along it from its first node.
    private sealed class RunScope
    {
        public BeamScope outer = null!;
        public double[] a0 = null!;
        public double[] x = null!;

        public double StationOf(int node) => Dot(Sub(outer.outer.pos[node], a0), x);
    }

    // The slabs of one floor joined into groups (union-find).
    private sealed class FloorScope
    {
        public Dictionary<int, int> up = null!;

        public int RootOf(int node)
        {
            while (up.TryGetValue(node, out var above)) node = above;
            return node;
        }
    }
}
