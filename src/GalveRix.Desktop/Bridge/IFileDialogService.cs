namespace GalveRix.Desktop.Bridge;

/// <summary>The open and save dialogues the host offers the page.</summary>
public interface IFileDialogService
{
    /// <summary>One file to open, or null when the dialogue was cancelled.</summary>
    Task<string?> PickOpenAsync(IReadOnlyList<string> extensions, string description,
        IReadOnlyList<FileFilter>? filters = null);

    /// <summary>Any number of files to open; none when the dialogue was cancelled.</summary>
    Task<string[]> PickOpenManyAsync(IReadOnlyList<string> extensions, string description,
        IReadOnlyList<FileFilter>? filters = null);

    /// <summary>Where to save, or null when the dialogue was cancelled.</summary>
    Task<string?> PickSaveAsync(string suggestedName, string extension, string description);
}
