namespace GalveRix.Analysis;

/// <summary>One file the OpenSees exporter would write: its name and its text.</summary>
public sealed record OpenSeesExportFile(string Name, string Content);

/// <summary>
/// What the OpenSees exporter made of a model: the files, or the reason it
/// made none, and the warnings that go with them.
/// </summary>
public sealed record OpenSeesExportResult(
    bool Ok,
    string Message,
    IReadOnlyList<OpenSeesExportFile> Files,
    IReadOnlyList<string> Warnings);
