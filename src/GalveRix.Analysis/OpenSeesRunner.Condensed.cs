using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The condensed analysis model of a structure of many repeated storeys (Condense) and the state its steps share.
public static partial class OpenSeesRunner
{
    /// <summary>
    /// The result of Condense; Input is the condensed clone of the caller's model.
    /// </summary>
    internal sealed class Condensed
    {
        public JsonObject Input { get; set; } = null!;
        /// <summary>
        /// These are the largest node and element ids of the full model, taken before condensing.
        /// </summary>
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
        public JsonObject input = null!;
        public Condensed result = null!;
        public Dictionary<int, double[]> pos = null!;
        public Dictionary<int, double[]> forces = null!;
        public HashSet<int> keep = null!;
        public HashSet<int> written = null!;
        public Dictionary<int, int> refs = null!;
        public Dictionary<int, int> parent = null!;
        public Dictionary<int, int> sectionOf = null!;
        public JsonArray sections = null!;

        public IEnumerable<JsonNode> ElementsOf(string collection) => (input[collection] as JsonArray ?? new JsonArray()).Select(e => e!);

        /// <summary>
        /// Sums into a six-component vector per node. Only the first three entries of f and m are
        /// read, and a null m leaves the moments unchanged.
        /// </summary>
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
            // Takes a list of devices, or an object whose footings list holds them; null adds
            // nothing.
            foreach (var d in block as JsonArray ?? block?["footings"] as JsonArray ?? new JsonArray())
                foreach (var n in d?["nodes"] as JsonArray ?? new JsonArray()) keep.Add(n!.GetValue<int>());
        }

        public double[] PositionOf(int node) => pos[node];

        public void AddRef(int node) => refs[node] = refs.GetValueOrDefault(node) + 1;

        public bool IsUnreferenced(int node) => !refs.ContainsKey(node);

        /// <summary>
        /// No path compression; a node missing from parent throws.
        /// </summary>
        public int RootOf(int node)
        {
            while (parent[node] != node) node = parent[node];
            return node;
        }

        // The weights of a condensed node over written nodes: a weight on a node condensed away itself (a slab node
        // next to the inner node of a merged beam) goes on through that node's own weights.
        public IEnumerable<(int, double)> ResolveInterp(int key, int depth)
        {
            foreach (var (node, weight) in result.Interp[key])
            {
                // The depth cap of 8 stops the walk on a cycle. A weight still on an unwritten
                // node there is dropped later by KeepsWeight.
                if (written.Contains(node) || depth >= 8 || !result.Interp.ContainsKey(node)) yield return (node, weight);
                else foreach (var (inner, w) in ResolveInterp(node, depth + 1)) yield return (inner, weight * w);
            }
        }

        public bool KeepsWeight((int, double) weight) => written.Contains(weight.Item1) && weight.Item2 != 0;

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

        // A node inside a run of beams: held by two beams alone, the one ending there and the next starting there in
        // line with it, with the same properties.
        public bool IsChainJoint(int node)
        {
            // Requires exactly two beams and exactly two references, so a support, mass, device or
            // any other element at the node stops the run there.
            if (!beamRefs.TryGetValue(node, out var two) || two.Count != 2 || outer.refs.GetValueOrDefault(node) != 2) return false;
            // a is the beam ending at the node, b the one starting there.
            var (a, b) = ElementNodes(two[0])[1] == node ? (two[0], two[1]) : (two[1], two[0]);
            int[] na = ElementNodes(a), nb = ElementNodes(b);
            if (na[1] != node || nb[0] != node) return false;
            double[] u = Sub(outer.pos[na[1]], outer.pos[na[0]]), v = Sub(outer.pos[nb[1]], outer.pos[nb[0]]);
            // The two beams must point the same way and be parallel to within 1e-6 in the sine of
            // the angle between them.
            if (Dot(u, v) <= 0 || Len(Cross(u, v)) > 1e-6 * Len(u) * Len(v)) return false;
            // Everything but id and the node list must match.
            static JsonObject Properties(JsonObject beam)
            {
                var p = (JsonObject)beam.DeepClone();
                p.Remove("id");
                p.Remove("n");
                return p;
            }
            return JsonNode.DeepEquals(Properties(a), Properties(b));
        }

        public bool IsKept(JsonNode? element) => element is not null && !gone.Contains(element.GetValue<int>());
    }

    // A run of beams merged into one element: stations along it from its first node.
    private sealed class RunScope
    {
        public BeamScope outer = null!;
        public double[] origin = null!;
        public double[] axis = null!;

        /// <summary>
        /// Signed projection onto the unit axis from the run's first node.
        /// </summary>
        public double StationOf(int node) => Dot(Sub(outer.outer.pos[node], origin), axis);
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
