/*
 * Turns recorded OpenSees output into per-member stress results, and writes OpenSees Tcl commands
 * for base-isolation devices and for energy tracking. ElementResults reads displacements, beam end
 * forces and bar axial forces and builds a JSON object of parallel arrays, one entry per member.
 * The device writers append viscous links, bearings and buckling-restrained braces to the script,
 * taking material, element and node tags from the shared plan counters. WriteDevices also adds new
 * ground nodes to the position map and records bearing tags in plan.Bearings. AppendEnergySetup
 * parses the script written so far, so it has to run after every element has been appended.
 */
namespace GalveRix.Analysis;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static partial class OpenSeesRunner {
  /// <summary>Von-Mises/first-principal solid results, a shell flexural+membrane history, and
  /// beam/bar forces, gathered from the recorded displacements and element state.</summary>
  private static JsonObject ElementResults(Plan plan, Dictionary<int, double[]> disp,
      Dictionary<int, double[]> beamF, Dictionary<int, double> barN) {
    // These are parallel arrays. Every member adds one entry to id, vm, s1, s3, ev and t, even
    // when it has no results. Only beams with forces and bars with axial forces also add an entry
    // to beams or bars.
    var id = new JsonArray(); var vm = new JsonArray(); var s1 = new JsonArray();
    var s3 = new JsonArray(); var ev = new JsonArray(); var traces = new JsonArray();
    var beams = new JsonArray(); var bars = new JsonArray();
    foreach (var m in plan.Members) {
      // Bars keep one sample and all other kinds keep six. A member whose case finds no data keeps
      // zero samples and zero stresses.
      double mag = 0, maxPrincipal = 0, minPrincipal = 0; var samples = m.Kind == "Bar" ? new double[1] : new double[6];
      switch (m.Kind) {
        // A beam with fewer than 12 recorded end-force values matches no case and keeps its zero
        // results.
        case "Beam" when beamF.TryGetValue(m.Id, out var f) && f.Length >= 12:
          var local = new JsonArray(); double peak = 0;
          for (int i = 0; i < 2; i++) {
            // The first end's six components are negated and the second end's are kept as
            // recorded.
            var force = new double[6]; for (int j = 0; j < 6; j++) force[j] = (i == 0 ? -1 : 1) * f[i * 6 + j];
            // The E·A·Eps0 part is taken out of the axial force. For example, E=200e9, A=0.01 and
            // Eps0=1e-4 remove 200e3.
            force[0] -= m.E * m.A * m.Eps0;
            // Bending stress is M·c/I, using force[4] with Cz/Iy and force[5] with Cy/Iz. It is
            // zero when the inertia is not positive.
            var axial = force[0] / m.A; var bz = m.Iy > 0 ? force[4] * m.Cz / m.Iy : 0.0;
            var by = m.Iz > 0 ? force[5] * m.Cy / m.Iz : 0.0;
            // The peak is the sum of absolute parts. For example, axial 10, bz -4 and by 3 give
            // 17.
            peak = Math.Max(peak, Math.Abs(axial) + Math.Abs(bz) + Math.Abs(by));
            // Samples are laid out as axial, bz, by for end 0, then the same three for end 1.
            samples[i * 3] = axial; samples[i * 3 + 1] = bz; samples[i * 3 + 2] = by;
            // Only axial stress feeds the principals, and both start at 0, so s1 is never negative
            // and s3 never positive.
            maxPrincipal = Math.Max(maxPrincipal, axial); minPrincipal = Math.Min(minPrincipal, axial);
            // The stresses above use the unrotated components. The roll only changes the values
            // written into "f".
            if (m.Beta != 0) {
              // rotate the end forces by the member's roll angle into its own y-z axes
              var cs = Math.Cos(m.Beta); var sn = Math.Sin(m.Beta);
              (force[1], force[2]) = (cs * force[1] - sn * force[2], sn * force[1] + cs * force[2]);
              (force[4], force[5]) = (cs * force[4] - sn * force[5], sn * force[4] + cs * force[5]);
            }
            // "f" ends up with 12 values, six per end, with end 0 first.
            foreach (var v in force) local.Add(v);
          }
          mag = peak; beams.Add(new JsonObject { ["id"] = m.Id, ["f"] = local }); break;
        case "Tetra": case "Hexa": {
          // Returns sx, sy, sz, txy, tyz, txz. A null result leaves the zeros in place.
          var q = SolidStress(plan, m, disp);
          if (q == null) break;
          samples = q;
          (double sx, double sy, double sz, double txy, double tyz, double txz) =
              (q[0], q[1], q[2], q[3], q[4], q[5]);
          // Von Mises stress. A pure sx=100 gives sqrt(0.5·(10000+10000)) = 100.
          mag = Math.Sqrt(0.5 * ((sx - sy) * (sx - sy) + (sy - sz) * (sy - sz) +
                                 (sz - sx) * (sz - sx)) + 3 * (txy * txy + tyz * tyz + txz * txz));
          (maxPrincipal, minPrincipal) = Principal(q); break;
        }
        // The shell result holds two plane-stress triples (sxx, syy, sxy), at offsets 0 and 3. The
        // larger von Mises of the two is kept.
        case "Shell":
          var sr = ShellStress(plan, m, disp);
          if (sr == null) break;
          // The extremes start at the opposite limits so the first triple sets them. Unlike beams
          // and bars, they are not held at zero.
          samples = sr; maxPrincipal = double.MinValue; minPrincipal = double.MaxValue;
          for (int i = 0; i < 6; i += 3) {
            var (sxx, syy, sxy) = (sr[i], sr[i + 1], sr[i + 2]);
            mag = Math.Max(mag, Math.Sqrt(sxx * sxx - sxx * syy + syy * syy + 3 * sxy * sxy));
            // Mohr's circle: sxx=100, syy=0, sxy=0 gives mean 50 and radius 50, so principals of
            // 100 and 0.
            var mean = (sxx + syy) / 2; var radius = Math.Sqrt((sxx - syy) / 2 * ((sxx - syy) / 2) + sxy * sxy);
            maxPrincipal = Math.Max(maxPrincipal, mean + radius); minPrincipal = Math.Min(minPrincipal, mean - radius);
          }
          break;
        // A bar with no recorded force keeps zeros and adds nothing to bars.
        case "Bar" when barN.TryGetValue(m.Id, out var n):
          var axialForce = n - m.E * m.A * m.Eps0;
          // The stress is split by sign. N=-50e3 with A=1e-3 gives vm 50e6, s1 0 and s3 -50e6.
          mag = Math.Abs(axialForce) / m.A; maxPrincipal = Math.Max(0, axialForce / m.A); minPrincipal = Math.Min(0, axialForce / m.A);
          samples[0] = axialForce / m.A;
          bars.Add(new JsonObject { ["id"] = m.Id, ["N"] = axialForce }); break;
      }
      id.Add(m.Id); vm.Add(mag); s1.Add(maxPrincipal); s3.Add(minPrincipal);
      // ev is mag/E, and 0 when E is not positive.
      ev.Add(m.E > 0 ? mag / m.E : 0); traces.Add(new JsonArray(samples.Select(x => (JsonNode)x).ToArray()));
    }
    return new JsonObject { ["id"] = id, ["vm"] = vm, ["s1"] = s1, ["s3"] = s3,
      ["ev"] = ev, ["t"] = traces, ["beams"] = beams, ["bars"] = bars };
  }

  // ── base isolation: the isolators and viscous dampers ─────────

  private static IEnumerable<JsonNode> Devices(JsonObject input) =>
      (input["framePushover"]?["devices"] as JsonArray ?? new JsonArray()).Where(d => d is not null);

  /// <summary>
  /// Only these four kinds count as bearings. "viscous" and "brb" devices do not.
  /// </summary>
  private static bool IsBearing(JsonNode d) =>
      d["kind"]?.GetValue<string>() is "friction" or "lrb" or "tfp" or "hdr";

  /// <summary>Viscous dampers between their device nodes, written as Viscous UniaxialMaterials
  /// in a two-node link. OpenSees takes F = C·|v|^alpha·sgn(v) where C wants a value in the same
  /// units as F/v^alpha — i.e. this app's N·(s/m)^alpha. A device names its two nodes, so the mesh
  /// needn't have put them anywhere in particular.</summary>
  private static void WriteViscousDampers(StringBuilder sb, Plan plan, JsonObject input) {
    // Each viscous device with exactly two nodes gets its own material and link. The link reads
    // plan.LastMaterial, so the material line must be written first. Devices with any other node
    // count are skipped.
    foreach (var d in Devices(input).Where(d => d!["kind"]?.GetValue<string>() == "viscous")) {
      var nodes = d!["nodes"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
      if (nodes.Length != 2) continue;
      sb.AppendLine($"uniaxialMaterial Viscous {plan.NewMaterial()} {D(Num(d["C"], 1e6))} {D(Num(d["alpha"], 1.0))}");
      sb.AppendLine($"element twoNodeLink {plan.NewElement()} {nodes[0]} {nodes[1]} -mat {plan.LastMaterial} -dir 1");
    }
  }

  /// <summary>The nodes carrying isolator devices.</summary>
  private static HashSet<int> BearingNodes(JsonObject input) =>
      Devices(input).Where(IsBearing).SelectMany(d => d!["nodes"]!.AsArray().Select(n => n!.GetValue<int>())).ToHashSet();

  /// <summary>Writes the isolators: each element between its structural node and a new node
  /// fixed at the same point — LRB/friction/TFP/HDR bearings, and BRBs as a truss between their two
  /// nodes. Returns the new fixed nodes with their restraints.</summary>
  private static List<(int node, bool[] fix)> WriteDevices(StringBuilder sb, Plan plan, JsonObject input,
      Dictionary<int, double[]> pos, Dictionary<int, double[]> loads) {
    var fixedNodes = new List<(int, bool[])>();
    var devices = Devices(input).ToList();
    if (devices.Count == 0) return fixedNodes;
    // downward load shared out over every bearing node
    int bearings = devices.Where(IsBearing).Sum(d => d!["nodes"]!.AsArray().Count);
    // Downward (negative Z) load components are summed and divided by the number of listed bearing
    // nodes, with at least 1 as the divisor. Loads of -100e3 and -300e3 plus an upward 50e3 over 4
    // nodes give 100e3. The count includes nodes that are later dropped for lacking a position.
    double weight = loads.Values.Sum(l => Math.Max(0, -l[2])) / Math.Max(1, bearings);
    // a new element tag, remembered as a bearing
    int Bearing() { int tag = plan.NewElement(); plan.Bearings.Add(tag); return tag; }

    // One rigid material is shared by every device. It is written only when at least one device
    // exists.
    int rigid = plan.NewMaterial(); // stiff material for the isolator's restrained directions
    sb.AppendLine($"uniaxialMaterial Elastic {rigid} {D(P("bearingRigid", 1e13))}");
    foreach (var d in devices) {
      // The scope lasts for this loop body and is disposed before the next device, so each P call
      // below sees this device's parameters.
      using var _ = UseSectionParameters(d); // this device's own parameters
      var kind = d["kind"]!.GetValue<string>();
      // Node ids with no known position are dropped.
      var nodes = d["nodes"]!.AsArray().Select(n => n!.GetValue<int>()).Where(pos.ContainsKey).ToArray();
      switch (kind) {
        case "friction" or "lrb" or "tfp" or "hdr":
          double kv = Num(d["kv"], 0);
          int vertical = rigid;
          // A positive kv gives the bearing its own vertical material: ENT when "uplift" is true,
          // Elastic otherwise. Without kv the vertical direction uses the rigid material.
          if (kv > 0) {
            vertical = plan.NewMaterial();
            sb.AppendLine(d["uplift"]?.GetValue<bool>() == true
                ? $"uniaxialMaterial ENT {vertical} {D(kv)}"
                : $"uniaxialMaterial Elastic {vertical} {D(kv)}");
          }
          // materials for axial, torsion and the two bending directions, local x along global Z
          string axis = $"-P {vertical} -T {rigid} -My {rigid} -Mz {rigid} -orient 0 0 1 1 0 0";
          // Each structural node gets a ground node at the same coordinates, fixed in all six
          // directions. The ground node is added to pos and returned as well.
          foreach (var structural in nodes) {
            var ground = plan.NewNode();
            var p = pos[structural];
            sb.AppendLine($"node {ground} {D(p[0])} {D(p[1])} {D(p[2])}");
            sb.AppendLine($"fix {ground} 1 1 1 1 1 1");
            pos[ground] = p;
            fixedNodes.Add((ground, [true, true, true, true, true, true]));
            switch (kind) {
              case "friction":
                // initial stiffness from the sticking displacement, never below 1e5
                double mu = Num(d["mu"], 0.05);
                int muMat = plan.NewMaterial();
                sb.AppendLine($"frictionModel Coulomb {muMat} {D(mu)}");
                // With mu 0.05, weight 100e3 and fpStick 1e-3, the stiffness is 5e6. Anything
                // below 1e5 is raised to 1e5.
                sb.AppendLine($"element singleFPBearing {Bearing()} {ground} {structural} {muMat} {D(Num(d["R"], 2.0))} {D(Math.Max(1e5, mu * weight / P("fpStick", 1e-3)))} {axis} -iter {PI("bearingIterations", 100, 1)} {D(P("bearingTolerance", 1e-8))}");
                break;
              case "tfp":
                var muMats = new int[3];
                // There are three Coulomb models, for mu1 to mu3, with fallbacks of 0.012, 0.052
                // and 0.12.
                for (int i = 0; i < 3; i++) { muMats[i] = plan.NewMaterial(); sb.AppendLine($"frictionModel Coulomb {muMats[i]} {D(Num(d[$"mu{i + 1}"], new[] { 0.012, 0.052, 0.12 }[i]))}"); }
                double l1 = Num(d["L1"], 0.3), l2 = Num(d["L2"], 2.0), l3 = Num(d["L3"], 2.0);
                double h1 = Num(d["d1"], 0.05), h2 = Num(d["d2"], 0.25), h3 = Num(d["d3"], 0.25);
                // The shared per-node weight is passed as the bearing's load, and the minimum
                // vertical force is tfpMinFv times that weight.
                sb.AppendLine($"element TripleFrictionPendulum {Bearing()} {ground} {structural} {muMats[0]} {muMats[1]} {muMats[2]} {vertical} {rigid} {rigid} {rigid} {D(l1)} {D(l2)} {D(l3)} {D(h1)} {D(h2)} {D(h3)} {D(weight)} {D(P("tfpUy", 1e-3))} {D(kv > 0 ? kv : P("bearingRigid", 1e13))} {D(P("tfpMinFv", 1e-3) * weight)} {D(P("tfpTol", 1e-6))}");
                break;
              case "hdr":
                double hKu = Num(d["Ku"], 1e7), hKd = Num(d["Kd"], 1e6), hQd = Num(d["Qd"], 5e4);
                // The third value is the post-to-pre-yield stiffness ratio; the fallbacks give
                // 1e6/1e7 = 0.1.
                sb.AppendLine($"element elastomericBearingBoucWen {Bearing()} {ground} {structural} {D(hKu)} {D(hQd)} {D(hKd / hKu)} 0.0 {D(P("bearingMu", 2.0))} {D(P("boucWenEta", 1.0))} {D(P("boucWenBeta", 0.5))} {D(P("boucWenGamma", 0.5))} {axis}");
                break;
              default:
                double ku = Num(d["Ku"], 1e7), kd = Num(d["Kd"], 1e6), qd = Num(d["Qd"], 5e4);
                sb.AppendLine($"element elastomericBearingPlasticity {Bearing()} {ground} {structural} {D(ku)} {D(qd)} {D(kd / ku)} 0.0 {D(P("bearingMu", 2.0))} {axis}");
                break;
            }
          }
          break;
        case "brb":
          // The continue moves on to the next device. A BRB needs exactly two positioned nodes and
          // gets no ground node.
          if (nodes.Length != 2) continue;
          int steel = plan.NewMaterial();
          sb.AppendLine($"uniaxialMaterial Steel02 {steel} {D(Num(d["fy"], 235e6))} {D(Num(d["E"], 200e9))} {D(P("brbHardening", 0.02))} {Steel02Shape()}");
          sb.AppendLine($"element corotTruss {plan.NewElement()} {nodes[0]} {nodes[1]} {D(Num(d["A"], 2e-3))} {steel}");
          break;
      }
    }
    return fixedNodes;
  }

/// <summary>
/// Rows in these groups get "none" instead of a strain-energy variable.
/// </summary>
internal static bool IsDampingGroup(string id) => id is "damper" or "dashpot";

/// <summary>Writes the energy-tracking setup: the sampling interval and, in the fe namespace, the
/// groups present, one row per instrumented element, the truss areas and the wall panel factors,
/// followed by the energy procedures. Reads its element ids and tags back out of the script written
/// so far.</summary>
internal static void AppendEnergySetup(StringBuilder sb, Plan plan, JsonObject input) {
  // This is a snapshot of the script. Elements appended after this call are not seen.
  var script = sb.ToString();
  var members = plan.Members.Select(m => m.Id).ToHashSet();
  var links = LinkElements(script, plan).ToDictionary(l => l.id, l => l.type);
  // Panels are keyed by element tag. Two distinct panels naming the same element would make
  // ToDictionary throw.
  var panels = WallPanelsOf(input).Values.Distinct().ToDictionary(p => p["element"]!.GetValue<int>(), p => p);

  var energy = EnergyScript.Read(script);

  // one row per instrumented element, first occurrence; the group is the breakdown term it feeds
  var rows = new List<(int tag, string group, string variable, string method)>();
  var seen = new HashSet<int>();
  // Group 1 is the element kind and group 2 its tag. A tag that appears again is ignored after its
  // first match.
  foreach (Match m in AnyElement.Matches(script)) {
    int tag = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
    if (!seen.Add(tag)) continue;
    var kind = m.Groups[1].Value;
    // A tag without an entry in WorkMethod uses "step".
    var method = energy.WorkMethod.GetValueOrDefault(tag, "step");
    // Fibre elements that are plan members go to "frame", and all others to "brace".
    if (EnergyScript.Fibre.Contains(kind))
      rows.Add((tag, members.Contains(tag) ? "frame" : "brace", "beam", method));
    else if (kind == "MVLEM_3D")
      rows.Add((tag, "wall", panels.ContainsKey(tag) ? "mvlem" : "none", "step"));
    else if (kind == "SFI_MVLEM_3D")
      rows.Add((tag, "wall", "none", "step"));
    else if (links.TryGetValue(tag, out var link)) {
      // Roles outside the listed set are grouped as "spring".
      var role = LinkRole(plan, tag, link) switch {
        var r and ("bearing" or "joint" or "hinge" or "brace" or "damper" or "dashpot") => r,
        _ => "spring"
      };
      // damping groups get no strain-energy variable
      rows.Add((tag, role, IsDampingGroup(role) ? "none" : "link", method));
    }
  }

  // Groups keep the EnergyGroups order and include only those with at least one row.
  var groups = EnergyGroups.Select(g => g.Id).Where(g => rows.Any(r => r.group == g)).ToList();

  sb.AppendLine($"set feaEnergyEvery {PI("energyEvery", 0, 0)}");
  sb.AppendLine("namespace eval fe {");
  // The doubled braces are Tcl literals, producing for example "variable groups {frame wall}".
  sb.AppendLine($"  variable groups {{{string.Join(' ', groups)}}}");
  // A flat list of four-word tuples, for example "12 frame beam step 40 bearing link step".
  sb.AppendLine($"  variable nl {{{string.Join(' ', rows.Select(r => $"{r.tag} {r.group} {r.variable} {r.method}"))}}}");
  foreach (var (element, area) in energy.TrussArea)
    sb.AppendLine($"  set ta({element}) {D(area)}");
  // Panel strain factors are written only when the input has framePushover.walls.
  var walls = input["framePushover"]?["walls"];
  if (walls != null) {
    double fc = Num(walls["fc"], 0);
    // Secant concrete modulus: fc 30e6 with wallE0 0.002 gives 3e10.
    double ec = 2 * fc / P("wallE0", 0.002);
    double es = Num(walls["Es"], 2e11);
    foreach (var (panelTag, panel) in panels) {
      var rho = panel["rho"]!.AsArray().Select(x => Num(x, 0)).ToArray();
      double width = Num(panel["width"], 0);
      var listed = panel["widths"] as JsonArray;
      // Widths are split equally unless a "widths" list with as many entries as rho is given.
      var widths = listed == null || listed.Count != rho.Length
          ? Enumerable.Repeat(width / rho.Length, rho.Length).ToArray()
          : listed.Select(x => Num(x, 0)).ToArray();
      double thickness = Num(panel["t"], 0);
      double height = Num(panel["height"], 0);
      // Each fibre gets h·b·t·(1−ρ)/(2Ec) for concrete and h·b·t·ρ/(2Es) for rebar. For h=3,
      // b=0.5, t=0.2, ρ=0.02 and Ec=3e10, the concrete factor is 0.294/6e10 = 4.9e-12.
      var concrete = widths.Select((b, i) => height * b * thickness * (1 - rho[i]) / (2 * ec));
      var rebar = widths.Select((b, i) => height * b * thickness * rho[i] / (2 * es));
      // Writes the form "set wv(tag) {{c1 c2 ...} {r1 r2 ...}}".
      sb.AppendLine($"  set wv({panelTag}) {{{{{string.Join(' ', concrete.Select(D))}}} {{{string.Join(' ', rebar.Select(D))}}}}}");
    }
  }
  sb.AppendLine("}");
  // The energy procedures follow the closed namespace.
  sb.AppendLine(EnergyProcs);
}

/// <summary>
/// Reads the "imkN" parameter through P, with 10 as its fallback.
/// </summary>
private static double ImkN => P("imkN", 10);
}
