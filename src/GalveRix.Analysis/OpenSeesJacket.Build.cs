/*
 * Turns a project into a jacket analysis model: it gathers the beam members, walks each pile curve
 * as a chain, splits it finer below the mudline and gives it API soil springs, then adds supports,
 * rigid links, a reference node and, when asked for, lumped masses. Build fills one shared JModel
 * step by step, and the order matters: node positions and the NextNode/NextElem counters must
 * exist before the pile walk, and the finished elements must exist before Masses or SimpleLoads
 * read them. SimpleLoads takes a built model and spreads self-weight the same way Masses does,
 * half of each element to each end.
 */
using static GalveRix.Analysis.OpenSeesRunner;

namespace GalveRix.Analysis;

public static partial class OpenSeesJacket
{
    /// <summary>
    /// The jacket as a model: its nodes and members, and its piles. Below the mudline the piles
    /// are split finer and carry API p-y/t-z/Q-z springs, unless the base is fixed. The model
    /// also holds the supports and rigid links and, when asked for, the masses.
    /// </summary>
    internal static JModel Build(FeaProject p, FeaStudy study, JacketOptions o, bool masses)
    {
        var m = new JModel();
        var nodes = new Dictionary<int, FeaNode>();
        // TryAdd keeps the first node when an id repeats, so a duplicate id does not throw.
        foreach (var n in p.Geometry.Nodes) nodes.TryAdd(n.Id, n);
        // Profiles and materials are looked up by name, and the first entry wins when a name
        // repeats.
        var profiles = p.Profiles.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var materials = p.Materials.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        // Curve ids must be unique, because ToDictionary throws on a repeated key.
        var curves = p.Geometry.Curves.ToDictionary(c => c.Id);
        var off = p.Offshore;
        m.Msl = off?.MslZ ?? 0;
        // Without offshore data the mudline is the lowest node. With data it is MSL minus the
        // depth, so MslZ 0 and WaterDepth 40 give -40.
        m.MudlineZ = off is not null ? off.MslZ - off.WaterDepth : nodes.Values.Min(n => n.Z);

        // A member is a pile only through its curve's offshore Pile flag, so a member without a
        // curve never is one.
        static bool IsPile((FeaElement E, BeamProfile P, FeaCurve? C) l) => l.C?.Offshore?.Pile == true;

        // Kind is chosen in this order: pile, then truss, then fiber for a pipe with positive OD,
        // else elastic. Both end nodes must already be in m.Pos.
        JElem Elem(int id, int source, int i, int j, (FeaElement E, BeamProfile P, FeaCurve? C) l, bool pile) => new JElem
        {
            Id = id,
            Orig = source,
            I = i,
            J = j,
            Kind = pile ? "pile" : l.E.Type == "Truss" ? "truss" : Pipe(l.P).OD > 0 ? "fiber" : "elastic",
            Fy = PushoverTranslator.YieldStrength(materials[l.E.Material].Grade, 355e6),
            Vecxz = Vecxz(m.Pos[i], m.Pos[j], l.C?.Section?.Roll ?? 0),
            Curve = l.C?.Id ?? 0,
            Mat = materials[l.E.Material],
            Prof = l.P,
            Length = Len(Sub(m.Pos[j], m.Pos[i])),
            Radius = Pipe(l.P).OD / 2,
        };

        // The local x-z plane holds the member's local z (MemberAxes): never parallel to the member.
        static double[] Vecxz(double[] a, double[] b, double roll)
        {
            var z = MemberAxes.RolledZ(new V3(a[0], a[1], a[2]), new V3(b[0], b[1], b[2]), roll);
            return new[] { z.X, z.Y, z.Z };
        }

        var members = new List<(FeaElement E, BeamProfile P, FeaCurve? C)>();
        // Cables and elements that reference unknown nodes are dropped. Only the cables get a
        // warning, below.
        foreach (var e in p.Mesh.Elements.Where(e => e.Type != "Cable" && e.Nodes.All(nodes.ContainsKey)))
        {
            var src = e.Source;
            var curve = src is not null && src.Kind == "curve" && curves.TryGetValue(src.Id, out var cv) ? cv : null;
            // The element's own profile takes precedence over the profile of its curve's section.
            var name = e.Profile ?? curve?.Section?.Profile;
            if (name is null || !profiles.TryGetValue(name, out var prof))
                throw new InvalidOperationException($"Element {e.Id} has no profile.");
            if (!materials.ContainsKey(e.Material))
                throw new InvalidOperationException($"Element {e.Id} uses unknown material \"{e.Material}\".");
            members.Add((e, prof, curve));
        }
        if (p.Mesh.Elements.Any(e => e.Type == "Cable"))
            m.Warnings.Add("Cables are left out of the jacket model.");

        if (o.Imperfection > 0)
        {
            // The bow imperfection goes only to non-pile members, through a pushover study that
            // carries nothing but the imperfection. Its notes are kept as warnings under a shorter
            // prefix.
            var lines = members.Where(l => !IsPile(l)).Select(l => new LineMember(l.E, l.P, l.C)).ToList();
            var bow = new FeaStudy
            {
                Id = study.Id,
                Name = study.Name,
                Type = "Pushover",
                Options = new StudyOptions { Imperfection = o.Imperfection },
            };
            var bowNotes = new List<string>();
            PushoverTranslator.Build(p, bow, lines, nodes, bowNotes, true);
            m.Warnings.AddRange(bowNotes.Select(x => x.Replace("Pushover: bow", "Bow")));
        }

        // NodeIds lists every geometry node, but Pos holds only the nodes that members use.
        foreach (var n in p.Geometry.Nodes) m.NodeIds.Add(n.Id);
        var memberNodes = members.SelectMany(l => l.E.Nodes).ToHashSet();
        foreach (var n in memberNodes)
            m.Pos[n] = new[] { nodes[n].X, nodes[n].Y, nodes[n].Z };
        // The counters start at the largest existing id (at least 0) and are pre-incremented, so
        // split nodes and pieces get fresh ids.
        m.NextNode = Math.Max(nodes.Keys.DefaultIfEmpty(0).Max(), 0);
        m.NextElem = Math.Max(p.Mesh.Elements.Select(e => e.Id).DefaultIfEmpty(0).Max(), 0);

        var pileMembers = members.Where(IsPile).ToList();
        var layers = off?.Soil ?? new List<SoilLayer>();
        var cyclic = o.Cyclic ?? off?.SoilCyclic ?? false;
        var general = Math.Max(0, off?.Scour?.General ?? 0);
        var local = Math.Max(0, off?.Scour?.Local ?? 0);

        // IsPile only holds when C is set, so the curve id exists for every group.
        foreach (var pile in pileMembers.GroupBy(l => l.C!.Id))
        {
            var (d, t) = Pipe(pile.First().P);
            // The negated comparison also catches a NaN diameter. Such a pile stays as plain
            // members with no springs.
            if (!(d > 0))
            {
                m.Warnings.Add($"Pile curve {pile.Key}: not a pipe profile, so it has no soil springs.");
                foreach (var l in pile)
                    m.Elems.Add(Elem(l.E.Id, l.E.Id, l.E.Nodes[0], l.E.Nodes[1], l, false));
                continue;
            }

            // Each node maps to the pile elements touching it, so an end of the chain is a node
            // touched once.
            var byNode = new Dictionary<int, List<(FeaElement E, BeamProfile P, FeaCurve? C)>>();
            foreach (var l in pile)
                foreach (var n in l.E.Nodes)
                {
                    if (!byNode.TryGetValue(n, out var list))
                        byNode[n] = list = new List<(FeaElement E, BeamProfile P, FeaCurve? C)>();
                    list.Add(l);
                }
            var ends = byNode.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList();
            // An open chain has exactly two ends. A ring gives 0, a branch 3, and two separate
            // pieces 4.
            if (ends.Count != 2)
            {
                m.Warnings.Add($"Pile curve {pile.Key}: its elements are not one chain, so it has no soil springs.");
                foreach (var l in pile)
                    m.Elems.Add(Elem(l.E.Id, l.E.Id, l.E.Nodes[0], l.E.Nodes[1], l, false));
                continue;
            }

            // Walk the chain from its upper end, splitting the elements finer below the mudline.
            var head = m.Pos[ends[0]][2] >= m.Pos[ends[1]][2] ? ends[0] : ends[1];
            var jp = new JPile { Curve = pile.Key, D = d, T = t };
            var chain = new List<int> { head };
            var used = new HashSet<int>();
            var at = head;
            var first = true;
            while (true)
            {
                // The default tuple has a null E when no unused element is left at this node,
                // which ends the walk.
                var next = byNode[at].FirstOrDefault(l => !used.Contains(l.E.Id));
                if (next.E is null) break;
                used.Add(next.E.Id);
                var other = next.E.Nodes[0] == at ? next.E.Nodes[1] : next.E.Nodes[0];
                var a = m.Pos[at];
                var b = m.Pos[other];
                var len = Len(Sub(b, a));
                // Depth is positive below the mudline and measured at the element's midpoint.
                var depth = m.MudlineZ - (a[2] + b[2]) / 2;
                // Above the mudline the element is kept whole. Within 10 diameters below it,
                // pieces are max(0.5, d) long; deeper, they are max(1, 2d). With d 2, length 7 and
                // depth 5, the size is 2 and there are 4 parts.
                var size = depth < -0.5 ? len : depth < 10 * d ? Math.Max(0.5, d) : Math.Max(1, 2 * d);
                // The 1e-9 keeps an exact multiple from rounding up to an extra part, so length 6
                // with size 2 gives 3 parts.
                var parts = Math.Max(1, (int)Math.Ceiling(len / size - 1e-9));
                var prev = at;
                for (var s = 1; s <= parts; s++)
                {
                    int node;
                    if (s == parts)
                        node = other;
                    else
                    {
                        // Each inner point is a new node placed linearly at fraction s/parts
                        // between a and b.
                        node = ++m.NextNode;
                        var f = (double)s / parts;
                        m.Pos[node] = new[] { a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f, a[2] + (b[2] - a[2]) * f };
                    }
                    // An unsplit element keeps its id. Every split piece gets a new id, and Orig
                    // still points at the source element.
                    var id = s != 1 || parts != 1 ? ++m.NextElem : next.E.Id;
                    var el = Elem(id, next.E.Id, prev, node, next, true);
                    m.Elems.Add(el);
                    if (first)
                    {
                        // HeadElement is the first piece leaving the head node.
                        jp.HeadElement = el.Id;
                        first = false;
                    }
                    chain.Add(node);
                    prev = node;
                }
                at = other;
            }

            jp.Nodes = chain;
            jp.HeadNode = head;
            jp.TipNode = chain[chain.Count - 1];
            // Up is the unit vector from the tip toward the head.
            jp.Up = Unit(Sub(m.Pos[head], m.Pos[jp.TipNode]));
            var mat = materials[pile.First().E.Material];
            jp.Fy = PushoverTranslator.YieldStrength(mat.Grade, 355e6);
            jp.E = mat.E;
            if (!o.FixedBase && layers.Count > 0)
            {
                // Spring depths are measured below the mudline lowered by general scour. Local
                // scour is passed to the spring routine separately.
                var depths = chain.Select(n => (n, m.MudlineZ - general - m.Pos[n][2])).ToList();
                jp.Springs = ApiPileSprings.Springs(layers, depths, d, t, cyclic, local);
                // Tension capacity sums the shaft Tult values. Compression adds the Qult values on
                // top.
                jp.CapT = jp.Springs.Sum(sp => sp.Tult);
                jp.CapC = jp.CapT + jp.Springs.Sum(sp => sp.Qult);
            }
            m.Piles.Add(jp);
        }

        foreach (var l in members.Where(l => !IsPile(l)))
            m.Elems.Add(Elem(l.E.Id, l.E.Id, l.E.Nodes[0], l.E.Nodes[1], l, false));

        if (cyclic && m.Piles.Count > 0)
            m.Warnings.Add("Pile springs: API cyclic p-y curves (storm loading).");

        var fixes = new Dictionary<int, bool[]>();
        foreach (var sup in p.Constraints)
        {
            // Targets without a position are skipped. Several supports on one node are OR-ed
            // degree of freedom by degree of freedom.
            var dofs = ModelTranslator.SupportDofs(sup, m.Warnings);
            foreach (var n in sup.Targets.Where(m.Pos.ContainsKey))
                fixes[n] = fixes.TryGetValue(n, out var had) ? had.Zip(dofs, (x, y) => x | y).ToArray() : dofs;
        }

        // A fixed base clamps each pile at the mudline and drops the pile below it.
        if (o.FixedBase)
            foreach (var pile in m.Piles)
            {
                // The base is the pile node closest to the scoured mudline, clamped in all six
                // degrees of freedom. Any pile piece with a node past it along the chain is
                // removed.
                var baseNode = pile.Nodes.OrderBy(n => Math.Abs(m.Pos[n][2] - (m.MudlineZ - general))).First();
                fixes[baseNode] = new[] { true, true, true, true, true, true };
                var keep = pile.Nodes.TakeWhile(n => n != baseNode).Append(baseNode).ToHashSet();
                m.Elems.RemoveAll(e => e.Kind == "pile" && e.Curve == pile.Curve
                                       && (!keep.Contains(e.I) || !keep.Contains(e.J)));
            }

        m.Fixes = fixes.Select(kv => (kv.Key, kv.Value)).ToList();
        foreach (var rl in p.RigidLinks.Where(r => m.Pos.ContainsKey(r.Master) && m.Pos.ContainsKey(r.Slave)))
            m.Links.Add((rl.Master, rl.Slave));

        // Piles.All is true when there are no piles, so a model with neither fixes nor springs is
        // rejected.
        if (m.Fixes.Count == 0 && m.Piles.All(pl => pl.Springs.Count == 0))
            throw new InvalidOperationException("The structure has no supports: give the piles a soil profile, or add supports.");

        var live = memberNodes.Where(m.Pos.ContainsKey).ToList();
        var zTop = live.Max(n => m.Pos[n][2]);
        var cx = live.Average(n => m.Pos[n][0]);
        var cy = live.Average(n => m.Pos[n][1]);
        // The reference node lies in the top level, within 1e-6 of the highest z, and is the one
        // nearest the plan centroid of all live nodes.
        m.RefNode = live.Where(n => m.Pos[n][2] >= zTop - 1e-6)
            .OrderBy(n => Math.Pow(m.Pos[n][0] - cx, 2) + Math.Pow(m.Pos[n][1] - cy, 2))
            .First();
        // The height is never below 1.
        m.Height = Math.Max(1, zTop - (off is not null ? m.MudlineZ : live.Min(n => m.Pos[n][2])));

        if (masses) Masses(p, study, m);
        return m;
    }


    /// <summary>Masses (kg) on the jacket's nodes: the members' own mass, the water moved with
    /// the submerged members, and the downward point loads.</summary>
    private static void Masses(FeaProject p, FeaStudy study, JModel m)
    {
        var o = p.Offshore;
        var hasSea = o is not null && o.WaterDensity > 0;
        // Without sea data, the density falls back to 1025 and Cm to 1.6.
        var rhoW = hasSea ? o!.WaterDensity : 1025.0;
        var cm = o?.Coefficients?.CmRough is { } cc && cc > 0 ? cc : 1.6;
        var byId = p.Geometry.Curves.ToDictionary(c => c.Id);

        void Add(int node, double mx, double my, double mz)
        {
            // Masses accumulate per node as three translational components.
            m.Mass[node] = m.Mass.TryGetValue(node, out var v)
                ? new[] { v[0] + mx, v[1] + my, v[2] + mz }
                : new[] { mx, my, mz };
        }

        foreach (var l in m.Elems)
        {
            // 1. Every member's own mass, half to each end.
            double mm = l.Mat.Density * l.Prof.A * l.Length / 2;
            Add(l.I, mm, mm, mm);
            Add(l.J, mm, mm, mm);

            // 2. A member below the mean sea level moves water with it: the added mass across its
            //    axis, and the water inside it when it is flooded. Piles and members that are
            //    marked dry are skipped.
            if (o is null || l.Kind == "pile" || l.Radius <= 0) continue;
            // A member whose midpoint is above MSL gets no hydrodynamic mass.
            if ((m.Pos[l.I][2] + m.Pos[l.J][2]) / 2 > m.Msl) continue;
            var hydro = byId.TryGetValue(l.Curve, out var c) ? c.Offshore : null;
            // Only an explicit Wet false skips a member; a curve without offshore data counts as
            // wet.
            if (hydro is { Wet: false }) continue;
            var diameter = l.Radius * 2;
            var d = Unit(Sub(m.Pos[l.J], m.Pos[l.I]));
            // Added mass per end is rhoW (Cm-1) pi D^2/4 L/2. Each direction is scaled by 1 minus
            // the axis component squared, so a vertical member gets none in z and full in x and y.
            var added = rhoW * Math.Max(0, (hydro?.Cm ?? cm) - 1)
                        * Math.PI * diameter * diameter / 4 * l.Length / 2;
            // Flooded water uses the inner diameter D minus twice the wall and counts equally in
            // every direction.
            var inside = hydro?.Flooded == true
                ? rhoW * Math.PI * Math.Pow(Math.Max(0, diameter - 2 * Pipe(l.Prof).Wall), 2) / 4
                  * l.Length / 2
                : 0;
            foreach (var n in new[] { l.I, l.J })
                Add(n, added * (1 - d[0] * d[0]) + inside, added * (1 - d[1] * d[1]) + inside,
                    added * (1 - d[2] * d[2]) + inside);
        }

        // 3. Downward point forces in the requested load cases travel with the structure: their
        //    weight over g, the same in every direction.
        var notes = new List<string>();
        foreach (var ld in LoadCases.Combine(p.Loads, study.Options?.LoadCases, notes, p.LoadCases))
        {
            if (ld.Type != "Force")
            {
                if (ld.Type is "Distributed" or "Pressure" or "Area")
                    m.Warnings.Add($"Masses: the {ld.Type.ToLowerInvariant()} load {ld.Id} is not taken as mass (only point loads and the self-weight are).");
                continue;
            }
            var q = Unit(ld.Direction);
            // A negative z share means the force points down. Upward and horizontal forces add no
            // mass.
            var f = ld.Magnitude * q[2];                              // downward share
            if (f >= 0) continue;
            var hit = ld.Targets.Where(m.Pos.ContainsKey).ToList();
            if (hit.Count == 0) continue;
            // The mass is the downward force over SelfWeightGravity, divided among the nodes found
            // when the magnitude is a total.
            var total = -f / LoadCases.SelfWeightGravity / (ld.IsTotal ? hit.Count : 1);
            foreach (var n in hit) Add(n, total, total, total);
        }
    }

    /// <summary>
    /// Nodal loads as plain numbers: the members' self-weight under the gravity loads, and the
    /// point forces and moments of the requested load cases.
    /// </summary>
    internal static NodalLoads SimpleLoads(FeaProject p, FeaStudy study, JModel m)
    {
        var l = new NodalLoads();
        var notes = new List<string>();
        var cases = LoadCases.Combine(p.Loads, study.Options?.LoadCases, notes, p.LoadCases);

        // Every gravity case adds its unit direction times its magnitude, so two downward cases of
        // g sum to 2g down.
        var gravity = cases.Where(x => x.Type == "Gravity")
            .Select(x => Scale(Unit(x.Direction), x.Magnitude))
            .Aggregate(new[] { 0.0, 0.0, 0.0 },
                (a, b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] });
        foreach (var e in m.Elems)
        {
            // Self-weight goes half to each end of every element, split pile pieces included.
            var w = e.Mat.Density * e.Prof.A * e.Length / 2;
            l.Add(e.I, Scale(gravity, w));
            l.Add(e.J, Scale(gravity, w));
        }
        foreach (var ld in cases.Where(x => x.Type is "Force" or "Moment"))
        {
            var hit = ld.Targets.Where(m.Pos.ContainsKey).ToList();
            if (hit.Count == 0) continue;
            // A total magnitude is shared equally among the targets present in the model.
            var u = Scale(Unit(ld.Direction), ld.Magnitude / (ld.IsTotal ? hit.Count : 1));
            foreach (var n in hit)
                l.Add(n, ld.Type == "Force" ? new[] { u[0], u[1], u[2] }
                                            : new[] { 0.0, 0.0, 0.0, u[0], u[1], u[2] });
        }
        return l;
    }
}
