/*
 * Sends and receives framed binary packets over a single WebSocket transport. Connection,
 * clipboard text, file streams, JSON messages and raw payloads all pass through one private send
 * method that serializes writes and stamps sequence numbers. Each public operation enters the
 * shared socket lifetime and works with a token obtained from it. A file goes out as FileStart,
 * then FileChunk packets, then FileEnd with a digest, and a failure anywhere in between triggers a
 * FileCancel. Receiving reassembles fragmented WebSocket messages into packets and hands them to a
 * callback one at a time.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed class DataSocketClient : IAsyncDisposable
{
    /// <summary>
    /// Owns the transport: every operation below enters it and takes its cancellation token from
    /// it, and disposal goes through it as well.
    /// </summary>
    private readonly AbortableSocketLifetime _lifetime;
    /// <summary>
    /// Admits one send at a time, so each packet is written whole and in the order its sequence
    /// number was assigned.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Last sequence number handed out; it is 0 until the first send, which stamps 1.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// Builds the default WebSocket transport and passes the flag straight to it.
    /// </summary>
    public DataSocketClient(bool allowUntrustedLanCertificate)
        : this(new ClientWebSocketTransport(allowUntrustedLanCertificate))
    {
    }

    internal DataSocketClient(IDesktopWebSocketTransport transport)
    {
        _lifetime = new AbortableSocketLifetime(transport);
    }

    public async Task ConnectAsync(Uri endpoint, LeaseCredentials lease, CancellationToken ct)
    {
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        // The lease reaches the transport only through this call, which is made before the
        // connection attempt.
        _lifetime.Transport.Configure(endpoint, lease);
        CoreDiagnostics.Event("data_socket", "connect_started");
        try
        {
            await _lifetime.Transport.ConnectAsync(endpoint, linked.Token).ConfigureAwait(false);
            CoreDiagnostics.Event("data_socket", "connected", ("state", _lifetime.Transport.State));
        }
        catch (Exception exception)
        {
            // A failure is logged together with whether the linked token was cancelled, then
            // rethrown unchanged.
            CoreDiagnostics.Exception("data_socket", "connect_failed", exception, ("cancelled", linked.IsCancellationRequested));
            throw;
        }
    }

    public Task SendClipboardAsync(string text, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(text);
        // The limit counts UTF-8 bytes, not characters: 1000 characters that each take 3 bytes in
        // UTF-8 count as 3000.
        if (payload.Length > DataPacket.MaxClipboardBytes || payload.Length == 0)
        {
            throw new InvalidDataException("Zwischenablage ist leer oder größer als 1 MiB.");
        }
        // Each clipboard packet gets a fresh random id; the 0 sequence is replaced when the packet
        // is sent.
        return SendAsync(new DataPacket(0, DataMessageKind.ClipboardText, Guid.NewGuid(), payload), ct);
    }

    public async Task SendStreamAsync(
        Stream source,
        FileTransferMetadata metadata,
        Guid transferId,
        Action<long, long>? progress,
        CancellationToken ct)
    {
        // Zero-length and over-limit files are refused before anything is sent, so no FileStart
        // goes out for them.
        if (metadata.Length <= 0 || metadata.Length > DataPacket.MaxFileBytes)
        {
            throw new InvalidDataException("Invalid transfer length.");
        }

        // FileStart carries the metadata as JSON under the caller's transfer id, which the chunks,
        // FileEnd and FileCancel reuse.
        await SendAsync(
            new DataPacket(
                0,
                DataMessageKind.FileStart,
                transferId,
                JsonSerializer.SerializeToUtf8Bytes(metadata)),
            ct).ConfigureAwait(false);
        try
        {
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Files go out in 64 KiB chunks. A 100 KiB file becomes two FileChunk packets of 65536
            // and 36864 bytes.
            var buffer = new byte[DataPacket.MaxChunkBytes];
            var sent = 0L;
            while (true)
            {
                var count = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }
                // Catches a stream longer than declared: with metadata.Length 100 and 96 bytes
                // already sent, a read of 8 bytes throws before those bytes are hashed or sent.
                if (count > metadata.Length - sent)
                {
                    throw new InvalidDataException("Transfer length changed.");
                }
                digest.AppendData(buffer, 0, count);
                // The chunk is copied out of the buffer because the next read overwrites it.
                await SendAsync(
                    new DataPacket(0, DataMessageKind.FileChunk, transferId, buffer.AsSpan(0, count).ToArray()),
                    ct).ConfigureAwait(false);
                sent += count;
                // Progress is reported after each chunk is sent, as bytes sent so far and the
                // declared total.
                progress?.Invoke(sent, metadata.Length);
            }
            // A source that ends early is also rejected, so FileEnd only follows exactly
            // metadata.Length bytes.
            if (sent != metadata.Length)
            {
                throw new EndOfStreamException("Transfer length changed.");
            }
            // The FileEnd payload is the 32-byte SHA-256 of exactly the bytes sent.
            await SendAsync(
                new DataPacket(0, DataMessageKind.FileEnd, transferId, digest.GetHashAndReset()),
                ct).ConfigureAwait(false);
        }
        catch
        {
            // The cancel notice gets its own two-second token instead of ct, which may already be
            // cancelled; any error while sending it is swallowed so the original exception is the
            // one rethrown.
            using var cancelBudget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await SendAsync(
                    new DataPacket(0, DataMessageKind.FileCancel, transferId, Array.Empty<byte>()),
                    cancelBudget.Token).ConfigureAwait(false);
            }
            catch
            {
            }
            throw;
        }
    }

    public Task SendJsonAsync<T>(DataMessageKind kind, Guid requestId, T value, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        return SendAsync(new DataPacket(0, kind, requestId, payload), ct);
    }

    public Task SendPacketAsync(DataMessageKind kind, Guid id, byte[] payload, CancellationToken ct)
    {
        return SendAsync(new DataPacket(0, kind, id, payload), ct);
    }

    private async Task SendAsync(DataPacket packet, CancellationToken ct)
    {
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        ct = linked.Token;
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Stamping happens inside the gate, so sequence numbers rise in the order packets
            // reach the transport, each sent as one complete binary message.
            var stamped = packet with { Sequence = Interlocked.Increment(ref _sequence) };
            await _lifetime.Transport
                .SendAsync(stamped.Encode(), WebSocketMessageType.Binary, true, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async Task ReceiveAsync(Func<DataPacket, Task> callback, CancellationToken ct)
    {
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        ct = linked.Token;
        // Fragments of up to 64 KiB are read at a time and collected until EndOfMessage.
        var buffer = new byte[64 * 1024];
        while (_lifetime.Transport.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            await using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                var received = await _lifetime.Transport
                    .ReceiveAsync(buffer, ct)
                    .ConfigureAwait(false);
                result = new WebSocketReceiveResult(received.Count, received.MessageType, received.EndOfMessage);
                // A close frame ends receiving normally, even partway through a message, and drops
                // any partial data.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    CoreDiagnostics.Warning("data_socket", "close_received");
                    return;
                }
                // Text frames, and messages that would grow past MaxPacketLength, are rejected
                // before the fragment is buffered.
                if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > DataPacket.MaxPacketLength)
                {
                    throw new InvalidDataException("Invalid data packet.");
                }
                await message
                    .WriteAsync(buffer.AsMemory(0, result.Count), ct)
                    .ConfigureAwait(false);
            }
            while (!result.EndOfMessage);
            if (!DataPacket.TryDecode(message.ToArray(), out var packet) || packet is null)
            {
                throw new InvalidDataException("Invalid data packet.");
            }
            // The callback is awaited before the next message is read, so packets are handled one
            // at a time in arrival order.
            await callback(packet).ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        CoreDiagnostics.Event("data_socket", "dispose", ("state", _lifetime.Transport.State));
        // The semaphore is not disposed here; its disposal is handed to the lifetime along with
        // the abort, and the method completes synchronously.
        _lifetime.AbortAndDisposeDeferred(() => _sendGate.Dispose());
        return ValueTask.CompletedTask;
    }
}
