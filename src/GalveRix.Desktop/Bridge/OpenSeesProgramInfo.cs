/*
 * Describes whether a program was found, with its path, version and candidates.
 */
namespace GalveRix.Desktop.Bridge;

public sealed record OpenSeesProgramInfo(
    bool Found,
    string Path,
    string Version,
    string Label,
    string Message,
    string[] Candidates
);
