/*
 * Declares immutable sealed records holding status, export, performance, recovery and appearance
 * values. Nullable members such as the solver version or the export paths may be absent, and each
 * record compares by value.
 */
namespace GalveRix.Desktop.Bridge;

public sealed record SolverInfo(bool Available, string? Version);
public sealed record UpdateStart(bool Started, string? Message);

public sealed record AbaqusExport(
    bool Ok,
    bool Cancelled,
    string? Message,
    string? Odb,
    string? Path);

/// <summary>
/// Only the GPU figures are nullable, so a missing reading stays distinct from a measured zero.
/// </summary>
public sealed record PerformanceStats(
    double CpuPercent,
    double HostCpuPercent,
    double RendererCpuPercent,
    double GpuProcessCpuPercent,
    double OtherCpuPercent,
    double? GpuPercent,
    double? GpuDedicatedMemoryMB,
    double? GpuSharedMemoryMB,
    double WorkingSetMB,
    int ProcessCount,
    int LogicalProcessors);

/// <summary>
/// SavedAt is held as a string, not as a date type.
/// </summary>
public sealed record RecoveryInfo(string Content, string? OriginalPath, string SavedAt);

public sealed record SystemAppearance(
    string Accent,
    string AccentLight1,
    string AccentLight2,
    string AccentLight3,
    string AccentDark1,
    string AccentDark2,
    string AccentDark3,
    double TextScale,
    bool HighContrast,
    string Backdrop);
