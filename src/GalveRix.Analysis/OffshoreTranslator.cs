/*
 * Turns a project's offshore settings into the JSON "offshore" block of an analysis job, checking
 * the settings as it goes. Build reads the settings in a fixed order, writes each part that is
 * present as a key of one JsonObject, and appends problems to the caller's errors and warnings
 * lists. It returns null only when there are no offshore settings or the water depth is not
 * positive. The study type string decides which sea, design-case and MoorDyn blocks appear.
 * Private helpers build the sea, wind, coefficient and mooring sub-blocks, and the public
 * resolvers search the binary's folder and every folder above it for builtin: data files and
 * native libraries.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>Builds the "offshore" block of an analysis job from a project's offshore settings:
/// water, current, marine growth, wind, decks, buoys, sea states and design cases, member
/// hydrodynamics, piles and soil, seabed, floating bodies, power take-offs, rotors and MoorDyn lines.</summary>
public static class OffshoreTranslator
{
    /// <summary>
    /// Entry point for one study; the errors and warnings lists are shared with the caller and only
    /// appended to. members supplies the line elements whose hydrodynamic and pile data are written
    /// below.
    /// </summary>
    public static JsonObject? Build(FeaProject p, string studyType, FeaStudy? study, IReadOnlyList<LineMember> members,
        List<string> errors, List<string> warnings)
    {
        var o = p.Offshore;
        if (o == null) return null;
        // Written as a negated comparison so that a NaN depth is also rejected, because every
        // comparison with NaN is false; on failure nothing else is built.
        if (!(o.WaterDepth > 0)) { errors.Add("Offshore: the water depth must be positive."); return null; }

        // Mean sea level: the marine growth zones are measured from it.
        double msl = o.MslZ;
        var hc = o.Coefficients ?? new HydroCoefficients();
        // Density falls back to 1025 whenever it is zero or negative; the kinematics and current
        // factors below fall back to 1.0 in the same way.
        var oj = new JsonObject { ["msl"] = msl, ["depth"] = o.WaterDepth, ["rho"] = o.WaterDensity > 0 ? o.WaterDensity : 1025.0 };
        oj["kinematicsFactor"] = o.KinematicsFactor > 0 ? o.KinematicsFactor : 1.0;
        oj["currentFactor"] = o.CurrentBlockage > 0 ? o.CurrentBlockage : 1.0;
        // Drag and inertia coefficients for smooth and rough members.
        oj["coefficients"] = new JsonObject { ["cdSmooth"] = hc.CdSmooth, ["cdRough"] = hc.CdRough,
                                              ["cmSmooth"] = hc.CmSmooth, ["cmRough"] = hc.CmRough };
        // The current profile: speed and heading by level.
        oj["current"] = new JsonArray(o.Current.Select(x => (JsonNode)new JsonObject
        {
            // Current entries are copied in list order with no sorting, so the profile reaches the
            // solver in the order the project stores it.
            ["z"] = x.Z, ["speed"] = x.Speed, ["heading"] = x.Heading,
        }).ToArray());
        oj["currentStretching"] = o.CurrentStretching ?? false;         // current follows the surface
        // Zones with zero or negative thickness are dropped. Zone levels are relative to mean sea
        // level and may be entered either way round: msl 5 with ZTop -10 and ZBottom 0 gives zTop
        // 5 and zBottom -5.
        oj["growth"] = new JsonArray(o.MarineGrowth.Where(g => g.Thickness > 0).Select(g =>
            (JsonNode)new JsonObject
            {
                ["zTop"] = msl + Math.Max(g.ZTop, g.ZBottom),
                ["zBottom"] = msl + Math.Min(g.ZTop, g.ZBottom),
                ["thickness"] = g.Thickness,
                ["density"] = g.Density > 0 ? g.Density : 1325.0,
            }).ToArray());

        // Wind: the project's wind, when it blows.
        var wind = o.Wind;
        // Wind is written only for a positive speed; a null wind or a speed of zero leaves the key
        // out completely.
        if (wind != null && wind.Speed > 0) oj["wind"] = WindJson(wind, wind.Speed, wind.Heading);
        // Wind areas: projected areas and shape coefficients on groups of nodes.
        if (o.WindAreas.Count > 0)
            oj["windAreas"] = new JsonArray(o.WindAreas.Where(a => a.Nodes.Count > 0).Select(a =>
                (JsonNode)new JsonObject
                {
                    ["nodes"] = new JsonArray(a.Nodes.Select(n => (JsonNode)n).ToArray()),
                    ["areaX"] = a.AreaX, ["areaY"] = a.AreaY, ["z"] = a.Z, ["Cs"] = a.Cs,
                }).ToArray());
        // Decks: box volumes wave impact is checked against afterwards.
        if (o.Decks.Count > 0)
            oj["decks"] = new JsonArray(o.Decks.Where(d => d.Nodes.Count > 0).Select(d => (JsonNode)new JsonObject
            {
                // Each bound pair is sorted with Min and Max, so a deck entered with its corners
                // swapped still gives bottom below top and increasing x and y ranges.
                ["name"] = d.Name,
                ["zBottom"] = Math.Min(d.ZBottom, d.ZTop),
                ["zTop"] = Math.Max(d.ZBottom, d.ZTop),
                ["x"] = new JsonArray(Math.Min(d.XMin, d.XMax), Math.Max(d.XMin, d.XMax)),
                ["y"] = new JsonArray(Math.Min(d.YMin, d.YMax), Math.Max(d.YMin, d.YMax)),
                ["nodes"] = new JsonArray(d.Nodes.Select(n => (JsonNode)n).ToArray()),
                ["equipment"] = d.Equipment,
            }).ToArray());
        // The nullable pattern writes the slam coefficient only when it has a value above zero.
        if (o.SlamCoefficient is > 0) oj["slamCoefficient"] = o.SlamCoefficient;
        // Buoys: lumped mass and displaced volume at nodes.
        if (o.Buoys.Count > 0)
            oj["buoys"] = new JsonArray(o.Buoys.Select(b => (JsonNode)new JsonObject
            {
                ["node"] = b.Node, ["mass"] = b.Mass, ["volume"] = b.Volume,
            }).ToArray());

        // MoorDyn lines for a dynamic analysis whose study selects them.
        if (studyType == "Dynamic" && study?.Options?.LineSolver == "moordyn")
        {
            var md = MoorDynBlock(p, errors, warnings);
            if (md != null) oj["moordyn"] = md;
        }

        // Wave study: the chosen design cases, each with its sea, heading, current and wind,
        // in the study's order.
        if (studyType == "Wave" && study?.Options?.Cases is { Count: > 0 } caseIds)
        {
            // Every requested case that passes its checks is added; a failed case adds an error
            // and is skipped, but the array is still written even if it ends up empty.
            var casesJson = new JsonArray();
            foreach (var cid in caseIds)
            {
                // Design cases and sea states are looked up by Id with FirstOrDefault, so with
                // duplicate ids the first match wins.
                var c = o.DesignCases.FirstOrDefault(x => x.Id == cid);
                if (c == null) { errors.Add($"Study \"{study.Name}\": design case {cid} does not exist."); continue; }
                var ss = o.SeaStates.FirstOrDefault(x => x.Id == c.SeaState);
                if (ss == null) { errors.Add($"Design case \"{c.Name}\": sea state {c.SeaState} does not exist."); continue; }
                if (ss.Kind != "regular")
                { errors.Add($"Design case \"{c.Name}\": a Wave study needs a regular design wave (sea state \"{ss.Name}\" is irregular)."); continue; }
                var sj = SeaJson(ss, errors);
                if (sj == null) continue;
                // This overwrites the sea state's own heading; the difference between the two
                // headings is reused below to rotate the current.
                sj["heading"] = c.Heading;          // the case heading, on the sea being run
                // CurrentFactor defaults to 1.0, while the permanent and environmental factors are
                // copied as they are.
                var cj = new JsonObject
                {
                    ["id"] = c.Id, ["name"] = c.Name, ["category"] = c.Category, ["sea"] = sj,
                    ["currentFactor"] = c.CurrentFactor ?? 1.0,
                    ["permanentFactor"] = c.PermanentFactor,
                    ["environmentalFactor"] = c.EnvironmentalFactor,
                    // the current profile turns to the case's current heading, else with the wave
                    ["currentRotation"] = c.CurrentHeading is { } ch
                        ? ch - (o.Current.FirstOrDefault()?.Heading ?? 0d)
                        : c.Heading - ss.Heading,
                };
                // the case wind at its own speed and heading
                if (c.WindSpeed is > 0)
                    cj["wind"] = WindJson(o.Wind ?? new WindSettings(),
                                   c.WindSpeed!.Value, c.WindHeading ?? c.Heading);
                // With its own heading the current turns by that heading minus the first current
                // entry's heading, for example 90 and 30 give 60; otherwise it turns with the
                // wave, so a case heading of 45 on a sea at 0 gives 45.
                casesJson.Add(cj);
            }
            // Once "cases" exists, the single-sea block further down is skipped for this study.
            oj["cases"] = casesJson;
        }

        // Pushover: the first chosen case's regular sea at that case's heading, with the
        // current profile scaled and rotated along.
        if (studyType == "Pushover" && study?.Options?.Cases is { Count: > 0 } pushCases)
            if (o.DesignCases.FirstOrDefault(x => x.Id == pushCases[0]) is { } pc)
            {
                // Only the study's first case counts. If its sea state is missing, irregular or
                // invalid, nothing is set here, and the general sea-state block below runs
                // instead.
                var ss = o.SeaStates.FirstOrDefault(x => x.Id == pc.SeaState);
                if (ss != null && ss.Kind == "regular" && SeaJson(ss, errors) is { } sj)
                {
                    sj["heading"] = pc.Heading;
                    oj["sea"] = sj;
                    // Example: case heading 45 on a sea heading of 0 adds 45 to every current
                    // heading, and a CurrentFactor of 1.2 scales every speed by 1.2; the unrotated
                    // current written earlier is replaced.
                    double rotation = pc.Heading - ss.Heading;
                    oj["current"] = new JsonArray(o.Current.Select(x => (JsonNode)new JsonObject
                    {
                        ["z"] = x.Z, ["speed"] = x.Speed * (pc.CurrentFactor ?? 1.0),
                        ["heading"] = x.Heading + rotation,
                    }).ToArray());
                }
            }

        // The wave load description: the study's sea state, when there is one.
        if (((studyType == "Wave" || studyType == "Dynamic" || studyType == "Pushover") && oj["cases"] == null)
            && oj["sea"] == null)
        {
            // Runs only for Wave, Dynamic and Pushover studies that have neither cases nor a sea
            // yet; a sea id that names no sea state is reported here.
            var sid = study?.Options?.SeaState;
            var ss = o.SeaStates.FirstOrDefault(s => s.Id == sid);
            if (sid != null && ss == null) errors.Add($"Study \"{study!.Name}\": sea state {sid} does not exist.");
            // a wave study with a single regular sea state uses it automatically
            if (ss == null && studyType == "Wave")
            {
                // Automatic choice needs exactly one regular sea state and no id on the study;
                // with none or several, the Wave study gets the error below and no sea.
                var regular = o.SeaStates.Where(s => s.Kind == "regular").ToList();
                if (regular.Count == 1 && sid == null) ss = regular[0];
                else if (sid == null) errors.Add("The Wave study needs a sea state: choose a regular design wave in the study's properties (Offshore → Sea States to add one).");
            }
            if (ss != null)
            {
                var sj = SeaJson(ss, errors);
                // An irregular sea on a Wave or Pushover study is reported as an error, yet its
                // JSON is still written when SeaJson accepted it; Dynamic studies accept both
                // kinds.
                if ((studyType == "Wave" || studyType == "Pushover") && ss.Kind != "regular")
                    errors.Add($"Sea state \"{ss.Name}\" is irregular: a Wave study steps a regular design wave through the structure (use a Dynamic study for irregular seas).");
                if (sj != null) oj["sea"] = sj;
            }
        }

        // Member hydrodynamics: drag diameter and areas for the wave and current loads.
        var mj = new JsonArray();
        // Collects element ids for one combined warning, shortened by List, rather than one
        // warning per member.
        var noProfile = new List<int>();     // members without a drag diameter
        foreach (var m in members)
        {
            var mh = m.Curve?.Offshore;
            // A member marked dry is kept only while the project has wind with a positive speed,
            // because it may still take wind drag.
            if (mh?.Wet == false && !(o.Wind?.Speed > 0)) continue;   // dry and no wind
            var prof = m.Profile;
            // An explicit drag diameter above zero wins; otherwise the diameter comes from the
            // profile's shape and dimensions through ProfileDiameter.
            double D = mh?.DragDiameter is > 0 ? mh.DragDiameter!.Value : ProfileDiameter(prof);
            if (!(D > 0)) { noProfile.Add(m.Element.Id); continue; }
            bool hollow = prof.Shape is "Pipe" or "Box";
            // Flooding is honoured only for Pipe and Box shapes; on any other shape the flag is
            // ignored.
            bool flooded = mh?.Flooded == true && hollow;    // inside admits the water
            // Outside area: a box's or rectangle's full rectangle, else the circle of the diameter;
            // solid circles and rectangles displace it, other shapes their section area. A hollow
            // member displaces the outside area, or only its steel when flooded.
            double boxArea = prof.Shape is "Box" or "Rectangle" && prof.Dims.Length >= 2 ? prof.Dims[0] * prof.Dims[1] : Math.PI / 4 * D * D;
            // Example: a Box 2 by 1 has a 2.0 outside area, while a Pipe with D 1 has pi/4, about
            // 0.785. Circles and rectangles then take that area as wet, other shapes their profile
            // area A.
            double wet = prof.Shape is "Circle" or "Rectangle" ? boxArea : prof.A;
            // Example: an unflooded Pipe with D 1 and A 0.05 displaces about 0.785; flooded it
            // displaces only its steel, 0.05, and the inner water area Ai becomes 0.785 - 0.05 =
            // 0.735.
            double buoyancyArea = mh?.BuoyancyArea is > 0 ? mh.BuoyancyArea.Value
                           : hollow ? (flooded ? prof.A : boxArea) : wet;
            // The "Am" area: the given buoyancy area, else the circle of the diameter.
            double airArea = mh?.BuoyancyArea is > 0 ? mh.BuoyancyArea.Value : Math.PI / 4 * D * D;
            // Max keeps the inner area from going negative when the profile area is larger than
            // the outside area.
            double inner = flooded ? Math.Max(0, boxArea - prof.A) : 0.0;
            bool round = prof.Shape is "Pipe" or "Circle";
            var mo = new JsonObject
            {
                ["id"] = m.Element.Id,
                ["D"] = D, ["Am"] = airArea, ["Ab"] = buoyancyArea, ["Ai"] = inner,
                ["shielded"] = mh?.Shielded == true,
                ["growth"] = mh?.Growth != false,                    // the zone's marine growth
                ["wet"] = mh?.Wet != false,
                ["CdAir"] = mh?.CdAir ?? (round ? 0.5 : 1.5),        // round members 0.5, others 1.5
            };
            // the member's own drag and inertia coefficients, when given
            if (mh?.Cd is double cd) mo["Cd"] = cd;
            // Member coefficients are written only when set, so the solver otherwise falls back to
            // the smooth and rough coefficients at the top of the block.
            if (mh?.Cm is double cm) mo["Cm"] = cm;
            mj.Add(mo);
        }
        // Members left without a diameter were skipped in the loop above, so they have no entry in
        // the members array.
        if (noProfile.Count > 0)
            warnings.Add("Offshore: element(s) " + List(noProfile) + " have no hydrodynamic diameter (profile without dimensions); they get no wave loads or buoyancy.");
        oj["members"] = mj;

        // Piles: piled curves with soil support; the API p-y or the PISA curves per pile.
        var piles = members.Where(m => m.Curve?.Offshore?.Pile == true)
            .GroupBy(m => m.Curve!.Id).ToList();
        if (piles.Count > 0)
        {
            // Only a warning: the pile and soil blocks are still written, with an empty layer
            // list.
            if (o.Soil.Count == 0)
                warnings.Add("Offshore: piles are defined but the soil profile is empty, so they have no soil support.");
            oj["piles"] = new JsonArray(piles.Select(g => (JsonNode)new JsonObject
            {
                ["elements"] = new JsonArray(g.Select(m => (JsonNode)m.Element.Id).ToArray()),
                ["D"] = ProfileDiameter(g.First().Profile),
                ["model"] = g.First().Curve?.Offshore?.SoilModel == "pisa" ? "pisa" : "api",
            }).ToArray());
            oj["soil"] = new JsonObject
            {
                ["layers"] = new JsonArray(o.Soil.Select(l =>
                {
                    // Top and bottom are sorted as well, so a layer may be entered in either
                    // order.
                    var d = new JsonObject
                    {
                        ["top"] = Math.Min(l.Top, l.Bottom), ["bottom"] = Math.Max(l.Top, l.Bottom),
                        ["type"] = l.Type, ["gamma"] = l.Gamma,
                    };
                    if (l.Type == "clay")
                    {
                        // The missing strength is reported, but the layer is still written with 0
                        // so the soil array keeps every layer.
                        if (!(l.CuTop > 0)) errors.Add($"Soil layer {l.Top}–{l.Bottom} m: clay needs an undrained shear strength.");
                        d["cuTop"] = l.CuTop ?? 0;
                        // A missing bottom strength means constant strength with depth: it takes
                        // the top value, then 0.
                        d["cuBottom"] = l.CuBottom ?? l.CuTop ?? 0;
                        d["eps50"] = l.Eps50 ?? 0.01;
                        d["J"] = l.J ?? 0.5;
                    }
                    else
                    {
                        // Every type other than "clay" is treated as granular, with a friction
                        // angle of 30 when none is given.
                        d["phi"] = l.Phi ?? 30;
                        if (l.Density is { Length: > 0 } den) d["density"] = den;
                        if (l.K is > 0) d["k"] = l.K;
                        if (l.Dr is >= 0) d["Dr"] = l.Dr;
                    }
                    // G0 values are written only when positive; the check below relies on this to
                    // tell whether PISA piles have them.
                    if (l.G0Top is > 0) d["G0Top"] = l.G0Top;            // small-strain
                    if (l.G0Bottom is > 0) d["G0Bottom"] = l.G0Bottom;   // shear modulus (PISA)
                    return (JsonNode)d;
                }).ToArray()),
                ["cyclic"] = o.SoilCyclic == true,                       // cyclic degradation
                ["generalScour"] = o.Scour?.General ?? 0.0,              // global scour depth, m
                ["localScour"] = o.Scour?.Local ?? 0.0,                  // local scour depth
                ["pisaClay"] = o.PisaClay ?? "cowden",
            };
            // A single PISA pile is enough to need G0 on at least one layer, whether at the top or
            // at the bottom.
            if (piles.Any(g => g.First().Curve?.Offshore?.SoilModel == "pisa")
                && !o.Soil.Any(l => (l.G0Top is > 0) || (l.G0Bottom is > 0)))
                errors.Add("PISA piles need the small-strain shear modulus G0 of the soil layers.");
        }

        // The seabed block is copied only when the project defines one.
        if (o.Seabed is { } sb)
            oj["seabed"] = new JsonObject { ["stiffness"] = sb.Stiffness, ["friction"] = sb.Friction };

        // Floating bodies: the mass and inertia about the body's centre of mass, the member
        // buoyancy/Morison definition, and the path to a hydrodynamic data file (WAMIT/NEMOH).
        if (o.Bodies.Count > 0)
        {
            var bj = new JsonArray();
            // Every body is added to bj, even one that raised errors, so a body's position in
            // o.Bodies matches its index in the "bodies" array, and the PTO indices rely on that.
            foreach (var b in o.Bodies)
            {
                if (!(b.Mass > 0)) errors.Add($"Floating body {b.Name}: the mass must be positive.");
                // An unresolved file is an error only for Dynamic and RAO studies; other studies
                // keep the raw path string as it was entered.
                string? file = ResolveHydroFile(b.HydroFile);
                if ((studyType == "Dynamic" || studyType == "RAO") && file == null)
                    errors.Add($"Floating body {b.Name}: hydrodynamic data file \"{b.HydroFile}\" not found.");
                var body = new JsonObject
                {
                    ["name"] = b.Name, ["mass"] = b.Mass,
                    ["cog"] = Arr(b.Cog), ["inertia"] = Arr(b.Inertia),
                    ["hydroFile"] = file ?? b.HydroFile,
                    ["attach"] = new JsonArray(b.Attach.Select(n => (JsonNode)n).ToArray()),
                };
                // Damping arrays and the hull member and plate lists are written only when
                // non-empty; a plate normal is written only with exactly three components.
                if (b.LinearDamping is { Length: > 0 } ld) body["linearDamping"] = Arr(ld);
                if (b.QuadraticDamping is { Length: > 0 } qd) body["quadraticDamping"] = Arr(qd);
                if (b.HullMembers is { Count: > 0 } hm)
                    body["members"] = new JsonArray(hm.Select(x => (JsonNode)new JsonObject
                    { ["a"] = Arr(x.A), ["b"] = Arr(x.B), ["D"] = x.D, ["Cd"] = x.Cd }).ToArray());
                if (b.Plates is { Count: > 0 } pl)
                    body["plates"] = new JsonArray(pl.Select(x =>
                    {
                        var j = new JsonObject
                        { ["centre"] = Arr(x.Centre), ["area"] = x.Area, ["Cd"] = x.Cd };
                        if (x.Normal is { Length: 3 } n) j["normal"] = Arr(n);
                        return (JsonNode)j;
                    }).ToArray());
                // Wind and current force coefficient tables and the wave drift tables, when given.
                if (b.WindCoefficients is { } wc) body["wind"] = CoefficientJson(wc);
                if (b.CurrentCoefficients is { } cc) body["current"] = CoefficientJson(cc);
                // Drift tables are written only when frequencies exist; fx always goes with them,
                // while fy and mz are optional.
                if (b.Drift is { } drift && (drift.Omega?.Length ?? 0) > 0)
                {
                    var dj = new JsonObject
                    {
                        ["omega"] = Arr(drift.Omega!), ["headings"] = Arr(drift.Headings!),
                        ["fx"] = Table(drift.Fx),
                    };
                    if (drift.Fy != null) dj["fy"] = Table(drift.Fy);
                    if (drift.Mz != null) dj["mz"] = Table(drift.Mz);
                    body["drift"] = dj;
                }
                if (b.SlowDrift is { } sd) body["slowDrift"] = sd;
                // Nonlinear hydrostatics: the hull surface comes from a mesh file.
                if (b.Hydrostatics == "nonlinear")
                {
                    // The mesh file goes through the same builtin: lookup as the hydrodynamic data
                    // file.
                    string? mesh = b.MeshFile is { Length: > 0 } mf ? ResolveHydroFile(mf) : null;
                    if (mesh == null)
                        errors.Add($"Floating body {b.Name}: nonlinear hydrostatics need a hull mesh file (OBJ){(string.IsNullOrEmpty(b.MeshFile) ? "" : $"; \"{b.MeshFile}\" was not found")}.");
                    body["hydrostatics"] = "nonlinear";
                    // The key is always written for nonlinear bodies, with an empty path when the
                    // mesh was not found, and the error above has already been recorded.
                    body["meshFile"] = mesh ?? "";
                }
                bj.Add(body);
            }
            oj["bodies"] = bj;
            // Power take-offs: spring-damper links from a body to another body or to the
            // fixed world.
            if (o.Ptos is { Count: > 0 } ptos)
            {
                // Maps each body Id to its list position; ToDictionary throws if two bodies share
                // an Id.
                var idx = o.Bodies.Select((b, i) => (b.Id, i)).ToDictionary(t => t.Id, t => t.i);
                var pj = new JsonArray();
                foreach (var po in ptos)
                {
                    // A PTO whose body or base cannot be found, or whose two bodies are the same,
                    // is skipped. Negative damping or stiffness only adds an error, and the PTO is
                    // still written.
                    if (!idx.TryGetValue(po.Body, out int bi)) { errors.Add($"Power take-off {po.Name}: floating body {po.Body} not found."); continue; }
                    int? baseIdx = null;
                    if (po.Base is int baseId)
                    {
                        if (!idx.TryGetValue(baseId, out int bb)) { errors.Add($"Power take-off {po.Name}: floating body {baseId} not found."); continue; }
                        if (bb == bi) { errors.Add($"Power take-off {po.Name}: the two bodies must differ."); continue; }
                        baseIdx = bb;
                    }
                    if (!(po.Damping >= 0) || !(po.Stiffness >= 0)) errors.Add($"Power take-off {po.Name}: damping and stiffness must not be negative.");
                    var ptoJ = new JsonObject
                    {
                        ["name"] = string.IsNullOrEmpty(po.Name) ? $"PTO {po.Id}" : po.Name,
                        ["body"] = bi, ["point"] = Arr(po.Point), ["axis"] = Arr(po.Axis),
                        ["kind"] = po.Kind, ["damping"] = po.Damping, ["stiffness"] = po.Stiffness,
                    };
                    if (baseIdx is int bdx) ptoJ["base"] = bdx;
                    if (po.MaxForce is double mf) ptoJ["maxForce"] = mf;
                    pj.Add(ptoJ);
                }
                oj["ptos"] = pj;
            }
        }
        // Rotors: thrust turbines in the incoming inflow, reacting into their platform node;
        // the OpenFAST model replaces the prescribed curve.
        if (o.Rotors is { Count: > 0 } rotors)
        {
            var rj = new JsonArray();
            foreach (var r in rotors)
            {
                // Rotor air density comes from the project wind settings, or 1.225 without them;
                // the WindJson default of 1.226 applies only to the wind blocks.
                var rotorJ = new JsonObject
                {
                    ["name"] = string.IsNullOrEmpty(r.Name) ? $"Rotor {r.Id}" : r.Name,
                    ["node"] = r.Node, ["model"] = r.Model, ["heading"] = r.Heading,
                    ["wind"] = new JsonObject { ["speed"] = r.Wind.Speed, ["intensity"] = r.Wind.Intensity,
                                                ["shear"] = r.Wind.Shear, ["seed"] = r.Wind.Seed, ["rho"] = o.Wind?.Rho ?? 1.225 },
                    ["thrust"] = new JsonObject { ["diameter"] = r.Thrust.Diameter, ["rated"] = r.Thrust.Rated,
                        ["cutIn"] = r.Thrust.CutIn, ["cutOut"] = r.Thrust.CutOut,
                        ["ctBelowRated"] = r.Thrust.CtBelowRated, ["exponentAboveRated"] = r.Thrust.ExponentAboveRated },
                };
                // A tabulated thrust curve is written only when it has at least two speeds and
                // exactly one thrust per speed; otherwise only the parametric thrust values
                // describe the rotor.
                if (r.Thrust.U is { Length: > 1 } tu && r.Thrust.T is { Length: var tl } && tl == tu.Length)
                { ((JsonObject)rotorJ["thrust"]!)["U"] = Arr(tu); ((JsonObject)rotorJ["thrust"]!)["T"] = Arr(r.Thrust.T); }
                if (r.HubOffset is { Length: 3 } ho) rotorJ["hubOffset"] = Arr(ho);
                if (r.Model == "openfast")
                {
                    // Missing OpenFAST settings fall back to a default RotorOpenFast, so a missing
                    // AeroDyn file or library is reported as an error instead of a null
                    // dereference.
                    var of = r.OpenFast ?? new RotorOpenFast();
                    string? aeroDynFile = ResolveOpenFastFile(of.AeroDyn);
                    string? aeroDynLibrary = AeroDynLibrary();
                    if (aeroDynFile == null) errors.Add($"Rotor {r.Name}: AeroDyn input \"{of.AeroDyn}\" not found.");
                    if (aeroDynLibrary == null) errors.Add($"Rotor {r.Name}: OpenFAST's AeroDyn_Inflow_C_Binding.dll was not found (native/build.ps1 downloads it; or set FEA_ADI_LIBRARY).");
                    var ofj = new JsonObject
                    {
                        ["aeroDyn"] = aeroDynFile ?? "", ["library"] = aeroDynLibrary ?? "",
                        ["hubRadius"] = of.HubRadius, ["bladeLength"] = of.BladeLength,
                        ["precone"] = of.Precone, ["tilt"] = of.Tilt,
                        ["rotorSpeed"] = of.RotorSpeed, ["pitch"] = of.Pitch, ["controller"] = of.Controller,
                    };
                    // Inertias, gearbox ratio, rated generator speed and rated power are written
                    // only when given.
                    if (of.RotorInertia is double ri) ofj["rotorInertia"] = ri;
                    if (of.GeneratorInertia is double gi) ofj["generatorInertia"] = gi;
                    if (of.Gearbox is double gr) ofj["gearbox"] = gr;
                    if (of.RatedGenSpeed is double rw) ofj["ratedGenSpeed"] = rw;
                    if (of.RatedPower is double rp) ofj["ratedPower"] = rp;
                    var dis = of.Discon;
                    // The controller block is built only when a controller is switched on and its
                    // settings exist.
                    if (dis != null && of.Controller)
                    {
                        // A builtin: library name is handed to OpenFastHost.FindAsset; any other
                        // path must exist on disk and is made absolute.
                        string? disLib = dis.Library.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase)
                            ? OpenFastHost.FindAsset(dis.Library.Substring("builtin:".Length))
                            : (File.Exists(dis.Library) ? Path.GetFullPath(dis.Library) : null);
                        string? disIn = ResolveOpenFastFile(dis.Input);
                        if (disLib == null) errors.Add($"Rotor {r.Name}: controller library \"{dis.Library}\" not found (ROSCO's libdiscon.dll goes beside OpenFAST.exe; native/build.ps1 downloads it).");
                        if (disIn == null) errors.Add($"Rotor {r.Name}: controller parameter file \"{dis.Input}\" not found.");
                        // Missing files are written as empty strings after their errors have been
                        // recorded, so the block keeps the same shape.
                        ofj["discon"] = new JsonObject { ["library"] = disLib ?? "", ["input"] = disIn ?? "" };
                    }
                    rotorJ["openfast"] = ofj;
                }
                else if (r.Model != "curve") errors.Add($"Rotor {r.Name}: unknown model \"{r.Model}\".");
                rj.Add(rotorJ);
            }
            oj["rotors"] = rj;
        }

        return oj;
    }

    /// <summary>
    /// Turns a sequence of doubles into a JSON number array and is used for every vector and table
    /// row.
    /// </summary>
    private static JsonArray Arr(IEnumerable<double> v) => new(v.Select(x => (JsonNode)x).ToArray());

    /// <summary>Resolves an OpenFAST input path: a path on disk as is, or a
    /// "builtin:relative path" into the shipped model folders.</summary>
    public static string? ResolveOpenFastFile(string? file)
    {
        // Blank or whitespace names resolve to null, which callers report as not found.
        if (string.IsNullOrWhiteSpace(file)) return null;
        if (file!.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
        {
            string rel = file.Substring("builtin:".Length);
            // The folder beside the binary is tried first, then examples/offshore/openfast in the
            // binary's folder and in every folder above it, up to the root; the first existing
            // file wins.
            var cands = new List<string> { Path.Combine(AppContext.BaseDirectory, "openfast", rel) };
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                cands.Add(Path.Combine(d.FullName, "examples", "offshore", "openfast", rel));
            return cands.FirstOrDefault(File.Exists);
        }
        // A plain path is checked relative to the current directory and returned as an absolute
        // path.
        return File.Exists(file) ? Path.GetFullPath(file) : null;
    }

    /// <summary>Finds the loadable AeroDyn_Inflow library: FEA_ADI_LIBRARY, beside the
    /// binary, then under native/build/bin in the binary's folder or any folder above it.</summary>
    public static string? AeroDynLibrary()
    {
        string? env = Environment.GetEnvironmentVariable("FEA_ADI_LIBRARY");
        // The environment variable wins only when it names an existing file; otherwise the search
        // goes on through the folders.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        var adCands = new List<string> { Path.Combine(AppContext.BaseDirectory, "AeroDyn_Inflow_C_Binding.dll") };
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            adCands.Add(Path.Combine(d.FullName, "native", "build", "bin", "AeroDyn_Inflow_C_Binding.dll"));
        return adCands.FirstOrDefault(File.Exists);
    }

    /// <summary>The curves MoorDyn takes over: ANCF cable curves with an element on a node
    /// attached to a floating body.</summary>
    public static HashSet<int> MoorDynCurves(FeaProject p)
    {
        // A node attached to any body qualifies, and a project without offshore settings gets an
        // empty set, so no curve is selected.
        var attached = p.Offshore?.Bodies.SelectMany(b => b.Attach).ToHashSet() ?? new HashSet<int>();
        var lines = p.Geometry.Curves.Where(c => c.Section?.Formulation == "ancf").Select(c => c.Id).ToHashSet();
        var result = new HashSet<int>();
        // A curve qualifies when its section uses the "ancf" formulation and at least one of its
        // elements touches an attached node.
        foreach (var c in p.Mesh.Elements
                     .Where(e => e.Source?.Kind == "curve" && lines.Contains(e.Source.Id)
                                 && e.Nodes.Any(attached.Contains))
                     .GroupBy(e => e.Source!.Id)) result.Add(c.Key);
        return result;
    }

    private static JsonObject? MoorDynBlock(FeaProject p, List<string> errors, List<string> warnings)
    {
        var o = p.Offshore!;
        // Nodes are keyed by Id and materials and profiles by Name; ToDictionary throws on a
        // duplicate key.
        var nodes = p.Geometry.Nodes.ToDictionary(n => n.Id);
        var mats = p.Materials.ToDictionary(m => m.Name);
        var profs = p.Profiles.ToDictionary(x => x.Name);
        var owner = new Dictionary<int, int>();
        // When several bodies list the same node, the later body in the list owns it.
        for (int i = 0; i < o.Bodies.Count; i++) foreach (int n in o.Bodies[i].Attach) owner[n] = i;
        // Buoyancy nodes along the line are MoorDyn's intermediate buoyancy points: an
        // idealised "free" point carrying the mass and displacement a line segment cannot
        // represent otherwise (the buoy connector's volume and drag area in the project).
        var buoys = o.Buoys.ToDictionary(b => b.Node);

        var lineTypes = new JsonArray();
        var points = new JsonArray();
        var lines = new JsonArray();
        // Curves are handled in ascending id order, so line types, points and lines come out in a
        // stable order.
        foreach (int cid in MoorDynCurves(p).OrderBy(x => x))
        {
            var curve = p.Geometry.Curves.First(c => c.Id == cid);
            // Only two-node elements are used to build the adjacency map of neighbouring nodes
            // along the curve.
            var el = p.Mesh.Elements.Where(e => e.Source?.Kind == "curve" && e.Source.Id == cid && e.Nodes.Count == 2).ToList();
            var next = new Dictionary<int, List<int>>();
            foreach (var e in el) { next.TryAdd(e.Nodes[0], []); next.TryAdd(e.Nodes[1], []); next[e.Nodes[0]].Add(e.Nodes[1]); next[e.Nodes[1]].Add(e.Nodes[0]); }
            // The fairlead is the first node owned by a body; the anchor is another node with only
            // one neighbour. FirstOrDefault gives 0 when there is none, so 0 means "not found"
            // here.
            int fair = next.Keys.FirstOrDefault(owner.ContainsKey);
            int start = next.Keys.FirstOrDefault(n => n != fair && next[n].Count == 1);
            if (start == 0 || !nodes.ContainsKey(start) || !nodes.ContainsKey(fair))
            { errors.Add($"Mooring line curve {cid}: its elements do not form one line from an anchor to a fairlead."); continue; }
            var chain = new List<int> { start };
            while (chain[^1] != fair && next[chain[^1]].FirstOrDefault(n => !chain.Contains(n)) is int nx and not 0) chain.Add(nx);
            if (chain[^1] != fair) { errors.Add($"Mooring line curve {cid}: the line is not continuous."); continue; }

            // Line mass per length is density times area and axial stiffness is E times area, so a
            // positive profile area is required.
            var mat = mats.GetValueOrDefault(curve.Section?.Material ?? "");
            var prof = profs.GetValueOrDefault(curve.Section?.Profile ?? "");
            if (mat == null || prof == null || !(prof.A > 0))
            { errors.Add($"Mooring line curve {cid}: material and profile (with an area) are needed."); continue; }
            var oc = curve.Offshore;
            double dia = oc?.DragDiameter is > 0 ? oc.DragDiameter.Value : ProfileDiameter(prof);
            string lineType = $"L{cid}";
            lineTypes.Add(new JsonObject
            {
                ["name"] = lineType, ["d"] = dia, ["m"] = mat.Density * prof.A, ["EA"] = mat.E * prof.A,
                ["Cd"] = oc?.Cd ?? 1.2, ["Ca"] = Math.Max(0, (oc?.Cm ?? 2.0) - 1.0),
                ["CdAx"] = 0.4, ["CaAx"] = 0.5,
            });

            // split the line at every buoy node: each piece runs from the previous point to
            // the buoy (or the fairlead), and a buoy node adds its displacement and drag there
            int anchor = Point(new JsonObject { ["kind"] = "fixed", ["p"] = Coords(nodes[start]) });
            // len and segs gather the length and element count of the current piece until a buoy
            // or the fairlead closes it.
            double len = 0; int segs = 0;
            for (int i = 1; i < chain.Count; i++)
            {
                var a = nodes[chain[i - 1]]; var b = nodes[chain[i]];
                len += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
                segs++;
                bool top = i == chain.Count - 1;
                // Ordinary intermediate nodes only extend the current piece; only a buoy node or
                // the fairlead ends it.
                if (!top && !buoys.ContainsKey(chain[i])) continue;
                // A piece ends either on the owning body, at the fairlead, or on a free buoy
                // point. Without a given CdA, the buoy uses the frontal area of a sphere of its
                // volume: a volume of 4.19 gives a radius of about 1 and a CdA of about 3.14.
                int below = top
                    ? Point(new JsonObject { ["kind"] = "body", ["body"] = owner[fair], ["p"] = Coords(b) })
                    : Point(new JsonObject { ["kind"] = "free", ["p"] = Coords(b), ["mass"] = buoys[chain[i]].Mass,
                        ["volume"] = buoys[chain[i]].Volume,
                        ["CdA"] = buoys[chain[i]].CdA is double cdA ? cdA : Math.PI * Math.Pow(3 * buoys[chain[i]].Volume / (4 * Math.PI), 2.0 / 3.0),
                        ["Ca"] = 0.5 });
                // Each piece gets at least four segments: a piece of two elements still becomes
                // four MoorDyn segments.
                lines.Add(new JsonObject
                {
                    ["curve"] = cid, ["type"] = lineType, ["a"] = anchor, ["b"] = below, ["length"] = len,
                    ["segments"] = Math.Max(4, segs), ["fairlead"] = top,
                });
                // The point that closed this piece becomes the start of the next one.
                anchor = below; len = 0; segs = 0;
            }
        }
        // Null tells Build to leave out the moordyn key.
        if (lines.Count == 0)
        { warnings.Add("MoorDyn: no mooring line ends at a floating body; the FE cables are used."); return null; }
        return new JsonObject
        {
            ["lineTypes"] = lineTypes, ["points"] = points, ["lines"] = lines,
            ["kBot"] = 3.0e6, ["cBot"] = 300.0e3,       // seabed contact stiffness/damping (MoorDyn)
        };

        // Adds a point and returns its 1-based MoorDyn number.
        int Point(JsonObject pt) { points.Add(pt); return points.Count; }
    }

    /// <summary>
    /// Node position as an x, y, z array, the form used for every MoorDyn point.
    /// </summary>
    internal static JsonArray Coords(FeaNode n) =>
        new JsonArray(n.X, n.Y, n.Z);

    private static JsonArray Table(double[][]? t) =>
        new(t!.Select(r => (JsonNode)Arr(r)).ToArray());

    /// <summary>
    /// Each table row is turned into one JSON array of numbers.
    /// </summary>
    private static JsonObject CoefficientJson(HullCoefficientTable c) => new()
    {
        ["areaX"] = c.AreaX, ["areaY"] = c.AreaY, ["length"] = c.Length,
        ["centre"] = Arr(c.Centre),
        ["table"] = new JsonArray(c.Table.Select(r => (JsonNode)Arr(r)).ToArray()),
    };

    /// <summary>
    /// Used both for the project wind and for each design case's wind; the speed and heading passed
    /// in replace the settings' own, and missing settings fall back to the defaults written here.
    /// </summary>
    private static JsonObject WindJson(WindSettings w, double speed, double heading) => new()
    {
        ["speed"] = speed, ["heading"] = heading, ["profile"] = w.Profile,
        ["exponent"] = w.Exponent ?? 0.11, ["averaging"] = w.Averaging ?? 3600.0,
        ["spectrum"] = w.Spectrum, ["intensity"] = w.Intensity ?? 0.12, ["seed"] = w.Seed ?? 1,
        ["rho"] = w.Rho ?? 1.226,
    };

    private static JsonObject? SeaJson(SeaState s, List<string> errors)
    {
        if (s.Kind == "irregular")
        {
            // Both checks sit inside a single negated condition, so NaN values also fail.
            if (!(s.Hs > 0 && s.Tp > 0)) { errors.Add($"Sea state \"{s.Name}\": Hs and Tp must be positive."); return null; }
            var j = new JsonObject
            {
                ["kind"] = "irregular", ["spectrum"] = s.Spectrum ?? "jonswap",
                ["Hs"] = s.Hs, ["Tp"] = s.Tp, ["gamma"] = s.Gamma ?? 3.3,
                ["seed"] = s.Seed ?? 1, ["components"] = s.Components ?? 200,
                ["heading"] = s.Heading, ["stretching"] = s.Stretching ?? "wheeler",
            };
            // directional spreading: the main sea and each partition may carry one; a spread
            // sea gets its directions and at least 40 components per direction
            bool autoSpread = s.Spreading is > 0 ||
                s.Partitions?.Any(p => p.Spreading is > 0) == true;
            if (s.Partitions is { Count: > 0 } || autoSpread)
            {
                var pa = new JsonArray();
                // The main sea always comes first among the partitions, with heading 0.0; its own
                // heading stays at the top level of the sea object.
                pa.Add(new JsonObject { ["spectrum"] = s.Spectrum ?? "jonswap", ["Hs"] = s.Hs, ["Tp"] = s.Tp,
                    ["gamma"] = s.Gamma ?? 3.3, ["heading"] = 0.0, ["spreading"] = s.Spreading ?? 0.0 });
                foreach (var pp in s.Partitions ?? [])
                {
                    // A partition without a positive Hs and Tp is reported and left out, while the
                    // rest are kept.
                    if (!(pp.Hs > 0 && pp.Tp > 0))
                    { errors.Add($"Sea state \"{s.Name}\": every partition needs a positive Hs and Tp."); continue; }
                    pa.Add(new JsonObject { ["spectrum"] = pp.Spectrum, ["Hs"] = pp.Hs, ["Tp"] = pp.Tp,
                        ["gamma"] = pp.Gamma ?? 3.3, ["heading"] = pp.Heading, ["spreading"] = pp.Spreading ?? 0.0 });
                }
                j["partitions"] = pa;
                if (autoSpread)
                {
                    j["directions"] = s.Directions ?? 15;
                    // Example: 15 directions need 40 × 15 = 600 components, which replaces the
                    // default 200.
                    j["components"] = Math.Max(s.Components ?? 200, 40 * (s.Directions ?? 15));
                }
            }
            return j;
        }
        // Every kind other than "irregular" is treated as a regular wave, with
        // stream-function-style defaults of Stokes fifth order and order 12.
        if (!(s.H > 0 && s.T > 0)) { errors.Add($"Sea state \"{s.Name}\": the wave height and period must be positive."); return null; }
        return new JsonObject
        {
            ["kind"] = "regular", ["theory"] = s.Theory ?? "stokes5",
            ["H"] = s.H, ["T"] = s.T, ["order"] = s.Order ?? 12,
            ["heading"] = s.Heading, ["stretching"] = s.Stretching ?? "wheeler",
            ["doppler"] = s.Doppler ?? false,
        };
    }

    /// <summary>A member's diameter for the Morison hydrodynamics, from its profile shape:
    /// Pipe/Circle take their first dimension, the rectangular and open sections the larger
    /// of their first two dimensions, others twice the larger centroid distance.</summary>
    public static double ProfileDiameter(BeamProfile prof)
    {
        var dm = prof.Dims;
        // The when guards send shapes with too few dimensions to the default: a Tee with dims 0.3
        // and 0.2 gives 0.3, and the default with Cy 0.1 and Cz 0.15 gives 0.3.
        return prof.Shape switch
        {
            "Pipe" or "Circle" when dm.Length >= 1 => dm[0],
            "Rectangle" or "I-Section" or "Box" or "Tee" or "Channel" or "Angle" when dm.Length >= 2 => Math.Max(dm[0], dm[1]),
            _ => 2.0 * Math.Max(prof.Cy, prof.Cz),
        };
    }

    /// <summary>Resolves a hydrodynamic data file path: "builtin:<name>" is a shipped example
    /// (examples/offshore/hydro, by the usual builtin: convention); otherwise the path as is.</summary>
    public static string? ResolveHydroFile(string? file)
    {
        // Same lookup order as ResolveOpenFastFile, but under hydro/ beside the binary and
        // examples/offshore/hydro above it.
        if (string.IsNullOrWhiteSpace(file)) return null;
        if (file.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
        {
            string name = file.Substring("builtin:".Length);
            // the install layout (hydro/ beside the binary) first, then the repo's examples
            string appLocal = Path.Combine(AppContext.BaseDirectory, "hydro", name);
            var cands = new List<string> { appLocal };
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                cands.Add(Path.Combine(dir.FullName, "examples", "offshore", "hydro", name));
            return cands.FirstOrDefault(File.Exists);
        }
        return File.Exists(file) ? Path.GetFullPath(file) : null;
    }

    /// <summary>
    /// Long id lists are shortened to the first six plus the total count, so eight ids give "1, 2,
    /// 3, 4, 5, 6, … (8)".
    /// </summary>
    private static string List(List<int> ids) => ids.Count <= 6
        ? string.Join(", ", ids)
        : $"{string.Join(", ", ids.Take(6))}, … ({ids.Count})";
}
