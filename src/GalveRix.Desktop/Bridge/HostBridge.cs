using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using GalveRix.Analysis;
using GalveRix.Desktop.Licensing;
using GalveRix.Desktop.Shell;
using GalveRix.HostServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// What the page may ask of the host. HostRpc calls these by name with the page's positional
/// arguments, so each public method is one purpose and no two share a name; each hands the
/// work to the service that does it. Calls arrive on the UI thread: what probes the disk or
/// starts programs goes to the thread pool.
///
/// Long runs are named by the page (runId): their output comes back as runOutput events,
/// an analysis's progress as runProgress events, and CancelRun (or the program's own cancel)
/// stops them.
/// </summary>
public sealed class HostBridge
{
    private readonly IAnalysisService _analysis;
    private readonly IFileDialogService _dialogs;
    private readonly HostEvents _events;
    private readonly WindowsShell _shell;
    private readonly TitleBarButtons _buttons;
    private readonly AuthService _auth;
    private readonly PluginStore _plugins;
    private readonly UpdateService _updates;
    private readonly PerformanceMonitor _performance;
    private readonly PdfRenderer _pdf;
    private readonly RecentFiles _recent;
    private readonly RecoveryStore _recovery;
    private readonly AgentHost _agent;

    // The runs held here (analyses and Abaqus exports), by the page's run id.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runs = new();

    // What the last update check found, for StartUpdate.
    private UpdateManifest? _update;

    public HostBridge(IAnalysisService analysis, IFileDialogService dialogs, HostEvents events, WindowsShell shell,
        TitleBarButtons buttons, AuthService auth, PluginStore plugins, UpdateService updates,
        PerformanceMonitor performance, PdfRenderer pdf, RecentFiles recent, RecoveryStore recovery, AgentHost agent)
    {
        _analysis = analysis;
        _dialogs = dialogs;
        _events = events;
        _shell = shell;
        _buttons = buttons;
        _auth = auth;
        _plugins = plugins;
        _updates = updates;
        _performance = performance;
        _pdf = pdf;
        _recent = recent;
        _recovery = recovery;
        _agent = agent;
    }

    // ---- Shell ----

    public HostInfo GetHostInfo() => new("desktop", AppInfo.Current.VersionString,
        RuntimeInformation.OSDescription, FileSystem.Current.AppDataDirectory);

    /// <summary>Where the page reads local files in pieces (see FileServer).</summary>
    public string GetFileServerUrl() => FileServer.BaseUrl;

    /// <summary>The file the program was started with, once; null afterwards.</summary>
    public string? TakeStartupFile() => _shell.TakeStartupFile();

    public SystemAppearance GetAppearance() => _shell.GetAppearance();

    /// <summary>state: none, indeterminate, normal, error or paused; value 0–1.</summary>
    public void SetTaskbarProgress(string state, double? value = null) => _shell.SetTaskbarProgress(state, value);

    public bool Notify(string title, string? body = null) => _shell.Notify(title, body);

    /// <summary>
    /// Does nothing when the current application is not App.
    /// </summary>
    public void SetTitle(string title) => (Microsoft.Maui.Controls.Application.Current as App)?.SetTitle(title);

    public string GetSetting(string key, string fallback = "") => Preferences.Default.Get(key, fallback);

    public void SetSetting(string key, string value)
    {
        Preferences.Default.Set(key, value);
        // A theme change takes effect at once; other keys are only stored.
        if (key == WindowsShell.ThemeSettingKey) _shell.ThemeSettingChanged();
    }

    // ---- Files ----

    public Task<string?> PickFile(string[] extensions, string description, FileFilter[]? filters = null) =>
        _dialogs.PickOpenAsync(extensions, description, filters);

    public Task<string[]> PickFiles(string[] extensions, string description, FileFilter[]? filters = null) =>
        _dialogs.PickOpenManyAsync(extensions, description, filters);

    public Task<string?> PickSavePath(string suggestedName, string extension, string description) =>
        _dialogs.PickSaveAsync(suggestedName, extension, description);

    /// <summary>A file chosen in the open dialogue, with its text; null when cancelled.</summary>
    public async Task<OpenFileResult?> OpenFile(string[] extensions, string description, FileFilter[]? filters = null)
    {
        var path = await _dialogs.PickOpenAsync(extensions, description, filters);
        if (path is null) return null;
        // Read before the path is recorded, so a file that cannot be read never reaches the recent
        // list.
        var content = await File.ReadAllTextAsync(path);
        _recent.Add(path);
        return new OpenFileResult(path, content);
    }

    /// <summary>Writes the text where the save dialogue says; null when cancelled.</summary>
    public async Task<SaveFileResult?> SaveFile(string suggestedName, string extension, string description, string content)
    {
        var path = await _dialogs.PickSaveAsync(suggestedName, extension, description);
        if (path is null) return null;
        await File.WriteAllTextAsync(path, content);
        _recent.Add(path);
        return new SaveFileResult(path);
    }

    /// <summary>
    /// Read in parallel, with results in the order of paths. One failure faults the whole call.
    /// </summary>
    public async Task<PathTextFile[]> ReadFiles(string[] paths) =>
        await Task.WhenAll(paths.Select(async p => new PathTextFile(p, await File.ReadAllTextAsync(p))));

    /// <summary>Writes each file under the folder; returns the paths written.</summary>
    public async Task<string[]> WriteFiles(string folder, TextFile[] files)
    {
        var written = new List<string>();
        foreach (var file in files)
        {
            // A name may hold subfolders, so its own folder is created, not just the root.
            var path = Path.Combine(folder, file.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, file.Content);
            written.Add(path);
        }
        return written.ToArray();
    }

    public Task<ZipEntryInfo[]> ListZip(string path) => Task.Run(() =>
    {
        using var zip = ZipFile.OpenRead(path);
        // Names ending in '/' are folder entries and carry no data.
        return zip.Entries.Where(e => !e.FullName.EndsWith('/'))
            .Select(e => new ZipEntryInfo(e.FullName, e.Length)).ToArray();
    });

    /// <summary>Extracts one entry to a temporary file; null when the bundle has no such entry.</summary>
    public Task<string?> ExtractFromZip(string zipPath, string name) => TempFiles.Extract(zipPath, name);

    public void SaveRecovery(string content, string? originalPath = null) => _recovery.Save(content, originalPath);

    public RecoveryInfo? ReadRecovery() => _recovery.Read();

    public void ClearRecovery() => _recovery.Clear();

    public string[] GetRecentFiles() => _recent.List();

    public string[] AddRecentFile(string path) => _recent.Add(path);

    public string[] RemoveRecentFile(string path) => _recent.Remove(path);

    /// <summary>Prints the report's HTML to a PDF where the save dialogue says; null when cancelled.</summary>
    public async Task<SaveFileResult?> SavePdf(string html, string suggestedName)
    {
        var path = await _dialogs.PickSaveAsync(suggestedName, ".pdf", "PDF document");
        if (path is null) return null;
        await File.WriteAllBytesAsync(path, await _pdf.RenderAsync(html));
        return new SaveFileResult(path);
    }

    // ---- Analysis ----

    public SolverInfo GetSolverInfo() => new(_analysis.SolverVersion is not null, _analysis.SolverVersion);

    public Task<AnalysisResult> RunStudy(string runId, string studyType, string modelJson, int? studyId = null) =>
        RunAnalysis(runId, "The analysis", (progress, cancel) => _analysis.RunAsync(studyType, modelJson, studyId, progress, cancel));

    public Task<AnalysisResult> RunConnection(string runId, string inputJson, int threads = 0) =>
        RunAnalysis(runId, "The connection check", (progress, cancel) => _analysis.RunConnectionAsync(inputJson, progress, cancel, threads));

    public Task<AnalysisResult> RunNetgen(string runId, string inputJson) =>
        RunAnalysis(runId, "The mesh", (progress, cancel) => _analysis.RunNetgenAsync(inputJson, progress, cancel));

    public Task<AnalysisResult> RunBem(string runId, string requestJson) =>
        RunAnalysis(runId, "The BEM solution", (progress, cancel) => BemRunner.RunAsync(requestJson, progress, cancel));

    /// <summary>A hydrodynamic HDF5 file read, and one written, as the library's JSON.</summary>
    public Task<string> BemioRead(string path) => Task.Run(() => Bemio.Read(path));

    public Task<string> BemioWrite(string json) => Task.Run(() => Bemio.Write(json));

    /// <summary>Stops an analysis or an Abaqus export started here.</summary>
    public void CancelRun(string runId)
    {
        if (_runs.TryGetValue(runId, out var run))
            try { run.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task<AnalysisResult> RunAnalysis(string runId, string what,
        Func<IProgress<AnalysisProgress>, CancellationToken, Task<AnalysisResult>> run)
    {
        using var cancel = new CancellationTokenSource();
        // A duplicate id is refused rather than replacing the first run, which CancelRun would
        // then lose.
        if (!_runs.TryAdd(runId, cancel)) return new AnalysisResult(false, "A run with id " + runId + " is already going.");
        var task = _shell.BeginTask();
        // Progress invokes this on the context captured here, so the taskbar and the event are
        // updated from the UI thread.
        var progress = new Progress<AnalysisProgress>(p =>
        {
            task.Report(p.Fraction);
            _events.Publish("runProgress", new { runId, fraction = p.Fraction, stage = p.Stage });
        });
        try
        {
            var result = await run(progress, cancel.Token);
            // A cancelled run ends quietly even when the solver returned a result.
            if (cancel.IsCancellationRequested) task.End(false, null, null);
            else task.End(result.Success, what + (result.Success ? " finished" : " failed"), result.Message);
            return result;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            task.End(false, null, null);
            return new AnalysisResult(false, "Stopped.");
        }
        catch (Exception e)
        {
            task.End(false, what + " failed", e.Message);
            // The taskbar shows the failure, and the page still receives the exception.
            throw;
        }
        finally
        {
            _runs.TryRemove(runId, out _);
        }
    }

    // ---- OpenSees ----

    /// <summary>The OpenSees scripts (Tcl and Python) for a study, to save or run.</summary>
    public Task<OpenSeesBuild> BuildOpenSees(string modelJson, string studyType, int? studyId = null) => Task.Run(() =>
    {
        var built = OpenSeesExport.Build(modelJson, studyType, studyId, true, ProductInfo.Name);
        return new OpenSeesBuild(built.Ok, built.Message,
            built.Files.Select(f => new TextFile(f.Name, f.Content)).ToArray(), built.Warnings.ToArray());
    });

    public Task<OpenSeesProgramInfo> GetOpenSeesInfo(string? chosen = null) => Task.Run(() => OpenSeesScripts.OpenSeesInfo(chosen));

    public Task<OpenSeesProgramInfo> GetPythonInfo(string? chosen = null) => Task.Run(() => OpenSeesScripts.PythonInfo(chosen));

    /// <summary>Remembers the OpenSees.exe chosen with Browse; an empty path forgets it.</summary>
    public Task<OpenSeesProgramInfo> SaveOpenSeesPath(string? path) => Task.Run(() => OpenSeesScripts.SaveOpenSees(path));

    public Task<ToolRunResult> RunOpenSees(string runId, string script, string folder, string program) =>
        OpenSeesScripts.RunAsync(runId, script, folder, program, text => Output(runId, text));

    public void CancelOpenSees(string runId) => OpenSeesScripts.Cancel(runId);

    // ---- Abaqus ----

    /// <summary>The abaqus command this machine has, or null.</summary>
    public Task<string?> FindAbaqus() => Task.Run(AbaqusRunner.FindCommand);

    /// <summary>
    /// Runs the page's export script on an ODB with Abaqus's own Python; without an ODB the open
    /// dialogue asks for one. CancelRun stops it.
    /// </summary>
    public async Task<AbaqusExport> ExportAbaqus(string runId, string script, string? odb = null, string[]? options = null)
    {
        // Looked up before the dialogue, so without Abaqus no dialogue opens.
        var command = await Task.Run(AbaqusRunner.FindCommand);
        if (command is null)
            return new AbaqusExport(false, false,
                "Abaqus was not found. Set FEA_ABAQUS or choose the abaqus command in the settings.", odb, null);
        odb ??= await _dialogs.PickOpenAsync([".odb"], "Abaqus output database");
        if (odb is null) return new AbaqusExport(false, true, null, null, null);

        using var cancel = new CancellationTokenSource();
        // Registered only after the dialogue, so CancelRun while it is open finds nothing.
        if (!_runs.TryAdd(runId, cancel))
            return new AbaqusExport(false, false, "A run with id " + runId + " is already going.", odb, null);
        try
        {
            // Lines come without their ending, so one is added to match the other runOutput text.
            var path = await AbaqusRunner.RunAsync(command, script, odb, options ?? [], line => Output(runId, line + "\n"), cancel.Token);
            return new AbaqusExport(true, false, null, odb, path);
        }
        catch (OperationCanceledException)
        {
            return new AbaqusExport(false, true, "Stopped.", odb, null);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            return new AbaqusExport(false, false, e.Message, odb, null);
        }
        finally
        {
            _runs.TryRemove(runId, out _);
        }
    }

    // ---- Gmsh and NEMOH ----

    public Task<NemohInfo> GetNemohInfo(string? chosen = null) => Task.Run(() => ToolHost.Nemoh(chosen));

    public Task<GmshInfo> GetGmshInfo(string? chosen = null) => Task.Run(() => ToolHost.Gmsh(chosen));

    /// <summary>Runs gmsh, or a NEMOH program as "nemoh:&lt;role&gt;", in a folder.</summary>
    public Task<ToolRunResult> RunTool(string runId, string tool, string[] args, string folder, string? chosen = null) =>
        ToolHost.RunAsync(runId, tool, args, folder, chosen, text => Output(runId, text));

    public void CancelTool(string runId) => ToolHost.Cancel(runId);

    // ---- OpenFAST ----

    public Task<OpenFastInfo> GetOpenFastInfo(bool refresh = false) => Task.Run(() => OpenFastHost.Info(refresh));

    public Task<string> OpenFastReadText(string path) => Task.Run(() => OpenFastHost.ReadText(path));

    public Task<string[]> OpenFastReadTexts(string[] paths) => Task.Run(() => OpenFastHost.ReadTexts(paths));

    public Task<string[]> OpenFastReadVtkPoints(string[] paths) => Task.Run(() => OpenFastHost.ReadVtkPoints(paths));

    public Task<string> OpenFastReadBase64(string path) => Task.Run(() => OpenFastHost.ReadBase64(path));

    public bool[] OpenFastExist(string[] paths) => OpenFastHost.Exist(paths);

    public Task<OpenFastFileEntry[]> OpenFastList(string folder, string pattern) => Task.Run(() => OpenFastHost.List(folder, pattern));

    public Task<FolderListing> OpenFastBrowse(string folder) => Task.Run(() => OpenFastHost.Browse(folder));

    public Task OpenFastWriteBytes(string path, byte[] bytes) => Task.Run(() => OpenFastHost.WriteBytesAtomic(path, bytes));

    public void OpenFastDelete(string[] paths) => OpenFastHost.Delete(paths);

    public Task OpenFastWriteText(string path, string content) => Task.Run(() => OpenFastHost.WriteText(path, content));

    public Task OpenFastCopy(string[][] pairs) => Task.Run(() => OpenFastHost.Copy(pairs));

    public int OpenFastClearVtk(string fstPath) => OpenFastHost.ClearVtk(fstPath);

    /// <summary>Runs openfast (or turbsim) on an .fst in its folder.</summary>
    public Task<OpenFastRunResult> RunOpenFast(string runId, string fstPath, string program = "openfast") =>
        OpenFastHost.RunAsync(runId, fstPath, text => Output(runId, text), default, program);

    public void CancelOpenFast(string runId) => OpenFastHost.Cancel(runId);

    private void Output(string runId, string text) => _events.Publish("runOutput", new { runId, text });

    // ---- Performance and updates ----

    public Task<PerformanceStats> GetPerformance() => _performance.SampleAsync();

    /// <summary>Checks the feed ProductInfo names; a newer version shows the title bar's update button.</summary>
    public async Task<UpdateCheck> CheckForUpdate()
    {
        var (feedUrl, channel) = ProductInfo.UpdateFeed();
        var (check, manifest) = await _updates.CheckAsync(feedUrl, channel);
        // Kept only when newer, so StartUpdate refuses after a check that found nothing.
        _update = check.Available ? manifest : null;
        // Null hides the button.
        _buttons.ShowUpdate(_update?.Version);
        return check;
    }

    /// <summary>
    /// Downloads what the last check found (progress as updateProgress events), starts its
    /// installer and closes the program.
    /// </summary>
    public async Task<UpdateStart> StartUpdate()
    {
        if (_update is not { } update) return new UpdateStart(false, "No newer version was found. Check for updates first.");
        try
        {
            var installer = await _updates.DownloadAsync(update,
                new Progress<double>(fraction => _events.Publish("updateProgress", new { version = update.Version, fraction })));
            // The installer is started before the app quits, so it outlives the app.
            ExpiredPage.StartInstaller(installer);
            _ = Task.Delay(500).ContinueWith(_ =>   // let the installer elevate before the app closes
                MainThread.BeginInvokeOnMainThread(() => Microsoft.Maui.Controls.Application.Current?.Quit()));
            return new UpdateStart(true, null);
        }
        catch (Exception e)
        {
            // A failed download or a failed start leaves the program running, and the manifest
            // stays for another try.
            return new UpdateStart(false, "The update could not be installed: " + e.Message);
        }
    }

    // ---- Plugins ----

    public IReadOnlyList<PluginFile> ListPlugins() => _plugins.List();

    public string InstallPlugin(string fileName, string source) => _plugins.Install(fileName, source);

    public void RemovePlugin(string location) => _plugins.Remove(location);

    // ---- The AI agent (MCP) ----

    /// <summary>The page's tool catalogue; until it comes, every MCP call waits for it.</summary>
    public void RegisterAgentTools(string catalogJson) => _agent.Register(catalogJson);

    /// <summary>The page's answer to an agentCall event.</summary>
    public void ReplyAgentCall(int id, string resultJson) => _agent.Reply(id, resultJson);

    public AgentServerInfo GetAgentStatus() => _agent.Status();

    public AgentServerInfo ConfigureAgent(bool enabled, int port, bool newToken = false) => _agent.Configure(enabled, port, newToken);

    public AiClientInfo[] ListAiClients() => _agent.ListClients();

    public AiClientInfo SetAiClient(string id, bool connect) => _agent.SetClient(id, connect);

    public AiClientInfo[] ConnectAllAiClients() => _agent.ConnectAllClients();

    // ---- Account ----

    /// <summary>The signed-in account; null when signed out or when this build has no sign-in.</summary>
    public AccountInfo? GetAccount() => _auth.Account;

    public Task SignOut() => _auth.SignOutAsync();

    /// <summary>After a signedOut event: the sign-in page now rather than in five minutes.</summary>
    public void ShowSignIn() => (Microsoft.Maui.Controls.Application.Current as App)?.ShowSignIn();
}
