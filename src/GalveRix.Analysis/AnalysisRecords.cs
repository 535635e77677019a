/*
 * Immutable sealed positional records with value-based equality, holding tool-discovery details,
 * file and folder listings, run outcomes, analysis results and progress updates as plain data.
 */
using System;
using System.Text.Json.Serialization;

namespace GalveRix.Analysis;

public sealed record OpenFastInfo(bool Available, string Path, string Version, string Folder, string[] Controllers);
public sealed record OpenFastFileEntry(string Path, long Size, DateTime Modified);
public sealed record FolderEntry(string Name, string Path, bool IsFolder, long Size, DateTime Modified);
/// <summary>
/// Entries and Places are two separate arrays, and Parent is stored as a string next to the listed
/// Folder.
/// </summary>
public sealed record FolderListing(string Folder, string Parent, FolderEntry[] Entries, FolderEntry[] Places);
public sealed record OpenFastRunResult(bool Success, bool Cancelled, int ExitCode, string Message, double Seconds);
/// <summary>
/// Json is optional and defaults to null, so a result can be built from only the success flag and
/// the message.
/// </summary>
public sealed record AnalysisResult(bool Success, string Message, string? Json = null);
public sealed record AnalysisProgress(double Fraction, string Stage);
