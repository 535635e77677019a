using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// Where files extracted from bundles land: a folder per process under a
/// shared temp root, emptied when the process exits and swept by later runs
/// once its owner is gone.
/// </summary>
public static class TempFiles
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), ProductInfo.Name);
    private static readonly string Mine = Path.Combine(Root, Environment.ProcessId.ToString());
    private static bool started;

    /// <summary>
    /// Wires the clean-up on exit and removes what an earlier run left behind,
    /// since a process that is killed never runs its exit event.
    /// </summary>
    public static void Start()
    {
        if (started) return;
        started = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Clear();

        // The shared root holds a folder per process, so only a folder this
        // process did not make is touched, and only when its owner is gone.
        if (Directory.Exists(Root))
            _ = Task.Run(Sweep);
    }

    private static void Sweep()
    {
        foreach (var dir in Directory.GetDirectories(Root))
        {
            // Folders not named by a process id, and this process's own folder, are left alone.
            if (!int.TryParse(Path.GetFileName(dir), out var pid) || pid == Environment.ProcessId) continue;
            // A live process with this id keeps the folder only if its name starts with the
            // prefix; a reused id held by another program does not protect it.
            try { using var other = Process.GetProcessById(pid); if (other.ProcessName.StartsWith("Fea", StringComparison.OrdinalIgnoreCase)) continue; }
            catch (ArgumentException) { } // no such process, which is the point
            // A folder that cannot be deleted now is retried on a later run.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static async Task<string?> Extract(string zipPath, string name)
    {
        Start();
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry(name);
        if (entry is null) return null;

        // A folder per extraction, so the display name survives and two models in
        // the same bundle do not find each other's files already there.
        var dir = Path.Combine(Mine, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);

        // Name drops any directory part of the entry, so nested entries land flat in the new
        // folder.
        var path = Path.Combine(dir, entry.Name);
        await using var input = entry.Open();
        // CreateNew throws if the file exists; the fresh folder keeps that from happening. Buffers
        // are 1 MiB.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
        await input.CopyToAsync(output, 1 << 20);
        return path;
    }

    public static void Clear()
    {
        if (!Directory.Exists(Mine)) return;

        // A folder with a file still open in it stays behind for a later sweep.
        foreach (var dir in Directory.GetDirectories(Mine))
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // This process's own folder goes only once it is empty.
        try { Directory.Delete(Mine, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
