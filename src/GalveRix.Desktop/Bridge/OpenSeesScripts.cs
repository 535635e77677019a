using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GalveRix.Analysis;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// Finds, probes and runs the OpenSees program on a machine. GalveRix never computes a structure:
/// this runs the real OpenSees.exe on a .tcl you wrote, and the OpenSeesPy package on a .py, the way you
/// would run either yourself. A Tcl script needs OpenSees.exe; a Python one needs Python with openseespy.
/// </summary>
public static class OpenSeesScripts
{
    /// <summary>
    /// Each live run is held here under its id from just before its process starts until it ends.
    /// Cancel finds runs here, and a second run with an id already present is refused.
    /// </summary>
    static readonly ConcurrentDictionary<string, CancellationTokenSource> Runs = new();

    // The programs a run may start: an OpenSees build or a Python interpreter.
    static readonly Regex ProgramName = new(@"^(opensees[\w.\-]*|python[\d.]*w?|py)\.exe$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Takes either an executable's path or a folder that holds OpenSees.exe directly or under bin.
    /// Blank input, a missing file or a path that throws gives null. Quotes around a pasted path
    /// are trimmed first. Any existing file given directly is returned as it is, whatever its name.
    /// </summary>
    static string? ExeIn(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        p = p.Trim().Trim('"');
        try
        {
            // The .exe itself, or the folder it sits in (OpenSees.exe ships under bin).
            if (File.Exists(p)) return p;
            foreach (var subfolder in new[] { "", "bin" })
            {
                var exe = Path.Combine(p, subfolder, "OpenSees.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Lookup order: the chosen path, FEA_OPENSEES, the path saved by Browse, a copy beside the
    /// app, PATH, then a scan of drive roots and Program Files. The first hit wins.
    /// </summary>
    public static string? FindOpenSees(string? chosen)
    {
        var given = ExeIn(chosen)
                ?? ExeIn(Environment.GetEnvironmentVariable("FEA_OPENSEES"));
        if (given != null) return given;

        // What was chosen with Browse is remembered in a file, so it is still here after a restart.
        try
        {
            var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "opensees.txt");
            if (File.Exists(store))
            {
                var saved = ExeIn(File.ReadLines(store).FirstOrDefault());
                if (saved != null) return saved;
            }
        }
        catch { }

        // An OpenSees.exe beside the app.
        var bundled = ExeIn(Path.Combine(AppContext.BaseDirectory, "opensees"));
        if (bundled != null) return bundled;

        // On PATH.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var onPath = ExeIn(dir);
            // ExeIn also returns any existing file it is handed, so only a result named
            // OpenSees.exe is accepted here.
            if (onPath != null && onPath.EndsWith("OpenSees.exe", StringComparison.OrdinalIgnoreCase)) return onPath;
        }

        // Folders named OpenSees* at the root of each fixed drive and in Program Files. Only when
        // nothing above found anything: enumerating a whole drive always costs.
        var places = new List<string>();
        try { places.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)); }
        catch { }
        places.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        foreach (var root in places.Distinct())
        {
            try
            {
                // Names are sorted descending as text, so OpenSees3.6 is tried before OpenSees3.5.
                // This is text order, not version order.
                foreach (var folder in Directory.EnumerateDirectories(root, "OpenSees*").OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var exe = ExeIn(folder);
                    if (exe != null) return exe;
                }
            }
            catch { /* unreadable folder; keep looking */ }
        }
        return null;
    }

    /// <summary>Remembers the OpenSees.exe chosen with Browse; an empty path forgets it.</summary>
    public static OpenSeesProgramInfo SaveOpenSees(string? path)
    {
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "opensees.txt");
        if (string.IsNullOrWhiteSpace(path))
        {
            try { File.Delete(store); } catch { }
            return OpenSeesInfo(null);
        }
        var exe = ExeIn(path);
        // ExeIn accepts any existing file, so the name is checked before it is remembered.
        if (exe == null || !Path.GetFileName(exe).StartsWith("OpenSees", StringComparison.OrdinalIgnoreCase))
            return new OpenSeesProgramInfo(false, null, null, "OpenSees.exe", path + " is not an OpenSees program (OpenSees.exe).", Array.Empty<string>());
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        // FindOpenSees reads back only the first line of this file.
        File.WriteAllText(store, exe + Environment.NewLine);
        return OpenSeesInfo(null);
    }

    public static OpenSeesProgramInfo OpenSeesInfo(string? chosen)
    {
        var exe = FindOpenSees(chosen);
        if (exe == null)
            return new OpenSeesProgramInfo(false, null, null, "OpenSees.exe",
                "OpenSees.exe was not found. Install OpenSees (opensees.berkeley.edu) and choose its OpenSees.exe with Browse, or set FEA_OPENSEES.", Array.Empty<string>());
        // OpenSees has no version switch: it starts straight into its Tcl prompt, so close that prompt
        // over its standard input and read the version from the banner it printed.
        var banner = Probe(exe, Array.Empty<string>(), "exit\n", 15000);
        // With no match, Groups[1].Value is "", which is reported as a null version.
        var version = banner == null ? null : Regex.Match(banner, @"Version\s+([\d.]+[\w\-]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        return new OpenSeesProgramInfo(true, exe, string.IsNullOrEmpty(version) ? null : version, "OpenSees.exe",
            banner == null ? exe + " found, but it did not start (missing Visual C++ runtime or Tcl?)." : "OpenSees " + version + " found.", new[] { exe });
    }

    /// <summary>
    /// The Python that OpenSeesPy runs under. Its own version is never the question: the package's
    /// numbering and the Python it supports have nothing in common, so the installed package and its
    /// python_requires are what get asked.
    /// </summary>
    public static OpenSeesProgramInfo PythonInfo(string? chosen)
    {
        var found = new List<string>();
        Add(chosen);
        if (found.Count == 0)
        {
            // The py launcher lists its interpreters. It is asked only when nothing usable was
            // chosen, and so is the search of PATH below.
            var listed = Probe("py", new[] { "-0p" }, null, 15000);
            if (listed != null)
                foreach (var line in listed.Split('\n'))
                {
                    // -0p prints the interpreter's path at the end of each line; the name and tag come first.
                    var m = Regex.Match(line, @"([A-Za-z]:\\.*?\.exe)\s*$");
                    if (m.Success) Add(m.Groups[1].Value);
                }
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                try { Add(Path.Combine(dir, "python.exe")); } catch { }
        }
        var versions = new List<string>();
        foreach (var exe in found)
        {
            // The OPSPY line is printed only if openseespy imports. A Python without it produces
            // no match and falls through to the plain version check.
            const string code = "import importlib.metadata as m, sys; import openseespy.opensees; print('OPSPY', m.version('openseespy'), sys.version.split()[0])";
            var probe = Probe(exe, new[] { "-c", code }, null, 60000);
            var hit = Regex.Match(probe ?? "", @"OPSPY\s+(\S+)\s+(\S+)");
            if (hit.Success)
                return new OpenSeesProgramInfo(true, exe, hit.Groups[1].Value, "Python " + hit.Groups[2].Value,
                    $"OpenSeesPy {hit.Groups[1].Value} on Python {hit.Groups[2].Value}.", found.ToArray());
            // This is only used to name the interpreter in the message when no interpreter has
            // OpenSeesPy.
            var versionOutput = Probe(exe, new[] { "--version" }, null, 15000);
            var plain = Regex.Match(versionOutput ?? "", @"Python\s+(\S+)").Groups[1].Value;
            versions.Add(exe + " (Python " + (plain == "" ? "?" : plain) + ")");
        }
        // A chosen path still falls back to the search, so it is blamed only when the search also
        // found nothing.
        if (found.Count == 0)
            return new OpenSeesProgramInfo(false, null, null, "Python",
                chosen != null ? chosen + " is not a Python interpreter."
                : "No Python was found. Install Python (python.org; OpenSeesPy has wheels for Python 3.8 to 3.12) and run: py -3.12 -m pip install openseespy", Array.Empty<string>());
        return new OpenSeesProgramInfo(false, found[0], null, "Python",
            $"OpenSeesPy is not installed in {string.Join(", ", versions)}. Install it with: \"{found[0]}\" -m pip install openseespy (OpenSeesPy has wheels for Python 3.8 to 3.12; on a newer Python choose a 3.12 interpreter with Browse).", found.ToArray());

        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            p = p.Trim().Trim('"');
            // A PATH entry is given as the folder it sits in, the way OpenSees.exe's is.
            if (Directory.Exists(p)) p = Path.Combine(p, "python.exe");
            // The Windows Store alias opens the Store.
            if (File.Exists(p) && !p.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)
                && !found.Contains(p, StringComparer.OrdinalIgnoreCase)) found.Add(p);
        }
    }

    /// <summary>
    /// Returns stdout followed by stderr. It returns null if the program cannot start, throws, or
    /// is still running after timeoutMs, in which case its whole process tree is killed. Both
    /// streams are read before waiting, so a full pipe cannot stall the child. Input is always
    /// closed, so a program that reads it sees end of input.
    /// </summary>
    static string? Probe(string exe, IEnumerable<string> args, string? input, int timeoutMs)
    {
        try
        {
            var si = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) si.ArgumentList.Add(a);
            using var p = Process.Start(si);
            if (p == null) return null;
            if (input != null) p.StandardInput.Write(input);
            p.StandardInput.Close();
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return null; }
            return stdout.Result + stderr.Result;
        }
        catch { return null; }
    }

    // A .tcl runs under OpenSees.exe, a .py under a Python with OpenSeesPy. The script runs as given,
    // in the working folder given, and its output streams back while it goes.
    public static async Task<ToolRunResult> RunAsync(string runId, string script, string folder, string program, Action<string> output)
    {
        var exe = program.Trim().Trim('"');
        if (!File.Exists(script) || !Regex.IsMatch(script, @"\.(tcl|py)$", RegexOptions.IgnoreCase))
            return new ToolRunResult(false, false, -1, script + " is not an OpenSees script (.tcl or .py) that exists.", 0);
        if (!Directory.Exists(folder))
            return new ToolRunResult(false, false, -1, "The working folder " + folder + " does not exist.", 0);
        // Only an OpenSees build or a Python interpreter may be started, going by the file name
        // alone.
        if (!File.Exists(exe) || !ProgramName.IsMatch(Path.GetFileName(exe)))
            return new ToolRunResult(false, false, -1, exe + " is not OpenSees.exe or a Python interpreter.", 0);
        // Python would otherwise buffer and print without a console behind it, which is all these runs have.
        var python = !Path.GetFileName(exe).StartsWith("opensees", StringComparison.OrdinalIgnoreCase);

        using var cts = new CancellationTokenSource();
        // The id is claimed before anything starts, and the finally releases it on every path
        // after this.
        if (!Runs.TryAdd(runId, cts)) return new ToolRunResult(false, false, -1, "A run with id " + runId + " is already going.", 0);
        var watch = Stopwatch.StartNew();
        try
        {
            var si = new ProcessStartInfo(exe)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = python ? Encoding.UTF8 : null,
                StandardErrorEncoding = python ? Encoding.UTF8 : null,
            };
            if (python) { si.ArgumentList.Add("-u"); si.Environment["PYTHONUNBUFFERED"] = "1"; si.Environment["PYTHONIOENCODING"] = "utf-8"; }
            si.ArgumentList.Add(script);
            // The program's own folder goes first on PATH, so the libraries beside it are found.
            si.Environment["PATH"] = Path.GetDirectoryName(exe)! + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var proc = Process.Start(si) ?? throw new InvalidOperationException(Path.GetFileName(exe) + " could not be started.");
            // Nothing is ever typed into a run. A script that reads input gets end of input rather
            // than waiting forever.
            proc.StandardInput.Close();
            // Cancelling kills the whole process tree. Disposing the registration at the end keeps
            // a late Cancel from reaching a finished process.
            using var reg = cts.Token.Register(() => { try { proc.Kill(true); } catch { } });
            output("> " + Path.GetFileName(exe) + (python ? " -u" : "") + " \"" + Path.GetFileName(script) + "\"   (in " + folder + ")\n");
            async Task Pump(StreamReader r)
            {
                var buf = new char[4096];
                int n;
                while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0) output(new string(buf, 0, n));
            }
            // Both streams are drained and the exit is awaited before ExitCode is read, so no
            // output arrives after the result.
            await Task.WhenAll(Pump(proc.StandardOutput), Pump(proc.StandardError), proc.WaitForExitAsync());
            var seconds = watch.Elapsed.TotalSeconds;
            // A cancelled run is reported as stopped whatever exit code the kill left.
            if (cts.IsCancellationRequested) return new ToolRunResult(false, true, proc.ExitCode, "Stopped.", seconds);
            return new ToolRunResult(proc.ExitCode == 0, false, proc.ExitCode,
                proc.ExitCode == 0 ? $"{Path.GetFileName(exe)} finished in {seconds:0.0} s." : $"{Path.GetFileName(exe)} stopped with exit code {proc.ExitCode}.", seconds);
        }
        catch (Exception ex) { return new ToolRunResult(false, false, -1, ex.Message, watch.Elapsed.TotalSeconds); }
        finally { Runs.TryRemove(runId, out _); }
    }

    /// <summary>
    /// An unknown or finished id does nothing. The cts may already be disposed once the run has
    /// ended, and the catch absorbs that.
    /// </summary>
    public static void Cancel(string runId) { if (Runs.TryGetValue(runId, out var run)) try { run.Cancel(); } catch { } }
}
