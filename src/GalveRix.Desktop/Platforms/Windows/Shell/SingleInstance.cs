using System.IO.Pipes;

namespace GalveRix.Desktop.Shell;

/// <summary>
/// One copy of the program per user: a second start hands the file it was given to the
/// copy already running, which comes to the front, and then exits.
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = ProductInfo.AppUserModelId + "." + Environment.UserName;

    // Held for the life of the process: whoever holds it is the running copy.
    private static Mutex? _mutex;

    /// <summary>The file this process was started to open, as a full path; null when none.</summary>
    public static string? StartupFile { get; } = Environment.GetCommandLineArgs().Skip(1)
        .Where(a => !a.StartsWith('-'))
        .Select(a => Path.GetFullPath(a.Trim('"'))).FirstOrDefault();

    /// <summary>
    /// True when another copy runs and took the start file (or just the nudge to come forward):
    /// the caller exits then. False makes this process the running copy.
    /// </summary>
    public static bool ForwardToRunningInstance()
    {
        _mutex = new Mutex(true, @"Local\" + Name, out var first);
        if (first) return false;

        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(StartupFile ?? "");
            writer.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The other copy does not answer (still starting, or stuck): better a second window
            // than a start that silently does nothing.
            return false;
        }
    }

    /// <summary>
    /// Takes what later starts send, for as long as the process runs: the path they were given,
    /// or null when they were started without one (bring the window forward).
    /// </summary>
    public static void Listen(Action<string?> opened)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    var line = await reader.ReadLineAsync();
                    opened(string.IsNullOrWhiteSpace(line) ? null : line.Trim());
                }
                catch (IOException)
                {
                    // A start that went away mid-message; wait for the next one.
                }
            }
        });
    }
}
