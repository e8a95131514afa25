/*
 * Adapts a connected TcpClient to the managed datagram route contract: each send is written as one
 * length-prefixed frame, and each receive returns one frame as a datagram. A single-slot semaphore
 * serializes sends, so concurrent callers cannot interleave header and payload bytes on the shared
 * stream. Receives are not gated and read the stream directly. Dispose closes and releases the
 * client and the semaphore once.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Bidirectionally carries opaque managed frames on the completed direct TCP stream.
/// This is a managed-transport substrate only; it has no framebuffer, input, clipboard or audio semantics.
/// </summary>
public sealed class ManagedDirectTcpRoute : IManagedDatagramRoute, IDisposable
{
    /// <summary>
    /// Serves as the initial inner length, the maximum inner length and the read limit, so both
    /// directions accept frames of 1 to 1452 bytes.
    /// </summary>
    private const int MaximumFrameLength = 1452;
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private int _disposed;

    public ManagedDirectTcpRoute(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public int InitialInnerDatagramLength => MaximumFrameLength;
    public int MaximumInnerDatagramLength => MaximumFrameLength;

    public async ValueTask SendAsync(
        UdpClient socket,
        ManagedRelayChannel channel,
        ReadOnlyMemory<byte> encryptedPayload,
        CancellationToken cancellationToken)
    {
        if (encryptedPayload.Length is <= 0 or > MaximumFrameLength)
            throw new InvalidDataException("Invalid managed direct TCP frame.");
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await ManagedDirectTcpFraming.WriteAsync(_stream, encryptedPayload, cancellationToken).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    public async ValueTask<ManagedRouteDatagram?> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        var frame = await ManagedDirectTcpFraming.ReadAsync(_stream, MaximumFrameLength, cancellationToken).ConfigureAwait(false);
        if (frame is null) return null;
        // A frame shorter than 45 bytes, or whose byte at index 5 is not a defined
        // ManagedRelayChannel value, is zeroed and rejected. Otherwise that byte becomes the
        // datagram's channel and the whole frame is passed on.
        if (frame.Length < 45 || !Enum.IsDefined((ManagedRelayChannel)frame[5]))
        {
            CryptographicOperations.ZeroMemory(frame);
            throw new InvalidDataException("Invalid managed direct TCP frame.");
        }

        return new ManagedRouteDatagram((ManagedRelayChannel)frame[5], frame, null);
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes a repeated or concurrent Dispose return at once, so resources
        // are released only once; exceptions from Close are swallowed so that disposal still
        // finishes.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _client.Close(); } catch { }
        _client.Dispose();
        _sendGate.Dispose();
    }
}
