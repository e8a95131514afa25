using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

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
