namespace GalveRix.Desktop.Bridge;

using System.Diagnostics;

/// <summary>
/// Runs Abaqus on the engineer's own machine, through the abaqus command the
/// engineer already has installed.
/// </summary>
public static class AbaqusRunner
{
    public const string SettingKey = "abaqus.command";

    /// <summary>
    /// Where the command is: FEA_ABAQUS, the saved setting, an installation's
    /// PATH entry, or the SIMULIA folder.
    /// </summary>
    public static string? FindCommand()
    {
        // The environment variable wins. A value that names nothing falls through to the saved
        // setting.
        var fromEnv = Normalise(Environment.GetEnvironmentVariable("FEA_ABAQUS"));
        if (fromEnv is not null)
        {
            return fromEnv;
        }

        if (Preferences.Default.ContainsKey(SettingKey))
        {
            if (Normalise(Preferences.Default.Get(SettingKey, "")) is { } saved)
            {
                return saved;
            }
        }

        var candidates = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\" }.Distinct())
        {
            candidates.Add(Path.Combine(root, "SIMULIA", "Commands"));
            candidates.Add(Path.Combine(root, "Dassault Systemes", "SIMULIA", "Commands"));
        }
        // PATH entries come before the SIMULIA folders, so a command on PATH wins.
        foreach (var folder in candidates)
        {
            try
            {
                if (Normalise(folder) is { } found)
                {
                    return found;
                }
            }
            catch
            {
                // A PATH entry with no access is not ours to solve.
            }
        }
        return null;
    }

    /// <summary>Where the bundle lands. The ODB may live on a share the engineer
    /// cannot write back to, so a failed probe moves it to app data.</summary>
    public static string OutputPath(string odb)
    {
        var file = Path.GetFileNameWithoutExtension(odb) + ".fea-results.json";
        var dir = Path.GetDirectoryName(odb)!;
        try
        {
            // The probe has a GUID name, so it never overwrites an existing file. It tests real
            // write access rather than reading permissions.
            var probe = Path.Combine(dir, $".fea-write-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return Path.Combine(dir, file);
        }
        catch
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalveRix", "abaqus");
            Directory.CreateDirectory(data);
            return Path.Combine(data, file);
        }
    }

    /// <summary>
    /// Writes the export script to a temporary folder and runs it with
    /// <c>command</c>'s Python, passing each non-empty output line to
    /// <c>line</c>. Returns the path of the bundle it wrote.
    /// </summary>
    public static async Task<string> RunAsync(string command, string scriptSource, string odb,
        IReadOnlyList<string> options, Action<string> line, CancellationToken ct)
    {
        // Each run gets its own folder, so parallel runs never share a script. The folder is
        // deleted in the finally block.
        var work = Path.Combine(Path.GetTempPath(), "GalveRix", "abaqus", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var script = Path.Combine(work, "fea_odb_export.py");

        var output = OutputPath(odb);
        var args = new List<string> { "python", script, odb, "--out", output };
        args.AddRange(options);

        // Batch files cannot be started directly without the shell, so they go through cmd.exe. /d
        // skips AutoRun, and /s with /c strips only the outer quotes around the whole line.
        var start = command.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
                    command.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("cmd.exe", $"/d /s /c \"{Quote(command)} {string.Join(' ', args.Select(Quote))}\"")
            : new ProcessStartInfo(command, string.Join(' ', args.Select(Quote)));
        start.WorkingDirectory = work;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        // UTF-8 keeps non-ASCII text readable. Unbuffered output makes lines arrive as they are
        // printed rather than at exit.
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        start.Environment["PYTHONUNBUFFERED"] = "1";

        try
        {
            await File.WriteAllTextAsync(script, scriptSource, ct);
            using var proc = Process.Start(start) ?? throw new InvalidOperationException($"{command} could not be started.");
            // Cancelling kills the launcher and every process it started. A kill racing with a
            // normal exit is ignored.
            using var reg = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            // stderr is drained on another thread, or a chatty run fills the
            // pipe and the two sides wait on each other forever.
            var errors = new List<string>();
            var err = Task.Run(async () =>
            {
                while (await proc.StandardError.ReadLineAsync() is { } errorLine)
                {
                    if (errorLine.Trim().Length > 0)
                    {
                        lock (errors)
                        {
                            errors.Add(errorLine.Trim());
                        }
                    }
                }
            });
            while (await proc.StandardOutput.ReadLineAsync() is { } outputLine)
            {
                if (outputLine.Trim().Length > 0) line(outputLine);
            }
            // The wait ignores the token because a cancel has already killed the tree. The
            // cancellation surfaces afterwards, once both streams have drained.
            await proc.WaitForExitAsync(CancellationToken.None);
            await err;

            ct.ThrowIfCancellationRequested();
            if (proc.ExitCode != 0 || !File.Exists(output))
            {
                // The last unindented error line is the one worth showing.
                var reason = errors.LastOrDefault(e => !e.StartsWith("  ")) ?? errors.LastOrDefault();
                throw new InvalidOperationException(reason is null
                    ? $"Abaqus Python exited with code {proc.ExitCode}."
                    : $"{reason} (exit {proc.ExitCode})");
            }
            return output;
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>A command, a directory holding one, or nothing usable.</summary>
    internal static string? Normalise(string? p)
    {
        if (string.IsNullOrWhiteSpace(p))
        {
            return null;
        }
        // Quotes around a pasted path are stripped before the existence checks.
        p = p.Trim().Trim('"');
        if (File.Exists(p))
        {
            return p;
        }
        if (!Directory.Exists(p))
        {
            return null;
        }
        // The plain abaqus names come first; the versioned abq*.bat files are the fallback.
        return new[] { "abaqus.bat", "abaqus.exe", "abaqus.cmd" }.Select(n => Path.Combine(p, n)).FirstOrDefault(File.Exists)
            ?? PreferNewest(Directory.GetFiles(p, "abq*.bat"));
    }

    /// <summary>Of the versioned abq commands, takes the one whose name sorts
    /// last, numbers by their value; an HF number sorts after its base.</summary>
    internal static string? PreferNewest(IEnumerable<string> files)
    {
        // abq2023, abq2024 and abq2024hf3 pick abq2024hf3. Numeric ordering puts hf10 after hf9.
        // Names outside the pattern are ignored.
        return files
            .Where(f => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"^abq\d{4}(hf\d+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .OrderByDescending(f => Path.GetFileNameWithoutExtension(f),
                StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering))
            .FirstOrDefault();
    }

    /// <summary>
    /// A plain path stays bare. Anything with spaces or cmd metacharacters is wrapped in quotes,
    /// with inner quotes escaped as \". An empty argument becomes "".
    /// </summary>
    internal static string Quote(string a) =>
        a.Length > 0 && !a.Any(c => char.IsWhiteSpace(c) || c is '"' or '&' or '(' or ')' or '<' or '>' or '^' or '|')
            ? a
            : "\"" + a.Replace("\"", "\\\"") + "\"";
}
