/*
 * Runs two OpenSees analyses for one bent in one direction and condenses them into a JSON result.
 * First a zero-length fiber section, built from the first column's section under its axial load,
 * is pushed in curvature. First yield and the ultimate point are read from that curve, and its
 * secant stiffness sets the elastic interior of every column. Then a 3D model of all columns,
 * joined by a cap, is pushed through a node above the seat. Both runs print tagged lines ("MC",
 * "P", "S", "STOP"), which are parsed back here. Strains are turned into limit ratios by
 * StrainRatios, using the same bar and core points and strain limits in both stages.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // The moment–curvature of a column's section under its axial load, then a
    // pushover of all the bent's columns in one direction.  Each column has
    // fiber-section hinges at both ends and an elastic interior at the secant
    // stiffness to first yield.  An elastic cap ties the tops, and the load is
    // applied at a node above the seat line.  First yield and the ultimate
    // point are read from the sections' strain ratios.  The pushover also ends
    // on a loss of strength.
    internal static JsonObject BentDirection(JsonObject bent, string dir, JsonArray sections,
                                           Dictionary<int, double> axial, string exe, CancellationToken ct,
                                           out string? note, JsonNode? settings = null)
    {
      // Held by a using declaration until the method returns, so it spans both runs.
      using var parameters = UseParameters(settings);
      note = null;
      // With no columns there is nothing to analyse, so the method returns null with no note.
      var columns = new List<JsonNode?>(bent["columns"] as JsonArray ?? new JsonArray());
      if (columns.Count == 0) return null;
      // Only the first column's section and axial load feed the moment–curvature run.
      var column = columns[0]!;
      int sectionIndex = (int)Num(column["section"], 0);
      var section = sections[sectionIndex]!;
      bool aboutY = BendsAboutY(column, bent, dir);
      var (bars, core) = SectionPoints(section);
      var barsList = section["bars"] as JsonArray ?? new JsonArray();
      // The largest bar area is taken from the third entry of each bar and converted to a
      // diameter; for example, an area of 8.04e-4 gives 0.032.
      double barArea = barsList.Select(x => Num(x![2], 0)).DefaultIfEmpty(0).Max();
      double barDiameter = barArea > 0 ? Math.Sqrt(4 * barArea / Math.PI) : 0.032;
      // The diameter is compared in thousandths, so 0.032 becomes 32, which is at most 33 and
      // picks the small-bar limit; "esuR" on the section overrides both limits.
      double esu = Num(section["esuR"],
        barDiameter * 1000 <= 33 ? P("fractureEsuSmall", 0.09) : P("fractureEsuLarge", 0.06));
      var coreSpec = section["core"];
      double ecu = coreSpec != null ? Num(coreSpec["ecu"], P("concEcuCore", 0.004)) : P("concEcuCore", 0.004);
      // The yield strain is fy over Es, for example 500e6 / 2e11 = 0.0025; a missing fy gives 0,
      // so the first parsed step counts as yield.
      double epsY = Num(section["fy"], 0) / Num(section["Es"], 2e11);
      double n = ColumnAxial(column, axial, bent, columns.Count);
      double depth = SectionDepth(section, column, bent, dir);

      // ---- moment–curvature: one fiber section, the axial load held as a
      // force on node 2 with node 1 fixed against everything. -------------
      var mc = new StringBuilder();
      using (UseSectionParameters(section))
        WriteFiberSection(mc, section, 0, false);
      // The moment and the curvature act on one DOF: the rotation about the axis normal to the plane of bending.
      int mDof = aboutY ? 5 : 6;
      // The curvature target scales the summed strain limits by the depth, with depth floored at
      // 0.1. With factor 1.3, ecu 0.004, esu 0.09 and depth 1.0, dPhi is 0.1222, or about 4.07e-4
      // per step over 300 steps.
      double dPhi = P("bentCurvatureFactor", 1.3) * (ecu + esu) / Math.Max(0.1, depth);
      int mcSteps = PI("bentMcSteps", 300);
      mc.AppendLine("node 1 0 0 0\nnode 2 0 0 0\nfix 1 1 1 1 1 1 1");
      // Node 2 keeps its axial translation and the single bending rotation free; every other DOF
      // is fixed.
      mc.AppendLine($"fix 2 0 1 1 1 {(!aboutY ? 1 : 0)} {(aboutY ? 1 : 0)}");
      mc.AppendLine("element zeroLengthSection 1 1 2 1001");
      // The axial load is applied as -n on the first DOF, so a positive n compresses the section.
      mc.AppendLine($"timeSeries Linear 1\npattern Plain 1 1 {{ load 2 {D(-n)} 0 0 0 0 0 }}");
      mc.AppendLine("constraints Plain\nnumberer Plain\nsystem BandGeneral\n" +
        $"test NormDispIncr {D(P("bentMcTol", 1e-9))} {PI("bentMcIterations", 50)} 0\n" +
        "algorithm Newton\nintegrator LoadControl 1.0\nanalysis Static");
      // loadConst keeps the axial load in place and resets time before the bending pattern starts.
      mc.AppendLine("if {[analyze 1] != 0} {error \"the axial load did not converge\"}\nloadConst -time 0.0");
      // A unit reference moment on the bending DOF makes the load factor read later equal to the
      // moment.
      mc.AppendLine($"timeSeries Linear 2\npattern Plain 2 2 {{ load 2 0 0 0 0 {(aboutY ? 1 : 0)} {(!aboutY ? 1 : 0)} }}");
      mc.AppendLine($"integrator DisplacementControl 2 {mDof} {D(dPhi / mcSteps)}");
      mc.AppendLine($"for {{set k 1}} {{$k <= {mcSteps}}} {{incr k}} {{");
      mc.AppendLine($"  set ok [analyze 1]");
      mc.AppendLine($"  if {{$ok != 0}} {{ algorithm ModifiedNewton -initial; set ok [analyze 1]; algorithm Newton }}");
      mc.AppendLine($"  if {{$ok != 0}} {{ puts $fh \"STOP $k\"; break }}");
      // Each line carries the curvature, the moment and the section deformations, and the parser
      // reads the first three deformation values as StrainRatios inputs.
      mc.AppendLine($"  puts $fh \"MC [nodeDisp 2 {mDof}] [getLoadFactor 2] [eleResponse 1 section deformation]\"");
      mc.AppendLine("}");
      var (mcOut, mcErr) = RunSmall(exe, ApplySettings(Wrap(mc.ToString()), settings), ct);
      if (mcOut == null) { note = "moment–curvature failed (" + mcErr + ")"; return null; }
      var phi = new List<double> { 0 };
      var moment = new List<double> { 0 };
      double phiY1 = 0, My1 = 0, phiU = 0, Mu = 0;
      string reason = "end";
      double previousEps = 0, previousEcc = 0;
      foreach (string line in mcOut.Split('\n'))
      {
        var f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A usable line needs the tag plus at least five numbers.
        if (f.Length < 6 || f[0] != "MC") continue;
        var vals = f.Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        double phiNow = Math.Abs(vals[0]), mom = Math.Abs(vals[1]);
        var (steelRatio, concreteRatio, barStrain) = StrainRatios(vals[2], vals[3], vals[4], bars, core, esu, ecu);
        if (phiY1 == 0 && barStrain >= epsY)
        {
          // Yield is interpolated within the step by bar strain; with a previous strain of 0.0015,
          // a current one of 0.0025 and epsY of 0.002, f0 is 0.5.
          double f0 = Math.Clamp((epsY - previousEps) / Math.Max(1e-12, barStrain - previousEps), 0, 1);
          My1 = moment[^1] + f0 * (mom - moment[^1]);
          phiY1 = phi[^1] + f0 * (phiNow - phi[^1]);
        }
        double ecapacity = Math.Max(steelRatio, concreteRatio);
        if (phiU == 0 && ecapacity >= 1.0)
        {
          // The first strain ratio to reach its limit ends the curve,
          // interpolated within the step where it is reached.
          reason = steelRatio >= concreteRatio ? "steel" : "concrete";
          double f1 = Math.Clamp((1 - previousEcc) / Math.Max(1e-12, ecapacity - previousEcc), 0, 1);
          Mu = moment[^1] + f1 * (mom - moment[^1]);
          phiU = phi[^1] + f1 * (phiNow - phi[^1]);
          phi.Add(phiU); moment.Add(Mu);
          break;
        }
        phi.Add(phiNow); moment.Add(mom);
        previousEps = barStrain;
        previousEcc = ecapacity;
      }
      // If yield was never crossed but the curve has points, the first recorded point stands in
      // for first yield.
      if (phiY1 == 0 && phi.Count > 2) { phiY1 = phi[1]; My1 = moment[1]; }
      if (phiU == 0)
      { phiU = phi[^1]; Mu = moment[^1]; note = "the section did not reach its strain limit in the moment–curvature run"; }
      var mcObj = new JsonObject { ["phi"] = new JsonArray(phi.Select(x => (JsonNode)Sig(x)).ToArray()),
        ["M"] = new JsonArray(moment.Select(x => (JsonNode)Sig(x)).ToArray()),
        ["phiY1"] = phiY1, ["My1"] = My1, ["phiU"] = phiU, ["Mu"] = Mu, ["reason"] = reason, ["N"] = n };

      // ---- the shape ------------------------------------------------------
      string frame = dir == "transverse" && columns.Count > 1 ? "frame" : "cantilever";
      // the bent's axes and the mean of the column bases
      var ex = Vec(bent["along"]); ex[2] = 0;
      // The along axis is flattened to horizontal and normalised, with the length floored to avoid
      // dividing by zero; ey = ez × ex completes a right-handed frame.
      ex = Scale(ex, 1 / Math.Max(1e-9, Len(ex)));
      var ez = new double[] { 0, 0, 1 };
      var ey = Cross(ez, ex);
      var origin = new double[3];
      // The origin is the mean of the column bases, so the local coordinates centre the bent.
      foreach (var c in columns) origin = Add(origin, Scale(Vec(c!["base"]), 1.0 / columns.Count));
      double[] ToLocal(double[] p) { var d = Sub(p, origin); return new[] { Dot(d, ex), Dot(d, ey), Dot(d, ez) }; }

      // ---- the mesh -------------------------------------------------------
      double eI = My1 / Math.Max(phiY1, 1e-12);
      double lp = Num(frame == "frame" ? column["lpFrame"] : column["lp"], 0.5);
      double ec0 = ConcreteE(Num(section["fc"], 0));
      bool circle = section["kind"]?.GetValue<string>() == "circle";
      double width = Num(section["b"], 0), height = Num(section["h"], 0);
      double ag = circle ? Math.PI * width * width / 4 : width * height;
      // For a circle this is πD⁴/32; for a rectangle it is min³·max/3. It is used only, scaled, as
      // the torsional constant of the elastic section.
      double ig = circle ? Math.PI * Math.Pow(width, 4) / 32
                         : Math.Min(width, height) * Math.Min(width, height) * Math.Min(width, height) * Math.Max(width, height) / 3;
      // The interior between the two fiber hinges is elastic at the secant
      // stiffness to first yield of the moment–curvature curve.
      var sb = new StringBuilder();
      using (UseSectionParameters(section))
        WriteFiberSection(sb, section, 0, false);
      sb.AppendLine($"section Elastic 5001 {D(ec0)} {D(ag)} {D(eI / ec0)} {D(eI / ec0)} {D(ec0 / P("concEOverG", 2.4))} {D(P("bentTorsionFactor", 0.2) * ig)}");
      // Both ends use fiber section 1001 over length lp, and the interior uses the elastic section
      // 5001.
      sb.AppendLine($"beamIntegration HingeRadau 6001 1001 {D(lp)} 1001 {D(lp)} 5001");

      // Column e uses base node 10e+1 and top node 10e+2. Those end in 1 or 2, so they never clash
      // with 900 or 999.
      var tops = new List<(int node, double[] xyz, double n)>();
      var colIds = new List<int>();
      int e = 0;
      foreach (var c in columns)
      {
        e++;
        var b = ToLocal(Vec(c!["base"]));
        var t = ToLocal(Vec(c["top"]));
        sb.AppendLine($"node {10 * e + 1} {D(b[0])} {D(b[1])} {D(b[2])}\nfix {10 * e + 1} 1 1 1 1 1 1");
        sb.AppendLine($"node {10 * e + 2} {D(t[0])} {D(t[1])} {D(t[2])}");
        var zm = Vec(c["z"]);
        var vz = new[] { Dot(zm, ex), Dot(zm, ey), Dot(zm, ez) };
        // A vecxz that is nearly vertical would be almost parallel to a vertical column, so it is
        // replaced by local x.
        if (Math.Abs(vz[2]) > 0.9) vz = new[] { 1.0, 0.0, 0.0 };
        sb.AppendLine($"geomTransf PDelta {e} {D(vz[0])} {D(vz[1])} {D(vz[2])}");
        sb.AppendLine($"element forceBeamColumn {e} {10 * e + 1} {10 * e + 2} {e} 6001 -iter {PI("elementIterations", 50)} {D(P("elementTolerance", 1e-10))}");
        // Each top stores its own column's axial load for the gravity pattern.
        tops.Add((10 * e + 2, t, ColumnAxial(c!, axial, bent, columns.Count)));
        colIds.Add(e);
      }
      double[] seat = ToLocal(Vec(bent["seat"]));

      // the cap: elastic beams across the column tops in order along the
      // bent, with a node on the seat line where it falls between two tops;
      // the load node above the seat is tied rigidly to the top nearest it.
      var topLine = tops.OrderBy(t => t.xyz[1]).ToList();
      int masterNode;
      if (topLine.Count > 1)
      {
        var cap = bent["cap"];
        double capE = Num(cap?["E"], ec0), capA = Num(cap?["A"], ag * 2);
        double capIy = Num(cap?["Iy"], P("capStiffFactor", 10) * eI / ec0);
        double capIz = Num(cap?["Iz"], P("capStiffFactor", 10) * eI / ec0);
        sb.AppendLine("geomTransf Linear 100 0 0 1");
        int seatId = 900;
        double midY = seat[1];
        var row = topLine.Select(t => (t.node, t.xyz)).ToList();
        // Finds the first top beyond the seat's y. Node 900 is inserted between that top and the
        // one before it only if neither lies within 1e-3 of the seat; for tops at y = -3 and 3
        // with the seat at 0, node 900 sits at y 0 with the mean x and z of the two.
        int pastSeat = row.FindIndex(t => t.xyz[1] > midY);
        if (pastSeat > 0 && Math.Abs(row[pastSeat].xyz[1] - midY) > 1e-3 && Math.Abs(row[pastSeat - 1].xyz[1] - midY) > 1e-3)
        {
          double seatZ = 0.5 * (row[pastSeat].xyz[2] + row[pastSeat - 1].xyz[2]);
          double seatX = 0.5 * (row[pastSeat].xyz[0] + row[pastSeat - 1].xyz[0]);
          sb.AppendLine($"node {seatId} {D(seatX)} {D(midY)} {D(seatZ)}");
          row.Insert(pastSeat, (seatId, new[] { seatX, midY, seatZ }));
        }
        for (int i = 1; i < row.Count; i++)
          sb.AppendLine($"element elasticBeamColumn {200 + i} {row[i - 1].node} {row[i].node} {D(capA)} {D(capE)} {D(capE / P("concEOverG", 2.4))} {D(1e-6 * capIy)} {D(capIy)} {D(capIz)} 100");
        // The master is the row node nearest the seat's y, which may be the inserted seat node.
        masterNode = row.MinBy(t => Math.Abs(t.xyz[1] - midY)).node;
      }
      else masterNode = topLine[0].node;
      // The load node sits at the seat's plan position, no lower than the highest column top.
      sb.AppendLine($"node 999 {D(seat[0])} {D(seat[1])} {D(Math.Max(seat[2], tops.Max(t => t.xyz[2])))}");
      // rigidLink adds a multi-point constraint, which is why the Transformation constraint
      // handler is used below.
      sb.AppendLine($"rigidLink beam {masterNode} 999");

      // gravity: the nominal load, applied before the pushover
      sb.AppendLine("timeSeries Linear 1\npattern Plain 1 1 {");
      // Gravity acts downward on each top with that column's own axial load.
      foreach (var (node, _, nz) in tops) sb.AppendLine($"  load {node} 0 0 {D(-nz)} 0 0 0");
      sb.AppendLine("}");
      int gSteps = PI("gravitySteps", 10);
      sb.AppendLine("constraints Transformation\nnumberer RCM\nsystem BandGeneral\n" +
        $"test NormDispIncr {D(P("bentTol", 1e-8))} {PI("bentIterations", 50)} 0\n" +
        $"algorithm Newton\nintegrator LoadControl {D(1.0 / gSteps)}\nanalysis Static");
      sb.AppendLine($"if {{[analyze {gSteps}] != 0}} {{error \"the gravity load did not converge\"}}\nloadConst -time 0.0");

      // the pushover: the load node is displaced, and the base shear is the
      // reaction at the bases less its value after gravity
      int dof = dir == "longitudinal" ? 1 : 2;
      sb.AppendLine($"timeSeries Linear 2\npattern Plain 2 2 {{ load 999 {(dof == 1 ? 1 : 0)} {(dof == 2 ? 1 : 0)} 0 0 0 0 }}");
      // the push goes to a drift limit of the seat height in equal steps
      int steps = PI("bentSteps", 240);
      // The height is floored at 0.5. With a drift limit of 0.12 and a seat height of 10, the push
      // reaches 1.2 in 240 steps of 0.005.
      double length = Math.Max(0.5, seat[2]);
      double pushLimit = P("bentDriftLimit", 0.12) * length;
      sb.AppendLine($"set bases {{{string.Join(' ', columns.Select((_, i) => 10 * (i + 1) + 1))}}}");
      sb.AppendLine($"set cols {{{string.Join(' ', colIds)}}}");
      sb.AppendLine($"set du {D(pushLimit / steps)}; set peak 0.0");
      sb.AppendLine($"integrator DisplacementControl 999 {dof} $du");
      // "reactions" must run before nodeReaction returns current values, both here and in each
      // step.
      sb.AppendLine("reactions");
      // Reactions are negated so the base shear is positive in the push direction; v0 and d0
      // remove what gravity left.
      sb.AppendLine($"set d0 [nodeDisp 999 {dof}]; set v0 0.0; foreach n $bases {{ set v0 [expr {{$v0 - [lindex [nodeReaction $n] {dof - 1}]}}] }}");
      sb.AppendLine("puts $fh \"P 0 0.0 0.0\"");
      sb.AppendLine($"for {{set k 1}} {{$k <= {steps}}} {{incr k}} {{");
      sb.AppendLine("  set ok [analyze 1]");
      // Each alternative algorithm is tried once, and Newton is restored after each try.
      sb.AppendLine("  if {$ok != 0} { foreach alg {{ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} { algorithm {*}$alg; set ok [analyze 1]; algorithm Newton; if {$ok == 0} break } }");
      sb.AppendLine("  if {$ok != 0} { puts $fh \"STOP $k\"; break }");
      sb.AppendLine("  reactions");
      sb.AppendLine("  set v 0.0");
      sb.AppendLine($"  foreach n $bases {{ set v [expr {{$v - [lindex [nodeReaction $n] {dof - 1}]}}] }}");
      sb.AppendLine("  set v [expr {$v - $v0}]");
      sb.AppendLine($"  puts $fh \"P $k [expr {{[nodeDisp 999 {dof}] - $d0}}] $v\"");
      // Sections 1 and 6 are the end integration points of each element, and the "|" separates
      // them for the parser.
      sb.AppendLine("  foreach e $cols { puts $fh \"S $k $e [eleResponse $e section 1 deformation] | [eleResponse $e section 6 deformation]\" }");
      sb.AppendLine("  if {abs($v) > $peak} { set peak [expr {abs($v)}] }");
      // the run stops once the base shear falls below a fraction of its peak
      sb.AppendLine($"  if {{$peak > 0 && abs($v) < {D(P("bentStopFraction", 0.5))} * $peak}} break");
      sb.AppendLine("}");

      var (pOut, pErr) = RunSmall(exe, ApplySettings(Wrap(sb.ToString()), settings), ct);
      if (pOut == null)
      {
        note = "pushover failed (" + pErr + ")";
        // The moment–curvature result is still returned, with an empty push marked as stopped.
        return new JsonObject { ["frame"] = frame, ["mc"] = mcObj,
          ["push"] = new JsonObject { ["d"] = new JsonArray(), ["V"] = new JsonArray(),
            ["dY1"] = 0, ["VY1"] = 0, ["dU"] = 0, ["VU"] = 0, ["reason"] = "end", ["stopped"] = true } };
      }
      var ds = new List<double> { 0 }; var vs = new List<double> { 0 };
      var strain = new Dictionary<int, (double, double, double)>();
      bool stopped = false;
      foreach (string line in pOut.Split('\n'))
      {
        var f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length == 0) continue;
        if (f[0] == "STOP") stopped = true;
        else if (f[0] == "P" && f.Length >= 4 && f[1] != "0")
        {
          ds.Add(Math.Abs(double.Parse(f[2], CultureInfo.InvariantCulture)));
          vs.Add(Math.Abs(double.Parse(f[3], CultureInfo.InvariantCulture)));
        }
        else if (f[0] == "S" && f.Length >= 4)
        {
          int step = int.Parse(f[1], CultureInfo.InvariantCulture);
          // The fields after the element tag are rejoined and split at "|" into the two end
          // sections.
          foreach (var pair in string.Join(' ', f.Skip(3)).Split('|'))
          {
            var plane = pair.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                          .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (plane.Length >= 3)
            {
              var cur = strain.GetValueOrDefault(step);
              var (steelRatio, concreteRatio, barStrain) = StrainRatios(plane[0], plane[1], plane[2], bars, core, esu, ecu);
              // Strain values are the maximum over all columns and both ends at each step; a
              // missing step defaults to zeros.
              strain[step] = (Math.Max(cur.Item1, steelRatio), Math.Max(cur.Item2, concreteRatio), Math.Max(cur.Item3, barStrain));
            }
          }
        }
      }
      // the yield is where the largest steel strain among the columns passes
      // the yield strain
      double dY = 0, vY = 0, dU = 0, vU = 0;
      string why = "end";
      double maxV = 0;
      // Index i of ds matches step k of the script, so strain[i] belongs to point i.
      for (int i = 1; i < ds.Count; i++)
      {
        var cur = strain.GetValueOrDefault(i);
        var prev = strain.GetValueOrDefault(i - 1);
        if (dY == 0 && cur.Item3 >= epsY)
        {
          double f = (epsY - prev.Item3) / Math.Max(1e-12, cur.Item3 - prev.Item3);
          f = Math.Clamp(f, 0, 1);
          dY = ds[i - 1] + f * (ds[i] - ds[i - 1]);
          vY = vs[i - 1] + f * (vs[i] - vs[i - 1]);
        }
        // termination: the first strain ratio to reach its limit
        double eR = Math.Max(cur.Item1, cur.Item2);
        double ePrev = Math.Max(prev.Item1, prev.Item2);
        if (dU == 0 && eR >= 1.0)
        {
          double f = Math.Clamp((1 - ePrev) / Math.Max(1e-12, eR - ePrev), 0, 1);
          dU = ds[i - 1] + f * (ds[i] - ds[i - 1]);
          vU = vs[i - 1] + f * (vs[i] - vs[i - 1]);
          why = cur.Item1 >= cur.Item2 ? "steel" : "concrete";
        }
        // or the shear falling below a fraction of its peak
        maxV = Math.Max(maxV, vs[i]);
        // The strength-drop check runs after the strain check in the same step, so a strain limit
        // wins; it takes the step itself with no interpolation.
        if (dU == 0 && maxV > 0 && vs[i] < P("bentStrengthDrop", 0.8) * maxV)
        { dU = ds[i]; vU = vs[i]; why = "strength"; }
      }
      // This replaces any note left by the moment–curvature stage.
      if (dU == 0 && !stopped) note = $"the bent did not reach a strain limit within {100 * P("bentDriftLimit", 0.12):0.#} % drift";
      int best = ds.Count;
      if (dU > 0)
      {
        int first = ds.FindIndex(x => x >= dU);
        // The curve is cut just past dU. For ds = 0, 0.01, 0.02, 0.03 and dU = 0.015, first is 2
        // and best is 3, which keeps 0, 0.01 and 0.02; if no point reaches dU, the whole curve is
        // kept.
        best = Math.Min(best, first > 0 ? first + 1 : ds.Count);
      }
      var pushObj = new JsonObject { ["d"] = new JsonArray(ds.Take(best).Select(x => (JsonNode)Sig(x)).ToArray()),
        ["V"] = new JsonArray(vs.Take(best).Select(x => (JsonNode)Sig(x)).ToArray()),
        ["dY1"] = dY, ["VY1"] = vY, ["dU"] = dU, ["VU"] = vU, ["reason"] = why, ["stopped"] = stopped };
      return new JsonObject { ["frame"] = frame, ["mc"] = mcObj, ["push"] = pushObj };
    }
}
