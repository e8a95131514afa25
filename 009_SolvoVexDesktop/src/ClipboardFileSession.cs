/*
 * Exchanges clipboard file selections with a peer through a caller-supplied send delegate, acting
 * both as the side offering local files and the side reading a remote offer in chunks.
 * PublishAsync captures a local tree into an offer, keeps its source paths and sends it;
 * ReceiveAsync serves the peer's read requests from disk after checking the file is unchanged,
 * replying with bytes and a SHA-256 hash. ReadAsync sends a read under a fresh Guid, parks a
 * completion in _pending until the matching data packet arrives, then verifies it, while
 * ReadBufferedAsync caches one 64 KiB block for small sequential reads. A shared generation
 * counter makes clears, republishes and disposal discard work still in flight.
 */
namespace SolvoVex.Desktop;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVex.Contracts;
sealed class ClipboardFileSession : IDisposable
{
    /// <summary>
    /// Each message goes out as kind, correlation Guid, payload (null for revokes) and token.
    /// </summary>
    private readonly Func<DataMessageKind, Guid, object?, CancellationToken, Task> _send;
    private readonly CancellationToken _token;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Keeps at most one outgoing remote read in flight.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly SemaphoreSlim _serveGate = new(1, 1);
    private readonly SemaphoreSlim _bufferReadGate = new(1, 1);
    private readonly object _bufferSync = new();
    /// <summary>
    /// Outstanding remote reads keyed by the Guid sent in each ClipboardFileRead; the matching data
    /// packet completes and removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ClipboardFileData>> _pending = new();
    private volatile bool _enabled = true; private volatile Selection? _local;
    private volatile ClipboardFileOffer? _remote;
    /// <summary>
    /// The cached block with its offer, entry index, start offset and the generation seen when its
    /// fetch began; all guarded by _bufferSync.
    /// </summary>
    private byte[]? _readBuffer;
    private ClipboardFileOffer? _bufferOffer;
    private int _bufferIndex, _bufferGeneration; private long _bufferOffset;
    /// <summary>
    /// Async work captures this value and compares it afterwards, dropping results if a publish,
    /// clear or dispose bumped it meanwhile.
    /// </summary>
    private int _generation;
    private int _disposed;
    public bool Negotiated { get; private set; }
    public ClipboardFileOffer? RemoteOffer => _remote;
    public event Action<ClipboardFileOffer?>? RemoteChanged;
    public ClipboardFileSession(Func<DataMessageKind, Guid, object?, CancellationToken, Task> send)
    { _send = send; _token = _stop.Token; }
    public void Negotiate() { if (Volatile.Read(ref _disposed) == 0) Negotiated = true; }
    /// <summary>
    /// Bumps the generation, then clears without bumping again, so this call's value is the one
    /// compared after Capture. Example: publish A gets 5, publish B gets 6; A's capture finishing
    /// late sees 6 and returns without sending.
    /// </summary>
    public async Task PublishAsync(string[] paths)
    {
        int generation = Interlocked.Increment(ref _generation);
        await ClearLocalAsync(false).ConfigureAwait(false);
        if (!Negotiated || !_enabled || paths.Length == 0) return;
        var captured = await Task.Run(() => Capture(paths, _token), _token).ConfigureAwait(false);
        if (generation != Volatile.Read(ref _generation) || !_enabled) return;
        _token.ThrowIfCancellationRequested();
        _local = new(captured.Offer, captured.Paths);
        await _send(DataMessageKind.ClipboardFileOffer, captured.Offer.Id, captured.Offer, _token).ConfigureAwait(false);
    }
    /// <summary>
    /// Walks each root depth-first with an explicit stack, adding one entry per file or directory
    /// with a backslash-joined name starting at the root's own name, and its absolute path at the
    /// same index. The limit is checked before each push counting pending items, so a huge
    /// directory fails before full enumeration.
    /// </summary>
    internal static (ClipboardFileOffer Offer, string[] Paths) Capture(string[] roots, CancellationToken token)
    {
        var entries = new List<ClipboardFileEntry>(); var files = new List<string>();
        if (roots.Length > ClipboardFileOffer.MaxEntries) throw new InvalidDataException("Too many clipboard entries.");
        foreach (string root in roots)
        {
            var stack = new Stack<(string Path, string Relative)>();
            string canonicalRoot = Path.GetFullPath(root);
            stack.Push((canonicalRoot, Path.GetFileName(canonicalRoot.TrimEnd('\\'))));
            while (stack.TryPop(out var item))
            {
                token.ThrowIfCancellationRequested();
                ValidateSource(item.Path);
                bool directory = Directory.Exists(item.Path);
                var info = directory ? (FileSystemInfo)new DirectoryInfo(item.Path) : new FileInfo(item.Path);
                // Last-write ticks are recorded so the serving side can later refuse a file
                // changed since capture.
                entries.Add(new(item.Relative, directory, directory ? 0 : ((FileInfo)info).Length, info.LastWriteTimeUtc.Ticks));
                files.Add(item.Path); if (entries.Count > ClipboardFileOffer.MaxEntries) throw new InvalidDataException("Too many clipboard entries.");
                if (directory)
                    foreach (string child in Directory.EnumerateFileSystemEntries(item.Path))
                    {
                        if (stack.Count + entries.Count >= ClipboardFileOffer.MaxEntries) throw new InvalidDataException("Too many clipboard entries.");
                        stack.Push((child, item.Relative + "\\" + Path.GetFileName(child)));
                    }
            }
        }
        var offer = new ClipboardFileOffer(Guid.NewGuid(), entries.ToArray()); offer.Validate();
        // Long names can make few entries large, so the serialized offer is also capped at 1048576
        // bytes.
        if (JsonSerializer.SerializeToUtf8Bytes(offer).Length > 1048576) throw new InvalidDataException("Clipboard selection too large.");
        return (offer, files.ToArray());
    }
    /// <summary>
    /// Rejects relative and UNC paths, then walks from the path up through each parent, throwing if
    /// any is a reparse point.
    /// </summary>
    private static void ValidateSource(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Only local files are supported.");
        for (string? current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Links are not copied.");
    }
    /// <summary>
    /// The selection is detached before awaiting so concurrent read requests already see it gone.
    /// </summary>
    public async Task ClearLocalAsync(bool increment = true)
    {
        if (increment) Interlocked.Increment(ref _generation);
        var local = _local; _local = null;
        if (local is not null && !_token.IsCancellationRequested) await _send(DataMessageKind.ClipboardFileRevoke, local.Offer.Id, null, _token).ConfigureAwait(false);
    }
    public async Task SetEnabledAsync(bool enabled)
    {
        _enabled = enabled;
        // Enabling only sets the flag; a remote offer dropped while disabled is not restored.
        if (!enabled) { await ClearLocalAsync().ConfigureAwait(false); RevokeRemote(); }
    }
    /// <summary>
    /// Cancelling every waiting completion makes pending ReadAsync calls throw; RemoteChanged then
    /// reports null.
    /// </summary>
    private void RevokeRemote()
    {
        _remote = null;
        lock (_bufferSync) ClearReadBuffer();
        foreach (var item in _pending.Values) item.TrySetCanceled();
        RemoteChanged?.Invoke(null);
    }
    private void ClearReadBuffer()
    {
        if (_readBuffer is not null) CryptographicOperations.ZeroMemory(_readBuffer);
        _readBuffer = null;
        _bufferOffer = null;
    }
    /// <summary>
    /// Serves a range lying wholly inside the cached block, otherwise fetches up to 64 KiB from
    /// offset and caches it. Example: 4096 bytes at offset 0 of a 100000-byte entry fetches 65536;
    /// offset 4096 hits the cache, while offset 65536 misses and fetches the remaining 34464.
    /// </summary>
    internal async Task<byte[]> ReadBufferedAsync(ClipboardFileOffer offer, int index, long offset, int count)
    {
        if (index < 0 || index >= offer.Entries.Length || count <= 0 || count > 65536
            || offset < 0 || offset > offer.Entries[index].Length - count)
            throw new IOException("Invalid clipboard read.");
        await _bufferReadGate.WaitAsync(_token).ConfigureAwait(false);
        try
        {
            // A generation bumped during the fetch gets the block zeroed and discarded; a cached
            // block from an older generation never hits.
            int generation = Volatile.Read(ref _generation);
            lock (_bufferSync)
            {
                if (!_enabled || !ReferenceEquals(_remote, offer)) throw new IOException("Clipboard offer expired.");
                if (ReferenceEquals(_bufferOffer, offer) && _bufferGeneration == generation && _bufferIndex == index
                    && _readBuffer is not null && offset >= _bufferOffset && offset - _bufferOffset <= _readBuffer.Length - count)
                    return _readBuffer.AsSpan(checked((int)(offset - _bufferOffset)), count).ToArray();
            }
            int chunk = (int)Math.Min(65536, offer.Entries[index].Length - offset);
            byte[] block = await ReadAsync(offer, index, offset, chunk).ConfigureAwait(false);
            lock (_bufferSync)
            {
                if (!_enabled || !ReferenceEquals(_remote, offer) || generation != Volatile.Read(ref _generation))
                {
                    CryptographicOperations.ZeroMemory(block);
                    throw new IOException("Clipboard offer expired.");
                }
                ClearReadBuffer();
                _readBuffer = block; _bufferOffer = offer; _bufferIndex = index;
                _bufferOffset = offset; _bufferGeneration = generation;
                // Callers get a copy, never the cached array that is later zeroed.
                return block.AsSpan(0, count).ToArray();
            }
        }
        finally
        {
            _bufferReadGate.Release();
        }
    }
    public async Task ReceiveAsync(DataPacket packet)
    {
        if (packet.Kind == DataMessageKind.ClipboardFileOffer)
        {
            ClipboardFileOffer remote = packet.Deserialize<ClipboardFileOffer>(); remote.Validate();
            _remote = remote; await _send(DataMessageKind.ClipboardFileRevoke, packet.Id, null, _token).ConfigureAwait(false);
            if (_remote is not null) RemoteChanged?.Invoke(remote);
            return;
        }
        if (packet.Kind == DataMessageKind.ClipboardFileRevoke) {
            lock (_bufferSync)
            {
                // Only a cached block of the revoked offer is wiped.
                if (_bufferOffer?.Id == packet.Id) ClearReadBuffer();
            }
            if (_remote?.Id == packet.Id) _remote = null;
            return; }
        if (packet.Kind == DataMessageKind.ClipboardFileData)
        {
            var data = packet.Deserialize<ClipboardFileData>();
            // Data with no waiting read, such as a reply arriving after ReadAsync timed out, is
            // zeroed and dropped.
            if (_pending.TryRemove(packet.Id, out var item)) item.TrySetResult(data); else if (data.Bytes is not null) CryptographicOperations.ZeroMemory(data.Bytes);
            return;
        }
        if (packet.Kind != DataMessageKind.ClipboardFileRead) return;
        var request = packet.Deserialize<ClipboardFileRead>();
        // Any mismatch, including a stale offer id, a disabled session or an out-of-range request,
        // leaves local null and ends in a failure reply.
        var local = !_enabled || _local?.Offer.Id != request.OfferId || request.Index < 0 || request.Index >= _local.Offer.Entries.Length
            || request.Count <= 0 || request.Count > 65536 || request.Offset < 0 || request.Offset > _local.Offer.Entries[request.Index].Length - request.Count
            ? null : _local;
        try
        {
            if (local is null) throw new IOException("Invalid clipboard read.");
            var sourcePath = Path.GetFullPath(local.Paths[request.Index]);
            await using var file = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Length, last-write ticks and reparse attribute must still match what Capture
            // recorded.
            if (file.Length != local.Offer.Entries[request.Index].Length
                || File.GetLastWriteTimeUtc(file.SafeFileHandle).Ticks != local.Offer.Entries[request.Index].LastWriteUtcTicks
                || (File.GetAttributes(sourcePath) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Local clipboard source changed.");
            var finalPath = new StringBuilder(4096);
            // The path behind the open handle must equal the captured path in \\?\ form, ignoring
            // case; a zero return also fails.
            if (GetFinalPathNameByHandle(file.SafeFileHandle, finalPath, (uint)finalPath.Capacity, 0) == 0
                || !finalPath.ToString().Equals(@"\\?\" + sourcePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Local clipboard source changed.");
            byte[] bytes = new byte[request.Count]; file.Seek(request.Offset, SeekOrigin.Begin);
            await _serveGate.WaitAsync(_token).ConfigureAwait(false);
            try
            {
                // A single ReadAsync may return fewer bytes; hitting end of file first means the
                // file shrank.
                for (int have = 0; have < bytes.Length;)
                {
                    int n = await file.ReadAsync(bytes.AsMemory(have), _token).ConfigureAwait(false);
                    if (n == 0) throw new IOException("Short clipboard read.");
                    have += n;
                }
            }
            finally { _serveGate.Release(); }
            await _send(DataMessageKind.ClipboardFileData, packet.Id, new ClipboardFileData(request.OfferId, request.Index, request.Offset, bytes, SHA256.HashData(bytes), false), _token).ConfigureAwait(false);
        }
        catch
        {
            // Any failure is answered under the same id with an empty, flagged reply, so the
            // reader fails on Failed instead of waiting out its timeout.
            await _send(DataMessageKind.ClipboardFileData, packet.Id, new ClipboardFileData(request.OfferId, request.Index, request.Offset, Array.Empty<byte>(), Array.Empty<byte>(), true), _token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Holds _readGate through the exchange, and one 30-second budget covers the gate wait, send
    /// and reply. A reply must echo offer id, index and offset, carry exactly count bytes and match
    /// its SHA-256; finally removes the pending entry whatever happens.
    /// </summary>
    public async Task<byte[]> ReadAsync(ClipboardFileOffer offer, int index, long offset, int count)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(_token);
        budget.CancelAfter(TimeSpan.FromSeconds(30));
        await _readGate.WaitAsync(budget.Token).ConfigureAwait(false);
        var id = Guid.NewGuid(); var completion = new TaskCompletionSource<ClipboardFileData>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Rechecked after the gate wait, since the offer may have been revoked while queued.
            if (!_enabled || _remote?.Id != offer.Id) throw new IOException("Clipboard offer expired.");
            _pending[id] = completion;
            await _send(DataMessageKind.ClipboardFileRead, id, new ClipboardFileRead(offer.Id, index, offset, count), budget.Token).ConfigureAwait(false);
            ClipboardFileData data = await completion.Task.WaitAsync(budget.Token).ConfigureAwait(false);
            if (!_enabled || _remote?.Id != offer.Id || data.Failed || data.OfferId != offer.Id || data.Index != index || data.Offset != offset
                || data.Bytes is null || data.Bytes.Length != count || data.Hash is null || !SHA256.HashData(data.Bytes).AsSpan().SequenceEqual(data.Hash))
                throw new IOException("Clipboard transfer failed or expired.");
            return data.Bytes;
        }
        finally { _pending.TryRemove(id, out _); _readGate.Release(); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling ends pending sends and gate waits, the bump discards in-flight captures and
        // fetches, and the local selection is dropped without sending a revoke.
        _stop.Cancel(); Interlocked.Increment(ref _generation); _local = null; RevokeRemote(); _stop.Dispose();
    }
    /// <summary>
    /// Paths are indexed like the offer's entries, so a read request's index locates its file.
    /// </summary>
    private sealed record Selection(ClipboardFileOffer Offer, string[] Paths);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, StringBuilder path, uint size, uint flags);
}
