/*
 * Writes OpenSees material, section and integration commands into a StringBuilder for one
 * reinforced concrete fibre section, and builds a pushover plan from JSON settings and the model's
 * node positions. WriteFiberSection hands steel members to WriteSteelFiberSection. Otherwise it
 * emits the bar material, cover and core concrete, the fibre patches and bar fibres, and an
 * optional bond-slip section, then a beamIntegration line or, for hinges, an elastic section. It
 * returns a FiberWatch holding the tags, strains and monitoring points it used. PushoverSetup
 * turns the pushover settings into base nodes, a control node, the model height and displacement
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>
    /// Settings shared by the cover and core calls of ConcreteMaterial, which takes them by ref;
    /// cover holds the cover material's tag.
    /// </summary>
    private struct ConcreteState
    {
        public int cover;
        public double ft;
        public string? model;
        public double ecMander, ftCm;
    }

    /// <summary>
    /// Tags come from index with fixed offsets, so the caller must give each section its own index.
    /// </summary>
    private static FiberWatch WriteFiberSection(StringBuilder sb, JsonNode s, int index, bool hinge, JsonNode? members = null)
    {
        if (s["member"]?.GetValue<string>() == "steel")
            return WriteSteelFiberSection(sb, s, index, hinge, members);

        // For example, index 2 gives integration 1003 and steel 100021, so cover is 100022 and
        // core 100023.
        int integration = 1000 + index + 1, steelTag = 100000 + 10 * index + 1;

        var d = new ConcreteState { cover = steelTag + 1 };
        int coreTag = steelTag + 2;

        bool circ = s["kind"]?.GetValue<string>() == "circle";
        double B = Num(s["b"], 0), H = Num(s["h"], 0), coverDepth = Num(s["cover"], 0), fc = Num(s["fc"], 0), fy = Num(s["fy"], 0), Es = Num(s["Es"], 2.0e11);
        var core = s["core"];
        // Without a "core" object the core uses the unconfined fc and the default strains, so
        // cover and core differ only in residual and ultimate strain.
        double fcc = core != null ? Num(core["fcc"], 0) : fc, ecc = core != null ? Num(core["ecc"], 0) : P("concE0", 0.002);
        double ecu = core != null ? Num(core["ecu"], 0) : P("concEcuCore", 0.004);

        WriteBarMaterial(sb, s, steelTag, fy, Es, members);
        // The tension strength is kept only when ConcreteTension() returns true; otherwise d.ft is
        // 0, and that also steers the model choice below.
        double ft = Num(s["ft"], 0); d.ft = ConcreteTension() ? ft : 0;
        bool mander = s["mander"]?.GetValue<bool>() ?? false;

        d.ecMander = ConcreteE(fc);
        string cm = S("concreteModel", "auto");
        bool explicitModel = cm == "Concrete01" || cm == "Concrete02" || cm == "Concrete04" || cm == "ConcreteCM";
        // An explicit concreteModel wins; otherwise Mander gives Concrete04, positive tension
        // gives Concrete02, and anything else gives Concrete01. With "auto", mander false and d.ft
        // 3e6, the result is Concrete02.
        d.model = explicitModel ? cm : mander ? "Concrete04" : d.ft > 0 ? "Concrete02" : "Concrete01";
        // Without ft, fc is taken in MPa and the result scaled back: fc 30e6 with 0.33 gives about
        // 1.81e6.
        d.ftCm = ft > 0 ? ft : P("concFtCoef", 0.33) * Math.Sqrt(fc / 1e6) * 1e6;
        // The concrete material d.model names, compression negative: Concrete01; Concrete02 with the tension d.ft;
        // Concrete04 (Mander) on d.ecMander; ConcreteCM with its tension d.ftCm.
        static string ConcreteMaterial(int tag, double fc, double e0, double residual, double ecu, ref ConcreteState d)
        {
            // Strength and strain are forced negative whatever sign the input has, so either sign
            // in the JSON gives the same curve.
            string curve = $"{D(-Math.Abs(fc))} {D(-Math.Abs(e0))}";
            return d.model switch
            {
                "Concrete02" => $"uniaxialMaterial Concrete02 {tag} {curve} {D(-Math.Abs(residual))} {D(-Math.Abs(ecu))} {D(P("concLambda", 0.1))} {D(d.ft)} {D(d.ft / P("concTensionStrain", 0.002))}",
                "Concrete04" => $"uniaxialMaterial Concrete04 {tag} {curve} {D(-Math.Abs(ecu))} {D(d.ecMander)}" + (d.ft > 0 ? $" {D(d.ft)} {D(d.ft / d.ecMander)}" : ""),
                "ConcreteCM" => $"uniaxialMaterial ConcreteCM {tag} {curve} {D(d.ecMander)} {D(P("cmRc", 0.0) > 0 ? P("cmRc", 0.0) : Math.Max(1.5, Math.Abs(fc) / 1e6 / 5.2 - 1.9))} {D(P("cmXcrn", 1.039))} {D(d.ftCm)} {D(d.ftCm / d.ecMander)} {D(P("cmRt", 1.2))} {D(P("cmXcrp", 10000.0))}",
                _ => $"uniaxialMaterial Concrete01 {tag} {curve} {D(-Math.Abs(residual))} {D(-Math.Abs(ecu))}",
            };
        }

        // Cover uses the unconfined fc with a residual of concCoverResidual·fc (0 by default) and
        // ultimate strain 0.006; core uses the confined values with a 20% residual.
        sb.AppendLine(ConcreteMaterial(d.cover, fc, P("concE0", 0.002), P("concCoverResidual", 0d) * fc, P("concEcuCover", 0.006), ref d));
        sb.AppendLine(ConcreteMaterial(coreTag, fcc, ecc, -P("concCoreResidual", 0.2) * fcc, ecu, ref d));

        double Ec = ConcreteE(fc);
        double G = Ec / P("concEOverG", 2.4);
        double J = RcTorsion(circ, B, H);
        // GJ is torsionFactor·G·J with G = Ec/2.4, e.g. 0.1 of the gross value by default.
        sb.AppendLine($"section Fiber {integration} -GJ {D(P("torsionFactor", 0.1) * G * J)} {{");

        var watch = new FiberWatch { IntegrationTag = integration, SteelTag = steelTag, CoreTag = coreTag, Ey = fy / Es, Ecu = ecu, ElasticTag = hinge ? 300000 + index + 1 : 0 };

        if (circ)
        {
            double R = B / 2.0, core0 = R - coverDepth;
            sb.AppendLine($"  patch circ {coreTag} {PI("fiberCircSectors", 16, 1)} {PI("fiberCircCoreRings", 6, 1)} 0 0 0 {D(core0)} 0 360");
            sb.AppendLine($"  patch circ {d.cover} {PI("fiberCircSectors", 16, 1)} {PI("fiberCoverLayers", 2, 1)} 0 0 {D(core0)} {D(R)} 0 360");
            // Core monitoring points sit at 97% of the core radius on the four axes.
            foreach (var (x, y) in new[] { (0.0, 0.97 * core0), (0.0, -0.97 * core0), (0.97 * core0, 0.0), (-0.97 * core0, 0.0) })
                watch.Core.Add((x, y));
        }
        else
        {
            double core0 = B / 2.0 - coverDepth, core1 = H / 2.0 - coverDepth;
            double fiberSize = Math.Max(0.002, P("fiberSize", 0.04)); int fiberMin = PI("fiberMin", 4, 1), fiberMax = Math.Max(fiberMin, PI("fiberMax", 12, 1)), cover = PI("fiberCoverLayers", 2, 1);
            // A 0.4 width with 0.04 fibres gives 10 fibres, within [4,12]; a 0.6 depth gives 15,
            // clamped to 12.
            int nB = Math.Clamp((int)Math.Round(B / fiberSize), fiberMin, fiberMax), nH = Math.Clamp((int)Math.Round(H / fiberSize), fiberMin, fiberMax);
            // widthFibres can only lower the width count, never raise it.
            if (s["widthFibres"] is JsonValue nBj && nBj.TryGetValue<int>(out var nBv) && nBv > 0) nB = Math.Min(nB, nBv);
            sb.AppendLine($"  patch rect {coreTag} {nB} {nH} {D(-core0)} {D(-core1)} {D(core0)} {D(core1)}");
            // Top and bottom cover strips span the full width; the side strips only span the core
            // depth, so corners are not covered twice.
            sb.AppendLine($"  patch rect {d.cover} {nB} {cover} {D(-B / 2)} {D(core1)} {D(B / 2)} {D(H / 2)}");
            sb.AppendLine($"  patch rect {d.cover} {nB} {cover} {D(-B / 2)} {D(-H / 2)} {D(B / 2)} {D(-core1)}");
            int nV = cover;
            sb.AppendLine($"  patch rect {d.cover} {nV} {nH} {D(-B / 2)} {D(-core1)} {D(-core0)} {D(core1)}");
            sb.AppendLine($"  patch rect {d.cover} {nV} {nH} {D(core0)} {D(-core1)} {D(B / 2)} {D(core1)}");

            // Flange cells on either side of the web, at the top of the section.
            var flange = s["flange"];
            if (flange != null && Num(flange["bf"], 0) > B + 1e-6 && Num(flange["hf"], 0) > 0)
            {
                double bf = Num(flange["bf"], 0), hfe = Math.Min(Num(flange["hf"], 0), H);
                // With bf 1.2, B 0.4 and hf 0.15, each flange side gets 10 by 5 fibres.
                int nf = Math.Clamp((int)Math.Round((bf - B) / 2.0 / 0.04), 2, 12), mf = Math.Clamp((int)Math.Round(hfe / 0.03), 2, 8);
                sb.AppendLine($"  patch rect {d.cover} {nf} {mf} {D(-bf / 2)} {D(H / 2 - hfe)} {D(-B / 2)} {D(H / 2)}");
                sb.AppendLine($"  patch rect {d.cover} {nf} {mf} {D(B / 2)} {D(H / 2 - hfe)} {D(bf / 2)} {D(H / 2)}");
            }

            foreach (var (sx, sy) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) })
                watch.Core.Add((sx * 0.97 * core0, sy * 0.97 * core1));
        }

        // Each bar is an [x, y, area] array; a missing "bars" gives no bar fibres and no steel
        // watch points.
        var bars = (s["bars"] as JsonArray ?? new JsonArray()).Select(x => (X: Num(x[0], 0), Y: Num(x[1], 0), A: Num(x[2], 0))).ToList();
        foreach (var (bx, by, ba) in bars)
            sb.AppendLine($"  fiber {D(bx)} {D(by)} {D(ba)} {steelTag}");
        sb.AppendLine("}");

        var sl = s["slip"];
        if (sl != null)
        {
            double sy = Num(sl["sy"], 0), su = Num(sl["su"], 0), fu = Num(sl["fu"], 0);
            // The hardening ratio is the post-yield slip slope divided by the elastic slope fy/sy;
            // it falls back to 0.01 when su does not exceed sy.
            double bP = su > sy ? (fu - fy) / (su - sy) / (fy / sy) : 0.01;
            int bondTag = 600000 + 10 * index + 1;
            int slipConcrete = bondTag + 1;
            int slipSection = bondTag + 2;
            double Ei = P("slipConcreteStiffness", 100d) * Ec;
            // The slip concrete reaches fcc at twice the strain of a linear material with
            // stiffness Ei.
            double epscr = 2.0 * fcc / Ei;
            sb.AppendLine($"uniaxialMaterial Bond_SP01 {bondTag} {D(fy)} {D(sy)} {D(fu)} {D(su)} {D(bP)} {D(P("bondR", 0.5))}");
            sb.AppendLine($"uniaxialMaterial Concrete01 {slipConcrete} {D(-fcc)} {D(-epscr)} {D(-0.2 * fcc)} {D(-5.0 * epscr)}");
            // The slip section uses ten times G·J and fixed fibre grids, independent of the main
            // section's fibre settings.
            sb.AppendLine($"section Fiber {slipSection} -GJ {D(10.0 * G * J)} {{");
            if (circ)
                sb.AppendLine($"  patch circ {slipConcrete} 16 6 0 0 0 {D(B / 2)} 0 360");
            else
                sb.AppendLine($"  patch rect {slipConcrete} 10 10 {D(-B / 2)} {D(-H / 2)} {D(B / 2)} {D(H / 2)}");
            foreach (var (bx, by, ba) in bars)
                sb.AppendLine($"  fiber {D(bx)} {D(by)} {D(ba)} {bondTag}");
            sb.AppendLine("}");
            watch.SlipSection = slipSection;
        }
        // The integration tag doubles as the fibre section tag.
        watch.SectionTag = integration;

        var sh = s["shear"];
        watch.Vy = sh is not null ? Math.Max(Num(sh["Vy"], 0), 0) : 0;
        watch.Vz = sh is not null ? Math.Max(Num(sh["Vz"], 0), 0) : 0;
        // Shear area is 5/6 of the gross circle or rectangle area by default; flanges are not
        // included.
        watch.ShearArea = P("shearAreaFactor", 5.0 / 6.0) * (circ ? Math.PI * B * B / 4.0 : B * H);
        watch.ShearG = Ec / P("concEOverG", 2.4);
        if (!hinge)
        {
            sb.AppendLine($"beamIntegration {S("integration", "Lobatto")} {integration} {watch.SectionTag} {PI("integrationPoints", 5, 2)}");
        }
        else
        {
            string? member = s["member"]?.GetValue<string>();
            // An "ieff" value wins; otherwise columns get 0.7, beams 0.35, and other members 1.0.
            double ieff = Num(s["ieff"], member == "column" ? P("crackedColumn", 0.7) : member == "beam" ? P("crackedBeam", 0.35) : 1.0);
            var Ac = circ ? Math.PI * B * B / 4.0 : B * H;
            var Iz = circ ? Math.PI * Math.Pow(B, 4) / 64.0 : B * H * H * H / 12.0;
            var Iy = circ ? Iz : H * B * B * B / 12.0;
            var fl = s["flange"];
            if (!circ && fl != null && Num(fl["bf"], 0) > B + 1e-6 && Num(fl["hf"], 0) > 0)
            {
                // The web centroid is at 0, so zc is the centroid shift the flange causes, and
                // both parts get parallel-axis terms about it.
                double bf = Num(fl["bf"], 0), hf = Math.Min(Num(fl["hf"], 0), H), A = (bf - B) * hf, zf = H / 2 - hf / 2;
                Ac += A;
                double zc = (B * H * 0 + A * zf) / Ac;
                Iz += B * H * zc * zc + (bf - B) * hf * hf * hf / 12.0 + A * Math.Pow(H / 2 - hf / 2 - zc, 2);
                Iy += hf * (Math.Pow(bf, 3) - Math.Pow(B, 3)) / 12.0;
            }
            watch.ElasticE = Ec;
            watch.ElasticA = Ac;
            watch.ElasticIz = ieff * Iy;
            watch.ElasticIy = ieff * Iz;
            watch.ElasticG = G;
            watch.ElasticJ = P("torsionFactor", 0.1) * J;
            sb.AppendLine($"section Elastic {watch.ElasticTag} {D(Ec)} {D(Ac)} {D(ieff * Iy)} {D(ieff * Iz)} {D(G)} {D(P("torsionFactor", 0.1) * J)}");
        }

        // Extreme bars of the cage, each once
        if (bars.Count > 0)
            foreach (var (x, y, _) in new[] { bars.MaxBy(e => e.Y), bars.MinBy(e => e.Y), bars.MaxBy(e => e.X), bars.MinBy(e => e.X) }.Distinct())
                watch.Steel.Add((x, y));

        return watch;
    }

    /// <summary>The torsion constant of a circle (diameter b) or a b × h rectangle.</summary>
    private static double RcTorsion(bool circ, double B, double H)
    {
        if (circ)
            return Math.PI * Math.Pow(B, 4) / 32.0;
        // Rectangles use a series approximation on the long side a and short side b1; a 0.4 square
        // gives about 0.0036.
        double a = Math.Max(B, H), b1 = Math.Min(B, H);
        return b1 * b1 * b1 * a * (1.0 / 3.0 - 0.21 * b1 / a * (1.0 - Math.Pow(b1, 4) / (12.0 * Math.Pow(a, 4))));
    }

    private static PushoverPlan PushoverSetup(JsonNode fp, Dictionary<int, double[]> loads, List<(int n, bool[] fix)> supports, Dictionary<int, double[]> pos, HashSet<int>? tied = null)
    {
        // "Y" pushes along DOF 2; any other direction uses DOF 1.
        int dof = fp["direction"]?.GetValue<string>() == "Y" ? 2 : 1;
        // only supports that hold the model in the push direction
        var baseNodes = supports.Where(s => s.fix.Length >= dof && s.fix[dof - 1]).Select(s => s.n).Distinct().ToList();
        if (baseNodes.Count == 0) throw new NotSupportedException("The frame pushover needs supports that hold the model in the push direction.");
        // Heights are the third coordinate; the base level is the lowest supported node.
        double zMax = pos.Values.Max(p => p[2]), zBase = baseNodes.Min(n => pos[n][2]);
        // nodes on the highest level
        var topNodes = pos.Where(kv => kv.Value[2] > zMax - 1e-6).Select(kv => kv.Key).ToList();
        double centreX = pos.Values.Average(p => p[0]), centreY = pos.Values.Average(p => p[1]);
        // By default the control node is the top node nearest the plan centroid of all nodes,
        // skipping tied nodes, and falls back to the first top node if all are tied.
        int controlNode = fp["controlNode"] is null ? topNodes.Where(n => tied?.Contains(n) != true).DefaultIfEmpty(topNodes[0]).OrderBy(n => Math.Pow(pos[n][0] - centreX, 2) + Math.Pow(pos[n][1] - centreY, 2)).First()
            : fp["controlNode"]!.GetValue<int>();
        double height = zMax - zBase;
        if (height <= 0) throw new NotSupportedException("The model has no height above its supports.");
        // one push to the target drift, or reversals at each cyclic amplitude
        var cyc = fp["cyclic"];
        var targets = new List<double>();
        if (cyc is not null)
        {
            int cycles = Math.Max(1, (int)Num(cyc["cycles"], 2)); // full reversals per amplitude
            var amps = cyc["amplitudes"] as JsonArray ?? new JsonArray();
            // Amplitudes 0.01 and 0.02 with 2 cycles and height 10 give +0.1, −0.1, +0.1, −0.1,
            // +0.2, −0.2, +0.2, −0.2.
            foreach (var aj in amps) for (int k = 0; k < cycles; k++) { targets.Add(Num(aj, 0) * height); targets.Add(-Num(aj, 0) * height); }
            targets.Add(0); // back to zero at the end
        }
        else targets.Add(Num(fp["targetDrift"], 0.02) * height);
        var bridge = fp["bridge"] as JsonObject; var (shakeC, shakeS) = ShakeComponents(bridge, dof == 2);
        // An empty amplitude list leaves only the final 0, so Cyclic is false; Target comes from
        // targetDrift even for cyclic runs, and Steps is at least 5.
        return new PushoverPlan
        {
            ShakeC = shakeC, ShakeS = shakeS,
            ControlNode = controlNode, Dof = dof, Height = height,
            Targets = targets, Cyclic = cyc is not null && targets.Count > 1,
            Target = Num(fp["targetDrift"], 0.02) * height,
            Steps = Math.Max(5, (int)Num(fp["steps"], 100)),
            Pattern = fp["pattern"]?.GetValue<string>() == "uniform" ? "uniform" : "triangular",
            BaseNodes = baseNodes
        };
    }
}
