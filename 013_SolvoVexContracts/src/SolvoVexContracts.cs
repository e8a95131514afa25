/*
 * Immutable records carry directory listings, file operations and download requests as
 * JSON-serializable data, with defaults on the optional fields.
 */
using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

public sealed record FileSystemEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Length,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// Offset, HasPrevious and HasMore describe one page of entries, and SupportsSelection is left out
/// of the written JSON whenever it is false.
/// </summary>
public sealed record FileSystemListResponse(
    string Path,
    IReadOnlyList<FileSystemEntry> Entries,
    string? Error = null,
    int Offset = 0,
    bool HasPrevious = false,
    bool HasMore = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SupportsSelection = false);

public sealed record FileSystemOperationRequest(
    FileSystemOperationKind Operation,
    string SourcePath,
    string? TargetPath = null);

public sealed record FileSystemOperationResult(bool Success, string? Error = null);

/// <summary>
/// SelectionPaths is written to JSON only when it is not null.
/// </summary>
public sealed record FileDownloadRequest(
    string SourcePath,
    string DestinationDirectory,
    bool DeleteSourceAfterTransfer = false,
    FileConflictPolicy ConflictPolicy = FileConflictPolicy.Fail,
    bool RawFile = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? SelectionPaths = null);
