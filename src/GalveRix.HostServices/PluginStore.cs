namespace GalveRix.HostServices;

/// <summary>A plugin script, as listed for the client.</summary>
public sealed record PluginFile(string Name, string Location, string Source);

/// <summary>
/// The plugin folder. The .js and .mjs files in it are the plugins.
/// Only files inside this folder can be removed.
/// </summary>
public sealed class PluginStore
{
    public PluginStore(string folder) => Folder = folder;

    /// <summary>The plugin folder.</summary>
    public string Folder { get; }

    /// <summary>The plugins, ordered by file name.</summary>
    public IReadOnlyList<PluginFile> List() =>
        Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder)
                .Where(f => f.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new PluginFile(Path.GetFileName(f), f, File.ReadAllText(f)))
                .ToList()
            : Array.Empty<PluginFile>();

    /// <summary>Writes a plugin script as fileName into the plugin folder.</summary>
    public string Install(string fileName, string source)
    {
        // GetFileName drops any directory part, so "../x.js" becomes "x.js". Characters invalid in
        // file names become underscores.
        string name = new string(Path.GetFileName(fileName).Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // Appending .js keeps every installed file visible to List, e.g. "notes.txt" becomes
        // "notes.txt.js".
        if (!name.EndsWith(".js", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase))
            name += ".js";
        Directory.CreateDirectory(Folder);
        var location = Path.Combine(Folder, name);
        // An existing plugin with the same name is overwritten.
        File.WriteAllText(location, source);
        return location;
    }

    /// <summary>Removes the plugin at location. locations outside the plugin folder are refused.</summary>
    public void Remove(string location)
    {
        var fullPath = Path.GetFullPath(location);
        // The trailing separator stops a sibling like "plugins-old" from passing the prefix test
        // for "plugins".
        var folder = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(
            folder, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                "Only plugins in the plugins folder can be removed.");
        // Removing a file that is already gone is a silent no-op.
        if (File.Exists(fullPath)) File.Delete(fullPath);
    }
}
