/*
 * Builds the JSON model that the native solver bridge reads from a project and one study type.
 * Frame and jacket studies are first handed to their own Chrono or OpenSees translators. Every
 * other type goes through one long pass in Translate: it validates nodes, materials, profiles and
 * elements into typed arrays, sums thermal and applied loads into a shared per-node force map,
 * merges supports and rigid links, then packs the study options. Problems are collected as errors
 * and warnings and returned with the JSON rather than thrown. TranslateCases and the extra-mass
 * step call Translate again with a single load case. PressureFaces, Inside and the face tables
 * find the solid faces a pressure can reach, and SupportDofs turns a constraint type into six lock
 * flags.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>Translates a <see cref="FeaProject"/> into the JSON model contract the native solver bridge reads.</summary>
public static class ModelTranslator
{
    /// <summary>
    /// Names the classic path accepts. An unlisted name adds an error but translation still runs,
    /// so the caller gets the rest of the model and its messages too. The three frame types listed
    /// here return before this check is ever reached.
    /// </summary>
    private static readonly string[] AnalysisTypes = ["Static", "Modal", "Dynamic", "Nonlinear",
        "Wave", "Transfer", "RAO", "Offset", "Spectrum", "Pushover",
        "FramePushover", "FrameTimeHistory", "FrameCollapse"];

    /// <summary>The requested study: <paramref name="studyId"/> when given (and still there), else the
    /// first study of that type.</summary>
    public static FeaStudy? FindStudy(FeaProject p, string studyType, int? studyId) =>
        (studyId is null ? null : p.Studies.FirstOrDefault(s => s.Id == studyId)) ??
        p.Studies.FirstOrDefault(s => s.Type == studyType);

    /// <summary>Whether <paramref name="studyType"/>'s study is set to solve once per load case.
    /// Only <c>Static</c> has per-case results; everything else is unaffected.</summary>
    public static bool IsPerCase(FeaProject p, string studyType, int? studyId) =>
        studyType == "Static" && FindStudy(p, studyType, studyId) is { Options.PerCase: true };

    /// <summary>One translation per load case, in project order, each with the loads present in that
    /// case and no others. A case with no loads is skipped — its results would all be zero.</summary>
    public static List<(string Case, Translation T)> TranslateCases(FeaProject p, int? studyId)
    {
        // Each case runs a complete Static translation, so validation repeats per case and every
        // entry carries its own errors and warnings.
        var result = new List<(string, Translation)>();
        // Case order comes from LoadCases.Names, and that is the order of the returned list.
        foreach (var c in LoadCases.Names(p))
            if (LoadCases.HasLoads(p, c))
                result.Add((c, Translate(p, "Static", studyId, onlyCase: c)));
        return result;
    }

    /// <summary>
    /// The order of the dispatch below matters: each frame study asks about Chrono before falling
    /// back to OpenSees. When onlyCase is set, it replaces the study's own case weights with that
    /// one case at factor 1.
    /// </summary>
    public static Translation Translate(FeaProject p, string studyType, int? studyId = null,
        string? onlyCase = null)
    {
        // The frame studies run through Chrono when the study asks for it.
        if (studyType == "FramePushover" && ChronoFramePushover.UsesChrono(p, studyType, studyId))
            return ChronoFramePushover.Translate(p, studyId);
        // The Chrono decision for all three frame study types goes through the ChronoFramePushover
        // helper.
        if (studyType == "FrameTimeHistory" && ChronoFramePushover.UsesChrono(p, studyType, studyId))
            return ChronoFrameTimeHistory.Translate(p, studyId);
        if (studyType == "FrameCollapse" && ChronoFramePushover.UsesChrono(p, studyType, studyId))
            return ChronoFrameCollapse.Translate(p, studyId);
        // The remaining frame studies run only in OpenSees.
        if (studyType == "FrameTimeHistory") return OpenSeesTimeHistory.Translate(p, studyId);
        if (studyType == "FrameCollapse") return OpenSeesCollapse.Translate(p, studyId);

        // Jacket studies have their own OpenSees model; everything else the classic solvers below.
        if (studyType is "JacketPushover" or "JacketTimeHistory")
            return OpenSeesJacket.Translate(p, studyType, studyId);
        // Frame pushover without Chrono goes to OpenSees.
        if (studyType == "FramePushover") return OpenSeesPushover.Translate(p, studyId);

        // Errors mark a model the bridge should not run; warnings only report skipped or adjusted
        // input. Both travel back in the Translation.
        var errors = new List<string>();
        // Unknown names are recorded, not rejected outright, so later checks still add their own
        // messages.
        if (!AnalysisTypes.Contains(studyType)) errors.Add($"Unknown analysis type \"{studyType}\".");
        // A studyId that is not found falls back to the first study of the type. If there is none,
        // study is null, every option takes its default and the name becomes "<type> analysis".
        var study = FindStudy(p, studyType, studyId);   // fall back to the first study of this type
        var info = new StudyInfo(study?.Id, study?.Name ?? $"{studyType} analysis", studyType);

        // This flag also drives later steps: the solid-only check, skipping thermal forces on
        // solids, ignoring rigid links, face pressures and the element order option.
        bool mfem = study?.Options?.Solver == "mfem";
        var warnings = new List<string>();
        // A null case map is passed on to Combine unchanged.
        var cases = study?.Options?.LoadCases;              // null → the every-load case
        if (onlyCase is not null)                           // one case at a time, for the per-case run
        {
            // A fresh single-entry map, so Combine sees only this case at weight 1.0 and every
            // other case's loads drop out.
            cases = new Dictionary<string, double>();
            cases[onlyCase] = 1.0;
        }
        // Combine yields the load list used for temperatures and all later load handling. It may
        // add warnings of its own.
        var loads = LoadCases.Combine(p.Loads, cases, warnings, p.LoadCases);
        if (mfem && studyType is not ("Static" or "Modal"))
            errors.Add($"The MFEM solver runs Static and Modal studies only, not {studyType}.");
        bool openSees = study?.Options?.Solver == "opensees";
        if (openSees && studyType is not ("Static" or "Modal" or "Dynamic" or "Spectrum" or "Nonlinear"))
            errors.Add($"The OpenSees solver runs Static, Modal, Dynamic, Spectrum and Nonlinear studies (and the frame studies), not {studyType}.");

        // On a repeated id, the first node keeps the id and the duplicate only produces an error.
        var nodes = new Dictionary<int, FeaNode>();
        foreach (var n in p.Geometry.Nodes)
            if (!nodes.TryAdd(n.Id, n)) errors.Add($"Node id {n.Id} is used twice.");

        // Material names are unique by convention, but nothing enforces it. Each name translates to
        // its *first* material, the same way every time, so the JSON array holds unique names only.
        var materials = new JsonArray();
        // Maps a material name to its index in the materials array. Entries are added only when an
        // element first uses them, so unused materials never appear and indices follow element
        // order: elements using Steel, Alu, Steel give Steel 0 and Alu 1.
        var matIndex = new Dictionary<string, int>();
        // The first material for each name wins, so matByName never throws on repeated names.
        var matByName = p.Materials.GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First());
        // Returns the JSON index for the element's material, or null when the name is unknown. A
        // known material is checked and emitted once and then cached. An unknown name is not
        // cached, so each element using it reports its own error.
        int? MaterialIndex(string name, int elementId)
        {
            // A cached hit returns at once, so validation messages appear only once per material.
            if (matIndex.TryGetValue(name, out var i)) return i;
            if (!matByName.TryGetValue(name, out var m))
            {
                errors.Add($"Element {elementId} uses unknown material \"{name}\".");
                return null;
            }
            // The negated comparison also catches NaN. Poisson's ratio must lie strictly between
            // -1 and 0.5. A failing material is still emitted and indexed; the error is what stops
            // the run.
            if (!(m.E > 0) || m.Nu is <= -1 or >= 0.5)
                errors.Add($"Material \"{name}\": E must be positive and Poisson's ratio between -1 and 0.5.");
            // Modal, spectrum and dynamic analysis need mass, so say which material is missing it.
            if (studyType is "Modal" or "Spectrum" or "Dynamic" && !(m.Density > 0))
                errors.Add($"Material \"{name}\" needs a density for {studyType.ToLowerInvariant()} analysis.");
            materials.Add(new JsonObject { ["name"] = name, ["E"] = m.E, ["nu"] = m.Nu, ["density"] = m.Density });
            // Stores the index and returns it in one step: the first material added gets 0.
            return matIndex[name] = materials.Count - 1;   // later elements reuse the same entry
        }
        // Profile names likewise translate to their first profile.
        var profiles = p.Profiles.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        // These two key by Id with ToDictionary, which throws on a repeated Id instead of keeping
        // the first.
        var curves = p.Geometry.Curves.ToDictionary(c => c.Id);
        var surfaces = p.Geometry.Surfaces.ToDictionary(s => s.Id);

        // Temperature rise per node; a load without targets acts on every node.
        var dT = new Dictionary<int, double>();
        // Temperature targets are node ids. Rises add up per node, so loads of 10 and 5 on the
        // same node give 15. A target-less load covers every node key, including nodes no element
        // uses.
        foreach (var load in loads.Where(l => l.Type == "Temperature"))
            foreach (var t in load.Targets.Count > 0 ? load.Targets : nodes.Keys.ToList())
                dT[t] = dT.GetValueOrDefault(t) + load.Magnitude;

        // --- Forces ---------------------------------------------------------
        var forces = new Dictionary<int, (V3 F, V3 M)>();
        // The single accumulator for thermal, line, area, pressure and point forces. Repeated
        // calls on a node add their force and moment vectors.
        void Force(int node, V3 f, V3 m)
        { var c = forces.GetValueOrDefault(node); forces[node] = (c.F + f, c.M + m); }
        // An unknown id yields default(V3). Accepted elements never hit this, because missing
        // nodes are rejected first.
        V3 Pos(int id) => nodes.TryGetValue(id, out var n) ? new V3(n.X, n.Y, n.Z) : default;

        // --- Elements -------------------------------------------------------
        var beams = new JsonArray();
        var bars = new JsonArray();
        var cables = new JsonArray();   // ANCF cable elements
        var shells = new JsonArray();
        var tetras = new JsonArray();
        var hexas = new JsonArray();
        // Line elements with their profile and curve. Distributed loads, area panels and the
        // offshore and pushover translators read this list.
        var members = new List<LineMember>();
        // Nodes of accepted elements only. Only these nodes are written out, and supports, loads
        // and links on any other node are skipped.
        var used = new HashSet<int>();
        // Collected so each material is reported once after the element loop.
        var noExpansion = new HashSet<string>();   // materials lacking a thermal coefficient
        var solidElements = new List<FeaElement>();     // for pressure loads on solid faces
        // Curve ids of lines the study marks as broken.
        var broken = new HashSet<int>(study?.Options?.BrokenLines ?? []);
        // Only dynamic analysis hands mooring lines to MoorDyn.
        var moorDyn = studyType == "Dynamic" && study?.Options?.LineSolver == "moordyn"
            ? OffshoreTranslator.MoorDynCurves(p) : [];
        // Nodes of the broken and MoorDyn lines, which the structure leaves out.
        var moored = new HashSet<int>(
            p.Mesh.Elements.Where(e => e.Source is { Kind: "curve" } s
                && (broken.Contains(s.Id) || moorDyn.Contains(s.Id))).SelectMany(e => e.Nodes));
        // Leaving an element with continue skips the used-node bookkeeping at the end, so a
        // rejected element adds no nodes to the model.
        foreach (var el in p.Mesh.Elements)
        {
            // Broken lines and those MoorDyn runs are not part of the structure.
            if (el.Source is { Kind: "curve" } lineSrc && (broken.Contains(lineSrc.Id) || moorDyn.Contains(lineSrc.Id)))
                continue;
            // Missing nodes are checked first. After that, Pos only ever sees nodes that exist.
            var dangling = el.Nodes.Where(n => !nodes.ContainsKey(n)).ToList();
            if (dangling.Count > 0)
                errors.Add($"Element {el.Id} references missing node(s) {string.Join(", ", dangling)}.");
            else if (el.Nodes.Distinct().Count() != el.Nodes.Count)
                errors.Add($"Element {el.Id} uses the same node twice.");
            else
            {
                // A null result means the material is unknown; that error is already recorded.
                int? mat = MaterialIndex(el.Material, el.Id);
                if (mat is null) continue;
                // This lookup always succeeds here, because MaterialIndex returns an index only
                // for names it found.
                var matRef = matByName[el.Material];
                var xyz = el.Nodes.Select(Pos).ToArray();

                // Thermal strain: the element's mean temperature rise times its material's coefficient.
                double eps0 = 0;
                // Without any temperature load, eps0 stays 0 and no element builds a thermal
                // force.
                if (dT.Count > 0)
                {
                    // The element's rise is the mean over its nodes: a tetra with rises 10, 10, 0,
                    // 0 gets 5, and with alpha 1.2e-5 eps0 becomes 6e-5.
                    double rise = el.Nodes.Average(n => dT.GetValueOrDefault(n));
                    // When the rise is non-zero but the material has no alpha, only its name is
                    // recorded and eps0 stays 0.
                    if (rise != 0)
                        if (matRef.Alpha is not { } alpha) noExpansion.Add(matRef.Name);
                        else eps0 = alpha * rise;
                }

                // The node id list written into the element's JSON object.
                var nodesJ = new JsonArray([.. el.Nodes.Select(n => (JsonNode)n)]);
                // Inside this switch, continue abandons the element before its nodes are marked
                // used, while break falls through to that step.
                switch (el.Type)
                {
                    case "Beam" or "Truss" or "Cable":
                        // Line elements must join exactly two nodes.
                        if (el.Nodes.Count != 2) { errors.Add($"Element {el.Id} ({el.Type}) needs 2 nodes."); continue; }
                        // The element's own profile name takes priority over the profile of its
                        // source curve's section.
                        string? profName = el.Profile ??
                            (el.Source is { Kind: "curve" } cs && curves.TryGetValue(cs.Id, out var c)
                                ? c.Section?.Profile : null);
                        // A missing name and an unknown name get different messages. Either one
                        // drops the element.
                        if (profName is null || !profiles.TryGetValue(profName, out var profile))
                        {
                            errors.Add(profName is null
                                ? $"Element {el.Id} ({el.Type}) has no cross-section profile."
                                : $"Element {el.Id} uses unknown profile \"{profName}\".");
                            continue;
                        }
                        // The nodes are distinct by now, but they can still share a position,
                        // which gives a zero-length axis.
                        var axis = xyz[1] - xyz[0];
                        if (axis.Length <= 0) { errors.Add($"Element {el.Id} has zero length."); continue; }
                        var src = el.Source;
                        // The source curve, when there is one. It supplies offset, roll,
                        // formulation and, for members, the curve identity.
                        var lineCurve = src is { Kind: "curve" } && curves.TryGetValue(src.Id, out var lc) ? lc : null;
                        // A beam can be offset: its nodes are the reference axis and the section hangs
                        // off it, so the thermal force acts on the same offset base the stiffness uses.
                        V3? eOff = null;
                        // An offset applies only to beams whose curve section gives two
                        // components, at least one of them non-zero. Roll defaults to 0.
                        if (el.Type == "Beam" && lineCurve is { Section: { Offset: { Length: 2 } o } } &&
                            (o[0] != 0 || o[1] != 0))
                            eOff = MemberAxes.Offset(xyz[0], xyz[1], lineCurve.Section.Roll ?? 0, o[0], o[1]);
                        // The axial force of a fully restrained bar, E·A·eps0: with E 210e9, A
                        // 0.01 and eps0 1.2e-4 it is 252,000.
                        if (eps0 != 0)
                        {
                            Thermal.Bar(matRef.E * profile.A * eps0, xyz, el.Nodes, Force, eOff);
                        }
                        // Every accepted line element becomes a member, ANCF cables included,
                        // before it is sorted into an array.
                        members.Add(new LineMember(el, profile, lineCurve));
                        // An ANCF cable goes to the cables array; any other cable is a bar.
                        if (el.Type == "Cable" && lineCurve?.Section?.Formulation == "ancf")
                        {
                            // Iy is floored at 1e-12 so the cable never gets a zero bending
                            // inertia.
                            cables.Add(new JsonObject
                            {
                                ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat, ["A"] = profile.A,
                                ["I"] = Math.Max(profile.Iy, 1e-12), ["eps0"] = eps0,
                            });
                            // Ends the case before the beam and bar branches below; the element's
                            // nodes are still marked used.
                            break;
                        }
                        if (el.Type == "Beam")
                        {
                            // With principal axes present, the beam gets principal inertias and
                            // centroid values plus the rotation angle beta. Without them it gets
                            // the section's own Iy, Iz, Cy and Cz.
                            var principal = profile.Principal;   // principal bending axes, if the section has them
                            var beam = principal is null
                                ? new JsonObject
                                {
                                    ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat,
                                    ["A"] = profile.A, ["Iy"] = profile.Iy, ["Iz"] = profile.Iz,
                                    ["J"] = profile.J, ["cy"] = profile.Cy, ["cz"] = profile.Cz,
                                    ["eps0"] = eps0,
                                }
                                : new JsonObject
                                {
                                    ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat,
                                    ["A"] = profile.A, ["Iy"] = principal.Iy, ["Iz"] = principal.Iz,
                                    ["J"] = profile.J, ["cy"] = principal.Cy, ["cz"] = principal.Cz,
                                    ["beta"] = principal.Angle, ["eps0"] = eps0,
                                };
                            // An up vector is written only for a non-zero roll. Otherwise the
                            // bridge picks the beam's orientation itself.
                            if (lineCurve?.Section?.Roll is { } roll && roll != 0)
                                beam["up"] = MemberAxes.RolledZ(xyz[0], xyz[1], roll).ToJson();
                            if (eOff is { } off) beam["off"] = off.ToJson();
                            beams.Add(beam);
                        }
                        else
                        {
                            // Trusses and any cable that is not ANCF are bars, which carry area
                            // only.
                            bars.Add(new JsonObject
                            {
                                ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat,
                                ["A"] = profile.A, ["eps0"] = eps0,
                            });
                        }
                        break;
                    case "Shell" or "Triangle" or "Quad":
                        if (el.Nodes.Count is not (3 or 4))
                        { errors.Add($"Element {el.Id} ({el.Type}) needs 3 or 4 nodes."); continue; }
                        // The element's own thickness takes priority over the thickness of its
                        // source surface's section.
                        var shellThickness = el.Thickness ??
                            (el.Source is { Kind: "surface" } ss && surfaces.TryGetValue(ss.Id, out var sf)
                                ? sf.Section?.Thickness : null);
                        // Rejects a missing, zero, negative or NaN thickness.
                        if (shellThickness is not { } thk || !(thk > 0))
                        { errors.Add($"Element {el.Id} ({el.Type}) has no shell thickness."); continue; }
                        // The in-plane force per unit width of a restrained plane-stress sheet,
                        // E·eps0/(1−nu)·t. With E 200e9, eps0 1e-4, nu 0.3 and t 0.01 it is about
                        // 2.86e5.
                        if (eps0 != 0)
                            Thermal.Shell(matRef.E * eps0 / (1 - matRef.Nu) * thk, xyz, el.Nodes, Force);
                        var shellJ = new JsonObject
                        {
                            ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat, ["t"] = thk, ["eps0"] = eps0,
                        };
                        // A shell offset from its surface records how far off the element sits.
                        if (el.Source is { Kind: "surface" } op && surfaces.TryGetValue(op.Id, out var os))
                            if (os.Section?.Offset is { } zOffset && zOffset != 0)
                            {
                                // The surface offset becomes an element offset through the surface
                                // outline and the element's own corners. It is written only when
                                // the result is non-zero.
                                var z = ShellAxes.ElementOffset(os.Nodes.Select(Pos).ToArray(), xyz, zOffset);
                                if (z != 0) shellJ["zo"] = z;
                            }
                        shells.Add(shellJ);
                        break;
                    case "Tetra" or "Hexa":
                        // A tetra needs 4 nodes and a hexa 8.
                        int need = el.Type == "Tetra" ? 4 : 8;
                        if (el.Nodes.Count != need)
                        { errors.Add($"Element {el.Id} ({el.Type}) needs {need} nodes."); continue; }
                        // MFEM assembles its own thermal load from the eps0 the element carries;
                        // applying it here as well would put every expanding solid in twice.
                        if (eps0 != 0 && !mfem)
                        {
                            // The stress of fully restrained isotropic expansion, E·eps0/(1−2nu).
                            // At nu 0.25 it is twice E·eps0.
                            double eHyd = matRef.E * eps0 / (1 - 2 * matRef.Nu);
                            if (el.Type == "Tetra") Thermal.Tetra(eHyd, xyz, el.Nodes, Force);
                            else Thermal.Hexa(eHyd, xyz, el.Nodes, Force);
                        }
                        (el.Type == "Tetra" ? tetras : hexas).Add(new JsonObject
                        {
                            ["id"] = el.Id, ["n"] = nodesJ, ["mat"] = mat, ["eps0"] = eps0,
                        });
                        // Kept so that PressureFaces can find the exposed faces of the solids.
                        solidElements.Add(el);
                        break;
                    // An unsupported type is dropped and its nodes are not marked used.
                    default: errors.Add($"Element {el.Id} has unsupported type \"{el.Type}\"."); continue;
                }
                // Reached only by accepted elements.
                foreach (var n in el.Nodes) used.Add(n);
            }
        }
        // MFEM models must be solids only. This is checked after the loop so that one message
        // covers every offending element.
        if (mfem && bars.Count + cables.Count + shells.Count + beams.Count > 0)
            errors.Add("The MFEM solver handles solid elements (Tetra, Hexa) only; this model also has beams, trusses, cables or shells. Use the Chrono solver for it.");
        // Each material appears once here, however many elements lacked a coefficient.
        foreach (var m in noExpansion) errors.Add($"Material \"{m}\" has no thermal expansion coefficient, which temperature loads need.");
        // The empty-model error appears only when nothing else failed and no MoorDyn lines are
        // present, since those lines are deliberately left out of the structure.
        if (used.Count == 0 && errors.Count == 0 && moorDyn.Count == 0)
            errors.Add("The model has no elements. Generate a mesh (Mesh → Generate) or add elements.");

        // --- Constraints ----------------------------------------------------
        // Each supported node's locked freedoms, merged over every constraint on it.
        var supported = new Dictionary<int, bool[]>();
        // Constraint targets are node ids. Nodes of broken or MoorDyn lines are skipped without a
        // warning, because their absence is expected.
        foreach (var c in p.Constraints)
        {
            // One set of lock flags per constraint, applied to all of its targets.
            var dof = SupportDofs(c, warnings);
            foreach (int n in c.Targets)
            {
                if (!used.Contains(n))
                {
                    if (!moored.Contains(n)) warnings.Add($"{c.Type} {c.Id}: node {n} is not connected to any element and was skipped.");
                    continue;
                }
                // Flags are OR-merged over every constraint on a node: a Pin and a Roller on the
                // same node lock the first three freedoms.
                var fix = supported.GetValueOrDefault(n) ?? new bool[6];
                for (int i = 0; i < 6; i++) fix[i] |= dof[i];
                supported[n] = fix;
            }
        }

        // Rigid links, master to slave, each tying two nodes that no other links tie already.
        var rigid = new JsonArray();
        // With MFEM, all links are dropped behind a single warning, and the rigid array stays
        // empty.
        if (p.RigidLinks.Count > 0 && mfem)
            warnings.Add("The MFEM solver ignores rigid links.");
        else if (p.RigidLinks.Count > 0)
        {
            // Union-find over node ids. An id missing from parent is its own root. Find walks
            // parent pointers to the root without compressing the path.
            var parent = new Dictionary<int, int>();
            int Find(int x)
            {
                while (parent.TryGetValue(x, out var y) && y != x) x = y;
                return x;
            }
            foreach (var l in p.RigidLinks)
            {
                // A link from a node to itself ties nothing and is dropped silently.
                if (l.Master == l.Slave) continue;   // self-pair is a no-op
                if (!used.Contains(l.Master) || !used.Contains(l.Slave))
                {
                    // The warning names whichever end is unconnected, checking the master first.
                    warnings.Add($"Rigid link {l.Id}: node {(used.Contains(l.Master) ? l.Slave : l.Master)} is not connected to any element; the link was skipped.");
                    continue;
                }
                // Both ends supported: the link is skipped.
                if (supported.ContainsKey(l.Master) && supported.ContainsKey(l.Slave))
                {
                    // Both ends already hold supports, so this link is dropped.
                    warnings.Add($"Rigid link {l.Id}: both nodes ({l.Master}, {l.Slave}) are supported; the link was skipped.");
                    continue;
                }
                // Links whose ends already share a root would close a loop, so the kept links form
                // a forest. For A–B, B–C, A–C: the first sets parent[B]=A, the second parent[C]=A,
                // and the third finds A for both ends and is skipped.
                int ra = Find(l.Master), rb = Find(l.Slave);
                if (ra == rb)
                {
                    warnings.Add($"Rigid link {l.Id}: nodes {l.Master} and {l.Slave} are already tied by other links; the link was skipped.");
                    continue;
                }
                // The slave's root is hung under the master's root, so the master side's root
                // remains the root.
                parent[rb] = ra;   // the master's root wins
                // A spring with k = 0 or no axis is meaningless, so the link stays rigid,
                // and the user is told so.
                var spring = l.Spring is { IsValid: true } sp0 ? sp0 : null;
                // A spring that fails IsValid produces a warning, and the link is written as
                // rigid.
                if (l.Spring is not null && spring is null)
                    warnings.Add($"Rigid link {l.Id}: its rotational spring needs k > 0 and an axis; the link is rigid.");
                // Custom freedoms are used only for a rigid link that gives exactly six flags.
                // Otherwise, and always when a spring is present, all six freedoms are tied.
                bool[] dof = spring is null && l.Dofs is { Length: 6 } linkDofs ? linkDofs : [true, true, true, true, true, true];
                var lk = new JsonObject
                {
                    ["master"] = l.Master, ["slave"] = l.Slave,
                    ["fix"] = new JsonArray([.. dof.Select(x => (JsonNode)(x ? 1 : 0))]),
                };
                if (spring is not null)
                {
                    // The axis is divided by its Euclidean length, so the bridge always receives a
                    // unit axis: (0, 0, 2) is written as (0, 0, 1).
                    double n = Math.Sqrt(spring.Axis.Sum(x => x * x));   // any magnitude is an axis
                    lk["spring"] = new JsonObject
                    {
                        ["axis"] = new JsonArray([.. spring.Axis.Select(x => (JsonNode)(x / n))]),
                        ["k"] = spring.K,
                    };
                }
                rigid.Add(lk);
            }
        }

        // With no supports, a modal study only warns, since rigid-body modes are valid output.
        // Other studies fail unless the model is empty, floats on an offshore body, or has a
        // member marked as an offshore pile.
        if (supported.Count == 0)
        {
            // A null Offshore makes the lifted comparison false, which counts as not floating.
            bool floating = p.Offshore?.Bodies.Count > 0;
            if (studyType == "Modal")
                warnings.Add("The model has no supports: the first modes will be rigid-body modes (near 0 Hz).");
            else if (used.Count > 0 && !floating &&
                     (p.Offshore is null || !members.Any(m => m.Curve?.Offshore?.Pile == true)))
                errors.Add("The model has no supports, so it is free to move as a rigid body.");
        }

        // --- Loads ----------------------------------------------------------
        var gravity = new V3(0, 0, 0);
        // Filled only for MFEM. The other solvers receive pressures as nodal forces.
        var pressuresJ = new JsonArray();
        // Faces are found only when the first pressure load needs them, and later pressure loads
        // reuse the same list.
        var pressureFaces = new Lazy<List<(int Surface, int[] Nodes, bool Solid)>>(
            () => PressureFaces(p, surfaces, solidElements, Pos));
        foreach (var load in loads)
        {
            // Missing direction components read as 0, so a short or empty direction list still
            // yields a vector.
            var dir = new V3(load.Direction.ElementAtOrDefault(0), load.Direction.ElementAtOrDefault(1),
                load.Direction.ElementAtOrDefault(2));
            // These types need a direction, which is normalised so the magnitude alone sets the
            // size. Pressure and Temperature ignore direction.
            if (load.Type is "Force" or "Moment" or "Gravity" or "Distributed" or "Area")
            {
                if (dir.Length == 0)
                {
                    warnings.Add($"{load.Type} {load.Id} has no direction and was skipped.");
                    continue;
                }
                dir = dir.Normalized;
            }
            switch (load.Type)
            {
                case "Distributed":
                    // Distributed targets are curve ids. Each member meshed from the curve takes
                    // the load along its two end nodes.
                    foreach (int curve in load.Targets)
                    {
                        var onCurve = members.Where(m => m.Curve?.Id == curve).ToList();
                        if (onCurve.Count == 0)
                        {
                            warnings.Add($"Distributed load {load.Id}: curve {curve} has no beam, truss or cable elements (give it a section and mesh it) and was skipped.");
                            continue;
                        }
                        // Beams are flagged to LineLoad separately from bars and cables. The
                        // projected flag defaults to false.
                        foreach (var lm in onCurve)
                            LineLoad.Apply(Pos(lm.Element.Nodes[0]), Pos(lm.Element.Nodes[1]), dir * load.Magnitude,
                                lm.Element.Type == "Beam", lm.Element.Nodes[0], lm.Element.Nodes[1], Force,
                                load.Projected ?? false);
                    }
                    break;
                case "Temperature":
                    break;   // already in dT
                case "Force" or "Moment":
                    // A total is shared evenly: 100 over 4 targets gives 25 each. The divisor
                    // counts every target, including any that are skipped below, and Math.Max
                    // keeps an empty target list from dividing by zero.
                    double per = load.IsTotal ? load.Magnitude / Math.Max(1, load.Targets.Count) : load.Magnitude;
                    foreach (int t in load.Targets)
                    {
                        if (!used.Contains(t))
                        {
                            warnings.Add($"{load.Type} {load.Id}: node {t} is not connected to any element and was skipped.");
                            continue;
                        }
                        var fv = dir * per;
                        // One scaled vector goes to either the force or the moment slot; the other
                        // slot gets a zero vector.
                        Force(t, load.Type == "Force" ? fv : default, load.Type == "Moment" ? fv : default);
                    }
                    break;
                case "Gravity":
                    // Gravity loads add up into a single vector, which is written once at the
                    // root.
                    gravity += dir * load.Magnitude;
                    break;
                case "Pressure":
                    // Pressure targets are surface ids. A surface that yields no faces produces a
                    // warning but does not stop the other surfaces.
                    var targets = load.Targets.ToHashSet();
                    var faces = pressureFaces.Value.Where(f => targets.Contains(f.Surface)).ToList();
                    foreach (int s in targets.Where(s => !faces.Any(f => f.Surface == s)))
                        warnings.Add($"Pressure {load.Id}: surface {s} has no shell elements or solid faces to act on (mesh it first).");
                    foreach (var face in faces)
                    {
                        // MFEM receives each face as raw node ids plus the pressure and integrates
                        // the load itself.
                        if (mfem)
                        {
                            pressuresJ.Add(new JsonObject
                            {
                                ["n"] = new JsonArray([.. face.Nodes.Select(n => (JsonNode)n)]),
                                ["p"] = load.Magnitude,
                            });
                        }
                        else
                        {
                            // A positive pressure pushes against the face, split evenly over its nodes.
                            var pf = V3.Newell(face.Nodes.Select(Pos).ToArray()) * (-load.Magnitude / 2 / face.Nodes.Length);
                            // Newell's vector is twice the face area long, so scaling it by −p/2/n
                            // gives each node area·p/n against the winding normal: a 2 m² quad at
                            // 1000 Pa puts 500 N on each node.
                            foreach (int n in face.Nodes) Force(n, pf, default);
                        }
                    }
                    break;
                case "Area":
                    // Shell panels meshed from a surface, grouped by surface id. Only panels whose
                    // nodes are all part of the model are included.
                    var bySurface = p.Mesh.Elements
                        .Where(e => e.Source is { Kind: "surface" } && e.Type is "Shell" or "Quad" or "Triangle"
                                    && e.Nodes.All(used.Contains))
                        .ToLookup(e => e.Source!.Id);
                    foreach (int sid in load.Targets)
                    {
                        if (!surfaces.TryGetValue(sid, out var surface))
                        {
                            warnings.Add($"Area load {load.Id}: surface {sid} does not exist.");
                            continue;
                        }
                        // A meshed surface is loaded element by element, and a surface without
                        // panels is spread over its framing members instead.
                        var panels = bySurface[sid].ToList();
                        if (panels.Count > 0)
                        {
                            foreach (var panel in panels)
                            {
                                var pts = panel.Nodes.Select(Pos).ToArray();
                                // The panel centroid, at which the optional load profile is
                                // sampled. A factor of 0 or less leaves that panel unloaded.
                                var centre = pts.Aggregate(new V3(0, 0, 0), (a, b) => a + b) / pts.Length;
                                double factor = load.Profile?.Factor(centre.X, centre.Y, centre.Z) ?? 1.0;
                                if (factor > 0)
                                    AreaLoad.OnElement(pts, panel.Nodes, dir, load.Magnitude * factor,
                                        load.Projected ?? false, Force);
                            }
                            // The meshed panels carried the load, so the framing route below is
                            // skipped for this surface.
                            continue;
                        }
                        if (load.Profile is not null)
                            AreaLoad.OnPanelSampled(surface, load, dir, Pos, members, used, Force, warnings);
                        else
                            AreaLoad.OnPanel(surface, load, dir, Pos, members, used, Force, warnings);
                    }
                    break;
                default:
                    warnings.Add($"Load {load.Id} has unsupported type \"{load.Type}\".");
                    break;
            }
        }
        // Thermal forces already sit in forces, so a temperature-only model does not trigger this
        // warning. Offshore models are exempt because the environment loads them.
        if (studyType is "Static" or "Nonlinear" or "Dynamic" && forces.Count == 0 && pressuresJ.Count == 0 &&
            gravity.Length == 0 && dT.Count == 0 && p.Offshore is null)
            warnings.Add(onlyCase is not null
                ? $"Load case \"{onlyCase}\" applies no loads: its results are zero."
                : "The model has no loads: the results will be zero.");
        // These offshore studies cannot run without an environment.
        if (studyType is "Wave" or "Transfer" or "RAO" or "Offset" && p.Offshore is null)
            errors.Add($"A {studyType} study needs the offshore environment (Offshore → Environment).");
        // A present environment with zero bodies fails here. A missing environment was already
        // reported above.
        if (studyType is "RAO" or "Offset" && p.Offshore?.Bodies is { Count: 0 })
            errors.Add($"A {studyType} study needs a floating body (Offshore → Floating Body).");
        // The broken lines were removed from the structure above, and this warning states which
        // ones.
        if (broken.Count > 0)
            warnings.Add($"Damaged condition: mooring line curve(s) {string.Join(", ", broken)} removed.");

        // --- Offshore and pushover sections -----------------------------------
        var offshoreJson = OffshoreTranslator.Build(p, studyType, study, members, errors, warnings);
        // A pushover is elastic-plastic from the start; a dynamic study carries the same
        // hinges when it asks for plastic hinges.
        var pushoverJson =
            studyType == "Pushover" ? PushoverTranslator.Build(p, study, members, nodes, warnings, false)
            : studyType == "Dynamic" && study is { Options.PlasticHinges: true }
                ? PushoverTranslator.Build(p, study, members, nodes, warnings, true)
            : null;

        // --- Pack to JSON ---------------------------------------------------
        var usedNodesJ = new JsonArray();
        // Nodes are written in ascending id order and only if used.
        foreach (var id in used.OrderBy(i => i))
        {
            // Always found, because a node enters used only after the element's missing-node check
            // passed.
            var n = nodes[id];
            usedNodesJ.Add(new JsonObject { ["id"] = id, ["p"] = new JsonArray(n.X, n.Y, n.Z) });
        }
        // One entry per supported node.
        var supportsJ = new JsonArray();
        // Supports follow ascending node order, each with six 0/1 flags.
        foreach (var (node, fix) in supported.OrderBy(k => k.Key))
            supportsJ.Add(new JsonObject
            {
                ["node"] = node,
                ["fix"] = new JsonArray([.. fix.Select(d => (JsonNode)(d ? 1 : 0))]),
            });

        // Nodal loads on nodes in the model; a modal run gets none.
        var forcesJ = new JsonArray();
        // Only forces on model nodes are kept, ordered by node id. A modal run discards them all
        // at the root.
        foreach (var (node, v) in forces.Where(k => used.Contains(k.Key))
                                                .OrderBy(k => k.Key))
            forcesJ.Add(new JsonObject { ["node"] = node, ["f"] = v.F.ToJson(), ["m"] = v.M.ToJson() });

        // Without a study, a default StudyOptions gives every value below its fallback.
        var studyOptions = study?.Options ?? new StudyOptions();

        // Defaults for any option left unset.
        double duration = studyOptions.Duration is > 0 ? (double)studyOptions.Duration : 1.0;
        // Fallbacks: 6 modes, 1 s duration, 10 load steps, zero damping. The time step defaults to
        // a 200th of the duration, so a 20 s run steps at 0.1 s.
        var opts = new JsonObject
        {
            ["modes"] = studyOptions.Modes is > 0 ? studyOptions.Modes.Value : 6,
            ["duration"] = duration,
            ["timeStep"] = studyOptions.TimeStep is > 0 ? (double)studyOptions.TimeStep : duration / 200,
            ["damping"] = studyOptions.Damping is > 0 ? (double)studyOptions.Damping : 0,
            ["loadSteps"] = studyOptions.LoadSteps is > 0 ? studyOptions.LoadSteps.Value : 10,
            ["maxFrames"] = 200,
        };
        // Offshore options. Written only when set, so the bridge keeps its own defaults.
        if (studyOptions.PhaseSteps is > 0) opts["phaseSteps"] = studyOptions.PhaseSteps.Value;
        // Offshore options: each is written only when set, so the bridge keeps its own defaults.
        if (studyOptions.PermanentFactor is > 0) opts["permanentFactor"] = studyOptions.PermanentFactor.Value;
        if (studyOptions.EnvironmentalFactor is > 0) opts["environmentalFactor"] = studyOptions.EnvironmentalFactor.Value;
        // Ramp and dampingRatio accept 0, unlike the strictly positive options around them.
        if (studyOptions.Ramp is >= 0) opts["ramp"] = studyOptions.Ramp.Value;
        if (studyOptions.HydroMass is { } hydroMass) opts["hydroMass"] = hydroMass;
        if (studyOptions.StaticStart is { } staticStart) opts["staticStart"] = staticStart;
        // A keyword the solver otherwise defaults, so it is written only when it is one of the
        // accepted values — anything else leaves the bridge's own default in place.
        if (studyOptions.Integrator is "euler" or "hht") opts["integrator"] = studyOptions.Integrator;
        // Like the integrator, radiation is written only when it has one of the two accepted
        // values.
        if (studyOptions.Radiation is "state-space" or "convolution") opts["radiation"] = studyOptions.Radiation;
        if (studyOptions.AllPhases is { } allPhases) opts["allPhases"] = allPhases;
        if (studyOptions.Headings is { Count: > 0 } hs)
            opts["headings"] = new JsonArray([.. hs.Select(x => (JsonNode)x)]);
        // Only positive periods are kept. If none are positive, an empty array is still written.
        if (studyOptions.Periods is { Count: > 0 } pers)
            opts["periods"] = new JsonArray([.. pers.Where(x => x > 0).Select(x => (JsonNode)x)]);
        if (studyOptions.WaveHeight is > 0) opts["waveHeight"] = studyOptions.WaveHeight.Value;
        if (studyOptions.DynamicResponse is { } dyn) opts["dynamic"] = dyn;
        // A zero ratio is written as given.
        if (studyOptions.DampingRatio is >= 0) opts["dampingRatio"] = studyOptions.DampingRatio.Value;
        // Offset run's bounds.
        if (studyOptions.MaxOffset is > 0) opts["maxOffset"] = studyOptions.MaxOffset.Value;
        // Offset runs: both bounds must be positive to be written.
        if (studyOptions.OffsetSteps is > 0) opts["offsetSteps"] = studyOptions.OffsetSteps.Value;
        if (studyOptions.ForceHistory is { } fh) opts["forceHistory"] = fh;
        // Response spectrum input: the pattern requires at least two periods and exactly as many
        // accelerations; anything else is an error.
        if (studyType == "Spectrum")
        {
            // The response spectrum as period and spectral acceleration columns of equal length,
            // with the optional directions, combination rule and base-shear targets.
            if (studyOptions.Spectrum is not { T.Count: >= 2, Sa.Count: var m } s || s.T.Count != m)
                errors.Add("The Spectrum study needs a response spectrum (Assign → Generate → Response Spectrum, or Offshore Design → Seismic → Spectrum).");
            else opts["spectrum"] = new JsonObject
            {
                ["T"] = new JsonArray([.. s.T.Select(x => (JsonNode)x)]),
                ["Sa"] = new JsonArray([.. s.Sa.Select(x => (JsonNode)x)]),
            };
            // Directions are written only as a set of exactly three values.
            if (studyOptions.Directions is { Count: 3 } dirs)
                opts["directions"] = new JsonArray([.. dirs.Select(x => (JsonNode)x)]);
            // The combination is written only for the two accepted rules, and the bridge's default
            // applies otherwise.
            if (studyOptions.Combination is "srss" or "100-30") opts["combination"] = studyOptions.Combination;
            if (studyOptions.BaseShearTarget is { Count: > 0 } tgts)
                opts["baseShearTarget"] = new JsonArray([.. tgts.Select(x => (JsonNode)x)]);
            if (studyOptions.SpectrumDesign is { } sd) opts["spectrumDesign"] = sd;
        }
        // Ground acceleration records: a time step, a scale (1 when unset) and one record per axis.
        if (studyOptions.GroundMotion is { Dt: > 0 } gm)
        {
            // The scale defaults to 1. An axis with no samples is left out of the record.
            var gmJ = new JsonObject { ["dt"] = gm.Dt, ["scale"] = gm.Scale ?? 1.0 };
            if (gm.X is { Count: > 0 } gmx) gmJ["x"] = new JsonArray([.. gmx.Select(v => (JsonNode)v)]);
            if (gm.Y is { Count: > 0 } gmy) gmJ["y"] = new JsonArray([.. gmy.Select(v => (JsonNode)v)]);
            if (gm.Z is { Count: > 0 } gmz) gmJ["z"] = new JsonArray([.. gmz.Select(v => (JsonNode)v)]);
            opts["groundMotion"] = gmJ;
        }
        // A forced line break needs a break time of 0 or more; without one the break is ignored.
        if (studyOptions.BreakLine is { } bl)   // forced line failure: nodes where this line meets a floating body
        {
            if (studyOptions.BreakTime is { } bt and >= 0)
            {
                // Break nodes are the curve's element nodes that are also body attachment points.
                // If none exist the array is still written, along with a warning.
                var att = p.Offshore?.Bodies.SelectMany(b => b.Attach).ToHashSet() ?? [];
                var brk = p.Mesh.Elements.Where(e => e.Source is { Kind: "curve" } es && es.Id == bl)
                    .SelectMany(e => e.Nodes).Where(att.Contains).Distinct().ToList();
                if (brk.Count == 0) warnings.Add($"Line failure: curve {bl} is not attached to a floating body.");
                opts["breakNodes"] = new JsonArray([.. brk.Select(n => (JsonNode)n)]);
                opts["breakTime"] = bt;
            }
        }

        // Gravity is null for Modal or when no gravity load is present. Modal forces are always
        // empty.
        var root = new JsonObject
        {
            ["analysis"] = studyType.ToLowerInvariant(),
            ["options"] = opts,
            ["gravity"] = studyType == "Modal" || gravity.Length == 0 ? null : gravity.ToJson(),
            ["materials"] = materials, ["nodes"] = usedNodesJ,
            ["beams"] = beams, ["bars"] = bars, ["cables"] = cables,
            ["shells"] = shells, ["tetras"] = tetras, ["hexas"] = hexas,
            ["supports"] = supportsJ, ["rigidLinks"] = rigid,
            ["forces"] = studyType == "Modal" ? new JsonArray() : forcesJ,
        };
        // MFEM takes the element order from the options, clamped to 1–4 with a default of 2; an
        // order of 7 becomes 4.
        if (mfem)
        {
            root["solver"] = "mfem";
            opts["order"] = Math.Clamp(studyOptions.Order ?? 2, 1, 4);
            // MFEM takes pressures as face loads of its own, in a Static study.
            if (studyType == "Static") root["pressures"] = pressuresJ;
        }
        else if (openSees)
        {
            // Any other solver value adds no solver key.
            root["solver"] = "opensees";
        }
        // A JsonNode can have only one parent, so the study's object is cloned rather than
        // attached.
        if (study?.Options?.OpenSees is JsonObject ossJ)
            root["openSees"] = ossJ.DeepClone();    // per-run OpenSees settings
        if (offshoreJson is not null) root["offshore"] = offshoreJson;
        if (pushoverJson is not null) root["pushover"] = pushoverJson;

        // Extra mass from the named load cases: each case's downward nodal loads over g, scaled by
        // its factor. Only for the studies that use mass, not in a per-case run, and only when the
        // model translated cleanly.
        if (studyType is "Modal" or "Spectrum" or "Dynamic" && onlyCase is null &&
            studyOptions.MassCases is { Count: > 0 } massCases && errors.Count == 0)
        {
            // Extra mass per node, summed over all mass cases.
            var extra = new Dictionary<int, double>();
            foreach (var (caseName, factor) in massCases)
            {
                // A zero factor or an empty case adds nothing, so it is not translated.
                if (factor == 0 || !LoadCases.HasLoads(p, caseName)) continue;
                // The inner call is Static with onlyCase set, so it can never reach this block
                // again. Its own errors are not merged into this result.
                var f = Translate(p, "Static", studyId, onlyCase: caseName);
                foreach (var fj in f.Input["forces"]?.AsArray() ?? new JsonArray())
                {
                    // Index 2 of the force vector is its z component.
                    double fz = fj!["f"]![2]!.GetValue<double>();
                    if (!(fz < 0)) continue;   // only a gravitating load adds mass
                    int node = fj["node"]!.GetValue<int>();
                    // Mass is factor·(−fz)/g. A downward 2000 N at factor 0.5 adds 1000/g at that
                    // node, summed with the other cases.
                    extra[node] = extra.GetValueOrDefault(node) + factor * -fz / LoadCases.SelfWeightGravity;
                }
            }
            if (extra.Count > 0)
                root["masses"] = new JsonArray([.. extra.OrderBy(x => x.Key)
                    .Select(x => (JsonNode)new JsonObject { ["node"] = x.Key, ["m"] = x.Value })]);
        }

        // Imposed load histories sit in options, where the bridge looks for them. Nodes that
        // miss the mesh are dropped.
        if (studyOptions.LoadHistories is { Count: > 0 } histories)
            opts["loadHistories"] = new JsonArray([.. histories
                .Where(h => h.Nodes.Count > 0 && h.T.Count == h.V.Count && h.T.Count > 0)
                .Select(h =>
                {
                    // A history is kept only with nodes and equally long, non-empty t and v
                    // columns. Nodes outside the model are then removed, which can leave the node
                    // list empty.
                    var hj = new JsonObject
                    {
                        ["nodes"] = new JsonArray([.. h.Nodes.Where(used.Contains).Select(n => (JsonNode)n)]),
                        ["t"] = new JsonArray([.. h.T.Select(x => (JsonNode)x)]),
                        ["v"] = new JsonArray([.. h.V.Select(x => (JsonNode)x)]),
                    };
                    // Force and moment directions are written only when given as three components.
                    if (h.F is { Length: 3 } hf) hj["f"] = new JsonArray([.. hf.Select(x => (JsonNode)x)]);
                    if (h.M is { Length: 3 } hm) hj["m"] = new JsonArray([.. hm.Select(x => (JsonNode)x)]);
                    return (JsonNode)hj;
                })]);

        // Body interaction is written only when switched off, so the bridge's own default applies
        // otherwise.
        if (studyType == "RAO" && studyOptions.BodyInteraction == false)
            opts["bodyInteraction"] = false;

        // Dynamic: a nodal displacement past this stops the run.
        if (studyType == "Dynamic" && studyOptions.CollapseDisplacement is > 0)
            opts["collapseDisplacement"] = studyOptions.CollapseDisplacement.Value;

        // Pushover defaults to a maximum load factor of 5.0 and steps of 0.1.
        if (studyType == "Pushover")
        {
            opts["maxFactor"] = studyOptions.MaxFactor is > 0 ? (double)studyOptions.MaxFactor : 5.0;
            opts["loadIncrement"] = studyOptions.LoadIncrement is > 0 ? (double)studyOptions.LoadIncrement : 0.1;
        }
        // The errors and warnings are the same lists the steps above filled.
        return new Translation(root, errors, warnings, info);
    }

    /// <summary>Faces a pressure can act on: the shell elements meshed from a surface, and the
    /// boundary faces of the solids that lie flat inside a surface's outline. The flag marks the
    /// solid faces.</summary>
    private static List<(int Surface, int[] Nodes, bool Solid)> PressureFaces(
        FeaProject p, Dictionary<int, FeaSurface> surfaces, List<FeaElement> solids,
        Func<int, V3> pos)
    {
        // Shell panels the meshers already produced are pressure faces without a geometric test,
        // flagged as not solid.
        var faces = new List<(int, int[], bool)>();
        foreach (var e in p.Mesh.Elements)       // panels the meshers already carry
            if (e.Source is { Kind: "surface" } s &&
                e.Type is "Shell" or "Triangle" or "Quad")
                faces.Add((s.Id, e.Nodes.ToArray(), false));

        // Solid faces are part of a boundary when only one element carries them.
        var counts = new Dictionary<string, (int[] Face, int N)>();
        // Each solid face is counted under its node ids in sorted order, so two elements sharing a
        // face give one key whatever the winding. Interior faces reach 2, and only faces counted
        // once are exposed. The stored face keeps the node order of the first element that
        // produced it.
        foreach (var e in solids)
            foreach (var f in e.Type == "Tetra" ? TetraFaces : HexaFaces)
            {
                var face = f.Select(i => e.Nodes[i]).ToArray();
                var key = string.Join(',', face.Order());
                counts[key] = counts.TryGetValue(key, out var c) ? (c.Face, c.N + 1) : (face, 1);
            }
        var boundary = counts.Values.Where(v => v.N == 1).Select(v => v.Face).ToList();
        // Without exposed solid faces, only the shell panels are returned.
        if (boundary.Count == 0) return faces;

        foreach (var s in surfaces.Values)
        {
            // A surface needs at least three outline points to define a plane.
            var nodes = s.Nodes.Select(pos).ToArray();
            if (nodes.Length < 3) continue;
            V3 n = V3.Newell(nodes);
            // Newell's vector is twice the enclosed area long, so a zero length means the outline
            // is degenerate.
            double area = n.Length;
            if (area <= 0) continue;
            n /= area;                // the plane's unit normal
            // The tolerance scales with the surface's size: a 100 m² surface gives a Newell length
            // of 200 and a tolerance of 1e-5.
            double tol = Math.Sqrt(area / 2) * 1e-6;
            // A 2D plane basis keeps the inside test exact, whatever the surface's winding.
            V3 o = nodes[0], u = (nodes[1] - nodes[0]).Normalized, v = V3.Cross(n, u);
            // The outline is projected into plane coordinates from its first point, giving a 2D
            // polygon for the inside test.
            var outline = nodes.Select(q => (V3.Dot(q - o, u), V3.Dot(q - o, v))).ToArray();

            foreach (var face in boundary)
            {
                var fp = face.Select(pos).ToArray();
                // Every node of the face must lie within tolerance of the plane.
                if (fp.Any(q => Math.Abs(V3.Dot(q - o, n)) > tol)) continue;
                // The face centroid decides containment, so a face that straddles the outline edge
                // counts only if its centroid lies inside. A face can match more than one surface.
                V3 c = fp.Aggregate(new V3(0, 0, 0), (a, b) => a + b) / fp.Length;
                if (Inside(outline, (V3.Dot(c - o, u), V3.Dot(c - o, v))))
                    faces.Add((s.Id, face, true));
            }
        }
        return faces;
    }

    /// <summary>
    /// Even-odd ray casting: a ray from p toward +X toggles the result at each edge it crosses. The
    /// unit square with p at (0.5, 0.5) crosses exactly one edge, x = 1, so the result is true.
    /// </summary>
    private static bool Inside((double X, double Y)[] poly, (double X, double Y) p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var (xi, yi) = poly[i];
            var (xj, yj) = poly[j];
            // The straddle test means yi and yj differ, so the division never sees a zero
            // denominator.
            if ((yi > p.Y) != (yj > p.Y) && p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Node positions of each tetra face within the element's node list. The order sets the face
    /// winding a solid pressure uses.
    /// </summary>
    private static readonly int[][] TetraFaces =
    [
        [0, 2, 1],
        [0, 1, 3],
        [1, 2, 3],
        [0, 3, 2],
    ];

    /// <summary>
    /// Hexa faces are written with nodes 0–3 as one end and 4–7 as the other. The side faces pair
    /// each edge of one end with the matching edge of the other.
    /// </summary>
    private static readonly int[][] HexaFaces =
    [
        [0, 3, 2, 1],
        [4, 5, 6, 7],
        [0, 1, 5, 4],
        [1, 2, 6, 5],
        [2, 3, 7, 6],
        [3, 0, 4, 7],
    ];

    /// <summary>
    /// Six lock flags per constraint type. Pin locks indices 0–2 and Roller only index 2. Symmetry
    /// depends on the axis, with X when none is given. An unknown type locks nothing and, when a
    /// list is passed, adds a warning.
    /// </summary>
    public static bool[] SupportDofs(FeaConstraint c, List<string>? warnings = null)
    {
        // Custom takes each index from Dofs when present, so a short or null array leaves the
        // remaining freedoms free.
        return c.Type switch
        {
            "Fixed" => [true, true, true, true, true, true],
            "Pin" => [true, true, true, false, false, false],
            "Roller" => [false, false, true, false, false, false],
            "Symmetry" => (c.Axis ?? "X") switch { "Y" => [false, true, false, true, false, true], "Z" => [false, false, true, true, true, false], _ => [true, false, false, false, true, true] },
            // The six lock bits as given; any the constraint leaves out are free.
            "Custom" => [.. Enumerable.Range(0, 6).Select(i => c.Dofs is { } d && i < d.Length && d[i])],
            _ => warn(),
        };
        // Used by the fallback arm; a null warnings list only suppresses the message.
        bool[] warn()
        {
            warnings?.Add($"Constraint {c.Id} has unsupported type \"{c.Type}\".");
            return new bool[6];
        }
    }
}
