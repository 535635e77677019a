/*
 * Builds one OpenSees Tcl script and a matching Plan from a JSON study, and rejects studies and
 * model features this solver does not take before any script is written. The input may first be
 * condensed. It is then parsed into nodes, materials, elements, supports and links, and the script
 * is written in a fixed order: nodes, supports, materials and sections, elements, links, floors,
 * masses, loads, extra supports, then the analysis commands that print results to the result file.
 * Gravity, point forces and self weight collect in one per-node load table, which is written as a
 * single load pattern after all elements. The support list grows as spring, device and bridge
 * parts are added, and the Plan's support nodes are rebuilt from it each time. New node, element
 * and material tags come from the Plan, which starts above the highest ids in the input.
 * Everything is wrapped in a Tcl catch, so any failure prints FEA_ERROR instead of FEA_DONE.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Globalization;

namespace GalveRix.Analysis;

// The OpenSees solver chain: the study becomes an OpenSees Tcl script. The results are written line by line to the
// result file, and the script reports FEA_VERSION, FEA_DONE or FEA_ERROR on stdout. Beams are elasticBeamColumn
// elements (fibre-section elements in the frame studies), bars are truss elements, shells are ShellDKGT / ShellMITC4,
// supports are fix commands, and the results are read back with nodeDisp, nodeReaction, eleResponse and
// nodeEigenvector. Cables are corotTruss elements with next to no compression stiffness.
public static partial class OpenSeesRunner
{
    /// <summary>
    /// Returns the script text and the Plan that reads its output. Only the file name of resultFile
    /// goes into the script, and analysis selects both the element choices and the closing analysis
    /// block.
    /// </summary>
    static (string Script, Plan Plan) BuildScriptFor(JsonObject input, string resultFile, string analysis)
    {
        // A structure of many repeated storeys is condensed first; the condensation lists carry through to the plan.
        var condensed = Condense(input, analysis);
        // When the structure is condensed, the rest of the method works on the condensed input,
        // and the condensed record is kept for the interpolation lists and the floor diaphragms
        // written later.
        if (condensed != null) input = condensed.Input;

        // Static and modal pass this check directly, and the linear family and the frame studies
        // pass through their helpers. Any other name throws before anything is built.
        bool isLinearStudy = analysis is "static" or "modal";
        if (!isLinearStudy && !IsLinearFamily(analysis) && !IsFrameAnalysis(analysis))
            throw new NotSupportedException(
                "The OpenSees solver runs Static, Modal, Dynamic, Spectrum, Nonlinear, Frame Pushover, Frame Time History and Frame Collapse studies only, not " + analysis + ".");

        // Any offshore entry, whatever it holds, stops the OpenSees build.
        if (input["offshore"] is not null)
            throw new NotSupportedException(
                "The OpenSees solver does not handle offshore models (waves, currents, floating bodies, mooring lines). Use Project Chrono for them.");

        // A "pushover" key is always rejected here; only the wording of the message depends on
        // whether the study is Dynamic.
        if (input["pushover"] is not null)
            throw new NotSupportedException((analysis == "dynamic")
                ? "The OpenSees solver does not take the Dynamic study's plastic hinges. Use Project Chrono for them, or the Frame Time History study (fibre sections) on OpenSees."
                : "The OpenSees solver does not run Chrono's pushover (plastic hinges). Use Project Chrono for it, or the Frame Pushover study (fibre sections) on OpenSees.");

        // Cables are tension-only corotational trusses, taken in Static and Nonlinear studies only.
        var cables = ((input["cables"] as JsonArray) ?? []).Select(c => c!.AsObject()).ToList();
        // Cables are checked before the model is read, so a modal, dynamic or spectrum study with
        // even one cable never reaches script writing.
        if (cables.Count > 0 && analysis is not ("static" or "nonlinear"))
            throw new NotSupportedException(
                "The OpenSees solver takes cables in Static and Nonlinear studies only (tension-only lines solved with large displacements). Use Project Chrono for the modal, dynamic or spectrum study.");

        // --- the model ---
        var nodeArray = (input["nodes"] as JsonArray) ?? [];
        // Each node must carry an integer id and a position p. A missing id throws when GetValue
        // is reached on a null node.
        var nodes = nodeArray.Select(n => (Id: n!["id"]!.GetValue<int>(), P: Vec(n!["p"]))).ToList();
        // ToDictionary throws on a duplicate node id, so ids must be unique. The same dictionary
        // later receives positions for generated ground nodes.
        var pos = nodes.ToDictionary(n => n.Id, n => n.P);
        var materialArray = (input["materials"] as JsonArray) ?? [];
        // Elements refer to materials by zero-based index into this list, while the script tags
        // each material as index + 1. Missing values default to E = 0, nu = 0.3 and density = 0.
        var mats = materialArray.Select(m => (E: Num(m!["E"], 0), Nu: Num(m!["nu"], 0.3), D: Num(m!["density"], 0))).ToList();
        var beams = ((input["beams"] as JsonArray) ?? []).Select(b => b!.AsObject()).ToList();
        var bars = ((input["bars"] as JsonArray) ?? []).Select(b => b!.AsObject()).ToList();
        var shells = ((input["shells"] as JsonArray) ?? []).Select(b => b!.AsObject()).ToList();
        var tetras = ((input["tetras"] as JsonArray) ?? []).Select(b => b!.AsObject()).ToList();
        var hexas = ((input["hexas"] as JsonArray) ?? []).Select(b => b!.AsObject()).ToList();
        var supports = (input["supports"] as JsonArray) ?? [];
        // Any nonzero entry in a support's fix array marks that DOF as fixed. The array may be
        // shorter than six entries, and the later merge reads only the entries present.
        var sups = supports.Select(s => (Node: s!["node"]!.GetValue<int>(),
            Fix: s!["fix"]!.AsArray().Select(x => x!.GetValue<int>() != 0).ToArray())).ToList();

        // A bridge study takes some bars out of the model; its own parts are written further down.
        var bridgePlan = IsFrameAnalysis(analysis) ? BridgeOf(input) : null;
        // The bar loop skips the ids in this set; the bridge's own replacement parts are written
        // after the loads.
        var droppedBars = BridgeDroppedBars(bridgePlan);

        // In a frame study the supports on soil springs are written as springs, not as fixes.
        var soil = IsFrameAnalysis(analysis) ? input["framePushover"]?["soil"] : null;
        // Supports on soil springs leave the ordinary support list here and return later through
        // WriteSoilSprings.
        var springNodes = SpringNodes(soil);
        if (springNodes.Count > 0)
            sups = sups.Where(s => !springNodes.Contains(s.Node)).ToList();

        // In a frame study the bearing nodes lose their fixes and springs; the devices are written further down.
        if (IsFrameAnalysis(analysis))
        {
            // Bearing nodes lose both their plain fixes and their soil springs, so only the
            // devices written after the loads hold them.
            var isolated = BearingNodes(input);
            sups = sups.Where(s => !isolated.Contains(s.Node)).ToList();
            springNodes.ExceptWith(isolated);
        }

        // A rigid link ties the DOFs flagged in f; with an axis and a stiffness it is a rotational spring about that axis.
        var rigidLinks = ((input["rigidLinks"] as JsonArray) ?? [])
            .Select(l => (A: l!["master"]!.GetValue<int>(), B: l!["slave"]!.GetValue<int>(),
                F: (l!["fix"] as JsonArray ?? []).Select(x => Num(x, 0) > 0).ToArray(),
                Axis: l!["spring"]?["axis"] is JsonArray ax ? ax.Select(x => Num(x, 0)).ToArray() : null,
                K: Num(l!["spring"]?["k"], 0))).ToList();

        // framed means the model has rotational DOFs that matter, so rigid links can use rigidLink
        // beam and free rotations must be dealt with.
        bool framed = beams.Count + shells.Count > 0;
        int solidCount = tetras.Count + hexas.Count;
        // mixed marks a model with both six-DOF elements and solids, where the builder has to
        // switch between six and three DOFs.
        bool mixed = beams.Count + shells.Count > 0 && tetras.Count + hexas.Count > 0;
        // A model with only bars, cables and solids is built with three DOFs per node; any beam or
        // shell makes every non-solid node six-DOF.
        int ndf = (beams.Count + shells.Count) > 0 ? 6 : 3;
        // Modes is at least 1 and defaults to 6. LastNode and LastElement start at the highest ids
        // in the input, or 0 when a list is empty, and the Plan's later tag requests are counted
        // from them.
        var plan = new Plan
        {
            Analysis = analysis, Ndf = ndf,
            NodeIds = nodes.Select(n => n.Id).ToList(),
            Members = new List<Member>(),
            SupportNodes = sups.Select(s => s.Node).Distinct().ToList(),
            Modes = Math.Max(1, input["options"]?["modes"]?.GetValue<int>() ?? 6),
            Positions = pos,
            LastNode = nodes.Count == 0 ? 0 : nodes.Max(n => n.Id),
            LastElement = new[] { beams, bars, shells, tetras, hexas, cables }
                .SelectMany(l => l).Select(e => e!["id"]!.GetValue<int>()).DefaultIfEmpty(0).Max(),
        };
        // The condensation records are copied into the Plan so results can be spread back to the
        // removed storeys.
        if (condensed != null)
        {
            foreach (var (fl, list) in condensed.Interp) plan.Interp[fl] = list;
            foreach (var (li, rec) in condensed.MergedBeams) plan.MergedBeams[li] = rec;
            plan.Notes.AddRange(condensed.Notes);
            // Condensation may have created nodes and elements above the input's highest ids, so
            // both counters are raised to cover them.
            plan.LastNode = Math.Max(plan.LastNode, condensed.MaxNode);
            plan.LastElement = Math.Max(plan.LastElement, condensed.MaxElement);
        }

        var lines = new StringBuilder();
        lines.AppendLine("# GalveRix → OpenSees (generated). SI units.");
        // This opens a Tcl catch that the closing lines complete, so any error raised inside the
        // script becomes one FEA_ERROR line and exit code 1.
        lines.AppendLine("if {[catch {");
        lines.AppendLine("puts \"FEA_VERSION [version]\"");
        lines.AppendLine("wipe");
        lines.AppendLine($"model BasicBuilder -ndm 3 -ndf {ndf}");
        // Beam and shell nodes start the structural set; these are the nodes whose rotations have
        // stiffness.
        var structuralNodes = new HashSet<int>(beams.Concat(shells).SelectMany(e => e!["n"]!.AsArray().Select(n => n!.GetValue<int>())));
        // The structural (six-DOF) nodes: a link that ties rotations carries the structure over to its other end.
        if (framed)
        {
            // The set grows to a fixed point. If link 1 ties structural node 10 to node 20 with a
            // rotation flag, node 20 joins, and a link from 20 to 30 is then picked up on the next
            // pass.
            bool grew;
            do
            {
                grew = false;
                foreach (var j in rigidLinks)
                {
                    // A link counts only when exactly one of its ends is already structural and at
                    // least one rotational flag (index 3 to 5) is set; translation-only links do
                    // not carry rotations across.
                    if (structuralNodes.Contains(j.A) != structuralNodes.Contains(j.B) && j.F.Skip(3).Any(f => f))
                    { structuralNodes.Add(j.A); structuralNodes.Add(j.B); grew = true; }
                }
            } while (grew);
        }
        // Nodes touched by no element and no link get every DOF fixed further down, so they cannot
        // leave the stiffness matrix singular.
        var elementNodes = new HashSet<int>(new[] { beams, bars, shells, tetras, hexas, cables }.SelectMany(l => l)
            .SelectMany(e => e!["n"]!.AsArray().Select(n => n!.GetValue<int>())));
        foreach (var j in rigidLinks) { elementNodes.Add(j.A); elementNodes.Add(j.B); }
        // Link slave nodes get their rotations from the link, so they keep their rotations free
        // even when no beam touches them.
        var tiedNodes = new HashSet<int>(rigidLinks.Select(l => l.B));
        var solidNodes = new HashSet<int>(tetras.Concat(hexas).SelectMany(e => e!["n"]!.AsArray().Select(n => n!.GetValue<int>())));
        var frameNodes = new HashSet<int>(beams.Concat(bars).Concat(shells).Concat(cables).SelectMany(e => e!["n"]!.AsArray().Select(n => n!.GetValue<int>())));
        foreach (var j in rigidLinks) { frameNodes.Add(j.A); frameNodes.Add(j.B); }

        // In a mixed model the nodes of the solids alone have three DOFs; a node shared with the frame gets a
        // three-DOF copy for the solids, tied to it in the translations.
        var solidOnly = mixed ? solidNodes.Where(n => !frameNodes.Contains(n)).ToHashSet() : new HashSet<int>();
        var solidCopy = new Dictionary<int, int>();
        // Gives the DOF count of any node. It is read by fixes, masses and loads, and it is passed
        // to the Plan so results are read with the right width.
        int NdfOf(int id) => solidOnly.Contains(id) ? 3 : ndf;
        // Gives the node a solid element connects to: the three-DOF copy of a shared node when one
        // exists, otherwise the node itself.
        int SolidNode(int n) => solidCopy.TryGetValue(n, out var copy) ? copy : n;
        plan.NdfOf = NdfOf;
        // Nodes are written at the main DOF count first, which is the only node block in a model
        // that is not mixed.
        foreach (var (id, xyz) in nodes.Where(n => !solidOnly.Contains(n.Id)))
            lines.AppendLine($"node {id} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}");
        if (mixed)
        {
            // Solid-only nodes and the copies of shared nodes are written under a three-DOF
            // builder. The builder goes back to six DOFs before equalDOF, which ties each shared
            // node's three translations to its copy.
            lines.AppendLine("model BasicBuilder -ndm 3 -ndf 3");
            foreach (var (id, xyz) in nodes.Where(n => solidOnly.Contains(n.Id)))
                lines.AppendLine($"node {id} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}");
            foreach (var (id, xyz) in nodes.Where(n => solidNodes.Contains(n.Id) && !solidOnly.Contains(n.Id)))
            {
                int copy = plan.NewNode();
                solidCopy[id] = copy;
                lines.AppendLine($"node {copy} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}");
            }
            lines.AppendLine("model BasicBuilder -ndm 3 -ndf 6");
            foreach (var (node, copy) in solidCopy)
                lines.AppendLine($"equalDOF {node} {copy} 1 2 3");
        }

        // --- the supports ---
        var fixes = new Dictionary<int, bool[]>();
        foreach (var (node, fix) in sups)
        {
            var f = fixes.TryGetValue(node, out var had) ? had : new bool[6];
            for (int k = 0; k < 6 && k < fix.Length; k++) f[k] |= fix[k];
            fixes[node] = f;
        }
        // A fully rigid link's retained node cannot take a partial fix under the transformation handler: it is
        // held by a stiff zero-length spring to a fixed ground node instead.
        var heldNodes = new HashSet<int>(!framed ? Array.Empty<int>()
            : rigidLinks.Where(l => l.F.Length >= 6 && l.F.Take(6).All(x => x)).Select(l => l.A));
        // The stiff spring material is created on first use and shared by every held node after
        // that.
        int heldMat = 0;
        foreach (var (id, xyz) in nodes)
        {
            bool[] f = fixes.TryGetValue(id, out var had) ? had : new bool[6];
            // Orphan nodes are fully fixed. In a framed model a node that only bars, cables or
            // solids touch, and that no link ties, has its rotations fixed because nothing gives
            // them stiffness.
            if (!elementNodes.Contains(id)) Array.Fill(f, true);
            else if (framed && !structuralNodes.Contains(id) && !tiedNodes.Contains(id)) f[3] = f[4] = f[5] = true;
            // A node with no fixed DOF within its own DOF count gets no fix command. A solid-only
            // node is checked on its three translations only.
            if (!f.Take(NdfOf(id)).Any(x => x)) continue;
            // A held node that is fully fixed takes an ordinary fix; only a partial fix is routed
            // to a ground node.
            if (heldNodes.Contains(id) && !f.Take(ndf).All(x => x))
            {
                if (heldMat == 0)
                {
                    heldMat = plan.NewMaterial();
                    lines.AppendLine($"uniaxialMaterial Elastic {heldMat} 1.0e14");
                }
                int ground = plan.NewNode();
                // Only the fixed directions get springs. For flags {1,1,1,0,0,0} the element reads
                // "-mat m m m -dir 1 2 3", with the material repeated once per direction and
                // directions numbered from 1.
                var dirs = Enumerable.Range(0, ndf).Where(i => f[i]).ToList();
                lines.AppendLine($"node {ground} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}\nfix {ground} {string.Join(' ', Enumerable.Repeat(1, ndf))}");
                lines.AppendLine($"element zeroLength {plan.NewElement()} {ground} {id} -mat {string.Join(' ', dirs.Select(i => heldMat))} -dir {string.Join(' ', dirs.Select(i => i + 1))}");
                // The ground node joins the supports with the held node's flags, so reactions are
                // read at the ground instead of at the linked node.
                pos[ground] = xyz;
                sups.Add((ground, f.ToArray()));
                plan.SupportNodes.Add(ground);
                continue;
            }
            // The fix list is cut to the node's own DOF count, so a solid-only node gets three
            // flags while frame nodes get ndf.
            lines.AppendLine($"fix {id} {string.Join(' ', f.Take(NdfOf(id)).Select(x => x ? 1 : 0))}");
        }
        if (springNodes.Count > 0)
        {
            // Soil springs add their own support nodes, and the Plan's support list is rebuilt
            // from the grown list without duplicates.
            sups.AddRange(WriteSoilSprings(lines, plan, soil, pos, springNodes));
            plan.SupportNodes.Clear();
            plan.SupportNodes.AddRange(sups.Select(s => s.Node).Distinct());
        }

        // --- mass and geometry ---
        var massSettings = input["openSees"]?["mass"];
        // Element mass in a frame time history is used only when the mass source is "elements";
        // otherwise frame studies carry no element mass.
        bool elementMass = analysis == "frametimehistory" && massSettings?["source"]?.GetValue<string>() == "elements";
        bool massed = analysis is "modal" or "dynamic" or "spectrum";
        bool consistentMass = (massed || elementMass) && (massSettings?["consistent"]?.GetValue<bool>() ?? false);
        // Returns the material density only when masses are needed and zero otherwise, so a static
        // or pushover model writes massless sections and elements.
        double MassDensity(double rho) => massed || elementMass ? rho : 0;
        void AddMass(int[] ids, double mass)
        {
            // Each element's mass is split equally among its nodes; a bar of 10 kg adds 5 kg to
            // each end. The mass goes to the Plan, not to mass commands in this method.
            foreach (var n in ids) plan.NodeMass[n] = plan.NodeMass.GetValueOrDefault(n) + mass / ids.Length;
        }

        // Only a static study can choose its geometry, and a nonlinear study is always
        // corotational.
        string? geometry = analysis == "static" ? input["openSees"]?["static"]?["geometry"]?.GetValue<string>()
            : analysis == "nonlinear" ? "corotational" : null;
        // Cables need large displacements, so a static study with cables keeps P-Delta when asked
        // for and otherwise becomes corotational.
        if (cables.Count > 0 && geometry is not ("pdelta" or "corotational")) geometry = "corotational";
        string transf = geometry switch { "pdelta" => "PDelta", "corotational" => "Corotational", _ => "Linear" };

        for (int i = 0; i < mats.Count; i++)
        {
            // Material tags are index + 1. Solid materials are written only when solids exist, and
            // they carry density only when masses are needed.
            lines.AppendLine($"uniaxialMaterial Elastic {i + 1} {D(mats[i].E)}");
            if (solidCount > 0)
                lines.AppendLine($"nDMaterial ElasticIsotropic {i + 1} {D(mats[i].E)} {D(mats[i].Nu)} {D(MassDensity(mats[i].D))}");
        }

        var gravity = input["gravity"] as JsonArray;
        // Gravity stays null for studies outside these families, which switches off every
        // self-weight load below.
        double[]? gravityVec = gravity != null && (analysis == "static" || IsLinearFamily(analysis) || IsFrameAnalysis(analysis)) ? Vec(gravity) : null;
        var loads = new Dictionary<int, double[]>();
        // Forces go in entries 0 to 2 and moments in 3 to 5; a null moment leaves the rotational
        // entries as they are. Repeated calls on a node add up.
        void AddLoad(int node, double[] f, double[]? m)
        {
            if (!loads.TryGetValue(node, out var l)) loads[node] = l = new double[6];
            for (int k = 0; k < 3; k++)
            {
                l[k] += f[k];
                if (m != null) l[3 + k] += m[k];
            }
        }

        // Each beam gets its own transformation tag, starting at 1.
        int transfTag = 0;
        var rotaryMass = new Dictionary<int, double[]>();
        bool slipMat = false;
        int beamRigidMat = 0;
        var sectionOf = new Dictionary<int, int>();
        var fibers = new List<FiberWatch>();
        var hinges = input["framePushover"]?["hinges"] as JsonObject;
        bool hinged = hinges != null;
        bool imk = ImkMode(input);
        var plasticLength = input["framePushover"]?["plasticLength"] as JsonObject;
        // HingeEnds lists the (beam id, end) pairs with a positive plastic length. For example
        // {"12":[0.3,0]} gives only (12,0). Keys are parsed as invariant integers.
        if (plasticLength != null && plasticLength.Count > 0)
            plan.HingeEnds = plasticLength
                .SelectMany(kv => ((kv.Value as JsonArray) ?? []).Select((v, e) => (Beam: int.Parse(kv.Key, CultureInfo.InvariantCulture), End: e, L: Num(v, 0))))
                .Where(x => x.L > 0).Select(x => (x.Beam, x.End)).ToHashSet();

        // --- the frame sections ---
        if (IsFrameAnalysis(analysis))
        {
            // Each section lists the element ids it covers, and a later section overwrites an
            // earlier one for the same element.
            var sections = (input["framePushover"]?["sections"] as JsonArray) ?? [];
            if (!framed) throw new NotSupportedException("A frame pushover needs beam elements.");
            for (int si = 0; si < sections.Count; si++)
            {
                var section = sections[si]!;
                foreach (var el in (section["elements"] as JsonArray) ?? [])
                    sectionOf[el!.GetValue<int>()] = si;
                using (UseSectionParameters(section))
                    fibers.Add(WriteFiberSection(lines, section, si, hinged, input["openSees"]?["members"]));
            }
            // A frame study needs at least one assigned section or a wall panel, otherwise nothing
            // nonlinear would be built.
            if (sectionOf.Count == 0 && WallPanelsOf(input).Count == 0)
                throw new NotSupportedException("The frame pushover found no RC member with bars, steel member or wall pier: design the beams and columns, or the walls, first.");
        }
        // Maps a (beam id, end) pair to a joint node that replaces the beam's own end node in the
        // element. Masses and loads still use the original nodes.
        var jointNodes = WriteJoints(lines, plan, input, beams, pos, sectionOf);
        var memberSettings = MembersOf(input);
        // Tag counter passed by reference to the buckling-brace writer, so successive braces
        // continue from the tags that earlier ones used.
        int braceTag = 500000;

        // --- the beams ---
        foreach (var b in beams)
        {
            var bn = b["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            var mat = mats[b["mat"]!.GetValue<int>()];
            var p0 = pos[bn[0]];
            var axis = Sub(pos[bn[1]], p0);
            double len = Len(axis);
            // ux is the unit member axis from the first node to the second, and it drives
            // orientation, column detection and offsets.
            var ux = Scale(axis, 1 / len);
            var vecxz = b["up"] != null ? Vec(b["up"]) : new double[] { 0, 0, 1 };
            // An up vector parallel to the member, such as the default Z for a vertical column,
            // gives no local plane, so global X is used instead.
            if (Len(Sub(vecxz, Scale(ux, Dot(vecxz, ux)))) < 1e-6) vecxz = new double[] { 1, 0, 0 };
            double beta = Num(b["beta"], 0);
            // The local plane is rotated by beta about the member axis. perp is the unit up vector
            // with its axial part removed, and the new vector is cos β·perp − sin β·(perp × ux);
            // beta = 0 leaves it unchanged.
            if (beta != 0)
            {
                var perp = Sub(vecxz, Scale(ux, Dot(vecxz, ux)));
                perp = Scale(perp, 1 / Len(perp));
                vecxz = Add(Scale(Cross(perp, ux), -Math.Sin(beta)), Scale(perp, Math.Cos(beta)));
            }
            double A = Num(b["A"], 0), Iy = Num(b["Iy"], 0), Iz = Num(b["Iz"], 0);
            // Shear modulus from isotropic elasticity: E = 210e9 and nu = 0.3 give G ≈ 80.8e9.
            double G = mat.E / (2 * (1 + mat.Nu));
            int id = b["id"]!.GetValue<int>();
            string idKey = id.ToString(CultureInfo.InvariantCulture);
            transfTag++;
            var ends = new[]
            {
                jointNodes.TryGetValue((id, 0), out var j0) ? j0 : bn[0],
                jointNodes.TryGetValue((id, 1), out var j1) ? j1 : bn[1],
            };
            // Rotary mass is ρ(Iy+Iz)L/2 per end, projected onto the global axes by ux_k². A beam
            // along X adds only to rotation about X; a skew beam spreads it over several axes.
            if (massed && mat.D > 0)
                foreach (var n in bn)
                {
                    if (!rotaryMass.TryGetValue(n, out var r)) rotaryMass[n] = r = new double[3];
                    for (int k = 0; k < 3; k++) r[k] += mat.D * (Iy + Iz) * len / 2 * ux[k] * ux[k];
                }
            var offset = b["off"] != null ? Vec(b["off"]) : null;
            // The same offset is applied at both ends of the element.
            string offsetArgs = offset == null ? "" : $" -jntOffset {D(offset[0])} {D(offset[1])} {D(offset[2])} {D(offset[0])} {D(offset[1])} {D(offset[2])}";
            var member = new Member("Beam", id, bn, mat.E, mat.Nu, A, Iy, Iz, Num(b["cy"], 0), Num(b["cz"], 0), Num(b["eps0"], 0), 0, 0, beta);

            // The self weight as end forces with the fixed-end moments and the moments of the offset.
            void AddBeamGravity()
            {
                var w = Scale(gravityVec!, mat.D * A);
                var fem = Scale(Cross(ux, w), len * len / 12);
                var ecc = offset == null ? new double[3] : Cross(offset, Scale(w, len / 2));
                AddLoad(bn[0], Scale(w, len / 2), Add(fem, ecc));
                AddLoad(bn[1], Scale(w, len / 2), Add(Scale(fem, -1), ecc));
            }

            // Only beams assigned to a frame section take this branch. Every other beam, in any
            // study, falls through to the elastic element further down.
            if (sectionOf.TryGetValue(id, out var si))
            {
                var section = input["framePushover"]!["sections"]![si]!;
                using (UseSectionParameters(section))
                {
                    // A member is treated as a column when its axis is within about 45.6° of
                    // vertical (|ux_z| > 0.7).
                    bool column = Math.Abs(ux[2]) > 0.7;
                    var rigid = input["framePushover"]?["rigid"]?[idKey] as JsonArray;
                    double rigidI = rigid != null && rigid.Count > 0 ? Num(rigid[0], 0) : 0;
                    double rigidJ = rigid != null && rigid.Count > 1 ? Num(rigid[1], 0) : 0;
                    var offI = Add(offset ?? new double[3], Scale(ux, rigidI));
                    var offJ = Add(offset ?? new double[3], Scale(ux, -rigidJ));
                    string rigidArgs = offset == null && rigidI == 0 && rigidJ == 0 ? ""
                        : $" -jntOffset {D(offI[0])} {D(offI[1])} {D(offI[2])} {D(offJ[0])} {D(offJ[1])} {D(offJ[2])}";
                    // Columns default to PDelta. Beams become corotational when the collapse study
                    // asks for catenary action and otherwise take the configured beam
                    // transformation.
                    string sectionTransf = column ? S("transfColumns", "PDelta") : CollapseCatenary(input) ? "Corotational" : S("transfBeams", "Linear");
                    lines.AppendLine($"geomTransf {sectionTransf} {transfTag} {D(vecxz[0])} {D(vecxz[1])} {D(vecxz[2])}{rigidArgs}");
                    // Element mass is written only in a frame time history with element mass, and
                    // only for a material that has density.
                    string massArgs = elementMass && mat.D > 0 ? " -mass " + D(mat.D * A) + (consistentMass ? " -cMass" : "") : "";

                    // A brace takes only end forces for its weight, with no fixed-end moments, and
                    // skips all hinge, spring and slip handling.
                    if (Flag(memberSettings, "braceBuckling") && section["steel"]?["role"]?.GetValue<string>() == "brace")
                    {
                        WriteBucklingBrace(lines, plan, id, ends, pos[bn[0]], pos[bn[1]], vecxz, fibers[si].SectionTag, ref braceTag, massArgs);
                        AddMass(bn, mat.D * A * len);
                        plan.Members.Add(member);
                        if (gravityVec != null)
                        {
                            var w = Scale(gravityVec, mat.D * A);
                            AddLoad(bn[0], Scale(w, len / 2), null);
                            AddLoad(bn[1], Scale(w, len / 2), null);
                        }
                        continue;
                    }

                    if (imk)
                    {
                        // The clear span between rigid zones is kept to at least 20% of the
                        // length. With L = 4 and zones of 1.8 at each end, 0.4 is raised to 0.8.
                        double clear = Math.Max(0.2 * len, len - rigidI - rigidJ);
                        double axial = Num(input["framePushover"]?["axial"]?[idKey], 0);
                        plan.ImkEnds.AddRange(WriteImkMember(lines, plan, section, id, ends, ux, vecxz, transfTag, clear, axial, mat.D * A, elementMass, consistentMass));
                        AddMass(bn, mat.D * A * len);
                        plan.Members.Add(member);
                        if (gravityVec != null) AddBeamGravity();
                        continue;
                    }

                    var fiber = fibers[si];
                    int integration = fiber.IntegrationTag;
                    var elemEnds = new[] { ends[0], ends[1] };
                    // The shear spring goes on only when the section has both shear capacities and
                    // a shear area. Its stiffness is G·As/L.
                    if (Flag(memberSettings, "shearSprings") && fiber.Vy > 0 && fiber.Vz > 0 && fiber.ShearArea > 0)
                    {
                        // With no hinge list the spring goes at end 0. Otherwise it goes at end 0
                        // if that end is listed, else at end 1, and at no end when neither is
                        // listed.
                        int end = plan.HingeEnds == null ? 0 : plan.HingeEnds.Contains((id, 0)) ? 0 : plan.HingeEnds.Contains((id, 1)) ? 1 : -1;
                        if (end >= 0)
                            elemEnds[end] = WriteShearSpring(lines, plan, ends[end], pos[bn[end]], ux, vecxz, fiber.ShearG * fiber.ShearArea / len, len, fiber.Vy, fiber.Vz);
                    }
                    // Bond-slip sections are added at each end that has a positive plastic length;
                    // the element is then attached to the new slip node instead of the joint.
                    if (fiber.SlipSection > 0 && input["framePushover"]?["plasticLength"]?[idKey] is JsonArray lp)
                    {
                        var yAxis = Sub(vecxz, Scale(ux, Dot(vecxz, ux)));
                        yAxis = Scale(yAxis, 1 / Len(yAxis));
                        var zAxis = Cross(yAxis, ux);
                        // The orientation gives the member axis as local x and zAxis as the second
                        // vector, so the slip section bends in the member's own planes.
                        string orient = $"-orient {D(ux[0])} {D(ux[1])} {D(ux[2])} {D(zAxis[0])} {D(zAxis[1])} {D(zAxis[2])}";
                        // The stiff material 999999 is written once and holds the slip node to the
                        // joint in local directions 2 and 3.
                        if (!slipMat)
                        {
                            lines.AppendLine("uniaxialMaterial Elastic 999999 1.0e13");
                            slipMat = true;
                        }
                        for (int e = 0; e < 2; e++)
                        {
                            if (lp.Count <= e || Num(lp[e], 0) <= 0) continue;
                            var at = pos[bn[e]];
                            int slipNode = plan.NewNode();
                            int slipElement = plan.NewElement();
                            lines.AppendLine($"node {slipNode} {D(at[0])} {D(at[1])} {D(at[2])}");
                            lines.AppendLine($"element zeroLengthSection {slipElement} {ends[e]} {slipNode} {fiber.SlipSection} {orient}");
                            lines.AppendLine($"element zeroLength {plan.NewElement()} {ends[e]} {slipNode} -mat 999999 999999 -dir 2 3 {orient}");
                            elemEnds[e] = slipNode;
                            // The slip element's tag is kept per (beam, end) so its response can
                            // be read back.
                            fiber.SlipElements[(id, e)] = slipElement;
                        }
                    }
                    // A condensed storey's beam gets a soft axial spring at one free end so the floor can shorten.
                    if (condensed != null && Math.Abs(ux[2]) < 0.2 && section["member"]?.GetValue<string>() == "beam")
                    {
                        int end = elemEnds[0] == ends[0] ? 0 : elemEnds[1] == ends[1] ? 1 : -1;
                        if (end >= 0)
                        {
                            var yAxis = Sub(vecxz, Scale(ux, Dot(vecxz, ux)));
                            yAxis = Scale(yAxis, 1 / Len(yAxis));
                            var zAxis = Cross(yAxis, ux);
                            if (beamRigidMat == 0)
                            {
                                beamRigidMat = plan.NewMaterial();
                                lines.AppendLine($"uniaxialMaterial Elastic {beamRigidMat} 1.0e13");
                            }
                            int axialMat = plan.NewMaterial();
                            // The axial stiffness is 1e-4·EA/L: E = 30e9, A = 0.2 and L = 5 give
                            // 1.2e9 and 1.2e5 N/m. The other five directions use the shared stiff
                            // material.
                            lines.AppendLine($"uniaxialMaterial Elastic {axialMat} {D(0.0001 * mat.E * A / len)}");
                            var at = pos[bn[end]];
                            int free = plan.NewNode();
                            lines.AppendLine($"node {free} {D(at[0])} {D(at[1])} {D(at[2])}");
                            int spring = plan.NewElement();
                            lines.AppendLine($"element zeroLength {spring} {ends[end]} {free} -mat {axialMat} {beamRigidMat} {beamRigidMat} {beamRigidMat} {beamRigidMat} {beamRigidMat} -dir 1 2 3 4 5 6 -orient {D(ux[0])} {D(ux[1])} {D(ux[2])} {D(zAxis[0])} {D(zAxis[1])} {D(zAxis[2])}");
                            plan.Springs.Add(spring);
                            elemEnds[end] = free;
                        }
                    }

                    var recorded = new List<(int, int)>();
                    bool elastic = false;
                    var hinge = hinged ? hinges![idKey] as JsonArray : null;
                    // In a hinged study a member stays elastic when neither end has a positive
                    // hinge length; && binds tighter than ||, so both ends are checked.
                    if (hinged && (hinge == null || hinge.Count <= 0 || !(Num(hinge[0], 0) > 0) && (hinge.Count <= 1 || !(Num(hinge[1], 0) > 0))))
                    {
                        // A member with no hinge stays elastic.
                        lines.AppendLine($"element elasticBeamColumn {id} {elemEnds[0]} {elemEnds[1]} {D(fiber.ElasticA)} {D(fiber.ElasticE)} {D(fiber.ElasticG)} {D(fiber.ElasticJ)} {D(fiber.ElasticIy)} {D(fiber.ElasticIz)} {transfTag}{massArgs}");
                        AddMass(bn, mat.D * A * len);
                        fiber.Elements.Add(id);
                        elastic = true;
                    }
                    else if (hinged)
                    {
                        // Hinge lengths are capped at 45% of the span, and a missing end uses 0.1%
                        // of the span with the elastic section.
                        double minLen = 0.001 * len;
                        double lpI = hinge != null && hinge.Count > 0 ? Math.Min(Num(hinge[0], 0), 0.45 * len) : 0;
                        double lpJ = hinge != null && hinge.Count > 1 ? Math.Min(Num(hinge[1], 0), 0.45 * len) : 0;
                        // Each hinged member gets its own integration tag, 200000 + id, so members
                        // do not share the rule.
                        integration = 200000 + id;
                        var endJ = input["framePushover"]?["hingeSectionJ"]?[idKey] as JsonValue;
                        // End J may use another section, given by a valid index in hingeSectionJ;
                        // otherwise both ends use this member's section.
                        var fiberJ = endJ != null && endJ.TryGetValue<int>(out var sj) && sj >= 0 && sj < fibers.Count ? fibers[sj] : fiber;
                        // HingeRadau is used when four times the total hinge length fits in the
                        // span, otherwise HingeEndpoint. With L = 3 and two 0.5 hinges, 4 × 1.0 >
                        // 3, so HingeEndpoint is used.
                        bool radau = 4 * ((lpI > 0 ? lpI : minLen) + (lpJ > 0 ? lpJ : minLen)) <= len;
                        int secI = lpI > 0 ? fiber.SectionTag : fiber.ElasticTag;
                        int secJ = lpJ > 0 ? fiberJ.SectionTag : fiber.ElasticTag;
                        lines.AppendLine($"beamIntegration {(radau ? "HingeRadau" : "HingeEndpoint")} {integration} {secI} {D(lpI > 0 ? lpI : minLen)} {secJ} {D(lpJ > 0 ? lpJ : minLen)} {fiber.ElasticTag}");
                        if (lpI > 0) recorded.Add((1, 0));
                        // The integration point recorded for end J differs between the two rules:
                        // point 6 under HingeRadau and point 4 under HingeEndpoint.
                        if (lpJ > 0) recorded.Add((radau ? 6 : 4, 1));
                        if (!ReferenceEquals(fiberJ, fiber) && lpJ > 0)
                            plan.EndSection[(id, 1)] = fiberJ.IntegrationTag;
                    }
                    else
                        recorded.AddRange(new[] { (1, 0), (5, 1) }.Where(e => plan.HingeEnds == null || plan.HingeEnds.Contains((id, e.Item2))));

                    if (!elastic)
                    {
                        AddMass(bn, mat.D * A * len);
                        // A time history without hinges defaults to mixedBeamColumn and every
                        // other case to forceBeamColumn. A setting of dispBeamColumn is turned
                        // into forceBeamColumn.
                        string element = analysis == "frametimehistory" && !hinged
                            ? S("elementTimeHistory", "mixedBeamColumn") : S("elementPushover", "forceBeamColumn");
                        if (element == "dispBeamColumn") element = "forceBeamColumn";
                        // Element iteration arguments are written only for forceBeamColumn, at
                        // least one iteration, defaulting to 50 iterations and tolerance 1e-10.
                        string iter = element == "forceBeamColumn" ? $" -iter {PI("elementIterations", 50, 1)} {D(P("elementTolerance", 1e-10))}" : "";
                        lines.AppendLine($"element {element} {id} {elemEnds[0]} {elemEnds[1]} {transfTag} {integration}{iter}{massArgs}");
                        fiber.Elements.Add(id);
                        if (recorded.Count > 0) fiber.Ends[id] = recorded;
                    }
                    plan.Members.Add(member);
                    if (gravityVec != null) AddBeamGravity();
                    continue;
                }
            }

            lines.AppendLine($"geomTransf {transf} {transfTag} {D(vecxz[0])} {D(vecxz[1])} {D(vecxz[2])}{offsetArgs}");
            // Bridge factors scale the torsion constant and both bending inertias of plain elastic
            // beams.
            var (bendFactor, torsionFactor) = BridgeStiffness(bridgePlan, id);
            lines.Append($"element elasticBeamColumn {id} {ends[0]} {ends[1]} {D(A)} {D(mat.E)} {D(G)} {D(torsionFactor * Num(b["J"], 0))} {D(bendFactor * Iy)} {D(bendFactor * Iz)} {transfTag}");
            // Distributed mass goes on the element only when masses are needed, consistent if so
            // configured.
            if (MassDensity(mat.D) > 0)
                lines.Append($" -mass {D(mat.D * A)}{(consistentMass ? " -cMass" : "")}");
            lines.AppendLine();
            AddMass(bn, mat.D * A * len);
            plan.Members.Add(member);
            if (gravityVec != null) AddBeamGravity();
        }

        // --- the bars ---
        foreach (var b in bars)
        {
            var bn = b["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            var mat = mats[b["mat"]!.GetValue<int>()];
            double A = Num(b["A"], 0);
            int id = b["id"]!.GetValue<int>();
            // Dropped bars are skipped before any output, so they get no Member, mass or gravity.
            if (droppedBars.Contains(id)) continue;
            // The truss uses the uniaxial material of the same index + 1, and it becomes
            // corotTruss under corotational geometry.
            lines.Append($"element {(geometry == "corotational" ? "corotTruss" : "truss")} {id} {bn[0]} {bn[1]} {D(A)} {b["mat"]!.GetValue<int>() + 1}");
            if (MassDensity(mat.D) > 0)
                lines.Append($" -rho {D(mat.D * A)}{(consistentMass ? " -cMass 1" : "")}");
            lines.AppendLine();
            // Bar mass is ρ·A·L. Half of it goes to each end, both as nodal mass and as gravity
            // load.
            double barMass = mat.D * A * Len(Sub(pos[bn[1]], pos[bn[0]]));
            AddMass(bn, barMass);
            plan.Members.Add(new Member("Bar", id, bn, mat.E, mat.Nu, A, 0, 0, 0, 0, Num(b["eps0"], 0), 0, 0, 0));
            if (gravityVec != null)
                foreach (var n in bn) AddLoad(n, Scale(gravityVec, barMass / 2), null);
        }

        // --- the shells and wall panels ---
        var shellSections = new Dictionary<(int, double), int>();
        var slabSections = new Dictionary<double, int>();
        var wallPanels = IsFrameAnalysis(analysis) ? WallPanelsOf(input) : new Dictionary<int, JsonNode>();
        bool pierMaterials = false;
        if (wallPanels.Count > 0)
        {
            var walls = input["framePushover"]!["walls"]!;
            // The wall yield strain is fy/Es: fy = 500e6 with the default Es = 2e11 gives 0.0025.
            plan.WallEy = Num(walls["fy"], 0) / Num(walls["Es"], 2e11);
            plan.WallEcu = Num(walls["ecu"], 0.004);
            plan.WallGauges = walls["gauges"] is JsonArray gauges && gauges.Count > 0 ? gauges : null;
        }
        foreach (var s in shells)
        {
            var sn = s["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            int mi = s["mat"]!.GetValue<int>();
            var mat = mats[mi];
            double t = Num(s["t"], 0);
            // Elastic shell sections are shared by material and thickness, and their tags count up
            // from 1 in order of first use.
            if (!shellSections.TryGetValue((mi, t), out var secTag))
            {
                shellSections[(mi, t)] = secTag = shellSections.Count + 1;
                lines.AppendLine($"section ElasticMembranePlateSection {secTag} {D(mat.E)} {D(mat.Nu)} {D(t)} {D(MassDensity(mat.D))}");
            }
            int id = s["id"]!.GetValue<int>();
            var pts = sn.Select(n => pos[n]).ToArray();
            // For a triangle the cross product of two edges, and for a quad the cross product of
            // the diagonals, has a length of twice the area. A unit square gives length 2, so
            // Len(normal)/2 is the area used for mass.
            var normal = sn.Length == 3
                ? Cross(Sub(pts[1], pts[0]), Sub(pts[2], pts[0]))
                : Cross(Sub(pts[2], pts[0]), Sub(pts[3], pts[1]));
            double zo = Num(s["zo"], 0);
            var en = sn;
            // Only a nonzero offset on a shell with a usable normal creates copy nodes.
            if (zo != 0 && Len(normal) > 0)
            {
                // An offset shell sits on copies of its nodes, rigidly linked to them.
                var shift = Scale(normal, zo / Len(normal));
                en = new int[sn.Length];
                for (int k = 0; k < sn.Length; k++)
                {
                    en[k] = plan.NewNode();
                    var at = Add(pts[k], shift);
                    plan.CopyOf[en[k]] = sn[k];
                    lines.AppendLine($"node {en[k]} {D(at[0])} {D(at[1])} {D(at[2])}");
                    lines.AppendLine($"rigidLink beam {sn[k]} {en[k]}");
                }
            }
            // A shell outside any wall panel is written as a shell. A panel is written once, by
            // the shell whose id is the panel's element; the other shells of that panel write no
            // element but still add a Member and gravity.
            if (!wallPanels.TryGetValue(id, out var panel) || panel["element"]!.GetValue<int>() == id)
            {
                if (panel != null)
                {
                    bool sfi = Flag(MembersOf(input), "wallShear");
                    var walls = input["framePushover"]!["walls"]!;
                    // The pier materials are written once, before the first panel that needs them.
                    if (!pierMaterials)
                    {
                        WritePierMaterials(lines, plan, walls, sfi);
                        pierMaterials = true;
                    }
                    if (sfi) WriteSfiPanel(lines, plan, panel, id);
                    else WriteWallPanel(lines, plan, panel, id, Num(walls["fc"], 0));
                    if (panel["base"]?.GetValue<bool>() ?? false) plan.WallBase.Add(id);
                }
                else
                {
                    // Corotational geometry uses the nonlinear DKG shells, and otherwise quads use
                    // MITC4 and triangles DKGT.
                    string type = geometry == "corotational"
                        ? (sn.Length == 4 ? "ShellNLDKGQ" : "ShellNLDKGT")
                        : sn.Length == 4 ? "ShellMITC4" : "ShellDKGT";
                    int tag = secTag;
                    if (sn.Length == 4 && MembersOf(input)?["slabs"]?.GetValue<string>() == "layered")
                    {
                        var slab = MembersOf(input)!;
                        // Without slabFc, fc is found by inverting E = 4700√fc in MPa: E = 30e9
                        // gives 30000/4700 ≈ 6.38, so fc ≈ 40.7e6.
                        double fc = Num(slab["slabFc"], Math.Pow(mat.E / 1e6 / 4700, 2) * 1e6);
                        tag = LayeredSlabSection(lines, plan, t, fc, Num(slab["slabFy"], 4.2e8), Num(slab["slabRho"], 0.0025), slabSections);
                        type = "ASDShellQ4";
                    }
                    lines.AppendLine($"element {type} {id} {string.Join(' ', en)} {tag}");
                    // Shell mass is ρ·t·area shared over the nodes the element actually uses,
                    // which are the copies for an offset shell.
                    AddMass(en, mat.D * t * Len(normal) / 2);
                }
            }
            // The Member keeps the original nodes, while the gravity below goes to the element's
            // nodes.
            plan.Members.Add(new Member("Shell", id, sn, mat.E, mat.Nu, 0, 0, 0, 0, 0, Num(s["eps0"], 0), t, zo, 0));
            if (gravityVec != null)
            {
                double shellMass = mat.D * t * Len(normal) / 2;
                foreach (var n in en) AddLoad(n, Scale(gravityVec, shellMass / sn.Length), null);
            }
        }
        if (wallPanels.Count > 0)
            plan.Tied.UnionWith(WriteWallLinks(lines, wallPanels.Values, sups.Select(s => s.Node).ToHashSet()));
        plan.Tied.UnionWith(tiedNodes);

        // --- the solids ---
        if (mixed) lines.AppendLine("model BasicBuilder -ndm 3 -ndf 3");
        foreach (var e in tetras)
        {
            var en = e["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            int mi = e["mat"]!.GetValue<int>();
            var pts = en.Select(n => pos[n]).ToArray();
            // det is six times the signed volume. A negative value swaps nodes 1 and 2 so the
            // tetrahedron is written with positive orientation.
            double det = Dot(Sub(pts[1], pts[0]), Cross(Sub(pts[2], pts[0]), Sub(pts[3], pts[0])));
            var order = det >= 0 ? en : new[] { en[0], en[2], en[1], en[3] };
            int id = e["id"]!.GetValue<int>();
            // The trailing zeros are the element's body forces; gravity goes in as nodal loads
            // instead.
            lines.AppendLine($"element FourNodeTetrahedron {id} {string.Join(' ', order.Select(SolidNode))} {mi + 1} 0 0 0");
            plan.Members.Add(new Member("Tetra", id, en, mats[mi].E, mats[mi].Nu, 0, 0, 0, 0, 0, Num(e["eps0"], 0), 0, 0, 0));
            if (gravityVec != null)
                foreach (var n in en) AddLoad(n, Scale(gravityVec, mats[mi].D * Math.Abs(det) / 6 / 4), null);
        }
        foreach (var e in hexas)
        {
            var en = e["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            int mi = e["mat"]!.GetValue<int>();
            var pts = en.Select(n => pos[n]).ToArray();
            double Tet(int i, int j, int k, int l) => Dot(Sub(pts[j], pts[i]), Cross(Sub(pts[k], pts[i]), Sub(pts[l], pts[i]))) / 6;
            // The hexahedron volume is summed from six tetrahedra that share the diagonal from
            // node 0 to node 6. A negative total mirrors the node order on both faces.
            double vol = Tet(0, 1, 2, 6) + Tet(0, 2, 3, 6) + Tet(0, 3, 7, 6) + Tet(0, 7, 4, 6) + Tet(0, 4, 5, 6) + Tet(0, 5, 1, 6);
            var order = vol >= 0 ? en : new[] { en[0], en[3], en[2], en[1], en[4], en[7], en[6], en[5] };
            int id = e["id"]!.GetValue<int>();
            lines.AppendLine($"element stdBrick {id} {string.Join(' ', order.Select(SolidNode))} {mi + 1}");
            plan.Members.Add(new Member("Hexa", id, en, mats[mi].E, mats[mi].Nu, 0, 0, 0, 0, 0, Num(e["eps0"], 0), 0, 0, 0));
            if (gravityVec != null)
                foreach (var n in en) AddLoad(n, Scale(gravityVec, mats[mi].D * Math.Abs(vol) / 8), null);
        }
        // The builder returns to six DOFs for the links, devices and bridge parts written after
        // this.
        if (mixed) lines.AppendLine("model BasicBuilder -ndm 3 -ndf 6");

        // --- the cables ---
        if (cables.Count > 0)
        {
            var cableMats = new HashSet<int>();
            foreach (var c in cables)
            {
                var cn = c["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
                int mi = c["mat"]!.GetValue<int>();
                var mat = mats[mi];
                // One material per cable material index, tagged 950000 + index, with full E in
                // tension and a small fraction in compression. E = 160e9 with the default 1e-4
                // gives 1.6e7.
                if (cableMats.Add(mi))
                    lines.AppendLine($"uniaxialMaterial Elastic {950000 + mi} {D(mat.E)} 0.0 {D(P("cableCompression", 1e-4) * mat.E)}");
                double A = Num(c["A"], 0);
                int id = c["id"]!.GetValue<int>();
                lines.AppendLine($"element corotTruss {id} {cn[0]} {cn[1]} {D(A)} {950000 + mi}");
                plan.Members.Add(new Member("Bar", id, cn, mat.E, mat.Nu, A, 0, 0, 0, 0, Num(c["eps0"], 0), 0, 0, 0));
                if (gravityVec != null)
                {
                    double cableMass = mat.D * A * Len(Sub(pos[cn[1]], pos[cn[0]]));
                    foreach (var n in cn) AddLoad(n, Scale(gravityVec, cableMass / 2), null);
                }
            }
            // A slack line has no stiffness of its own: its free nodes get a tiny spring to the ground.
            var loose = cables.SelectMany(c => c["n"]!.AsArray().Select(n => n!.GetValue<int>())).Distinct()
                .Where(n => !fixes.ContainsKey(n)).ToList();
            if (loose.Count > 0)
            {
                var first = cables[0];
                double ea = mats[first["mat"]!.GetValue<int>()].E * Num(first["A"], 0);
                var fn = first["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
                // The stiffness comes from the first cable only: k = factor·EA/L. EA = 1e8, L = 10
                // and the default factor 1e-6 give 10 N/m. L is floored at 0.001.
                double k = P("cableStabiliser", 1e-6) * ea / Math.Max(0.001, Len(Sub(pos[fn[1]], pos[fn[0]])));
                int stabiliser = plan.NewMaterial();
                lines.AppendLine($"uniaxialMaterial Elastic {stabiliser} {D(k)}");
                foreach (int node in loose)
                {
                    int ground = plan.NewNode();
                    var at = pos[node];
                    lines.AppendLine($"node {ground} {D(at[0])} {D(at[1])} {D(at[2])}\nfix {ground} {string.Join(' ', Enumerable.Repeat(1, ndf))}");
                    lines.AppendLine($"element zeroLength {plan.NewElement()} {ground} {node} -mat {stabiliser} {stabiliser} {stabiliser} -dir 1 2 3");
                }
            }
        }

        // --- the rigid links ---
        foreach (var link in rigidLinks)
        {
            var fix = link.F;
            var ax = link.Axis;
            // A link with an axis and a positive stiffness is a semi-rigid joint.
            if (ax != null && ax.Length == 3 && link.K > 0)
            {
                double norm = Math.Sqrt(ax.Sum(x => x * x));
                // The axis must lie along one global axis, within 1e-9 after normalising. (0,0,2)
                // gives index 2, a spring in direction 6, and equalDOF on directions 1 to 5.
                int axisIdx = Enumerable.Range(0, 3).FirstOrDefault(i => norm > 0 && Math.Abs(Math.Abs(ax[i]) / norm - 1) < 1e-9, -1);
                bool coincident = Len(Sub(pos[link.A], pos[link.B])) < 1e-9;
                // The zero-length spring needs coincident nodes and six DOFs at both ends; any
                // other case falls back to a rigid link with a warning.
                if (axisIdx >= 0 && coincident && ndf == 6 && NdfOf(link.A) == 6 && NdfOf(link.B) == 6)
                {
                    int springMat = plan.NewMaterial();
                    lines.AppendLine($"uniaxialMaterial Elastic {springMat} {D(link.K)}");
                    lines.AppendLine($"element zeroLength {plan.NewElement()} {link.A} {link.B} -mat {springMat} -dir {4 + axisIdx}");
                    var others = Enumerable.Range(0, 6).Where(i => i != 3 + axisIdx).Select(i => (i + 1).ToString());
                    lines.AppendLine($"equalDOF {link.A} {link.B} {string.Join(' ', others)}");
                    continue;
                }
                plan.Warnings.Add($"The semi-rigid joint between nodes {link.A} and {link.B} is treated as rigid on OpenSees (its spring axis is not a global axis or its nodes do not coincide).");
                fix = new[] { true, true, true, true, true, true };
            }
            // A framed link flagged in all six DOFs becomes rigidLink beam, which also accounts
            // for the lever arm between the nodes. Other links tie only the flagged DOFs up to
            // ndf, and a link with no flags writes nothing.
            if (fix.Length >= 6 && fix.Take(6).All(f => f) && framed)
                lines.AppendLine($"rigidLink beam {link.A} {link.B}");
            else
            {
                var dofs = Enumerable.Range(0, Math.Min(ndf, fix.Length)).Where(i => fix[i]).Select(i => (i + 1).ToString()).ToArray();
                if (dofs.Length != 0)
                    lines.AppendLine($"equalDOF {link.A} {link.B} {string.Join(' ', dofs)}");
            }
        }

        // --- the condensed floors ---
        if (condensed != null && condensed.Diaphragms.Count > 0)
        {
            // Nodes already constrained or referenced elsewhere are kept out of the floor
            // diaphragms: tied nodes, link ends, offset copies and originals, supports and joint
            // nodes.
            var keep = new HashSet<int>(plan.Tied);
            foreach (var link in rigidLinks) { keep.Add(link.A); keep.Add(link.B); }
            keep.UnionWith(plan.CopyOf.Keys);
            keep.UnionWith(plan.CopyOf.Values);
            keep.UnionWith(sups.Select(s => s.Node));
            keep.UnionWith(plan.Joints.Select(j => j.Item1));
            foreach (var wall in wallPanels.Values.Distinct())
            {
                // Walls with inner bottom or top connections also keep their corner nodes 0 and 3.
                if (wall["inner"] is JsonObject inner && new[] { "bottom", "top" }.Any(k => inner[k] is JsonArray side && side.Count > 0))
                {
                    var wn = wall["nodes"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
                    keep.Add(wn[0]);
                    keep.Add(wn[3]);
                }
            }
            WriteDiaphragms(lines, plan, condensed, pos, keep);
        }

        // --- the masses ---
        if (massed)
        {
            // The sorted dictionary writes mass commands in node order. Input masses are
            // translational, with the same value on X, Y and Z.
            var nodalMass = new SortedDictionary<int, double[]>();
            foreach (var m in (input["masses"] as JsonArray) ?? [])
            {
                int node = m!["node"]!.GetValue<int>();
                if (!nodalMass.TryGetValue(node, out var mm)) nodalMass[node] = mm = new double[6];
                for (int k = 0; k < 3; k++) mm[k] += Num(m["m"], 0);
            }
            // Rotary mass from beams is added only when the model has six DOFs.
            if (ndf == 6)
                foreach (var (node, r) in rotaryMass)
                {
                    if (!nodalMass.TryGetValue(node, out var mm)) nodalMass[node] = mm = new double[6];
                    for (int k = 0; k < 3; k++) mm[3 + k] += r[k];
                }
            foreach (var (node, mm) in nodalMass)
                lines.AppendLine($"mass {node} {string.Join(' ', mm.Take(NdfOf(node)).Select(v => D(v)))}");
        }
        if (analysis == "spectrum")
            plan.FreeMass = FreeMass(input, mats, new[] { beams, bars, shells, tetras, hexas }.SelectMany(l => l), pos, fixes);

        // --- the loads ---
        if (analysis != "modal")
        {
            foreach (var f in (input["forces"] as JsonArray) ?? [])
                AddLoad(f!["node"]!.GetValue<int>(), Vec(f["f"]), Vec(f["m"]));
            // In a spectrum study every load gathered so far, gravity included, is scaled by the
            // permanent factor; 0.5 halves them all.
            double permanent = analysis == "spectrum" ? Num(input["options"]?["permanentFactor"], 1) : 1;
            if (permanent != 1)
                foreach (var l in loads.Values)
                    for (int k = 0; k < 6; k++) l[k] *= permanent;
            // Dynamic studies hold the loads constant in time, while the others ramp them with the
            // load factor.
            lines.AppendLine(analysis == "dynamic" ? "timeSeries Constant 1" : "timeSeries Linear 1");
            lines.AppendLine("pattern Plain 1 1 {");
            foreach (var (node, l) in loads.OrderBy(x => x.Key))
                if (l.Any(v => v != 0))
                    lines.AppendLine($"  load {node} {string.Join(' ', l.Take(NdfOf(node)).Select(v => D(v)))}");
            lines.AppendLine("}");
        }

        if (IsFrameAnalysis(analysis) && Devices(input).Any())
        {
            // Devices take their support nodes and may use the gathered loads, and the support
            // list is rebuilt afterwards.
            sups.AddRange(WriteDevices(lines, plan, input, pos, loads));
            plan.SupportNodes.Clear();
            plan.SupportNodes.AddRange(sups.Select(s => s.Node).Distinct());
        }
        if (bridgePlan != null)
        {
            // Bridge parts receive the current supports and add their own.
            sups.AddRange(WriteBridgeParts(lines, plan, bridgePlan, pos, input, sups));
            plan.SupportNodes.Clear();
            plan.SupportNodes.AddRange(sups.Select(s => s.Node).Distinct());
        }

        // --- the analysis ---
        string List(IEnumerable<int> ids) => "{" + string.Join(' ', ids) + "}";
        lines.AppendLine("constraints Transformation");
        lines.AppendLine("numberer RCM");
        // The result file is opened by its name alone, so the path is relative to the directory
        // the script runs in.
        lines.AppendLine("set fh [open {" + Path.GetFileName(resultFile) + "} w]");
        if (analysis == "static")
        {
            // UmfPack is used when available and BandGeneral otherwise.
            lines.AppendLine("if {[catch {system UmfPack}]} {system BandGeneral}");
            if (geometry is "pdelta" or "corotational")
            {
                // The number of load steps defaults to 10 and is clamped to 1 to 1000.
                int steps = Math.Clamp((int)Num(input["openSees"]?["static"]?["steps"], 10), 1, 1000);
                lines.AppendLine("test NormDispIncr 1.0e-8 50 0");
                lines.AppendLine("algorithm Newton");
                lines.AppendLine($"integrator LoadControl {D(1.0 / steps)}");
                lines.AppendLine("analysis Static");
                // Each step adds at most 1/steps of the load and tries four algorithms in turn.
                // When all fail, the step is halved, up to 8 times. If none converges, the Tcl
                // error reports the load factor reached; otherwise the factor is read back from
                // the pattern.
                lines.AppendLine("set lf 0.0\r\nwhile {$lf < 1.0 - 1.0e-9} {\r\n  set dl [expr {min(" + D(1.0 / steps) +
                    ", 1.0 - $lf)}]\r\n  set ok 1\r\n  for {set cut 0} {$cut < 8 && $ok != 0} {incr cut} {\r\n    integrator LoadControl $dl\r\n" +
                    "    foreach alg {{Newton} {ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} { algorithm {*}$alg; set ok [analyze 1]; if {$ok == 0} break }\r\n" +
                    "    algorithm Newton\r\n    if {$ok != 0} { set dl [expr {$dl / 2.0}] }\r\n  }\r\n" +
                    "  if {$ok != 0} { error \"the geometrically nonlinear static analysis did not converge at load factor $lf (the structure may buckle under this load)\" }\r\n" +
                    "  set lf [getLoadFactor 1]\r\n}");
            }
            else
            {
                lines.AppendLine("test NormDispIncr 1.0e-8 10 0");
                lines.AppendLine("algorithm Linear");
                lines.AppendLine("integrator LoadControl 1.0");
                lines.AppendLine("analysis Static");
                // A linear analysis gets one step at the full load, and a failed step raises a Tcl
                // error.
                lines.AppendLine("if {[analyze 1] != 0} {error \"the linear static analysis failed (singular stiffness: check supports and connectivity)\"}");
            }
            // reactions must run before nodeReaction returns meaningful values.
            lines.AppendLine("reactions");
            // Each result line starts with a tag and an id: U gives displacements, R reactions, B
            // local beam forces and T truss axial forces.
            lines.AppendLine("foreach id " + List(plan.NodeIds) + " { puts $fh \"U $id [nodeDisp $id]\" }");
            if (plan.SupportNodes.Count > 0)
                lines.AppendLine("foreach id " + List(plan.SupportNodes) + " { puts $fh \"R $id [nodeReaction $id]\" }");
            var beamIds = plan.Members.Where(m => m.Kind == "Beam").Select(m => m.Id).ToList();
            var barIds = plan.Members.Where(m => m.Kind == "Bar").Select(m => m.Id).ToList();
            if (beamIds.Count > 0)
                lines.AppendLine("foreach id " + List(beamIds) + " { puts $fh \"B $id [eleResponse $id localForce]\" }");
            if (barIds.Count > 0)
                lines.AppendLine("foreach id " + List(barIds) + " { puts $fh \"T $id [eleResponse $id axialForce]\" }");
        }
        else if (IsLinearFamily(analysis))
        {
            if (solidCount > 0 && analysis == "nonlinear")
                plan.Warnings.Add("On OpenSees the solid elements (Tetra, Hexa) stay small-displacement in a Nonlinear study; beams, trusses and shells are corotational.");
            // Dynamic, spectrum and nonlinear studies write their own analysis block.
            AppendLinearFamily(lines, plan, input, analysis);
        }
        else if (analysis == "frametimehistory")
        {
            // The pushover setup is stored on the Plan before the time history is written, and it
            // receives the supports, the loads and the tied nodes.
            plan.Pushover = PushoverSetup(input["framePushover"], loads, sups.Select(s => (s.Node, s.Fix)).ToList(), pos, plan.Tied);
            AppendTimeHistory(lines, plan, plan.Pushover,
                input["timeHistory"] ?? throw new NotSupportedException("The time history has no ground motion."),
                fibers, loads, pos, beams, input);
        }
        else if (analysis == "framecollapse")
        {
            AppendCollapse(lines, plan, input, fibers, loads, sups.Select(s => (s.Node, s.Fix)).ToList(), pos, beams);
        }
        else if (analysis == "framepushover")
        {
            plan.Pushover = PushoverSetup(input["framePushover"], loads, sups.Select(s => (s.Node, s.Fix)).ToList(), pos, plan.Tied);
            AppendPushover(lines, plan, plan.Pushover, input["framePushover"]?["stopAtShear"]?.GetValue<bool>() ?? true,
                fibers, loads, sups.Select(s => (s.Node, s.Fix)).ToList(), pos, beams.Select(b => b["id"]!.GetValue<int>()).ToList());
        }
        else
        {
            // Modal: repeated eigenvalues are asked for again with more modes until enough distinct ones are found.
            int maxModes = Math.Max(plan.Modes, Math.Min(600, plan.NodeIds.Count * ndf / 2));
            lines.AppendLine("system FullGeneral");
            lines.AppendLine($"set want {plan.Modes}");
            lines.AppendLine("set n $want");
            lines.AppendLine("set lam [eigen $n]");
            lines.AppendLine("while {1} {");
            lines.AppendLine("  set distinct 0; set prev -1.0");
            // An eigenvalue counts as distinct when it differs from the previous one by more than
            // 1e-6 relative to itself.
            lines.AppendLine("  foreach l $lam { if {$prev < 0 || abs($l - $prev) > 1.0e-6 * abs($l)} {incr distinct}; set prev $l }");
            // The loop stops when enough distinct values are found, at the cap, or when eigen
            // returned fewer values than asked for.
            lines.AppendLine("  if {$distinct >= $want || $n >= " + maxModes + " || [llength $lam] < $n} break");
            // Otherwise the request is tripled, up to the cap: want 6 with two repeated pairs
            // among the first 6 asks for 18. The analysis objects are rebuilt before eigen runs
            // again.
            lines.AppendLine("  set n [expr {min(" + maxModes + ", $n * 3)}]");
            lines.AppendLine("  wipeAnalysis; constraints Transformation; numberer RCM; system FullGeneral");
            lines.AppendLine("  if {[catch {set more [eigen $n]}]} break");
            lines.AppendLine("  set lam $more");
            lines.AppendLine("}");
            // M lines give each eigenvalue, and V lines give every node's mode shape for that
            // mode.
            lines.AppendLine("for {set k 1} {$k <= [llength $lam]} {incr k} {");
            lines.AppendLine("  puts $fh \"M $k [lindex $lam [expr {$k-1}]]\"");
            lines.AppendLine("  foreach id " + List(plan.NodeIds) + " { puts $fh \"V $k $id [nodeEigenvector $id $k]\" }");
            lines.AppendLine("}");
        }
        lines.AppendLine("close $fh");
        // This closes the catch opened at the top, so an error prints FEA_ERROR with the message
        // and exits with code 1.
        lines.AppendLine("} err]} { puts \"FEA_ERROR $err\"; exit 1 }");
        lines.AppendLine("puts \"FEA_DONE\"");
        lines.AppendLine("exit");

        var settingsNote = DescribeSettings(input["openSees"]);
        if (settingsNote != null) plan.Warnings.Add(settingsNote);
        // A description of any OpenSees settings joins the warnings, and the settings are applied
        // to the finished script text before it is returned.
        return (ApplySettings(lines.ToString(), input["openSees"]), plan);
    }
}
