using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // Foundation springs under each footing's work points: six linear springs per point, horizontal and twist springs for the
    // uplift and nonlinear modes, or the footing's pile group. Returns the grounded nodes with their fixity.
    private static List<(int Node, bool[] Fix)> WriteSoilSprings(StringBuilder sb, Plan plan, JsonNode soil, Dictionary<int, double[]> pos, HashSet<int> nodesOnSprings)
    {
        // Every ground node created here is returned with all six DOFs fixed.
        var ground = new List<(int, bool[])>();
        var all = new[] { true, true, true, true, true, true };
        // "nonlinear" sets both flags and "uplift" only nonlinear; any other mode gives linear
        // springs.
        bool bnwf = soil["mode"]?.GetValue<string>() == "nonlinear";
        bool nonlinear = soil["mode"]?.GetValue<string>() == "uplift" || bnwf;
        // grid is the number of cells per side, so 4 to 100 cells per footing.
        int grid = Math.Clamp((int)Num(soil["grid"], 5), 2, 10);
        bool radiation = soil["radiation"]?.GetValue<bool>() ?? false;
        // A new node at p, fixed in every direction: a ground point of the springs.
        int GroundNode(double[] p)
        {
            int node = plan.NewNode();
            sb.AppendLine($"node {node} {D(p[0])} {D(p[1])} {D(p[2])}");
            sb.AppendLine($"fix {node} 1 1 1 1 1 1");
            pos[node] = p;
            ground.Add((node, all));
            return node;
        }
        foreach (JsonNode f in soil["footings"] as JsonArray ?? new JsonArray())
        {
            // Listed nodes missing from pos are dropped, and a footing with none left gets
            // nothing.
            var work = f["nodes"].AsArray().Select(n => n.GetValue<int>()).Where(pos.ContainsKey).ToArray();
            if (work.Length == 0)
            {
                continue;
            }
            // A piles object on the soil replaces the springs under every footing.
            if (soil["piles"] is JsonObject piles)
            {
                ground.AddRange(WritePileGroup(sb, plan, soil, piles, f, work, pos));
                continue;
            }
            double[] along = Vec(f["along"]);
            // perp = z × along, the horizontal normal; the orient string puts spring local x along
            // the footing and y across it.
            double[] perp = Cross([0, 0, 1], along);
            string orient = $"-orient {D(along[0])} {D(along[1])} {D(along[2])} {D(perp[0])} {D(perp[1])} {D(perp[2])}";
            double[] K = Vec(f["K"]);
            double[] R = Vec(f["R"]);
            // The footing's K and R are split evenly over its n work points. For example, K[2] =
            // 1e8 over 4 points gives 2.5e7 each.
            int n = work.Length;
            foreach (int acting in work)
            {
                // Each work point gets its own ground node at the same place, because a zeroLength
                // element joins two coincident nodes.
                int point = GroundNode(pos[acting]);
                if (!nonlinear)
                {
                    // Linear: translational and rotational springs in all six directions.
                    var mats = new[] { K[0], K[1], K[2], R[0], R[1], R[2] }.Select(v => ElasticSpring(sb, plan, v / n)).ToArray();
                    int element = plan.NewElement();
                    sb.AppendLine($"element zeroLength {element} {point} {acting} -mat {string.Join(' ', mats)} -dir 1 2 3 4 5 6 {orient}");
                    // Linear mode includes a vertical dashpot. The other modes leave vertical
                    // response to the grid.
                    if (radiation)
                    {
                        WriteDashpots(sb, plan, soil, f, point, acting, orient, n, true);
                    }
                    continue;
                }
                // Uplift: both horizontal directions and the twist about the vertical; nonlinear: the twist only.
                double[] stiffness = bnwf ? [R[2]] : [K[0], K[1], R[2]];
                // Uplift keeps elastic X, Y and twist springs, with vertical response and rocking
                // coming from the grid. Nonlinear keeps only the twist; the slider bearings carry
                // the rest.
                int[] mat = stiffness.Select(v => ElasticSpring(sb, plan, v / n)).ToArray();
                int spring = plan.NewElement();
                sb.AppendLine($"element zeroLength {spring} {point} {acting} -mat {string.Join(' ', mat)} -dir {(bnwf ? "6" : "1 2 6")} {orient}");
                if (radiation)
                {
                    WriteDashpots(sb, plan, soil, f, point, acting, orient, n, false);
                }
            }
            if (nonlinear)
            {
                // The footing's work points move as one rigid body.
                for (int k = 1; k < n; k++)
                {
                    // Every work point hangs on work[0], which the grid then supports.
                    sb.AppendLine($"rigidLink beam {work[0]} {work[k]}");
                }
                double L = Num(f["L"], 0), B = Num(f["B"], 0);
                double[] centre = Vec(f["centre"]);
                if (bnwf)
                {
                    WriteBnwf(sb, plan, soil, f, work[0], grid, along, perp, centre, L, B, K, R, GroundNode);
                }
                else
                {
                    // Uplift: a grid of vertical springs under the footprint, soft in tension and stiff in compression.
                    int tag = plan.NewMaterial();
                    // One material serves every cell: compression K[2]/grid², tension
                    // liftOffTension times that, and no damping. For example, grid 5 and K[2] =
                    // 5e8 give 2e7 in compression and 2e4 in tension.
                    sb.AppendLine($"uniaxialMaterial Elastic {tag} {D(P("liftOffTension", 0.001) * K[2] / (grid * grid))} 0.0 {D(K[2] / (grid * grid))}");
                    for (int x = 0; x < grid; x++)
                    {
                        for (int y = 0; y < grid; y++)
                        {
                            // Cells are centred in the footprint: grid 5 and L = 2 give −0.8,
                            // −0.4, 0, 0.4 and 0.8.
                            double px = L * ((x + 0.5) / grid - 0.5), py = B * ((y + 0.5) / grid - 0.5);
                            double[] point = Add(centre, Add(Scale(along, px), Scale(perp, py)));
                            int node = plan.NewNode();
                            sb.AppendLine($"node {node} {D(point[0])} {D(point[1])} {D(point[2])}");
                            // Each grid node rides rigidly on work[0] and rests on its own ground
                            // node.
                            sb.AppendLine($"rigidLink beam {work[0]} {node}");
                            int grounded = GroundNode(point);
                            sb.AppendLine($"element zeroLength {plan.NewElement()} {grounded} {node} -mat {tag} -dir 3 {orient}");
                        }
                    }
                }
            }
        }
        return ground;
    }

    // Nonlinear foundation: a grid of flat slider bearings under the footing, each with Coulomb friction and a q-z law in
    // compression; cells in the end zones carry a stiffness factor found by bisection.
    private static void WriteBnwf(StringBuilder sb, Plan plan, JsonNode soil, JsonNode f, int master, int grid, double[] x, double[] y, double[] c,
                                  double L, double B, double[] K, double[] R, Func<double[], int> ground)
    {
        // With qc zero or absent, cell capacity follows cell stiffness instead of cell area.
        double qc = Num(soil["qc"], 0);
        double mu = Num(soil["mu"], P("bnwfFriction", 0.5));
        var cells = new List<(double Px, double Py, bool End)>();
        for (int i = 0; i < grid; i++)
        {
            for (int j = 0; j < grid; j++)
            {
                double px = L * ((i + 0.5) / grid - 0.5), py = B * ((j + 0.5) / grid - 0.5);
                double endZone = P("bnwfEndZone", 1 / 6.0);
                // A cell is an end cell when its centre lies in the outer endZone fraction on
                // either axis. For example, L = 3, grid 5 and 1/6 give a threshold of 1.0, so the
                // ±1.2 columns are end cells.
                cells.Add((px, py, Math.Abs(px) > L / 2 - endZone * L || Math.Abs(py) > B / 2 - endZone * B));
            }
        }
        // The residual of the end-zone factor: the grid's rocking stiffnesses about the two footing axes (each cell's share
        // of the vertical stiffness times its lever arm squared) over the footing's R, less one, summed.
        double Eval(double factor)
        {
            // Each cell takes K[2] in proportion to its weight. An axis with R ≤ 0 is left out;
            // with both left out the residual is 0 and the factor stays 1.
            double weights = cells.Sum(s => s.End ? factor : 1.0), residual = 0;
            foreach (var (rocking, target) in new[] { (cells.Sum(s => (s.End ? factor : 1.0) * s.Py * s.Py), R[0]), (cells.Sum(s => (s.End ? factor : 1.0) * s.Px * s.Px), R[1]) })
                if (target > 0) residual += K[2] * rocking / weights / target - 1;
            return residual;
        }
        // End-zone factor: bisection on [1, 50]; without a sign change it is 1 or 50.
        double lo = 1, hi = 50;
        double endFactor = 1;
        // Bisection needs Eval(1) < 0 < Eval(50). Sixty halvings of the 49-wide bracket go below
        // double resolution, and the result is the last midpoint.
        if (Eval(lo) < 0 && Eval(hi) > 0)
        {
            for (int iter = 0; iter < 60; iter++)
            {
                endFactor = (lo + hi) / 2;
                if (Eval(endFactor) < 0)
                {
                    lo = endFactor;
                }
                else
                {
                    hi = endFactor;
                }
            }
        }
        else
        {
            // A grid already too stiff at 1 keeps 1; one still too soft at 50 takes 50.
            endFactor = Eval(lo) >= 0 ? 1 : hi;
        }
        // Summed cell weights, the end cells counting endFactor.
        double cellWeights = cells.Sum(s => s.End ? endFactor : 1.0);
        // Every cell gets the same tributary area.
        double cellArea = L * B / cells.Count;
        int friction = plan.NewMaterial();
        sb.AppendLine($"frictionModel Coulomb {friction} {D(mu)}");
        int soft = plan.NewMaterial();
        // This near-zero material fills the bearings' twist and rocking so they carry almost no
        // moment; rocking comes from the cells' vertical laws.
        sb.AppendLine($"uniaxialMaterial Elastic {soft} {D(1e-6 * Math.Max(R[0], 1))}");
        // Both horizontal directions use the mean of K[0] and K[1], shared equally by the cells.
        double horizontal = (K[0] + K[1]) / 2 / cells.Count;     // horizontal stiffness shared by the cells
        foreach ((double px, double py, bool end) in cells)
        {
            double[] point = Add(c, Add(Scale(x, px), Scale(y, py)));
            int acting = plan.NewNode();
            sb.AppendLine($"node {acting} {D(point[0])} {D(point[1])} {D(point[2])}");
            sb.AppendLine($"rigidLink beam {master} {acting}");
            int grounded = ground(point);
            // The cell stiffnesses sum to K[2].
            double stiffness = K[2] * (end ? endFactor : 1) / cellWeights;     // this cell's vertical stiffness
            // With the fallback capacity, z50 = 0.525·capacity/stiffness comes to 525 length units
            // for every cell.
            double capacity = qc > 0 ? qc * cellArea : 1000 * stiffness;   // cell capacity; without qc it follows the vertical stiffness
            int law = plan.NewMaterial();
            sb.AppendLine($"uniaxialMaterial QzSimple1 {law} 1 {D(capacity)} {D(0.525 * capacity / stiffness)} 0.0 0.0");
            // -orient 0 0 1 makes the bearing axis vertical, so -P carries the q-z law; x sets the
            // bearing's local y.
            sb.AppendLine($"element flatSliderBearing {plan.NewElement()} {grounded} {acting} {friction} {D(horizontal)} -P {law} -T {soft} -My {soft} -Mz {soft} -orient 0 0 1 {D(x[0])} {D(x[1])} {D(x[2])}");
        }
    }

    // A linear spring of stiffness k; returns its material tag.
    private static int ElasticSpring(StringBuilder sb, Plan plan, double k)
    {
        int tag = plan.NewMaterial();
        sb.AppendLine($"uniaxialMaterial Elastic {tag} {D(k)}");
        return tag;
    }

    // Radiation damping: viscous dashpots c = ρ·V·A shared among the footing's points; horizontal with the shear-wave velocity,
    // vertical with Lysmer's analog velocity.
    private static void WriteDashpots(StringBuilder sb, Plan plan, JsonNode soil, JsonNode f, int ground, int node, string orient, int shared, bool vertical)
    {
        int Dash(double p)
        {
            int m = plan.NewMaterial();
            // An exponent of 1.0 makes this a linear dashpot with coefficient p.
            sb.AppendLine($"uniaxialMaterial Viscous {m} {D(p)} 1.0");
            return m;
        }
        double rho = Num(soil["rho"], P("soilDensity", 1900)), gMod = Num(soil["G"], 0), nu = Num(soil["nu"], 0.3);
        double area = Num(f["L"], 0) * Num(f["B"], 0);
        // Without a shear modulus or a footprint no dashpot is written at all.
        if (gMod <= 0 || area <= 0)
        {
            return;
        }
        double vs = Math.Sqrt(gMod / rho);
        // For example, G = 50e6, ρ = 2000 and ν = 0.3 give Vs ≈ 158 and a Lysmer velocity ≈
        // 3.4·158/(π·0.7) ≈ 245.
        double lysmer = P("lysmerCoef", 3.4) * vs / (Math.PI * (1 - nu));
        double horiz = P("dashpotHorizontal", 1.0) * rho * vs * area / shared;
        double vert = P("dashpotVertical", 1.0) * rho * lysmer * area / shared;
        // With vertical set, a third dashpot goes in direction 3; otherwise there are only the two
        // horizontal ones.
        int[] m = vertical ? [Dash(horiz), Dash(horiz), Dash(vert)] : [Dash(horiz), Dash(horiz)];
        int element = plan.NewElement();
        sb.AppendLine($"element zeroLength {element} {ground} {node} -mat {string.Join(' ', m)} -dir {(vertical ? "1 2 3" : "1 2")} {orient}");
        plan.Dashpots.Add(element);
    }

    // Pile group: a rows × cols grid of piles under the cap, each an elastic beam-column from the cap down its length in equal
    // pieces, with API p-y/t-z/q-z springs along it. The cap's work points move as one.
    private static List<(int Node, bool[] Fix)> WritePileGroup(StringBuilder sb, Plan plan, JsonNode soil, JsonObject piles, JsonNode f, int[] nodes, Dictionary<int, double[]> pos)
    {
        var ground = new List<(int Node, bool[] Fix)>();
        // rows along the footing's axis, cols across it; pieces = elements along each pile.
        int rows = Math.Max(1, (int)Num(piles["rows"], 2)), cols = Math.Max(1, (int)Num(piles["cols"], 2));
        int pieces = Math.Clamp((int)Num(piles["pieces"], 12), 4, 60);
        double diameter = Num(piles["D"], 0.6), wall = Num(piles["t"], 0), length = Num(piles["length"], 15);
        double E = Num(piles["E"], 3e10), spacing = Num(piles["spacing"], 3) * diameter;
        // Soil layers for the API spring curves.
        var layers = (piles["layers"] as JsonArray ?? []).Select(l => new SoilLayer
        {
            Top = Num(l["top"], 0),
            Bottom = Num(l["bottom"], 1000),
            Type = l["type"]?.GetValue<string>() ?? "sand",
            Gamma = Num(l["gamma"], 9000),
            CuTop = l["cu"] == null ? null : Num(l["cu"], 0),
            CuBottom = l["cu"] == null ? null : Num(l["cu"], 0),
            Phi = l["phi"] == null ? null : Num(l["phi"], 0),
            Eps50 = l["eps50"] == null ? null : Num(l["eps50"], 0),
            Density = l["density"]?.GetValue<string>(),
        }).ToList();
        // Layers come only from piles.layers. Each layer's cu fills both CuTop and CuBottom, so
        // strength is uniform within a layer.
        if (layers.Count == 0)
        {
            throw new NotSupportedException("The pile group needs the soil (Foundations → Soil): its unit weight and friction angle or undrained strength.");
        }
        double[] along = Vec(f["along"]), perp = Cross([0, 0, 1], along), centre = Vec(f["centre"]);
        for (int i = 1; i < nodes.Length; i++)
        {
            sb.AppendLine($"rigidLink beam {nodes[0]} {nodes[i]}");
        }
        // A tube is used when 0 < t < D/2, otherwise a solid section. A solid D = 0.6 gives A ≈
        // 0.283 and I ≈ 6.36e-3.
        double area = wall > 0 && wall < diameter / 2 ? Math.PI / 4 * (diameter * diameter - Math.Pow(diameter - 2 * wall, 2)) : Math.PI * diameter * diameter / 4;
        double inertia = wall > 0 && wall < diameter / 2 ? Math.PI / 64 * (Math.Pow(diameter, 4) - Math.Pow(diameter - 2 * wall, 4)) : Math.PI * Math.Pow(diameter, 4) / 64;
        // One linear transformation shared by every pile of this group.
        int transf = 600_000 + plan.Piles.Count;
        // The tag uses Piles.Count before this group adds its piles. Every group adds at least one
        // pile, so each group's tag differs. vecxz 1 0 0 is horizontal, never parallel to a
        // vertical pile.
        sb.AppendLine($"geomTransf Linear {transf} 1 0 0");
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Piles are centred on the footing; for example, rows = 2 gives offsets of
                // ±0.5·spacing.
                double di = spacing * (r - (rows - 1) / 2.0), dj = spacing * (c - (cols - 1) / 2.0);
                double[] cap = Add(centre, Add(Scale(along, di), Scale(perp, dj)));
                // Pile nodes from the cap down the pile's length.
                var pileNodes = new List<(int Node, double Depth)>();
                // pieces + 1 nodes run from the cap point at depth 0 straight down to length.
                for (int s = 0; s <= pieces; s++)
                {
                    double depth = length * s / pieces;
                    int node = plan.NewNode();
                    double[] xyz = [cap[0], cap[1], cap[2] - depth];
                    sb.AppendLine($"node {node} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}");
                    pos[node] = xyz;
                    pileNodes.Add((node, depth));
                }
                // The pile head rides the cap.
                sb.AppendLine($"rigidLink beam {nodes[0]} {pileNodes[0].Node}");
                for (int s = 0; s < pieces; s++)
                {
                    // elasticBeamColumn takes A E G J Iy Iz. J is 2I, the polar constant of a
                    // circle, and G is E / concEOverG.
                    sb.AppendLine($"element elasticBeamColumn {plan.NewElement()} {pileNodes[s].Node} {pileNodes[s + 1].Node} {D(area)} {D(E)} {D(E / P("concEOverG", 2.4))} {D(2 * inertia)} {D(inertia)} {D(inertia)} {transf}");
                }
                // Soil springs along the pile.
                double lp = wall > 0 && wall < diameter / 2 ? wall : diameter / 2;
                // lp is the wall thickness for a tube and the radius for a solid pile.
                List<PileSpring> springs = ApiPileSprings.Springs(layers, pileNodes, diameter, lp, false, 0);
                foreach ((int node, int grounded, int pyMat, int tzMat) in ApiPileSprings.Write(sb, springs, diameter, [0, 0, -1], pos, plan.NewNode, plan.NewElement, plan.NewMaterial))
                {
                    ground.Add((grounded, [true, true, true, true, true, true]));
                    // Zero material tags are not registered.
                    if (pyMat > 0)
                    {
                        plan.Springs.Add(pyMat);
                    }
                    if (tzMat > 0)
                    {
                        plan.Springs.Add(tzMat);
                    }
                }
                // Piles keeps each pile's nodes from head to toe.
                plan.Piles.Add(pileNodes.Select(i => i.Node).ToList());
            }
        }
        return ground;
    }

    // Steel fiber section: a pipe is a ring, a box four plates, anything else an I of two flanges and a web. Returns the
    // strain watch points; a hinged section also gets an elastic section.
    private static FiberWatch WriteSteelFiberSection(StringBuilder sb, JsonNode s, int index, bool hinge, JsonNode? members = null)
    {
        // This uses the same tag scheme as the concrete section, so an index yields the same
        // section and material tags either way.
        int tag = 1000 + index + 1;
        int material = 100_000 + 10 * index + 1;   // one steel material per section
        string kind = s["kind"]?.GetValue<string>() ?? "I";
        JsonNode steel = s["steel"];
        double outer = Num(s["b"], 0), depth = Num(s["h"], 0);
        // thick falls back to tw when the steel entry has no t.
        double flange = Num(steel["tf"], 0), web = Num(steel["tw"], 0), thick = Num(steel["t"], web);   // pipe/box: t
        double fy = Num(s["fy"], 0), es = Num(s["Es"], 200e9), gMod = es / P("steelEOverG", 2.6);
        // With fatigue, the steel is wrapped in a Fatigue material.
        if (members?["fatigue"]?.GetValue<bool>() == true)
        {
            // With fatigue the steel law moves to material + 5, and the Fatigue wrapper takes the
            // tag the fibres reference.
            sb.AppendLine(SteelMaterial("steelModel", material + 5, fy, es, Num(s["hardening"], P("steelHardening", 0.01))));
            sb.AppendLine($"uniaxialMaterial Fatigue {material} {material + 5} -E0 {D(P("fatigueE0", 0.095))} -m {D(P("fatigueM", -0.5))}");
        }
        else
        {
            sb.AppendLine(SteelMaterial("steelModel", material, fy, es, Num(s["hardening"], P("steelHardening", 0.01))));
        }
        sb.AppendLine($"section Fiber {tag} -GJ {D(gMod * Num(steel["J"], 0))} {{");
        // CoreTag 0 and Ecu 1 mark a section without concrete.
        var watch = new FiberWatch { IntegrationTag = tag, SteelTag = material, CoreTag = 0, Ey = fy / es, Ecu = 1, ElasticTag = hinge ? 300_000 + index + 1 : 0 };
        switch (kind)
        {
            case "pipe":
            {
                // Watch points on the wall at the four quadrants, an eighth of the thickness in from the outside.
                double r = outer / 2, ri = Math.Max(0, r - thick);
                // ri is floored at 0, so a wall of r or more meshes a solid disc.
                sb.AppendLine($"  patch circ {material} 24 4 0 0 {D(ri)} {D(r)} 0 360");
                double strainRing = r - thick / 8;
                foreach ((double z, double y) in new[] { (0.0, strainRing), (0.0, -strainRing), (strainRing, 0.0), (-strainRing, 0.0) })
                {
                    watch.Steel.Add((z, y));
                }
                break;
            }
            case "box":
            {
                // The flange plates span the full width and the webs fit between them. Watch
                // points sit thick/6 inside each outer face.
                double yo = depth / 2, yi = yo - thick, zo = outer / 2, f = thick / 6;
                sb.AppendLine($"  patch rect {material} 8 3 {D(-outer / 2)} {D(yi)} {D(outer / 2)} {D(yo)}");
                sb.AppendLine($"  patch rect {material} 8 3 {D(-outer / 2)} {D(-yo)} {D(outer / 2)} {D(-yi)}");
                sb.AppendLine($"  patch rect {material} 3 12 {D(-outer / 2)} {D(-yi)} {D(-outer / 2 + thick)} {D(yi)}");
                sb.AppendLine($"  patch rect {material} 3 12 {D(outer / 2 - thick)} {D(-yi)} {D(outer / 2)} {D(yi)}");
                foreach ((double z, double y) in new[] { (0.0, yo - f), (0.0, -yo + f), (zo - f, 0.0), (f - zo, 0.0) })
                {
                    watch.Steel.Add((z, y));
                }
                break;
            }
            default:
            {
                // Watch points near both flange faces and near the top flange's tips.
                sb.AppendLine($"  patch rect {material} 8 4 {D(-outer / 2)} {D(depth / 2 - flange)} {D(outer / 2)} {D(depth / 2)}");
                sb.AppendLine($"  patch rect {material} 8 4 {D(-outer / 2)} {D(-depth / 2)} {D(outer / 2)} {D(-depth / 2 + flange)}");
                // The web spans only between the flanges, so no area is meshed twice.
                sb.AppendLine($"  patch rect {material} 2 14 {D(-web / 2)} {D(-depth / 2 + flange)} {D(web / 2)} {D(depth / 2 - flange)}");
                foreach ((double z, double y) in new[] { (0.0, depth / 2 - flange / 8), (0.0, -depth / 2 + flange / 8), (outer / 2 - outer / 16, depth / 2 - flange / 2), (-outer / 2 + outer / 16, depth / 2 - flange / 2) })
                {
                    watch.Steel.Add((z, y));
                }
                break;
            }
        }
        sb.AppendLine("}");
        watch.SectionTag = tag;
        watch.Vy = s["shear"] == null ? 0 : Math.Max(Num(s["shear"]["Vy"], 0), 0);
        watch.Vz = s["shear"] == null ? 0 : Math.Max(Num(s["shear"]["Vz"], 0), 0);
        if (!hinge)
        {
            // Non-hinged steel sections always get five Lobatto points, whatever the integration
            // settings.
            sb.AppendLine($"beamIntegration Lobatto {tag} {tag} 5");
            return watch;
        }
        // Hinged members also get an elastic section with the steel's gross properties.
        watch.ElasticE = es;
        // The gross A, Iz, Iy and J come straight from the steel entry, with no ieff.
        watch.ElasticA = Num(steel["A"], 0);
        watch.ElasticIz = Num(steel["Iz"], 0);
        watch.ElasticIy = Num(steel["Iy"], 0);
        watch.ElasticG = gMod;
        watch.ElasticJ = Num(steel["J"], 0);
        sb.AppendLine($"section Elastic {watch.ElasticTag} {D(es)} {D(watch.ElasticA)} {D(watch.ElasticIz)} {D(watch.ElasticIy)} {D(gMod)} {D(watch.ElasticJ)}");
        return watch;
    }

    // Bar material: the plain steel model, or ReinforcingSteel with optional buckling and fatigue, wrapped in a MinMax strain
    // limit when fracture is on.
    internal static void WriteBarMaterial(StringBuilder sb, JsonNode s, int tag, double fy, double es, JsonNode? members)
    {
        bool buckling = members?["barBuckling"]?.GetValue<bool>() == true, fatigue = members?["fatigue"]?.GetValue<bool>() == true;
        bool fracture = members?["fracture"]?.GetValue<bool>() == true, rs = S("barModel", "Steel02") == "ReinforcingSteel";
        // The plain barModel law is used only when no option is on and barModel is not
        // ReinforcingSteel.
        if (!buckling && !fatigue && !fracture && !rs)
        {
            sb.AppendLine(SteelMaterial("barModel", tag, fy, es, Num(s["hardening"], P("steelHardening", 0.01))));
            return;
        }
        var areas = (s["bars"] as JsonArray ?? []).Select(x => Num(x[2], 0)).Where(a => a > 0).ToList();
        // For example, a largest area of 4.9e-4 gives d ≈ 0.025 m, hence esh 0.015 and esu 0.12.
        double d = areas.Count > 0 ? Math.Sqrt(4 * areas.Max() / Math.PI) : 0.025;   // bar diameter from the largest bar area, m
        double db = d * 1000;   // mm
        // Strain-hardening onset by bar size; ultimate strain 0.12 up to 33 mm, 0.09 above; fu ≈ 1.25·fy.
        double esh = P("rsEsh", 0) > 0 ? P("rsEsh", 0) : db <= 26 ? 0.015 : db <= 30 ? 0.0125 : db <= 37 ? 0.0115 : db <= 45 ? 0.0075 : 0.005;
        double esu = db <= 33 ? P("rsEultSmall", 0.12) : P("rsEultLarge", 0.09);
        // r is the hardening slope. For example, fy = 500e6, fu = 625e6, esh 0.015 and esu 0.12
        // give 2·125e6/0.105 ≈ 2.38e9.
        double fu = Num(s["fu"], P("rsFuFy", 1.25) * fy), r = 2 * (fu - fy) / Math.Max(1e-6, esu - esh);
        // With fracture the bar law moves to tag + 5 so that MinMax can take tag, the one the
        // fibres reference.
        int mat = fracture ? tag + 5 : tag;
        if (buckling || fatigue || rs)
        {
            // Tie spacing over bar diameter for the buckling model, clamped to [2, 30]; 6 without ties.
            JsonNode? ties = s["ties"];
            double sPrime = ties != null && Num(ties["s"], 0) > 0 ? Math.Clamp(Num(ties["s"], 0) / d, 2, 30) : P("rsLsrDefault", 6.0);
            string options = (buckling ? $" -DMBuck {D(sPrime)} {D(P("rsDmAlpha", 1.0))}" : "") +
                (fatigue ? $" -CMFatigue {D(P("cmFatigueCf", 0.26))} {D(P("cmFatigueAlpha", 0.506))} {D(P("cmFatigueCd", 0.389))}" : "");
            sb.AppendLine($"uniaxialMaterial ReinforcingSteel {mat} {D(fy)} {D(fu)} {D(es)} {D(r)} {D(esh)} {D(esu)}{options}");
        }
        else
        {
            sb.AppendLine(SteelMaterial("barModel", mat, fy, es, Num(s["hardening"], P("steelHardening", 0.01))));
        }
        if (fracture)
        {
            // Fracture: the bar drops out past its rupture strain.
            double esuF = Num(s["esuR"], db <= 33 ? P("fractureEsuSmall", 0.09) : P("fractureEsuLarge", 0.06));
            // The strain limits are −fractureCompression in compression and esuF in tension.
            sb.AppendLine($"uniaxialMaterial MinMax {tag} {mat} -min {D(-P("fractureCompression", 1.0))} -max {D(esuF)}");
        }
    }

    // Period sweep points (s): log-spaced from the first period to the last.
    internal static double[] SpectrumPeriods(int n = 60, double from = 0.05, double to = 4.0)
        => Enumerable.Range(0, n).Select(i => from * Math.Pow(to / from, i / (double)(n - 1))).ToArray();

    // Seismic weight: the downward (-Z) loads of every non-base joint, summed onto the model's own nodes.
    private static void AppendWeights(StringBuilder sb, Dictionary<int, double[]> loads, HashSet<int> baseSet, Plan plan)
    {
        // Sorted so the W lines come out in node order.
        var weights = new SortedDictionary<int, double>();
        foreach ((int joint, double[] force) in loads)
        {
            // Upward loads and loads on base joints add no weight.
            if (force[2] < 0 && !baseSet.Contains(joint))
            {
                // Joints that share an Own node add into one weight; the sign flip keeps weights
                // positive.
                weights[plan.Own(joint)] = (weights.TryGetValue(plan.Own(joint), out double w) ? w : 0) - force[2];
            }
        }
        foreach ((int node, double weight) in weights)
        {
            // Each weight is written to $fh as "W node weight".
            sb.AppendLine($"puts $fh \"W {node} {D(weight)}\"");
        }
    }
}
