/*
 * Records carried as JSON frames; FilesRequest parameters have defaults, so a client can omit
 * fields that an operation does not use.
 */
using System.Text.Json;

namespace SolvoVex.RdpFiles;

public sealed record FilesRequest(
    long Id,
    string Operation,
    string Path = "",
    string? TargetPath = null,
    int Offset = 0,
    int PageSize = 500,
    string? TransferId = null,
    long Position = 0,
    long Size = 0,
    int Count = 0,
    byte[]? Data = null,
    bool Compressed = false,
    int RawLength = 0);

public sealed record FileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTimeOffset ModifiedUtc);
