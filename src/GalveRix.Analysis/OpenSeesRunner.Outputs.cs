/*
 * Writes the Tcl that records a study's outputs and reads back what that Tcl left in the run's
 * folder. OutputHeader makes the script write one line per output into outputs.txt: tab-separated
 * REC and LINK lines when the model is built, and space-separated CV, MODAL and FRAME lines while
 * it runs. ReadOutputs splits those lines by the same field order, reads each listed recorder file
 * and builds the result's "outputs" object. The two methods share the REC and LINK field layout,
 * so a field added or moved in one must change in the other.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The outputs' header: $feaOut, $feaRecOn, proc fea_out_rec (and fea_out_frame) with the recorders of the
    /// spec; OutputFooter closes them.</summary>
    private static string OutputHeader(OutputSpec spec, Plan plan, List<(int id, string type)> links, List<int> removed)
    {
        // outputs.txt lists what is recorded (REC and LINK lines, tab-separated, the file of each) and takes the
        // convergence (CV), the modal properties (MODAL) and the frames (FRAME); the recorders start at the first
        // analysis step, so the model is complete when they look up their nodes and elements.
        static string Word(string s) => string.Join(' ', s.Split('{', '}', '\\', '\t', '\r', '\n'));
        var sb = new StringBuilder();
        var rec = new StringBuilder();
        sb.AppendLine("# ---- outputs (openSees.outputs): outputs.txt lists them; the recorders start with the first analysis step");
        sb.AppendLine("set feaOut [open {outputs.txt} w]");
        sb.AppendLine("set feaRecOn 0");
        var members = plan.Members.Where(m => !removed.Contains(m.Id)).Select(m => m.Id).ToList();
        var linkIds = links.Select(l => l.id).Where(id => !removed.Contains(id)).ToList();
        for (int k = 0; k < spec.Recorders.Count; k++)
        {
            var r = spec.Recorders[k];
            string file = $"rec{k + 1}.out";
            bool drift = r.Type.EndsWith("Drift", StringComparison.Ordinal);
            bool node = r.Type.EndsWith("Node", StringComparison.Ordinal);
            // Drift recorders pair each id with a j-node, so Zip keeps the shorter of both: ids
            // [5,6,7] with j-nodes [8,9] give -iNode 5 6 -jNode 8 9. Explicit ids drop removed
            // elements but never nodes; with no ids the target picks the live links, every model
            // node or the live members.
            var ids = (drift ? r.Ids.Zip(r.JNodes, (i, j) => i) : r.Ids.Length > 0 ? r.Ids.Where(id => node || !removed.Contains(id))
                : r.Target == "links" ? linkIds : node ? plan.NodeIds : members).ToList();
            // Skipping keeps k counting, so file names can have gaps (rec1.out, rec3.out); the REC
            // line names the real file, which is what ReadOutputs opens.
            if (ids.Count == 0) continue;
            // Asked DOFs above the model's Ndf are dropped: with Ndf 3, dofs [1,4] record only 1.
            var dofs = r.Dofs.Length > 0 ? r.Dofs.Where(d => d <= plan.Ndf).ToArray() : Enumerable.Range(1, plan.Ndf).ToArray();
            // Envelope recorders get no -time column; ReadOutputs reads their files as min, max
            // and largest-magnitude rows, and treats column 0 of all other files as time.
            string time = r.Type.StartsWith("Envelope", StringComparison.Ordinal) ? "" : " -time";
            string dT = r.DT > 0 ? $" -dT {D(r.DT)}" : "";
            rec.AppendLine(drift
                ? $"  recorder {r.Type} -file {file}{time}{dT} -iNode {string.Join(' ', ids)} -jNode {string.Join(' ', r.JNodes.Take(ids.Count))} -dof {r.Dof} -perpDirn {r.Perp}"
                : node ? $"  recorder {r.Type} -file {file}{time}{dT} -node {string.Join(' ', ids)} -dof {string.Join(' ', dofs)} {r.Words}"
                : $"  recorder {r.Type} -file {file}{time}{dT} -ele {string.Join(' ', ids)} {r.Words}");
            // Marks an element recorder whose items are all Beam members; ReadOutputs passes this
            // flag to ResponseColumns to name the columns.
            bool frame = !node && !drift && ids.All(id => plan.Members.Any(m => m.Id == id && m.Kind == "Beam"));
            // The doubled braces give a brace-quoted Tcl word, and Word strips braces,
            // backslashes, tabs and line breaks from the free text, so the word stays balanced and
            // the nine tab fields stay in the order ReadOutputs indexes (f[1] type through f[8]
            // name).
            sb.AppendLine($"puts $feaOut {{REC\t{r.Type}\t{file}\t{D(r.DT)}\t{Word(r.Words)}\t{string.Join(' ', ids)}\t{(node ? string.Join(' ', dofs) : "")}\t{(frame ? 1 : 0)}\t{Word(r.Name)}}}");
        }
        if (spec.Links)
            foreach (var (id, type) in links.Where(l => !removed.Contains(l.id)))
            {
                // A link's deformations and forces, one column each: its work is the area under the force over the deformation.
                rec.AppendLine($"  recorder Element -file link{id}d.out -time -ele {id} basicDeformation");
                rec.AppendLine($"  recorder Element -file link{id}f.out -time -ele {id} basicForce");
                // A LINK line carries id, type, role and the deformation and force files, read
                // back as f[1] to f[5].
                sb.AppendLine($"puts $feaOut {{LINK\t{id}\t{type}\t{LinkRole(plan, id, type)}\tlink{id}d.out\tlink{id}f.out}}");
            }
        sb.AppendLine("proc fea_out_rec {} {");
        sb.AppendLine("  global feaRecOn");
        sb.AppendLine("  set feaRecOn 1");
        sb.Append(rec);
        sb.AppendLine("}");
        sb.AppendLine("proc fea_out_frame {step} { global feaOut; puts $feaOut \"FRAME $step [getTime]\" }");
        // The wrapped analyze runs fea_out_rec once, on its first call (feaRecOn then stays 1),
        // and returns the original command's code unchanged.
        sb.AppendLine("rename analyze fea_out_analyze");
        sb.AppendLine("proc analyze {args} {");
        sb.AppendLine("  global feaOut feaRecOn");
        sb.AppendLine("  if {!$feaRecOn} fea_out_rec");
        sb.AppendLine("  set ok [fea_out_analyze {*}$args]");
        if (spec.Convergence)
        {
            // catch turns a missing iteration count or norm into -1 or nan, so the CV line is
            // still written instead of the script stopping.
            sb.AppendLine("  if {[catch {testIter} it]} { set it -1 }");
            sb.AppendLine("  if {[catch {lindex [testNorms] end} norm]} { set norm nan }");
            sb.AppendLine("  puts $feaOut \"CV [getTime] $ok $it $norm\"");
        }
        sb.AppendLine("  return $ok");
        sb.AppendLine("}");
        if (spec.Modal)
        {
            // Each eigen solution is followed by its modal properties (the last one stands).
            sb.AppendLine("rename eigen fea_out_eigen");
            sb.AppendLine("proc eigen {args} {");
            sb.AppendLine("  global feaOut");
            sb.AppendLine("  set lam [fea_out_eigen {*}$args]");
            // Newlines in the modal properties become spaces so the MODAL record stays one line;
            // ReadOutputs takes everything after its first five characters.
            sb.AppendLine("  if {![catch {modalProperties -return} props]} { puts $feaOut \"MODAL [string map {\\n { }} $props]\" }");
            sb.AppendLine("  return $lam");
            sb.AppendLine("}");
        }
        return sb.ToString();
    }

    /// <summary>What the outputs of the study recorded (outputs.txt in the run's folder and the files it lists), as the
    /// result's "outputs"; nothing when the study asked for none.</summary>
    internal static void ReadOutputs(JsonObject result, string folder)
    {
        string list = Path.Combine(folder, "outputs.txt");
        // With no outputs.txt the result gets no "outputs" key at all.
        if (!File.Exists(list)) return;
        var recorders = new JsonArray();
        var links = new JsonArray();
        var frames = new JsonArray();
        var time = new List<double>();
        var ok = new List<double>();
        var iterations = new List<double>();
        var norms = new List<double>();
        JsonObject? modal = null;
        foreach (var line in File.ReadLines(list))
        {
            // Each line is split two ways: tabs for REC and LINK fields, spaces for the CV, MODAL
            // and FRAME words.
            var f = line.Split('\t');
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f[0] == "REC" && f.Length >= 9)
            {
                var ids = f[5].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToList();
                var dofs = f[6].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var r = new JsonObject
                {
                    ["name"] = f[8], ["type"] = f[1], ["response"] = f[4],
                    ["items"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()),
                };
                var file = Path.Combine(folder, f[2]);
                if (f[1].StartsWith("Envelope", StringComparison.Ordinal))
                {
                    // The minimum, the maximum and the largest magnitude of every column.
                    var (env, _, _) = ReadRows(file);
                    // An envelope file with fewer than three rows is dropped, and so is the whole
                    // recorder entry.
                    if (env.Count < 3) continue;
                    r["columns"] = Columns(env[0].Length);
                    r["min"] = JArr(env[0]);
                    r["max"] = JArr(env[1]);
                    r["absMax"] = JArr(env[2]);
                }
                else
                {
                    // Time-series files are read up to MaxOutputRows with the recorder's dT; rows
                    // and count go out as separate fields.
                    var (rows, count, gravity) = ReadRows(file, MaxOutputRows, ParseD(f[3]));
                    if (rows.Count == 0) continue;
                    // One column fewer, since column 0 of each row is the time.
                    r["columns"] = Columns(rows[0].Length - 1);
                    r["time"] = JArr(rows.Select(x => x[0]));
                    r["values"] = new JsonArray(rows.Select(x => (JsonNode)JArr(x.Skip(1))).ToArray());
                    r["rows"] = count;
                    r["gravityRows"] = gravity;
                }
                recorders.Add(r);

                // Each item's columns: a node's DOFs, an element's response named by ResponseColumns.
                JsonArray Columns(int n)
                {
                    // Columns per item is the total over the item count, at least 1: 12 columns
                    // over ids 5 and 6 give 6 each; if the recorded DOFs number exactly 6 they
                    // name them, giving "5 1", "5 2" and so on.
                    int per = Math.Max(1, n / Math.Max(1, ids.Count));
                    var names = dofs.Length == per ? dofs : ResponseColumns(f[4], per, f[7] == "1");
                    return new JsonArray(ids.SelectMany(id => names.Select(c => (JsonNode)$"{id} {c}")).ToArray());
                }
            }
            else if (f[0] == "LINK" && f.Length >= 6)
            {
                var dFile = Path.Combine(folder, f[4]);
                var fFile = Path.Combine(folder, f[5]);
                if (!File.Exists(dFile) || !File.Exists(fFile)) continue;
                // The energy sums only the finite values kept after the first, while every one of
                // them stays in "columns".
                var e = LinkEnergies(File.ReadLines(dFile), File.ReadLines(fFile)).Skip(1).ToArray();
                links.Add(new JsonObject
                {
                    ["id"] = int.Parse(f[1], CultureInfo.InvariantCulture), ["type"] = f[2], ["role"] = f[3],
                    ["energy"] = JNum(e.Where(double.IsFinite).Sum()), ["columns"] = JArr(e),
                });
            }
            else if (w.Length >= 5 && w[0] == "CV")
            {
                time.Add(ParseD(w[1]));
                ok.Add(ParseD(w[2]));
                iterations.Add(ParseD(w[3]));
                norms.Add(ParseD(w[4]));
            }
            else if (w.Length >= 1 && w[0] == "MODAL")
                modal = ModalDict(line[5..]);
            else if (w.Length >= 3 && w[0] == "FRAME")
                frames.Add(new JsonObject { ["step"] = JNum(ParseD(w[1])), ["time"] = JNum(ParseD(w[2])) });
        }
        var outputs = new JsonObject();
        if (recorders.Count > 0) outputs["recorders"] = recorders;
        if (links.Count > 0) outputs["links"] = links;
        // Convergence is reported only when CV lines exist; "failed" counts the steps whose
        // analyze code was not 0.
        if (time.Count > 0)
            outputs["convergence"] = new JsonObject
            {
                ["time"] = JArr(time), ["ok"] = JArr(ok), ["iterations"] = JArr(iterations), ["norm"] = JArr(norms),
                ["gravityRows"] = GravityRows(time), ["failed"] = ok.Count(x => x != 0),
            };
        if (modal != null) outputs["modal"] = modal;
        if (frames.Count > 0) outputs["frames"] = frames;
        // Once outputs.txt exists, "outputs" is set even when it holds no entries.
        result["outputs"] = outputs;
    }
}
