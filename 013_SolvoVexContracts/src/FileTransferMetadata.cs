using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>Client-selected behavior when an upload target already exists.</summary>
public enum FileConflictPolicy
{
    /// <summary>
    /// Zero is the default for this enum and for the metadata record's ConflictPolicy, so metadata
    /// that omits a policy gets Fail.
    /// </summary>
    Fail = 0,
    Rename = 1,
    Overwrite = 2
}

/// <summary>Metadata that precedes every file bytestream.</summary>
public sealed record FileTransferMetadata(
    string FileName,
    long Length,
    string? DestinationDirectory = null,
    bool IsArchive = false,
    string? RootName = null,
    long OriginalLength = 0,
    Guid? ArchiveBatchId = null,
    int ArchivePartIndex = 0,
    int ArchivePartCount = 1,
    FileConflictPolicy ConflictPolicy = FileConflictPolicy.Fail,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? SelectionNames = null);
