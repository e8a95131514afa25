/*
 * Provides the two relay routes that a managed session can use to carry its already-sealed
 * datagrams. The UDP route wraps each datagram in a relay packet that is authenticated with its
 * channel's allocation key. The WebSocket route keeps one connection per channel and feeds
 * received messages into one shared bounded queue. Both routes are built from the broker's
 * per-channel relay credentials and implement the same route interface, so the session sends and
 * receives without knowing which carrier is underneath. The UDP route needs BindAsync before data
 * flows, and RefreshAsync sends Pings to keep it current; the WebSocket route starts its receive
 * pumps inside ConnectAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Carries the session's end-to-end sealed datagrams through the broker's UDP relay in JRR1
/// packets. Each channel has its own allocation, and every packet is tagged with that
/// allocation's key; the relay learns the source address from Bind and Ping.
/// </summary>
public sealed class ManagedRelayDatagramRoute : IManagedDatagramRoute
{
    /// <summary>
    /// Every packet is sent to this endpoint, and TryDecode drops any datagram whose source is not
    /// equal to it.
    /// </summary>
    private readonly IPEndPoint _relay;
    private readonly ManagedRelayParticipantRole _role;
    /// <summary>
    /// Holds one allocation id and authentication key per channel, filled in the constructor; a
    /// later credential for the same channel replaces the earlier one.
    /// </summary>
    private readonly Dictionary<ManagedRelayChannel, (byte[] AllocationId, byte[] Key)> _allocations = [];
    /// <summary>
    /// One counter is shared by all channels. Interlocked.Increment in Encode gives each packet a
    /// distinct, increasing sequence number even when sends race, starting at 1.
    /// </summary>
    private long _sequence;

    public ManagedRelayDatagramRoute(
        IReadOnlyList<ManagedRelayCredentials> credentials,
        IPEndPoint relay,
        ManagedRelayParticipantRole role)
    {
        _relay = relay;
        _role = role;
        // A malformed id or a key of the wrong length throws before the route exists, so every
        // stored key is exactly AuthenticationKeyLength bytes.
        foreach (ManagedRelayCredentials credential in credentials)
        {
            if (!ManagedRelayProtocol.TryDecodeAllocationId(credential.AllocationId, out byte[] allocationId))
                throw new InvalidDataException("Managed relay allocation ID is invalid.");
            byte[] key = Convert.FromBase64String(credential.AuthenticationKey);
            if (key.Length != ManagedRelayProtocol.AuthenticationKeyLength)
                throw new InvalidDataException("Managed relay authentication key is invalid.");
            _allocations[credential.Channel] = (allocationId, key);
        }
    }

    public async ValueTask SendAsync(UdpClient socket, ManagedRelayChannel channel, ReadOnlyMemory<byte> encryptedPayload, CancellationToken cancellationToken)
    {
        // ToArray copies the payload because Encode takes an array. A channel without an
        // allocation throws from Encode before anything is sent.
        byte[] packet = Encode(ManagedRelayPacketKind.Data, channel, encryptedPayload.ToArray());
        await socket.SendAsync(packet, _relay, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<ManagedRouteDatagram> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (true)
        {
            UdpReceiveResult result = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            // Only the relay's Data packets for one of this route's allocations reach the session;
            // acknowledgements of Bind and Ping and anything else are dropped.
            if (TryDecode(result, out ManagedRelayPacket? packet) && packet!.Kind == ManagedRelayPacketKind.Data)
                return new ManagedRouteDatagram(packet.Channel, packet.Payload, null);
        }
    }

    public async ValueTask RefreshAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        // Sends one Ping per allocation so the relay keeps this socket's current source address.
        // ReceiveAsync drops the replies because they are not Data packets.
        foreach (ManagedRelayChannel channel in _allocations.Keys)
            await socket.SendAsync(Encode(ManagedRelayPacketKind.Ping, channel, []), _relay, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds every allocation to this socket's address. Bind is repeated every 250 ms until the
    /// relay has acknowledged each channel, and a missing acknowledgement ends in a timeout.
    /// </summary>
    public async Task BindAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        HashSet<ManagedRelayChannel> unbound = [.. _allocations.Keys];
        // Runs at most 8 rounds of 250 ms, so a missing acknowledgement fails after about 2 s.
        // Each round resends Bind only for the channels that are still unacknowledged.
        for (int attempt = 0; attempt < 8 && unbound.Count > 0; attempt++)
        {
            foreach (ManagedRelayChannel channel in unbound)
                await socket.SendAsync(Encode(ManagedRelayPacketKind.Bind, channel, []), _relay, cancellationToken).ConfigureAwait(false);
            using CancellationTokenSource round = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            round.CancelAfter(TimeSpan.FromMilliseconds(250));
            // The round's timer ends the inner loop by cancellation. The filter below swallows
            // that only while the caller's token is not cancelled, so cancellation by the caller
            // still propagates.
            try
            {
                // Reads until every channel is acknowledged or the round times out. Packets read
                // here that are not acknowledgements, Data included, are discarded.
                while (unbound.Count > 0)
                {
                    UdpReceiveResult result = await socket.ReceiveAsync(round.Token).ConfigureAwait(false);
                    if (TryDecode(result, out ManagedRelayPacket? packet) && packet!.Kind == ManagedRelayPacketKind.Acknowledgement)
                        unbound.Remove(packet.Channel);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
        if (unbound.Count > 0) throw new TimeoutException("Managed relay did not acknowledge the bind.");
    }

    private byte[] Encode(ManagedRelayPacketKind kind, ManagedRelayChannel channel, byte[] payload)
    {
        if (!_allocations.TryGetValue(channel, out var allocation))
            throw new InvalidOperationException("Managed relay channel has no allocation.");
        return ManagedRelayProtocol.Encode(
            new ManagedRelayPacket(kind, channel, _role, allocation.AllocationId, (ulong)Interlocked.Increment(ref _sequence), payload),
            allocation.Key);
    }

    private bool TryDecode(UdpReceiveResult result, out ManagedRelayPacket? packet)
    {
        packet = null;
        // Each allocation's key is tried in turn. A packet counts only if it authenticates under
        // that key and names that same channel and allocation id, so a packet valid for one
        // channel can't pass as another channel's. With N allocations, a datagram costs up to N
        // decode attempts.
        if (!result.RemoteEndPoint.Equals(_relay)) return false;
        foreach (var (channel, allocation) in _allocations)
        {
            if (ManagedRelayProtocol.TryDecode(result.Buffer, allocation.Key, out packet) &&
                packet!.Channel == channel &&
                packet.AllocationId.AsSpan().SequenceEqual(allocation.AllocationId))
                return true;
        }
        // Clears a packet that decoded but named a different channel or allocation id, so it does
        // not leak out through the out parameter.
        packet = null;
        return false;
    }

    public void Dispose()
    {
        // Zeroes the keys in place, after which the route can no longer encode or authenticate
        // packets.
        foreach (var (_, key) in _allocations.Values) CryptographicOperations.ZeroMemory(key);
    }
}

/// <summary>
/// Carries the session's sealed datagrams through the broker's WebSocket relay, one binary
/// message per datagram on one socket per channel allocation. The UDP socket is not used.
/// </summary>
public sealed class ManagedRelayWebSocketRoute : IManagedDatagramRoute
{
    /// <summary>
    /// Holds one client socket per channel, plus a single-slot semaphore that serializes sends on
    /// that socket.
    /// </summary>
    private readonly Dictionary<ManagedRelayChannel, (ClientWebSocket Socket, SemaphoreSlim Gate)> _sockets = [];
    /// <summary>
    /// Every pump writes into this queue, which holds at most 256 entries. A pump facing a full
    /// queue waits, which also stops it reading its socket. A null entry marks a closed socket.
    /// </summary>
    private readonly Channel<ManagedRouteDatagram?> _received = Channel.CreateBounded<ManagedRouteDatagram?>(256);
    /// <summary>
    /// Cancelling this token during Dispose ends pending receives and queue writes in every pump.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<Task> _pumps = [];

    private ManagedRelayWebSocketRoute()
    {
    }

    public static async Task<ManagedRelayWebSocketRoute> ConnectAsync(
        IReadOnlyList<ManagedRelayCredentials> credentials,
        bool allowUntrustedLanCertificate,
        CancellationToken cancellationToken)
    {
        ManagedRelayWebSocketRoute route = new();
        // If any step fails, such as the connect for the second channel, the route is disposed
        // before the exception is rethrown, which aborts every socket already created.
        try
        {
            foreach (ManagedRelayCredentials credential in credentials)
            {
                // Uses the first entry of the endpoint list. The single endpoint field is used
                // only when the list is null or empty, and having neither throws.
                string endpoint = credential.FallbackWebSocketEndpoints is { Count: > 0 } endpoints
                    ? endpoints[0]
                    : credential.FallbackWebSocketEndpoint ?? throw new InvalidDataException("Managed relay has no WebSocket endpoint.");
                Uri uri = new(endpoint);
                LanTestCertificatePolicy.EnsureEndpointAllowed(uri, allowUntrustedLanCertificate);
                ClientWebSocket socket = new();
                // The socket is registered before it connects, so Dispose in the catch also aborts
                // a socket whose connect failed.
                route._sockets[credential.Channel] = (socket, new SemaphoreSlim(1, 1));
                socket.Options.RemoteCertificateValidationCallback = LanTestCertificatePolicy.Create(uri, allowUntrustedLanCertificate);
                // The allocation key authenticates the upgrade, as it does the peer lookup.
                socket.Options.SetRequestHeader("X-SolvoVex-Relay-Key", credential.AuthenticationKey);
                await socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            // Pumps start only after every channel has connected, so no pump runs on a route that
            // ConnectAsync ends up disposing.
            foreach (var (channel, entry) in route._sockets)
                route._pumps.Add(route.PumpAsync(channel, entry.Socket));
            return route;
        }
        catch
        {
            route.Dispose();
            throw;
        }
    }

    public async ValueTask SendAsync(UdpClient socket, ManagedRelayChannel channel, ReadOnlyMemory<byte> encryptedPayload, CancellationToken cancellationToken)
    {
        if (!_sockets.TryGetValue(channel, out var entry)) throw new InvalidOperationException("Managed relay channel has no allocation.");
        // A WebSocket allows one send at a time.
        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Passing endOfMessage true sends each datagram as one complete binary message, which
        // matches the pump's rule of one datagram per message.
        try { await entry.Socket.SendAsync(encryptedPayload, WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false); }
        finally { entry.Gate.Release(); }
    }

    /// <summary>Null once any channel's socket has closed, which ends the session.</summary>
    public async ValueTask<ManagedRouteDatagram> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken)
        => (await _received.Reader.ReadAsync(cancellationToken).ConfigureAwait(false))!;

    private async Task PumpAsync(ManagedRelayChannel channel, ClientWebSocket socket)
    {
        // The 64 KiB buffer is reused for every message this pump reads.
        byte[] buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                int length = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    // This is reached only when the previous read filled the buffer exactly
                    // without ending the message. For example, after 65536 bytes with EndOfMessage
                    // false, the next pass throws and the pump ends.
                    if (length == buffer.Length) throw new InvalidDataException("Managed relay message too large.");
                    result = await socket.ReceiveAsync(buffer.AsMemory(length), _stopping.Token).ConfigureAwait(false);
                    length += result.Count;
                } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                // A Close message ends the pump. Text messages and empty binary messages are
                // skipped.
                if (result.MessageType == WebSocketMessageType.Close) break;
                // ToArray copies the message out, because the next receive overwrites the buffer.
                if (result.MessageType == WebSocketMessageType.Binary && length > 0)
                    await _received.Writer.WriteAsync(new ManagedRouteDatagram(channel, buffer.AsSpan(0, length).ToArray()), _stopping.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidDataException
            or ObjectDisposedException or ChannelClosedException)
        {
        }
        // However the pump ended (a close, one of the listed errors, or Dispose), it queues a null
        // so ReceiveAsync returns null. TryWrite fails silently if the queue is full or already
        // completed.
        _received.Writer.TryWrite(null);
    }

    public void Dispose()
    {
        // Cancel throws ObjectDisposedException only after an earlier Dispose has disposed
        // _stopping, so a second call returns here without doing anything.
        try { _stopping.Cancel(); } catch (ObjectDisposedException) { return; }
        foreach (var (socket, gate) in _sockets.Values)
        {
            // Abort drops the connection without a close handshake, which makes the pumps' pending
            // receives fail.
            socket.Abort();
            socket.Dispose();
        }
        // After the writer is completed, a pump's write throws ChannelClosedException, which the
        // pump's catch filter absorbs.
        _received.Writer.TryComplete();
        _stopping.Dispose();
    }
}
