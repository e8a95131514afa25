/*
 * Snapshots live in a concurrent map under a fresh GUID, each holding its open read-shared stream,
 * fixed length and last-use time. CreateAsync validates, opens and hashes the file before
 * registering it. ReadAsync checks each range against the fixed length and uses positional reads,
 * so concurrent ranges share no stream position. Both calls sweep expired snapshots first, and
 * DisposeAsync flags the session and closes every remaining stream.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Serves verified, resumable downloads: a snapshot opens a local file so it cannot be written
/// while it is served, and fixes its length and SHA-256; ranges of at most 64 KiB are then read
/// from that open file, each with its own hash. A snapshot lapses after FileRanges.SnapshotLifetime
/// without use; a range for a lapsed or unknown snapshot is answered "snapshot_unavailable", which
/// the downloader answers with a new snapshot.
/// </summary>
internal sealed class FileRangeSnapshotSession(TimeProvider? clock) : IAsyncDisposable
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly ConcurrentDictionary<Guid, Snapshot> _snapshots = new();
    /// <summary>
    /// Set to 1 by DisposeAsync; CreateAsync reads it after registering, so a snapshot racing
    /// disposal is removed and closed.
    /// </summary>
    private int _disposed;

    internal async Task<FileSnapshotResponse> CreateAsync(string sourcePath, CancellationToken ct)
    {
        Sweep();
        FileStream? file = null;
        try
        {
            var source = FileSystemSessionService.ValidateLocalPath(sourcePath);
            var name = Path.GetFileName(source);
            if (Directory.Exists(source)) return Failed(name, "snapshot_not_file");
            FileReceiveCommit.CheckAncestors(source);
            file = MappedDriveAccess.Run(source, () => new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true));
            if (file.Length == 0) return Failed(name, "snapshot_empty");
            if (file.Length > FileRanges.MaximumFileBytes) return Failed(name, "snapshot_too_large");
            // Hashing moves the stream to its end, which does not matter because ranges are read
            // by offset on the handle.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
            var snapshot = new Snapshot(file, file.Length, _clock.GetUtcNow());
            var id = Guid.NewGuid();
            _snapshots[id] = snapshot;
            // Ownership passes to the map here; clearing the local keeps the finally block from
            // closing a registered stream.
            file = null;
            // A snapshot taken while disposal ran is closed here, so none outlives the session.
            if (Volatile.Read(ref _disposed) != 0 && _snapshots.TryRemove(id, out _)) { snapshot.File.Dispose(); return Failed(name, "snapshot_unavailable"); }
            return new FileSnapshotResponse(id, snapshot.Length, hash, name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return Failed(Path.GetFileName(sourcePath ?? ""), "snapshot_failed");
        }
        finally { file?.Dispose(); }
    }

    internal async Task<FileRangeResponse> ReadAsync(FileRangeRequest request, CancellationToken ct)
    {
        Sweep();
        if (!_snapshots.TryGetValue(request.SnapshotId, out var snapshot))
            return new FileRangeResponse(request.SnapshotId, request.Offset, [], "", "snapshot_unavailable");
        // The check is written as Offset > Length - Count so no sum can overflow. For example,
        // with Length 100 and Count 40, offsets 0 through 60 pass and 61 fails.
        if (request.Count is <= 0 or > FileRanges.MaximumRangeBytes || request.Offset < 0 || request.Offset > snapshot.Length - request.Count)
            return new FileRangeResponse(request.SnapshotId, request.Offset, [], "", "range_invalid");
        // Each accepted range renews the snapshot's lifetime.
        snapshot.Used = _clock.GetUtcNow();
        try
        {
            var bytes = new byte[request.Count];
            // A positional read may return fewer bytes than asked, so the loop resumes at the next
            // offset until the buffer is full. A zero read means the file ended early.
            for (var have = 0; have < bytes.Length;)
            {
                var read = await RandomAccess.ReadAsync(snapshot.File.SafeFileHandle, bytes.AsMemory(have), request.Offset + have, ct).ConfigureAwait(false);
                if (read == 0) throw new IOException("Short snapshot read.");
                have += read;
            }
            return new FileRangeResponse(request.SnapshotId, request.Offset, bytes, Convert.ToHexString(SHA256.HashData(bytes)));
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // A stream closed by a sweep or disposal during the read is reported like a lapsed
            // snapshot.
            return new FileRangeResponse(request.SnapshotId, request.Offset, [], "", "snapshot_unavailable");
        }
    }

    private static FileSnapshotResponse Failed(string name, string error) => new(Guid.Empty, 0, "", name, error);

    private void Sweep()
    {
        var now = _clock.GetUtcNow();
        // TryRemove decides which caller owns the close, so a snapshot removed concurrently
        // elsewhere is disposed only once.
        foreach (var (id, snapshot) in _snapshots)
            if (now - snapshot.Used >= FileRanges.SnapshotLifetime && _snapshots.TryRemove(id, out _))
                snapshot.File.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Volatile.Write(ref _disposed, 1);
        foreach (var id in _snapshots.Keys)
            if (_snapshots.TryRemove(id, out var snapshot)) snapshot.File.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class Snapshot(FileStream file, long length, DateTimeOffset used)
    {
        internal FileStream File { get; } = file;
        internal long Length { get; } = length;
        internal DateTimeOffset Used { get; set; } = used;
    }
}
