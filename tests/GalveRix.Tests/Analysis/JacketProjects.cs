/*
 * Builds the jacket as project JSON. Node ids come from LegNode and PileNode, and each node chain
 * becomes a curve with one element per consecutive pair, tagged back to that curve. Spring
 * elements then link each leg's mudline node to a ground id, and the pipe and deck profiles, two
 * steel grades, the topsides load, soil layers and one regular-wave design case are added. The
 * options object becomes the single study's options, with openSeesLicence set on it, and the whole
 * tree is returned as a string.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Tests.Analysis;

/// <summary>
/// A small four-legged jacket on piles in layered soil, as a project JSON: vertical legs from the
/// mudline (30 m of water) to the deck, braced in three bays, a deck beam, and a pile under each
/// leg driven 30 m into a clay layer over sand. Each pile head carries a Spring element to a
/// ground point, where the Chrono wave run holds the jacket while it works out the loads.
/// </summary>
internal static class JacketProjects
{
    /// <summary>
    /// The legs stand at ±6 m, 12 m apart. The piles run 30 m, from the mudline at -30 to the tip
    /// at -60.
    /// </summary>
    public const double Half = 6, Mudline = -30, PileTip = -60;
    /// <summary>
    /// Leg levels from the mudline up: -30, -15, 0 (the still-water level, mslZ 0) and the deck at
    /// 12. Level indices 0..3 follow this order.
    /// </summary>
    public static readonly double[] Levels = [Mudline, -15, 0, 12];

    /// <summary>Node id of leg k (0..3) at level i; pile nodes below follow from 100.</summary>
    public static int LegNode(int k, int level) => 1 + 10 * k + level;
    /// <summary>
    /// Leg ids stay within 1..34 and pile ids start at 101, so the two never collide. For example,
    /// leg 2 at the deck is node 24 and its pile tip is node 123.
    /// </summary>
    public static int PileNode(int k, int i) => 100 + 10 * k + i;

    /// <summary>
    /// options is modified and attached to the returned tree. A JsonObject can have only one
    /// parent, so passing the same object to a second call throws.
    /// </summary>
    public static string Jacket(string studyType, JsonObject options)
    {
        var nodes = new JsonArray();
        var curves = new JsonArray();
        var elements = new JsonArray();
        // Both counters are pre-incremented, so element and curve ids start at 1 in the order the
        // curves are built.
        int nextElement = 0, nextCurve = 0;
        (double X, double Y)[] corners = [(-Half, -Half), (Half, -Half), (Half, Half), (-Half, Half)];

        void Node(int id, double x, double y, double z) => nodes.Add(new JsonObject { ["id"] = id, ["x"] = x, ["y"] = y, ["z"] = z });
        // Each call adds one curve and chain.Length − 1 elements, every element pointing back to
        // that curve through source. type defaults to Beam, and only the deck's cross brace passes
        // Truss.
        void Curve(int[] chain, string profile, string material, bool pile, string type = "Beam")
        {
            int c = ++nextCurve;
            // The pile flag separates the four pile curves from the jacket members.
            var offshore = new JsonObject { ["pile"] = pile };
            curves.Add(new JsonObject
            {
                ["id"] = c, ["nodes"] = new JsonArray(chain.Select(n => (JsonNode)n).ToArray()),
                ["section"] = new JsonObject { ["profile"] = profile, ["material"] = material },
                ["offshore"] = offshore,
            });
            for (int i = 0; i + 1 < chain.Length; i++)
                elements.Add(new JsonObject
                {
                    ["id"] = ++nextElement, ["type"] = type, ["nodes"] = new JsonArray(chain[i], chain[i + 1]),
                    ["material"] = material, ["source"] = new JsonObject { ["kind"] = "curve", ["id"] = c },
                });
        }

        for (int k = 0; k < 4; k++)
        {
            // Pile nodes are spaced a third of the pile length apart below the mudline: i = 1, 2,
            // 3 gives z = -40, -50, -60.
            for (int i = 0; i < Levels.Length; i++) Node(LegNode(k, i), corners[k].X, corners[k].Y, Levels[i]);
            for (int i = 1; i <= 3; i++) Node(PileNode(k, i), corners[k].X, corners[k].Y, Mudline + (PileTip - Mudline) * i / 3);
        }
        for (int k = 0; k < 4; k++)
            Curve([.. Enumerable.Range(0, Levels.Length).Select(i => LegNode(k, i))], "Leg", "S355", false);
        for (int k = 0; k < 4; k++)
        {
            // n is the next leg round the square, with 3 wrapping to 0, so the braces cover all
            // four faces.
            int n = (k + 1) % 4;
            // Horizontal braces at the three upper levels, none at the mudline.
            for (int i = 1; i < Levels.Length; i++) Curve([LegNode(k, i), LegNode(n, i)], "Brace", "S275", false);
            // One diagonal per bay, from level i on leg k up to level i+1 on leg n. With the
            // horizontals this gives curves 5–28, one element each.
            for (int i = 0; i + 1 < Levels.Length; i++) Curve([LegNode(k, i), LegNode(n, i + 1)], "Brace", "S275", false);
        }
        // Curve 29 (element 37) is the deck beam on one diagonal of the square, and curve 30
        // (element 38) is a truss on the other.
        Curve([LegNode(0, 3), LegNode(2, 3)], "Deck", "S355", false);
        Curve([LegNode(1, 3), LegNode(3, 3)], "Brace", "S275", false, "Truss");
        // Curves 31–34: each pile chain starts at the leg's mudline node and goes down through its
        // three pile nodes, giving elements 39–50.
        for (int k = 0; k < 4; k++)
            Curve([LegNode(k, 0), .. Enumerable.Range(1, 3).Select(i => PileNode(k, i))], "Pile", "S355", true);
        // The ground points are not model nodes: only the wave run's supports come from the springs.
        for (int k = 0; k < 4; k++)
            elements.Add(new JsonObject
            {
                ["id"] = ++nextElement, ["type"] = "Spring", ["nodes"] = new JsonArray(LegNode(k, 0), 900 + k), ["material"] = "S355",
            });

        // Thin-walled circle properties: A = π(d²/4 − ri²), I = π/4(ro⁴ − ri⁴), and J = 2I as the
        // polar moment. The leg, 1.2 × 0.04, has ri = 0.56 and A ≈ 0.146 m².
        static JsonObject Pipe(string name, double d, double t)
        {
            double ri = d / 2 - t, a = Math.PI * (d * d / 4 - ri * ri), i = Math.PI / 4 * (Math.Pow(d / 2, 4) - Math.Pow(ri, 4));
            return new JsonObject { ["name"] = name, ["shape"] = "Pipe", ["dims"] = new JsonArray(d, t), ["A"] = a, ["Iy"] = i, ["Iz"] = i, ["J"] = 2 * i };
        }

        // Study id 1 is the id the tests pass to RunAsync.
        var study = new JsonObject { ["id"] = 1, ["name"] = studyType, ["type"] = studyType, ["options"] = options };
        options["openSeesLicence"] = true;
        return new JsonObject
        {
            ["version"] = "1",
            ["project"] = new JsonObject { ["name"] = "Four-legged jacket", ["units"] = "N, m" },
            ["geometry"] = new JsonObject { ["nodes"] = nodes, ["curves"] = curves },
            ["materials"] = new JsonArray(
                new JsonObject { ["name"] = "S355", ["E"] = 210e9, ["nu"] = 0.3, ["density"] = 7850, ["grade"] = "S355" },
                new JsonObject { ["name"] = "S275", ["E"] = 210e9, ["nu"] = 0.3, ["density"] = 7850, ["grade"] = "S275" }),
            ["profiles"] = new JsonArray(Pipe("Leg", 1.2, 0.04), Pipe("Brace", 0.6, 0.02), Pipe("Pile", 1.0, 0.04),
                new JsonObject { ["name"] = "Deck", ["shape"] = "I", ["dims"] = new JsonArray(0.6, 0.3, 0.012, 0.02), ["A"] = 0.019, ["Iy"] = 1.2e-3, ["Iz"] = 9e-5, ["J"] = 2e-6 }),
            ["mesh"] = new JsonObject { ["elements"] = elements },
            ["loadCases"] = new JsonArray(new JsonObject { ["name"] = "Topsides", ["category"] = "Permanent" }),
            ["loads"] = new JsonArray(new JsonObject
            {
                ["id"] = 1, ["type"] = "Force", ["direction"] = new JsonArray(0, 0, -1), ["magnitude"] = 2e6,
                ["targets"] = new JsonArray(LegNode(0, 3), LegNode(1, 3), LegNode(2, 3), LegNode(3, 3)), ["case"] = "Topsides",
            }),
            ["offshore"] = new JsonObject
            {
                ["waterDepth"] = -Mudline, ["mslZ"] = 0,
                ["soil"] = new JsonArray(
                    new JsonObject { ["top"] = 0, ["bottom"] = 10, ["type"] = "clay", ["gamma"] = 8000, ["cuTop"] = 20e3, ["cuBottom"] = 60e3, ["eps50"] = 0.01 },
                    new JsonObject { ["top"] = 10, ["bottom"] = 40, ["type"] = "sand", ["gamma"] = 10000, ["phi"] = 32, ["density"] = "dense" }),
                ["seaStates"] = new JsonArray(new JsonObject
                {
                    ["id"] = 1, ["name"] = "100-year wave", ["kind"] = "regular", ["theory"] = "stokes", ["H"] = 14, ["T"] = 13, ["heading"] = 0,
                }),
                ["designCases"] = new JsonArray(new JsonObject
                {
                    ["id"] = 1, ["name"] = "100-year storm", ["category"] = "extreme", ["seaState"] = 1, ["heading"] = 0, ["currentFactor"] = 1,
                }),
            },
            ["studies"] = new JsonArray(study),
        }.ToJsonString();
    }
}
