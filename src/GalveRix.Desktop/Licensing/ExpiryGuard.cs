namespace GalveRix.Desktop.Licensing;

using System.Globalization;
using System.Reflection;

/// <summary>
/// Evaluation builds stop working on the date the vendor chose.
///
/// The date lives in the executable's metadata, which the build script writes
/// when it publishes the program. Ordinary builds have no such date, so this
/// object is inert in everything we ship short of a release built for
/// evaluation. The program is not protected against someone recompiling it --
/// nothing locally can be -- so this is a fixed term, not copy protection.
///
/// The clock alone can be set back, so every start raises a marker under the
/// local application data folder and the clock is never believed below its mark.
/// </summary>
public static class ExpiryGuard
{
    /// <summary>
    /// A missing or unparseable date leaves this null, which IsExpired and RecordRun both treat as
    /// an ordinary build with no limit.
    /// </summary>
    public static DateTime? Expires { get; } = ParseExpiry(Metadata("ExpiryDate"));

    /// <summary>
    /// Empty metadata counts as absent, so the built-in wording is used.
    /// </summary>
    public static string Message { get; } = Metadata("ExpiryMessage") is { Length: > 0 } m
        ? m
        : $"This evaluation copy of {ProductInfo.Name} has expired.\n\nPlease contact the vendor for a licensed version.";

    public static bool IsExpired
    {
        get
        {
            if (Expires is not { } limit)
            {
                return false;
            }
            var now = DateTime.Now;
            // If the clock has been set back, the latest recorded start stands in for it, so the
            // term cannot be reopened.
            var clock = HighWaterMark() is { } mark && mark > now ? mark : now;
            return clock > limit;
        }
    }

    /// <summary>Advances the high-water mark. Call once at start. Writes only
    /// upward.</summary>
    public static void RecordRun()
    {
        if (Expires == null)
        {
            return; // an ordinary build holds no date, so leaves no mark
        }
        try
        {
            var marker = MarkerPath();
            var now = DateTime.Now;
            var floor = HighWaterMark();
            // The mark only moves forward. When the clock reads at or before the mark, the file is
            // left as it is.
            if (floor != null && floor.Value >= now)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // The round-trip "o" format keeps the full precision and offset, and HighWaterMark
            // parses it back with the invariant culture.
            File.WriteAllText(marker, now.ToString("o", CultureInfo.InvariantCulture));
        }
        catch
        {
            // Unwritable storage must not be what stops the program opening.
        }
    }

    private static DateTime? HighWaterMark()
    {
        try
        {
            var marker = MarkerPath();
            return File.Exists(marker) && DateTime.TryParse(File.ReadAllText(marker), CultureInfo.InvariantCulture, DateTimeStyles.None, out var mark)
                ? mark
                : null;
        }
        catch
        {
            // An unreadable or corrupt marker counts as no mark, and the check falls back to the
            // clock alone.
            return null;
        }
    }

    private static string MarkerPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductInfo.Name, "license", "run.marker");

    private static DateTime? ParseExpiry(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // "2026-09-30" means the end of that day, not its midnight.
        return DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var day)
            ? day.Date.AddDays(1).AddTicks(-1)
            : null;
    }

    private static string? Metadata(string key) =>
        typeof(ExpiryGuard).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
