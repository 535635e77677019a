/*
 * Locates the gmsh executable and a NEMOH program folder by trying, in a fixed order, an explicit
 * choice, an environment variable and then fallback locations, and returns the first candidate
 * that passes its check. Nemoh and Gmsh wrap these searches into info records, and Gmsh also reads
 * a version number from the tool's own output. RunAsync resolves the program again on every call
 * and starts it in a working folder, with its output passed to a callback. While a run is active,
 * its token source sits in the shared Runs dictionary under its run id, so Cancel and CancelAll
 * can stop it from other threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace GalveRix.Analysis;

// Finds gmsh and the NEMOH program set, and runs them as child processes.
public static class ToolHost
{
    /// <summary>
    /// Trims blanks and surrounding quote characters, so a pasted "\"C:\\tools\"" still resolves;
    /// returns null for null or blank input, or when the check rejects the cleaned path.
    /// </summary>
    private static string? Resolve(string? path, Func<string, bool> ok)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        path = path.Trim().Trim('"');
        return ok(path) ? path : null;
    }

    // A folder holding both the solver and the preprocessor of a NEMOH program set.
    private static bool IsNemohFolder(string dir) =>
        Directory.Exists(dir) && Program(dir, "solver") is not null && Program(dir, "preProcessor") is not null;

    // One of a folder's binaries by role: the first of the kept spellings that exists as a file.
    private static string? Program(string dir, string role) =>
        NemohPrograms.TryGetValue(role, out var spellings)
            ? spellings.Select(n => Path.Combine(dir, n)).FirstOrDefault(File.Exists)
            : null;

    // The NEMOH program set's folder, or null when no folder qualifies.
    public static string? FindNemoh(string? chosen = null)
    {
        // Each source must pass IsNemohFolder, and the first that does wins, so a chosen folder
        // overrides the FEA_NEMOH variable, the settings file and the built-in locations.
        var byChosen = Resolve(chosen, IsNemohFolder);
        if (byChosen != null)
            return byChosen;

        var byEnv = Resolve(Environment.GetEnvironmentVariable("FEA_NEMOH"), IsNemohFolder);
        if (byEnv != null)
            return byEnv;

        // Any failure while reading the settings file is swallowed, and the search moves on to the
        // next source instead of failing.
        try
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "nemoh.txt");
            if (File.Exists(file))
            {
                // Only the file's first line counts; an empty file gives null, which Resolve
                // rejects.
                var viaFile = Resolve(File.ReadLines(file).FirstOrDefault(), IsNemohFolder);
                if (viaFile != null)
                    return viaFile;
            }
        }
        catch { }

        // The folder next to the executable.
        var beside = Resolve(Path.Combine(AppContext.BaseDirectory, "nemoh"), IsNemohFolder);
        if (beside != null)
            return beside;

        // A development build in the executable's folder or any folder above it.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            // The loop climbs to the drive root, where Parent becomes null and ends it.
            var source = Resolve(Path.Combine(d.FullName, "native", "build", "nemoh", "bin"), IsNemohFolder);
            if (source != null)
                return source;
        }

        return null;
    }

    public static NemohInfo Nemoh(string? chosen = null)
    {
        var dir = FindNemoh(chosen);
        if (dir == null)
            return new NemohInfo(false, null, 0, false, Array.Empty<string>());

        // Lists every role whose binary exists in the folder, under any of its kept spellings.
        var programs = NemohPrograms.Keys.Where(k => Program(dir, k) != null).ToArray();
        var qtf = programs.Contains("qtfSolver");
        // The third value is 3 when hydrosCal or qtfSolver is present and 2 otherwise; a folder
        // holding only mesh, preProcessor, solver and postProcessor gives 2.
        return new NemohInfo(true, dir, programs.Contains("hydrosCal") || qtf ? 3 : 2, qtf, programs);
    }

    public static string? FindGmsh(string? chosen = null)
    {
        // Accepts any existing file whose name starts with gmsh in any case, such as gmsh or
        // GMSH64.exe.
        static bool IsExe(string r) => File.Exists(r) && Path.GetFileName(r).StartsWith("gmsh", StringComparison.OrdinalIgnoreCase);

        // A chosen folder is searched for gmsh.exe.
        var byChosen = Resolve(chosen, IsExe) ?? (chosen != null && Directory.Exists(chosen.Trim('"')) ? ExecutableIn(chosen.Trim('"')) : null);
        // A chosen file must pass IsExe itself, while a chosen folder qualifies only through a
        // file named exactly gmsh.exe inside it.
        if (byChosen != null)
            return byChosen;

        var byEnv = Resolve(Environment.GetEnvironmentVariable("FEA_GMSH"), IsExe);
        if (byEnv != null)
            return byEnv;

        // Each PATH entry is checked for gmsh.exe, and an entry that throws is skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            try
            {
                var r = ExecutableIn(dir);
                if (r != null)
                    return r;
            }
            catch { }

        // Program Files, then the root of every fixed, ready drive.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).Prepend(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).Distinct())
            try
            {
                // Each root is checked directly, then its gmsh* subfolders, then the bin folder of
                // each FreeCAD* subfolder; an error while enumerating abandons only that root.
                var r = ExecutableIn(d);
                if (r != null)
                    return r;
                foreach (var folder in Directory.EnumerateDirectories(d, "gmsh*").Concat(Directory.EnumerateDirectories(d, "FreeCAD*").Select(x => Path.Combine(x, "bin"))))
                {
                    r = ExecutableIn(folder);
                    if (r != null)
                        return r;
                }
            }
            catch { }

        return null;
    }

    public static GmshInfo Gmsh(string? chosen = null)
    {
        var exe = FindGmsh(chosen);
        if (exe == null)
            return new(false, null, null);

        string? version = null;
        try
        {
            // Both streams are read and joined, so the version is found whichever stream carries
            // it.
            var psi = new ProcessStartInfo(exe, "--version") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            var text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(10_000);
            // Takes the first digits.digits.digits match, such as 4.11.1; with no match the value
            // is empty, which the return below turns into null.
            version = System.Text.RegularExpressions.Regex.Match(text, @"\d+\.\d+\.\d+").Value;
        }
        catch { }

        return new(true, exe, string.IsNullOrEmpty(version) ? null : version);
    }

    // Runs gmsh or a NEMOH program ("nemoh:<role>") in a folder, streaming stdout and stderr to
    // output as they arrive. Cancel kills the whole process tree.
    public static async Task<ToolRunResult> RunAsync(string runId, string tool, string[] args, string folder, string? chosen, Action<string> output, CancellationToken outer = default)
    {
        string? exe;
        if (tool == "gmsh")
            exe = FindGmsh(chosen);
        else if (tool.StartsWith("nemoh:", StringComparison.Ordinal))
        {
            var dir = FindNemoh(chosen);
            // "nemoh:solver" loses its six-character prefix and becomes the role "solver".
            exe = dir == null ? null : Program(dir, tool.Substring(6));
            // These output subfolders are created before the program lookup, so they appear even
            // when the program is not found; existing ones are left as they are.
            if (Directory.Exists(folder))
                foreach (var sub in new[] { "mesh", "results", "Motion", "Mechanics", "QTFPreprocOut", Path.Combine("results", "QTF"), Path.Combine("results", "sources"), Path.Combine("results", "X-SEA Components") })
                    Directory.CreateDirectory(Path.Combine(folder, sub));
        }
        else
            return new ToolRunResult(false, false, -1, "Unknown program " + tool + ".", 0d);

        if (exe == null)
            return new ToolRunResult(false, false, -1, tool == "gmsh"
                ? "gmsh was not found: install it (gmsh.info) or set its path in the settings."
                : "NEMOH's " + tool.Substring(6) + " was not found: build NEMOH with native/nemoh/build.ps1 or set its folder in the settings.", 0d);

        if (!Directory.Exists(folder))
            return new ToolRunResult(false, false, -1, folder + " does not exist.", 0d);

        // Forwards chunks of up to 4096 characters as they arrive, so the callback receives
        // fragments that need not end at line breaks; the loop ends when a read returns 0 at end
        // of stream.
        async Task Pump(StreamReader reader)
        {
            var buf = new char[4096];
            int n;
            while ((n = await reader.ReadAsync(buf, 0, buf.Length)) > 0)
                output(new string(buf, 0, n));
        }

        // The linked source fires on either the caller's token or Cancel(runId).
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // A duplicate id returns before the try block, so the finally block never removes the
        // other run's entry.
        if (!Runs.TryAdd(runId, cts))
            return new ToolRunResult(false, false, -1, "A run with id " + runId + " is already going.", 0d);

        var watch = Stopwatch.StartNew();
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            // Puts the executable's folder first on the child's PATH, so programs and libraries
            // beside it are found before others.
            psi.Environment["PATH"] = Path.GetDirectoryName(exe) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException(Path.GetFileName(exe) + " could not be started.");
            // Closing stdin at once lets a program that reads input see end of input instead of
            // waiting.
            proc.StandardInput.Close();
            // If the token is already cancelled, Register runs the kill right away; errors such as
            // a process that has already exited are ignored.
            using var reg = cts.Token.Register(() =>
            {
                try { proc.Kill(true); }
                catch { }
            });

            // The arguments are joined without quoting, so this echoed line is for display only.
            output($"> {Path.GetFileName(exe)} {string.Join(' ', args)}\n");
            // The wait itself is not cancellable; a cancel kills the process tree, which closes
            // both streams and lets this await finish.
            await Task.WhenAll(Pump(proc.StandardOutput), Pump(proc.StandardError), proc.WaitForExitAsync(CancellationToken.None));

            var seconds = watch.Elapsed.TotalSeconds;
            // Cancellation is checked before the exit code, so a killed run reports Stopped rather
            // than a failing exit code.
            if (cts.IsCancellationRequested)
                return new ToolRunResult(false, true, proc.ExitCode, "Stopped.", seconds);
            return new ToolRunResult(proc.ExitCode == 0, false, proc.ExitCode, proc.ExitCode == 0
                ? $"{Path.GetFileName(exe)} finished in {seconds:0.0} s."
                : $"{Path.GetFileName(exe)} stopped with exit code {proc.ExitCode}.", seconds);
        }
        catch (Exception ex)
        {
            // Errors such as a failed start become a failed result that carries the message and
            // the elapsed time.
            return new ToolRunResult(false, false, -1, ex.Message, watch.Elapsed.TotalSeconds);
        }
        finally
        {
            // Runs on every path after a successful TryAdd, so the id can be reused.
            Runs.TryRemove(runId, out _);
        }
    }

    public static void Cancel(string runId)
    {
        // Unknown or finished ids are ignored, and errors from Cancel are swallowed.
        if (Runs.TryGetValue(runId, out var cts))
        {
            try { cts.Cancel(); }
            catch { }
        }
    }

    public static void CancelAll()
    {
        // Keys returns a snapshot, so runs that end during the loop do not break it.
        foreach (var id in Runs.Keys)
            Cancel(id);
    }

    /// <summary>
    /// Maps each active run id to the token source that stops it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Runs = new();

    /// <summary>
    /// Maps each role, matched in any case, to the file names tried in order; the first one that
    /// exists is used.
    /// </summary>
    private static readonly Dictionary<string, string[]> NemohPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mesh"] = ["mesh.exe", "Mesh.exe"],
        ["preProcessor"] = ["preProcessor.exe", "preProc.exe"],
        ["hydrosCal"] = ["hydrosCal.exe"],
        ["solver"] = ["solver.exe", "Solver.exe"],
        ["postProcessor"] = ["postProcessor.exe", "postProc.exe"],
        ["qtfPreProcessor"] = ["preprocess_QTF.exe", "QTFpreProc.exe"],
        ["qtfSolver"] = ["Solver_QTF.exe", "QTFsolver.exe"],
        ["qtfPostProcessor"] = ["postprocess_QTF.exe", "QTFpostProc.exe"],
    };

    // gmsh.exe inside a given folder.
    internal static string? ExecutableIn(string folder)
    {
        // A blank or missing folder gives null.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;

        // Only the exact name gmsh.exe counts here, unlike the prefix match in FindGmsh's IsExe.
        var exe = Path.Combine(folder, "gmsh.exe");
        return File.Exists(exe) ? exe : null;
    }
}
