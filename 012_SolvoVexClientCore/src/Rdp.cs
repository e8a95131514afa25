/*
 * Carries a raw RDP TCP byte stream through a desktop WebSocket tunnel and supplies helpers for
 * remote key events and remote Windows paths. On the operator side, OpenOperatorAsync links two
 * in-memory streams over bounded channels, hands one end to a TcpTunnelSession and returns the
 * other once the session signals it has opened; RunHostAsync runs the session on the host side for
 * one configured port. RdpNlaGateStream wraps a stream so the client's first PDU and the server's
 * first reply are parsed and checked before any other bytes pass. Shared cancellation sources tie
 * each stream pair or gate together, so a failure or disposal on one side ends waits on the other.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

internal sealed class RdpNlaGateStream : Stream
{
    private readonly Stream _inner;
    /// <summary>
    /// Deadline for the whole handshake, 10 seconds by default and counted from construction;
    /// disarmed once the reply validates, and cancelled outright by any failed read or write so
    /// that pending waits in the other direction end too.
    /// </summary>
    private readonly CancellationTokenSource _negotiation;
    /// <summary>
    /// Lets ReadAsync start reading the reply only after the request has been forwarded.
    /// </summary>
    private readonly TaskCompletionSource _requestSent = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds back writes that follow the request until ReadAsync has accepted the reply.
    /// </summary>
    private readonly TaskCompletionSource _accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the client's first PDU as it arrives across writes; 260 is the largest length
    /// ValidatePdu accepts.
    /// </summary>
    private readonly byte[] _request = new byte[260];
    private int _requestCount;
    /// <summary>
    /// Starts at 4 so the first pass collects only the header; after four bytes it becomes the
    /// big-endian total from bytes 2–3.
    /// </summary>
    private int _requestLength = 4;
    /// <summary>
    /// Validated reply kept for the caller; ReadAsync hands it out first, tracks progress in
    /// _responseOffset and clears it once it has been fully read.
    /// </summary>
    private byte[]? _response;
    private int _responseOffset;
    /// <summary>
    /// Protocol bits from the client request; the reply's selection must share at least one of
    /// them.
    /// </summary>
    private uint _offered;
    private bool _sent;
    private bool _validated;
    private int _disposed;

    internal RdpNlaGateStream(Stream inner, TimeSpan? timeout = null)
    {
        _inner = inner;
        _negotiation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Checks one PDU laid out as a 4-byte header (3, 0, big-endian total), a 7-byte block whose
    /// length byte equals total minus 5 and whose code is 0xe0 for a request or 0xd0 for a reply,
    /// and a trailing 8-byte block; returns that block's 32-bit protocol field. A minimal PDU is 11
    /// + 8 = 19 bytes, with 19 in bytes 2–3 and 14 in byte 4.
    /// </summary>
    internal static uint ValidatePdu(ReadOnlySpan<byte> pdu, bool request)
    {
        if (pdu.Length < 19 || pdu.Length > 260 ||
            pdu[0] != 3 || pdu[1] != 0 ||
            BinaryPrimitives.ReadUInt16BigEndian(pdu[2..]) != pdu.Length ||
            pdu[4] + 5 != pdu.Length ||
            pdu[5] != (request ? (byte)0xe0 : (byte)0xd0) ||
            pdu[10] != 0)
            throw new IOException("RDP NLA negotiation required.");
        var offset = 11;
        if (request && pdu.Length > 19)
        {
            // Everything between the 11-byte header and the final 8 bytes must be one
            // printable-ASCII line starting with the cookie prefix; only its last two bytes are
            // exempt from the range check, and they must be CRLF.
            var cookie = pdu[11..^8];
            if (!cookie.StartsWith("Cookie: "u8) || !cookie.EndsWith("\r\n"u8) ||
                cookie[..^2].ContainsAnyExceptInRange((byte)32, (byte)126))
                throw new IOException("Invalid RDP negotiation cookie.");
            offset = pdu.Length - 8;
        }
        // Last 8 bytes: type 1 for a request or 2 for a reply, a flags byte that must be zero in a
        // request, a little-endian length of 8, then the protocol bits.
        if (pdu.Length != offset + 8 || pdu[offset] != (request ? (byte)1 : (byte)2) ||
            BinaryPrimitives.ReadUInt16LittleEndian(pdu[(offset + 2)..]) != 8 ||
            request && pdu[offset + 1] != 0)
            throw new IOException("RDP NLA negotiation required.");
        var selected = BinaryPrimitives.ReadUInt32LittleEndian(pdu[(offset + 4)..]);
        // A request may set only bits 1, 2 and 8 (mask 11) and must set 2 or 8 (mask 10): 3 passes
        // and is returned, 1 fails because 1 & 10 is 0, and 4 fails because 4 & ~11 is 4. A reply
        // must select exactly 2 or 8.
        if (request
            ? (selected & ~11u) != 0 || (selected & 10u) == 0
            : selected is not (2 or 8))
            throw new IOException("Windows NLA is required for this connection.");
        return selected;
    }

    /// <summary>
    /// Collects the first PDU over one or more writes, forwards it whole only after it validates,
    /// then passes later bytes through once the reply is accepted. Bytes after the PDU in the same
    /// write are kept, waiting on _accepted within this call.
    /// </summary>
    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // An empty write returns before the disposal check and changes no state.
        if (buffer.IsEmpty) return;
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _negotiation.Token);
        try
        {
            if (!_sent)
            {
                while (!buffer.IsEmpty && _requestCount < _requestLength)
                {
                    // Never copies past the current target, so the header is parsed alone first: a
                    // 30-byte write holding a 25-byte PDU copies 4, then 21, leaving 5 bytes in
                    // buffer.
                    var count = Math.Min(buffer.Length, _requestLength - _requestCount);
                    buffer[..count].CopyTo(_request.AsMemory(_requestCount));
                    buffer = buffer[count..];
                    _requestCount += count;
                    if (_requestCount == 4)
                    {
                        _requestLength = BinaryPrimitives.ReadUInt16BigEndian(_request.AsSpan(2));
                        // Rejects a bad header before up to 256 more bytes are buffered.
                        if (_request[0] != 3 || _request[1] != 0 || _requestLength is < 19 or > 260)
                            throw new IOException("Invalid RDP negotiation length.");
                    }
                }
                // A partial PDU completes the write successfully; the rest is expected in later
                // writes.
                if (_requestCount < _requestLength) return;
                _offered = ValidatePdu(_request.AsSpan(0, _requestLength), true);
                await _inner.WriteAsync(_request.AsMemory(0, _requestLength), stop.Token).ConfigureAwait(false);
                _sent = true;
                _requestSent.TrySetResult();
            }
            if (!buffer.IsEmpty)
            {
                // Application data waits here, so nothing beyond the request reaches the server
                // before the reply is validated.
                await _accepted.Task.WaitAsync(stop.Token).ConfigureAwait(false);
                await _inner.WriteAsync(buffer, stop.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // Cancelling the shared source ends pending waits in the other direction; afterwards
            // every call using the linked token is cancelled.
            _negotiation.Cancel();
            throw;
        }
    }

    /// <summary>
    /// On the first read, waits for the request to go out, reads the reply's header and then
    /// exactly its body, checks it against the offered bits and returns its bytes before any
    /// further inner-stream data.
    /// </summary>
    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.IsEmpty) return 0;
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _negotiation.Token);
        try
        {
            if (!_validated)
            {
                await _requestSent.Task.WaitAsync(stop.Token).ConfigureAwait(false);
                var header = new byte[4];
                // The header alone gives the reply length, so the body read is exact and leaves
                // later server bytes in the inner stream.
                await _inner.ReadExactlyAsync(header, stop.Token).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (header[0] != 3 || header[1] != 0 || length is < 19 or > 260)
                    throw new IOException("Invalid RDP negotiation response.");
                var response = new byte[length];
                header.CopyTo(response, 0);
                await _inner.ReadExactlyAsync(response.AsMemory(4), stop.Token).ConfigureAwait(false);
                var selected = ValidatePdu(response, false);
                // Offered 3 with a reply selecting 2 passes, since 3 & 2 is 2; offered 8 with a
                // reply of 2 fails.
                if ((_offered & selected) == 0) throw new IOException("RDP selected an unoffered NLA protocol.");
                // A deadline or caller cancellation that fired during the final read still fails
                // the handshake instead of accepting it.
                stop.Token.ThrowIfCancellationRequested();
                _response = response;
                _validated = true;
                // Disarms the timer so the handshake limit does not cut off the established
                // session.
                _negotiation.CancelAfter(Timeout.InfiniteTimeSpan);
                _accepted.TrySetResult();
            }
            if (_response is not { } pending)
                return await _inner.ReadAsync(buffer, stop.Token).ConfigureAwait(false);
            // With a 19-byte reply and a 10-byte buffer, calls return 10, then 9, then read from
            // the inner stream.
            var count = Math.Min(buffer.Length, pending.Length - _responseOffset);
            pending.AsMemory(_responseOffset, count).CopyTo(buffer);
            _responseOffset += count;
            if (_responseOffset == pending.Length) _response = null;
            return count;
        }
        catch
        {
            _negotiation.Cancel();
            throw;
        }
    }

    public override bool CanRead => _disposed == 0;
    public override bool CanWrite => _disposed == 0;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override int Read(byte[] b, int offset, int count) => ReadAsync(b.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] b, int offset, int count) => WriteAsync(b.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] b, int offset, int count, CancellationToken ct) => ReadAsync(b.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] b, int offset, int count, CancellationToken ct) => WriteAsync(b.AsMemory(offset, count), ct).AsTask();

    /// <summary>
    /// Runs once even under concurrent calls; cancels the handshake so pending waits end, then
    /// disposes the wrapped stream.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _negotiation.Cancel();
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// Direct RDP TCP over a private Desktop WebSocket.
public sealed class RdpTunnelConnection : IAsyncDisposable
{
    /// <summary>
    /// Linked to the caller's token at open; cancelling it ends the session task and both in-memory
    /// streams.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private int _disposed;
    private readonly TunnelTerminationDiagnostics _diagnostics;

    private RdpTunnelConnection(
        CancellationTokenSource lifetime, Stream stream, Task completion, TunnelTerminationDiagnostics diagnostics)
    { _lifetime = lifetime; Stream = stream; Completion = completion; _diagnostics = diagnostics; }

    public Stream Stream { get; }
    public Task Completion { get; }

    /// Reason the active tunnel ended.
    public RdpTunnelTerminationReason TerminationReason => _diagnostics.Reason;

    public static Task<RdpTunnelConnection> OpenOperatorAsync(
        IDesktopWebSocketTransport transport, int configuredPort, CancellationToken ct = default)
        => OpenOperatorAsync(transport, configuredPort, ct, sessionId: null);

    /// <summary>
    /// Waits up to 30 seconds for either the opened callback or the session task to finish, and
    /// returns the application end only after opening. On timeout, cancellation, early end or any
    /// other error the connection is disposed, which cancels and awaits the session before the
    /// exception propagates.
    /// </summary>
    public static async Task<RdpTunnelConnection> OpenOperatorAsync(
        IDesktopWebSocketTransport transport, int configuredPort, CancellationToken ct, string? sessionId)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ValidatePort(configuredPort);
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var streams = RdpTunnelDuplexStream.Create(lifetime);
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var diagnostics = new TunnelTerminationDiagnostics(false, sessionId);
        var session = new TcpTunnelSession(transport, false, null, false) { Diagnostics = diagnostics };
        var completion = session.RunSingleAsync(streams.Operator, configuredPort, () => opened.TrySetResult(), lifetime.Token);
        var connection = new RdpTunnelConnection(lifetime, streams.Application, completion, diagnostics);
        try
        {
            var first = await Task.WhenAny(opened.Task, completion).WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            if (ReferenceEquals(first, completion))
            {
                // Awaiting a faulted session rethrows its exception; a session that finished
                // cleanly without opening still counts as a failure.
                await completion.ConfigureAwait(false);
                throw new IOException("RDP target connection ended before opening.");
            }
            // Catches a cancellation that raced with the open signal.
            ct.ThrowIfCancellationRequested();
            return connection;
        }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }

    public static Task RunHostAsync(IDesktopWebSocketTransport transport, int configuredPort, CancellationToken ct = default)
        => RunHostAsync(transport, configuredPort, requireNla: false, ct);

    public static Task RunHostAsync(
        IDesktopWebSocketTransport transport, int configuredPort, bool requireNla, CancellationToken ct = default)
        => RunHostAsync(transport, configuredPort, requireNla, ct, sessionId: null);

    /// <summary>
    /// The predicate returns true only when the requested port equals configuredPort, so a request
    /// for 3390 against 3389 gets false.
    /// </summary>
    public static Task RunHostAsync(
        IDesktopWebSocketTransport transport, int configuredPort, bool requireNla, CancellationToken ct, string? sessionId)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ValidatePort(configuredPort);
        var session = new TcpTunnelSession(transport, true,
            (requested, _) => Task.FromResult(requested == configuredPort), requireNla)
        { Diagnostics = new TunnelTerminationDiagnostics(true, sessionId) };
        return session.RunSingleAsync(null, configuredPort, null, ct);
    }

    /// <summary>
    /// Ports 0 or 65536 throw before any session or stream is created.
    /// </summary>
    private static void ValidatePort(int port)
    { if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port)); }

    /// <summary>
    /// Cancels first so the session can stop, awaits it with errors swallowed, and disposes the
    /// token source only once the session has finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel(); Stream.Dispose();
        try { await Completion.ConfigureAwait(false); } catch { }
        _lifetime.Dispose();
    }
}

/// <summary>
/// One end of an in-memory byte pipe: what one end writes, the other reads, carried as array chunks
/// over two bounded channels.
/// </summary>
internal sealed class RdpTunnelDuplexStream : Stream
{
    private readonly ChannelReader<byte[]> _input;
    private readonly ChannelWriter<byte[]> _output;
    /// <summary>
    /// Shared by both ends and the owning connection; disposing either end cancels it and so ends
    /// the other end's waits.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _token;
    /// <summary>
    /// Separate locks serialise readers and writers, since _current and _offset belong to reads and
    /// chunk order must hold within a write.
    /// </summary>
    private readonly SemaphoreSlim _read = new(1, 1), _write = new(1, 1);
    private byte[]? _current;
    private int _offset, _disposed;

    private RdpTunnelDuplexStream(ChannelReader<byte[]> input, ChannelWriter<byte[]> output, CancellationTokenSource lifetime)
    { _input = input; _output = output; _lifetime = lifetime; _token = lifetime.Token; }

    internal static (RdpTunnelDuplexStream Application, RdpTunnelDuplexStream Operator) Create(CancellationTokenSource lifetime)
    {
        // With writes split into chunks of at most 32 KiB, a channel of 8 holds at most 256 KiB
        // before a writer waits.
        var appToOp = Channel.CreateBounded<byte[]>(8);
        var opToApp = Channel.CreateBounded<byte[]>(8);
        // The application end reads what the operator end writes, and the reverse.
        return (new RdpTunnelDuplexStream(opToApp.Reader, appToOp.Writer, lifetime),
                new RdpTunnelDuplexStream(appToOp.Reader, opToApp.Writer, lifetime));
    }

    /// <summary>
    /// Once the peer drains the queued chunks, its reads return 0.
    /// </summary>
    internal void CompleteWriting() => _output.TryComplete();
    public override bool CanRead => _disposed == 0;
    public override bool CanWrite => _disposed == 0;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Flush() => ObjectDisposedException.ThrowIf(_disposed != 0, this);
    public override Task FlushAsync(CancellationToken cancellationToken) { Flush(); return Task.CompletedTask; }
    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    /// <summary>
    /// Returns 0 for an empty buffer or a completed, drained input; otherwise waits for one chunk
    /// and then drains chunks already queued without waiting. With 10- and 20-byte chunks queued
    /// and a 25-byte buffer, it copies 10, then 15, keeps the second chunk at offset 15 and returns
    /// 25.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_token, cancellationToken);
        await _read.WaitAsync(stop.Token).ConfigureAwait(false);
        try
        {
            if (buffer.Length == 0) return 0;
            if (_current is null)
            {
                if (!await _input.WaitToReadAsync(stop.Token).ConfigureAwait(false)) return 0;
                _current = await _input.ReadAsync(stop.Token).ConfigureAwait(false);
                _offset = 0;
            }
            var copied = 0;
            while (true)
            {
                var count = Math.Min(buffer.Length - copied, _current.Length - _offset);
                _current.AsMemory(_offset, count).CopyTo(buffer.Slice(copied));
                _offset += count; copied += count;
                if (_offset == _current.Length) _current = null;
                if (copied == buffer.Length || _current is not null || !_input.TryRead(out var next)) break;
                _current = next; _offset = 0;
            }
            return copied;
        }
        finally { _read.Release(); }
    }
    /// <summary>
    /// ToArray copies each slice so the caller can reuse its buffer at once; a 70 KiB write becomes
    /// chunks of 32, 32 and 6 KiB. A completed output channel surfaces as IOException.
    /// </summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_token, cancellationToken);
        await _write.WaitAsync(stop.Token).ConfigureAwait(false);
        try
        {
            while (!buffer.IsEmpty)
            {
                var count = Math.Min(buffer.Length, 32 * 1024);
                await _output.WriteAsync(buffer[..count].ToArray(), stop.Token).ConfigureAwait(false);
                buffer = buffer[count..];
            }
        }
        catch (ChannelClosedException ex) { throw new IOException("RDP tunnel write direction is closed.", ex); }
        finally { _write.Release(); }
    }

    /// <summary>
    /// Completes this end's output before cancelling the shared lifetime; the cancel tolerates a
    /// source its owner has already disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _output.TryComplete();
            try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        }
        base.Dispose(disposing);
    }
}

public static class RemoteInput
{
    /// <summary>
    /// Accepts codes 1–254; codes 33–40, 45, 46, 163 and 165 always get Extended even when the
    /// caller passes false, so Key(37, true, false) yields Down | Extended, while Key(65, false,
    /// false) yields no flags.
    /// </summary>
    public static ControlEvent Key(int virtualKey, bool down, bool extended)
    {
        if (virtualKey is < 1 or > 254) throw new ArgumentOutOfRangeException(nameof(virtualKey));
        var flags = down ? ControlEventFlags.Down : ControlEventFlags.None;
        if (!extended && virtualKey is 33 or 34 or 35 or 36 or 37 or 38 or 39 or 40 or 45 or 46 or 163 or 165)
            extended = true;
        if (extended) flags |= ControlEventFlags.Extended;
        return new ControlEvent(0, ControlEventKind.Key, flags, virtualKey, 0, 0);
    }
}

public static class RemoteWindowsPath
{
    /// <summary>
    /// Accepts only drive-rooted paths such as C:\, rejecting any later colon, any forward slash or
    /// control character, then collapses repeated backslashes and validates each name: C:\a\\b\
    /// becomes C:\a\b\, and C:\\ becomes C:\.
    /// </summary>
    public static string Normalize(string path)
    {
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.AsSpan(2).Contains(':') || path.Contains('/') || path.Any(char.IsControl))
            throw new ArgumentException("Invalid remote path.");
        var names = path[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        foreach (var name in names) ValidateName(name);
        // The trailing backslash survives only when a name remains, so a root is always exactly
        // three characters.
        return path[..3] + string.Join('\\', names) +
            (names.Length > 0 && path.EndsWith('\\') ? "\\" : "");
    }

    public static string FileName(string path)
    {
        // Trailing separators are dropped first, so C:\a\b\ gives b; a bare root trims to C: and
        // is returned whole as C:.
        var normalized = Normalize(path).TrimEnd('\\');
        var index = normalized.LastIndexOf('\\');
        return normalized[(index + 1)..];
    }

    public static string DirectoryName(string path)
    {
        var normalized = Normalize(path).TrimEnd('\\');
        var index = normalized.LastIndexOf('\\');
        // An index of 2 or less means the parent is the root: C:\a gives C:\, C:\a\b gives C:\a,
        // and C:\ gives C:\.
        return index <= 2 ? normalized[..2] + '\\' : normalized[..index];
    }

    public static string Combine(string directory, string name)
    {
        ValidateName(name);
        // Trimming first avoids a doubled separator: C:\ and x give C:\x.
        return Normalize(directory).TrimEnd('\\') + '\\' + name;
    }

    /// <summary>
    /// Rejects empty names, . and .., a trailing dot or space, separator, wildcard and other listed
    /// characters, control characters, and names starting with !UVNC in any case.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (name.Length == 0 || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ') ||
            name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0 || name.Any(char.IsControl) ||
            name.StartsWith("!UVNC", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid remote name.");
        // The device-name check uses the part before the first dot, ignoring case: nul.txt and
        // Com1 are rejected, while COM10 passes because its stem has five characters.
        var stem = name.Split('.', 2)[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]))
            throw new ArgumentException("Reserved remote name.");
    }
}
