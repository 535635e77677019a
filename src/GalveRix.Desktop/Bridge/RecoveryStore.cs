using System.Globalization;
using System.Text.Json;
using GalveRix.Analysis;
using Microsoft.Maui.Storage;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// The copy of the open project the page saves now and then, so a crash or a power cut
/// costs minutes and not the work. One copy, replaced each time; cleared once the user
/// saved or chose to throw it away.
/// </summary>
public sealed class RecoveryStore
{
    readonly string _path = Path.Combine(FileSystem.Current.AppDataDirectory, "recovery", "recovery.json");

    public void Save(string content, string? originalPath) =>
        // Write-then-move: a crash mid-write leaves the previous copy, not half of one.
        OpenFastHost.WriteBytesAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(
            new RecoveryInfo(content, originalPath, DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture)),
            HostRpc.Json));

    /// <summary>The saved copy, or null when there is none or it cannot be read.</summary>
    public RecoveryInfo? Read()
    {
        try
        {
            // A missing, locked or damaged copy all read as no copy.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<RecoveryInfo>(File.ReadAllBytes(_path), HostRpc.Json)
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Clear()
    {
        // Deleting a file that is not there is not an error. A missing folder throws an
        // IOException and is ignored too.
        try { File.Delete(_path); } catch (IOException) { }
    }
}
