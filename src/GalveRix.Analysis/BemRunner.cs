/*
 * Finds a Python interpreter and the Capytaine bridge script, then runs the script as a child
 * process on a JSON request and turns its output into an AnalysisResult. RunAsync calls FindScript
 * and FindPython first and returns an error result if either finds nothing. It then writes the
 * request to a temporary file and streams the child's stdout, reporting progress and keeping the
 * result object. If no result object arrives, it builds the failure message from stderr.
 * Cancellation kills the process tree, and the temporary file is deleted on every exit path.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// Runs the Capytaine bridge script (bem/capytaine_bridge.py) as a child process.
/// The request JSON is written to a temporary file passed to the script; the script
/// prints progress lines {"progress":...} on stdout and a final {"result":{...}}.
/// Discovery: $FEA_PYTHON, then a python/ beside the executable, then native/.deps/pyenv
/// in a parent folder, then py -3/python on the PATH.
public static class BemRunner
{
    public static string? FindScript()
    {
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "bem", "capytaine_bridge.py") };
        // Walks from the executable folder up to the drive root, so every ancestor's native/bem is
        // a candidate; FirstOrDefault prefers the copy beside the executable, then the nearest
        // ancestor.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            candidates.Add(Path.Combine(dir.FullName, "native", "bem", "capytaine_bridge.py"));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// Returns (fileName, argumentsPrefix); null when nothing usable was found.
    public static (string File, string Prefix)? FindPython()
    {
        var env = Environment.GetEnvironmentVariable("FEA_PYTHON");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return (env, "");

        var bundled = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
        if (File.Exists(bundled)) return (bundled, "");

        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // Scripts/python.exe is the Windows virtual-environment layout.
            string[] relative = ["native", ".deps", "pyenv", "Scripts", "python.exe"];
            var candidate = Path.Combine([dir.FullName, ..relative]);
            if (File.Exists(candidate)) return (candidate, "");
        }

        // The "py" prefix keeps its trailing space because RunAsync puts the prefix directly in
        // front of the quoted script path.
        foreach (var launcher in new[] { ("py", "-3 "), ("python", "") })
        {
            try
            {
                // Each launcher is probed with --version and accepted only if it exits with code 0
                // within 5 seconds.
                var probe = new ProcessStartInfo(launcher.Item1, launcher.Item2 + "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // A launcher missing from the PATH makes Process.Start throw, and the empty catch
                // moves on to the next launcher.
                using var process = Process.Start(probe);
                if (process != null && process.WaitForExit(5000) && process.ExitCode == 0)
                    return launcher;
            }
            catch
            {
            }
        }

        return null;
    }

    public static async Task<AnalysisResult> RunAsync(string requestJson, IProgress<AnalysisProgress>? progress, CancellationToken ct)
    {
        var script = FindScript();
        if (script == null)
            return new AnalysisResult(false, "The BEM bridge script (bem/capytaine_bridge.py) is missing.", null);

        var python = FindPython();
        if (python == null)
            return new AnalysisResult(false, "Python was not found. Install Python 3 with \"pip install capytaine h5py\", or set FEA_PYTHON to its python.exe.", null);

        // A file on disk keeps the panel coordinates out of the process command line;
        // an unnamed output is generated under %LocalAppData%\GalveRix\hydro.
        var request = JsonNode.Parse(requestJson)!.AsObject();
        // Only a missing or blank "output" is replaced; a non-blank path the caller gave is kept
        // unchanged.
        if (request["output"] == null || string.IsNullOrWhiteSpace(request["output"]!.GetValue<string>()))
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "hydro");
            Directory.CreateDirectory(directory);
            // Every character other than a letter, a digit, '-' or '_' becomes '_', e.g. "My
            // Hull.v2" gives "My_Hull_v2"; a missing name gives "hull".
            var safeName = string.Concat((request["name"]?.GetValue<string>() ?? "hull")
                .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
            request["output"] = Path.Combine(directory, $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.h5");
        }
        // A GUID in the file name keeps concurrent runs from overwriting each other's request
        // file.
        var requestFile = Path.Combine(Path.GetTempPath(), $"fea-bem-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(requestFile, request.ToJsonString(), ct);
        try
        {
            var psi = new ProcessStartInfo(python.Value.File, $"{python.Value.Prefix}\"{script}\" \"{requestFile}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Python could not be started.");
            // Killing the process tree ends stdout, so the read loop stops; the ReadLineAsync(ct)
            // and WaitForExitAsync(ct) calls then throw OperationCanceledException, which is
            // turned into the cancelled result.
            using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            progress?.Report(new AnalysisProgress(0.05, "Boundary element solution · Capytaine"));
            string? resultLine = null;
            // Stderr is read at the same time as stdout, so the child does not block on a full
            // stderr pipe while this loop waits for stdout lines.
            var errors = proc.StandardError.ReadToEndAsync(ct);
            while (true)
            {
                var line = await proc.StandardOutput.ReadLineAsync(ct);
                if (line == null) break;
                // Lines that do not start with '{' (the script's ordinary prints) are skipped.
                if (!line.StartsWith('{')) continue;
                var message = JsonNode.Parse(line)?.AsObject();
                // Every stage reports a fixed fraction of 0.5, so the bar shows the stage text but
                // does not advance between stages.
                if (message?["progress"] is { } stage)
                    progress?.Report(new AnalysisProgress(0.5, "Boundary element solution · " + stage.GetValue<string>()));
                // If the script prints more than one result object, the last one is kept.
                if (message?["result"] is { } result)
                    resultLine = result.ToJsonString();
            }
            await proc.WaitForExitAsync(ct);

            if (resultLine == null)
            {
                var stderr = await errors;
                var hint = stderr.Contains("No module named") ? " Install the packages: pip install capytaine h5py." : "";
                // The message adds the last non-blank stderr line, e.g. "The BEM bridge failed
                // (exit 1). Install the packages: pip install capytaine h5py. ModuleNotFoundError:
                // …".
                return new AnalysisResult(false, $"The BEM bridge failed (exit {proc.ExitCode}).{hint} {stderr.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim()}", null);
            }

            // A result without "ok" counts as failed; the whole result JSON is passed on as the
            // third value for the caller to read.
            var answer = JsonNode.Parse(resultLine)!.AsObject();
            return new AnalysisResult(
                answer["ok"]?.GetValue<bool>() ?? false,
                answer["message"]?.GetValue<string>() ?? "",
                resultLine);
        }
        catch (OperationCanceledException)
        {
            return new AnalysisResult(false, "The BEM run was cancelled.", null);
        }
        finally
        {
            // Runs after success, failure and cancellation alike; a failed delete is ignored.
            try { File.Delete(requestFile); } catch { }
        }
    }
}
