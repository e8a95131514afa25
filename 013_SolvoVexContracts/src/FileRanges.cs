/*
 * Message records for snapshotting a file and reading it back in hashed byte ranges, with shared
 * size and lifetime limits.
 */
namespace SolvoVex.Contracts;

public sealed record FileSnapshotRequest(string SourcePath);
public sealed record FileSnapshotResponse(
    Guid SnapshotId, long Length, string Sha256, string FileName, string? Error = null);
public sealed record FileRangeRequest(
    Guid SnapshotId, long Offset, int Count);
public sealed record FileRangeResponse(
    Guid SnapshotId, long Offset, byte[] Bytes, string Hash, string? Error = null);

public static class FileRanges
{
    public const string CapabilityPath =
        "solvovex://capabilities/file-ranges-v1";
    /// <summary>
    /// The file cap is 2^31 bytes (2 GiB), and a single range holds at most 64 KiB.
    /// </summary>
    public const long MaximumFileBytes = 2147483648L;
    public const int MaximumRangeBytes = 65536;
    public static readonly TimeSpan SnapshotLifetime =
        TimeSpan.FromMinutes(5L);
}
