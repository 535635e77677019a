using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalveRix.Analysis;

/// <summary>
/// openfast.exe, and turbsim.exe beside it, run as a separate process per run. Whatever
/// DISCON*.dll sits beside openfast.exe is reported as an available controller.
///
/// Nothing here stays resident: each run is launched, and its output read and shown.
/// </summary>
public static class OpenFastHost
{
    /// <summary>
    /// Latin-1 maps every byte to exactly one char and back, so any byte sequence read as text and
    /// written again comes out byte-for-byte the same.
    /// </summary>
    static readonly Encoding Text = Encoding.Latin1;

    /// <summary>
    /// Cached result of Info; a "not found" result is cached too, so an install made later is seen
    /// only with refresh.
    /// </summary>
    static OpenFastInfo info;

    /// <summary>
    /// Env FEA_OPENFAST may name openfast.exe or the folder holding it. Otherwise the
    /// local override file, then an openfast folder beside the app (how published installs sit),
    /// then the native/build/openfast/bin build folder, then PATH.
    /// </summary>
    public static string FindExecutable()
    {
        // The environment variable wins over every other place; an empty or blank value is skipped
        // by ResolveExecutable.
        if (ResolveExecutable(Environment.GetEnvironmentVariable("FEA_OPENFAST")) is { } ev) return ev;
        try
        {
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "GalveRix", "openfast.txt");
            // Only the first line of the override file counts; an unreadable file falls through to
            // the next place.
            if (File.Exists(f) && File.ReadLines(f).FirstOrDefault() is { } ov &&
                ResolveExecutable(ov) is { } t) return t;
        }
        catch { }
        if (ResolveExecutable(Path.Combine(AppContext.BaseDirectory, "openfast")) is { } near) return near;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks every ancestor of the app folder, so a build run from deep inside a bin folder
        // still finds the repository's native build.
        while (dir != null)
        {
            if (ResolveExecutable(Path.Combine(dir.FullName, "native", "build", "openfast", "bin")) is { } b) return b;
            dir = dir.Parent;
        }

        // Each PATH entry is tried on its own, so one malformed entry does not stop the search.
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "")
                            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            try { if (ResolveExecutable(d) is { } p) return p; }
            catch { }
        return null;
    }

    /// <summary>A file beside openfast.exe (a controller library such as ROSCO's libdiscon.dll),
    /// or null when OpenFAST or the file is not there.</summary>
    public static string? FindAsset(string name)
    {
        var exe = FindExecutable();
        if (exe is null) return null;
        // FindExecutable is searched again on every call; nothing is cached here.
        var path = Path.Combine(Path.GetDirectoryName(exe), name);
        return File.Exists(path) ? path : null;
    }

    public static OpenFastInfo Info(bool refresh = false)
    {
        if (info is not null && !refresh) return info;
        var exe = FindExecutable();
        if (exe is null) return info = new OpenFastInfo(false, null, null, null, []);
        string version = null;
        try
        {
            var psi = new ProcessStartInfo(exe, "-v")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            var txt = p.StandardOutput.ReadToEnd();
            // ReadToEnd has already waited for stdout to close; this bounds the wait for the exit
            // itself to 10 s.
            p.WaitForExit(10000);
            var m = Regex.Match(txt, @"OpenFAST-v[\w.\-]+");
            // Without a "OpenFAST-v…" tag, the first line starting with "OpenFAST" and longer than
            // the 8-character word itself is used.
            version = m.Success && m.Length > 0
                ? m.Value
                : txt.Split('\n').Select(l=>l.Trim()).FirstOrDefault(l=>l.StartsWith("OpenFAST", StringComparison.Ordinal) && l.Length>8);
        }
        catch { }
        var folder = Path.GetDirectoryName(exe);
        // DISCON*.dll beside openfast.exe are the controllers available; reported, nothing hardcoded.
        var controllers = Directory.GetFiles(folder, "DISCON*.dll").Select(Path.GetFileName).OfType<string>().ToArray();
        // A found executable whose version could not be read still reports as available, under the
        // plain name.
        return info = new OpenFastInfo(true, exe, version ?? "OpenFAST", folder, controllers);
    }

    // --- files ----------------------------------------------------------------
    // Latin-1 throughout, for reading and writing alike, so text round-trips unchanged.

    public static string ReadText(string path) => !File.Exists(path) ? null : File.ReadAllText(path, Text);

    /// <summary>
    /// Many text files read in parallel; missing paths are null. Latin-1, as ReadText.
    /// </summary>
    public static string[] ReadTexts(string[] paths)
    {
        var @out = new string[paths.Length];
        // Each iteration writes only its own index, so the shared array needs no lock.
        Parallel.For(0, paths.Length, i => @out[i] = !File.Exists(paths[i]) ? null : File.ReadAllText(paths[i], Text));
        return @out;
    }

    /// <summary>
    /// The point array of many VTK XML files, each as its raw little-endian float32
    /// bytes in base64; unreadable or point-less paths are null. The ASCII decimal list
    /// of the "&lt;Points&gt;" DataArray is parsed here once, so the reading side can
    /// decode it with a single typed-array view.
    /// </summary>
    public static string[] ReadVtkPoints(string[] paths)
    {
        var @out = new string[paths.Length];
        Parallel.For(0, paths.Length, i =>
        {
            if (!File.Exists(paths[i])) return;
            string t;
            try { t = File.ReadAllText(paths[i], Text); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return; }
            // the point block's own DataArray, not the DataArrays scanned past to reach it
            var start = t.IndexOf("<Points>", StringComparison.Ordinal);
            if (start < 0) return;
            var da = t.IndexOf("<DataArray", start, StringComparison.Ordinal);
            if (da < 0) return;
            // A missing '>' gives -1 + 1 = 0, which the c0 <= 0 check below rejects.
            var c0 = t.IndexOf('>', da) + 1;
            var c1 = t.IndexOf("</DataArray>", c0, StringComparison.Ordinal);
            if (c0 <= 0 || c1 < 0) return;
            var pts = new List<float>(1024);
            foreach (var seg in t.AsSpan(c0, c1 - c0)
                                 .SplitAny(" \t\r\n"))
            {
                // SplitAny yields ranges into the slice; runs of whitespace give empty pieces,
                // skipped by the length check.
                var piece = t.AsSpan(c0, c1 - c0)[seg];
                // Invariant culture, so a machine whose locale uses a decimal comma still parses
                // "1.5"; tokens that do not parse are dropped.
                if (piece.Length > 0 && float.TryParse(piece, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) pts.Add(v);
            }
            // Four bytes per float: 3 points are 9 floats, 36 bytes and 48 base64 characters.
            // BlockCopy keeps the machine's byte order.
            var bytes = new byte[pts.Count*4];
            Buffer.BlockCopy(pts.ToArray(), 0, bytes, 0, bytes.Length);
            @out[i] = Convert.ToBase64String(bytes);
        });
        return @out;
    }

    public static string ReadBase64(string path) =>
        !File.Exists(path) ? null : Convert.ToBase64String(File.ReadAllBytes(path));

    /// <summary>
    /// A folder counts as existing too, not only a file.
    /// </summary>
    public static bool[] Exist(string[] paths) => paths.Select(p=>File.Exists(p) || Directory.Exists(p)).ToArray();

    /// <summary>
    /// The files of a folder matching a pattern, sorted by path; a leading **\ or **/
    /// searches the subfolders too.
    /// </summary>
    public static OpenFastFileEntry[] List(string folder, string pattern)
    {
        if (!Directory.Exists(folder)) return [];
        var recursive = pattern.StartsWith("**\\", StringComparison.Ordinal) ||
                           pattern.StartsWith("**/", StringComparison.Ordinal);
        var mask = recursive ? pattern[3..] : pattern;
        return new DirectoryInfo(folder)
              .EnumerateFiles(string.IsNullOrEmpty(mask) ? "*" : mask,
                              recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
              .Select(f=>new OpenFastFileEntry(f.FullName, f.Length, f.LastWriteTimeUtc))
              .OrderBy(f=>f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A folder's contents for a file picker, folders first, with shortcuts to the
    /// usual folders and the drives.
    /// </summary>
    public static FolderListing Browse(string folder)
    {
        FolderEntry Drive(DriveInfo d)
        {
            // A drive that is not ready, or whose label read fails, falls back to its root name.
            var label = ""; try { label = d.IsReady ? d.VolumeLabel : ""; } catch (IOException) { }
            // "C:\" is shown as "C:".
            var root = d.Name.TrimEnd('\\');
            return new FolderEntry(string.IsNullOrEmpty(label) ? root : label + " (" + root + ")",
                                   d.Name, IsFolder: true, 0, default);
        }

        // Only fixed, network and removable drives; optical, RAM and unknown drives are left out.
        var drives = DriveInfo.GetDrives()
                              .Where(d=>d.DriveType is DriveType.Fixed or DriveType.Network or DriveType.Removable)
                              .Select(Drive).ToArray();
        var shortcuts = new List<FolderEntry>();
        foreach (var (label, sf) in new[] { ( "Desktop", Environment.SpecialFolder.DesktopDirectory),
                                            ("Documents", Environment.SpecialFolder.MyDocuments),
                                            ("Home", Environment.SpecialFolder.UserProfile) })
        {
            var p = Environment.GetFolderPath(sf);
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) shortcuts.Add(new FolderEntry(label, p, true, 0, default));
        }
        shortcuts.AddRange(drives);

        // With no usable folder, the listing has no current or parent path and its entries are the
        // drives.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new FolderListing(null, null, drives, shortcuts.ToArray());

        var dir = new DirectoryInfo(folder);
        var entries = new List<FolderEntry>();
        try
        {
            // An access or IO error partway through keeps the entries collected so far.
            foreach (var e in dir.EnumerateFileSystemInfos())
                // hidden and system entries are left out
                if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    entries.Add(e is DirectoryInfo di
                        ? new FolderEntry(di.Name, di.FullName, true, 0, di.LastWriteTimeUtc)
                        : new FolderEntry(e.Name, e.FullName, false, ((FileInfo)e).Length, e.LastWriteTimeUtc));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }

        // Descending on IsFolder puts true before false, so folders come first.
        var listed = entries.OrderByDescending(e=>e.IsFolder).ThenBy(e=>e.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        // At a drive root Parent is null, so there is no parent path.
        return new FolderListing(dir.FullName, dir.Parent?.FullName, listed, shortcuts.ToArray());
    }

    /// <summary>
    /// Writes to a .part file and renames it over the target, so that a reader never
    /// sees a half-written file.
    /// </summary>
    public static void WriteBytesAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".part";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1<<20))
        {
            fs.Write(bytes);
            // Flushed through to the disk before the rename, so the target never names a file
            // whose bytes were not yet written.
            fs.Flush(true);
        }
        // Overwrites an existing target.
        File.Move(tmp, path, true);
    }

    public static void Delete(string[] paths)
    {
        foreach (var p in paths)
            try { if (File.Exists(p)) File.Delete(p); }
            catch (IOException) { }                       // another process has it open: leftover, not error
            catch (UnauthorizedAccessException) { }
    }

    public static void WriteText(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content, Text);
    }

    public static void Copy(string[][] pairs)
    {
        foreach (var pair in pairs)
        {
            // Pairs that are not exactly two paths, or whose source is missing, are skipped
            // silently; an existing destination is overwritten.
            if (pair.Length != 2 || !File.Exists(pair[0])) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(pair[1])!);
            File.Copy(pair[0], pair[1], true);
        }
    }

    /// <summary>
    /// OpenFAST names VTK files &lt;root&gt;.&lt;step&gt;.vtp in the model's vtk folder.
    /// Deletes this model's ones, so a new run does not mix with an old one, and
    /// returns how many were deleted.
    /// </summary>
    public static int ClearVtk(string fstPath)
    {
        var vtk = Path.Combine(Path.GetDirectoryName(fstPath)!, "vtk");
        if (!Directory.Exists(vtk)) return 0;
        var root = Path.GetFileNameWithoutExtension(fstPath);
        var n = 0;
        // Any "<root>.<anything>.vtp" matches; a file that cannot be deleted is skipped and not
        // counted.
        foreach (var f in Directory.EnumerateFiles(vtk, root + ".*.vtp")) try { File.Delete(f); n++; } catch { }
        return n;
    }

    public static async Task<OpenFastRunResult> RunAsync(
        string runId, string fstPath, Action<string> output, CancellationToken outer = default,
        string program = "openfast")
    {
        var exe = FindExecutable();
        // turbsim.exe is looked for only beside the openfast.exe that was found.
        if (exe is not null && program == "turbsim")
        {
            exe = Path.Combine(Path.GetDirectoryName(exe)!, "turbsim.exe");
            if (!File.Exists(exe))
                return new OpenFastRunResult(false, false, -1,
                    "turbsim.exe was not found beside openfast.exe (native/openfast/build.ps1 builds both).", 0);
        }
        else if (program is not ("openfast" or "turbsim"))
            return new OpenFastRunResult(false, false, -1, "Unknown program " + program + ".", 0);
        if (exe is null) return new OpenFastRunResult(false, false, -1,
            "openfast.exe was not found. Build it with native/openfast/build.ps1, or set FEA_OPENFAST to " +
            "openfast.exe (or put its path on the first line of %LOCALAPPDATA%\\GalveRix\\openfast.txt).", 0);
        if (!File.Exists(fstPath)) return new OpenFastRunResult(false, false, -1, fstPath + " does not exist.", 0);

        // Linked, so either the caller's token or Cancel(runId) stops the run.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // Registered before the process starts so Cancel works from the first moment; a run id
        // must be unique among running ones, and it is freed in the finally.
        if (!Runs.TryAdd(runId, cts)) return new OpenFastRunResult(false, false, -1,
            "A run with id " + runId + " is already going.", 0);
        var watch = Stopwatch.StartNew();
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                // the model is named relative to the folder holding it, which is where it runs
                WorkingDirectory = Path.GetDirectoryName(fstPath)!,
                RedirectStandardOutput = true, RedirectStandardError = true,
                // a closed stdin instead of none at all: a prompt for input reads
                // end of file rather than waiting for an operator
                RedirectStandardInput = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            // Only the file name, since the working directory is the model's own folder.
            psi.ArgumentList.Add(Path.GetFileName(fstPath));
            // the DLLs beside the executable are found first
            psi.Environment["PATH"] = Path.GetDirectoryName(exe) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("openfast.exe could not be started.");
            // Closing stdin right away is what makes a prompt read end of file.
            proc.StandardInput.Close();
            // Kills the whole process tree; an error because the process already exited is
            // ignored.
            using var reg = cts.Token.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
            output($"> {Path.GetFileName(exe)} {Path.GetFileName(fstPath)}\n");
            // stdout and stderr are pumped at once, so output gets chunks from both interleaved
            // and may be called from two threads.
            async Task Pump(StreamReader r)
            {
                var buf = new char[4096]; int n;
                while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0) output(new string(buf, 0, n));
            }
            // The exit wait takes no token: after a kill it still waits for the real exit, and
            // both pumps read to end of file, so all output is delivered before the result.
            await Task.WhenAll(Pump(proc.StandardOutput), Pump(proc.StandardError), proc.WaitForExitAsync(CancellationToken.None));

            var sec = watch.Elapsed.TotalSeconds;
            // Checked before the exit code, so a killed run reports as stopped rather than as a
            // failed exit code.
            if (cts.IsCancellationRequested) return new OpenFastRunResult(false, true, proc.ExitCode, "The run was stopped.", sec);
            var ok = proc.ExitCode == 0;
            return new OpenFastRunResult(ok, false, proc.ExitCode,
                ok ? $"OpenFAST finished in {sec:0.0} s."
                   : $"OpenFAST stopped with exit code {proc.ExitCode}{ExitHint(proc.ExitCode)}.", sec);
        }
        catch (Exception ex)
        {
            return new OpenFastRunResult(false, false, -1, ex.Message, watch.Elapsed.TotalSeconds);
        }
        finally { Runs.TryRemove(runId, out _); }
    }

    /// <summary>
    /// As uint, Windows status codes above int.MaxValue match their hex form: 0xc0000005 is
    /// -1073741819 as an int.
    /// </summary>
    static string ExitHint(int code) => (uint)code switch
    {
        0xc0000135 => " (a DLL it needs was not found: the Intel or MKL runtime beside openfast.exe)",
        0xc0000139 => " (a DLL beside openfast.exe is of another version: rebuild with native/openfast/build.ps1)",
        0xc0000005 => " (access violation, often a controller DLL that does not match OpenFAST)",
        0xc00000fd => " (stack overflow)",
        _ => "",
    };

    // --- cancellation ---------------------------------------------------------

    static readonly ConcurrentDictionary<string, CancellationTokenSource> Runs = new();

    /// <summary>
    /// An unknown id does nothing; an error from a source disposed in the meantime is ignored.
    /// </summary>
    public static void Cancel(string runId)
    { if (Runs.TryGetValue(runId, out var cts)) try { cts.Cancel(); } catch { } }

    public static void CancelAll()
    { foreach (var id in Runs.Keys) Cancel(id); }

    internal static string ResolveExecutable(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        // Surrounding quotes are stripped, as pasted paths often carry them.
        p = p.Trim().Trim('"');
        if (File.Exists(p)) return p;
        if (!Directory.Exists(p)) return null;
        // Names tried in this order; the first that exists wins.
        return new[] { "openfast.exe", "openfast_x64.exe", "openfast" }
              .Select(n => Path.Combine(p, n)).FirstOrDefault(File.Exists);
    }
}
