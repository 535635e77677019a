/*
 * Sealed records hold availability, folder or path and version details for the Nemoh and Gmsh
 * tools, and the outcome of a tool run.
 */
namespace GalveRix.Analysis;

public sealed record NemohInfo(bool Available, string Folder, int Version, bool Qtf, string[] Programs);

public sealed record GmshInfo(bool Available, string Path, string Version);

public sealed record ToolRunResult(bool Success, bool Cancelled, int ExitCode, string Message, double Seconds);
