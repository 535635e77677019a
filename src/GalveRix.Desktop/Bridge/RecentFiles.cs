using System.Text.Json;
using Microsoft.Maui.Storage;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// The files opened or saved lately, newest first, kept in the preferences so the list
/// is there after a restart.
/// </summary>
public sealed class RecentFiles
{
    const string Key = "recent.files";
    const int Limit = 10;

    /// <summary>The list, newest first.</summary>
    public string[] List()
    {
        // A damaged entry reads as an empty list rather than throwing.
        try { return JsonSerializer.Deserialize<string[]>(Preferences.Default.Get(Key, "[]")) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Puts a path at the top; an entry already there moves up.</summary>
    public string[] Add(string path)
    {
        // Matching ignores case. Re-adding a path already in the list moves it to the top without
        // growing the list, and the list never holds more than 10.
        var list = new[] { path }
            .Concat(List().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            .Take(Limit).ToArray();
        Save(list);
        return list;
    }

    /// <summary>Drops a path, for one that no longer opens.</summary>
    public string[] Remove(string path)
    {
        var list = List().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToArray();
        Save(list);
        return list;
    }

    static void Save(string[] list) => Preferences.Default.Set(Key, JsonSerializer.Serialize(list));
}
