// Stand-in for the broker's managed relay, loopback only: one UDP port on 127.0.0.1 that answers
// STUN binding requests (RFC 5389, XOR-MAPPED-ADDRESS) and relays JRR1 datagrams, and the
// WebSocket relay ws/managed-relay/{allocationId}. Each channel of a session has one allocation
// per role; what one role sends on an allocation reaches the other role's allocation of the same
// session and channel, over UDP or WebSocket, whichever that end has bound. Payloads are the
// clients' end-to-end sealed datagrams and are forwarded unread.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

sealed class ManagedRelayService : IDisposable
{
    const uint RelayMagic = 0x4A525231;
    const uint StunCookie = 0x2112A442;
    readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly CancellationTokenSource _stopping = new();
    readonly object _gate = new();
    readonly Dictionary<string, RelayAllocation> _allocations = new(StringComparer.Ordinal);
    readonly Task _loop;

    public ManagedRelayService() => _loop = ReceiveLoopAsync();

    /// <summary>The relay's and STUN's datagram endpoint, e.g. udp://127.0.0.1:40000.</summary>
    public string DatagramEndpoint => $"udp://127.0.0.1:{((IPEndPoint)_socket.Client.LocalEndPoint!).Port}";

    /// <summary>Creates the allocation of a role on a session's channel, or updates its key and handshake.</summary>
    public (RelayAllocation Own, RelayAllocation? Peer) Open(string sessionId, ManagedRelayOpenRequest body,
        ManagedRelayParticipantRole role)
    {
        lock (_gate)
        {
            var own = Find(sessionId, body.Channel, role);
            if (own is null)
            {
                own = new RelayAllocation(sessionId, body.Channel, role);
                _allocations[own.IdText] = own;
            }
            own.PublicKey = body.KeyExchangePublicKey;
            own.AuthVersion = body.AuthVersion;
            own.Handshake = body.Handshake ?? own.Handshake;
            return (own, Find(sessionId, body.Channel, Other(role)));
        }
    }

    /// <summary>The peer of an allocation, when the caller presents that allocation's key.</summary>
    public bool TryGetPeer(string sessionId, string allocationId, string? key, out RelayAllocation? peer)
    {
        peer = null;
        lock (_gate)
        {
            if (!_allocations.TryGetValue(allocationId, out var own) || own.SessionId != sessionId || !own.KeyMatches(key))
                return false;
            peer = Find(sessionId, own.Channel, Other(own.Role));
            return true;
        }
    }

    public void Remove(string sessionId, ManagedRelayParticipantRole role)
    {
        RelayAllocation[] removed;
        lock (_gate)
        {
            removed = _allocations.Values.Where(x => x.SessionId == sessionId && x.Role == role).ToArray();
            foreach (var allocation in removed) _allocations.Remove(allocation.IdText);
        }
        foreach (var allocation in removed) allocation.Socket?.Abort();
    }

    public async Task RunWebSocketAsync(HttpContext context, string allocationId)
    {
        RelayAllocation? own;
        lock (_gate)
            own = _allocations.TryGetValue(allocationId, out var found) &&
                found.KeyMatches(context.Request.Headers["X-SolvoVex-Relay-Key"]) ? found : null;
        if (!context.WebSockets.IsWebSocketRequest || own is null)
        {
            context.Response.StatusCode = own is null ? StatusCodes.Status401Unauthorized : StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        lock (_gate) own.Socket = socket;
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var length = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    if (length == buffer.Length) return;
                    result = await socket.ReceiveAsync(buffer.AsMemory(length), _stopping.Token).ConfigureAwait(false);
                    length += result.Count;
                } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary && length > 0)
                    await ForwardAsync(own, buffer.AsMemory(0, length)).ConfigureAwait(false);
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException)
        {
        }
        finally
        {
            lock (_gate)
                if (own.Socket == socket) own.Socket = null;
        }
    }

    async Task ReceiveLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _socket.ReceiveAsync(_stopping.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            try { await HandleAsync(received.Buffer, received.RemoteEndPoint).ConfigureAwait(false); }
            catch (Exception exception) when (exception is SocketException or WebSocketException or InvalidDataException
                or ObjectDisposedException or IOException) { }
        }
    }

    async Task HandleAsync(byte[] datagram, IPEndPoint source)
    {
        if (IsStunBindingRequest(datagram))
        {
            await _socket.SendAsync(StunBindingResponse(datagram, source), source).ConfigureAwait(false);
            return;
        }
        if (datagram.Length < 50 || BinaryPrimitives.ReadUInt32BigEndian(datagram) != RelayMagic) return;
        RelayAllocation? own;
        lock (_gate)
            own = _allocations.GetValueOrDefault(ManagedRelayProtocol.EncodeAllocationId(datagram.AsSpan(8, ManagedRelayProtocol.AllocationIdLength)));
        if (own is null || !ManagedRelayProtocol.TryDecode(datagram, own.Key, out var packet) ||
            packet!.Channel != own.Channel || packet.Role != own.Role)
            return;
        switch (packet.Kind)
        {
            case ManagedRelayPacketKind.Bind or ManagedRelayPacketKind.Ping:
                lock (_gate) own.Udp = source;
                await _socket.SendAsync(ManagedRelayProtocol.Encode(new ManagedRelayPacket(ManagedRelayPacketKind.Acknowledgement,
                    own.Channel, own.Role, own.Id, packet.Sequence, []), own.Key), source).ConfigureAwait(false);
                break;
            case ManagedRelayPacketKind.Data:
                bool bound;
                lock (_gate) bound = source.Equals(own.Udp);
                if (bound) await ForwardAsync(own, packet.Payload).ConfigureAwait(false);
                break;
        }
    }

    async Task ForwardAsync(RelayAllocation from, ReadOnlyMemory<byte> payload)
    {
        RelayAllocation? peer;
        WebSocket? socket;
        IPEndPoint? endpoint;
        lock (_gate)
        {
            peer = Find(from.SessionId, from.Channel, Other(from.Role));
            socket = peer?.Socket;
            endpoint = peer?.Udp;
        }
        if (peer is null) return;
        if (socket is not null)
        {
            await peer.Send.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(payload, WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false); }
            finally { peer.Send.Release(); }
        }
        else if (endpoint is not null && payload.Length <= ManagedRelayProtocol.MaximumPayloadLength)
        {
            var packet = ManagedRelayProtocol.Encode(new ManagedRelayPacket(ManagedRelayPacketKind.Data, peer.Channel,
                from.Role, peer.Id, (ulong)Interlocked.Increment(ref peer.Sequence), payload.ToArray()), peer.Key);
            await _socket.SendAsync(packet, endpoint).ConfigureAwait(false);
        }
    }

    RelayAllocation? Find(string sessionId, ManagedRelayChannel channel, ManagedRelayParticipantRole role) =>
        _allocations.Values.FirstOrDefault(x => x.SessionId == sessionId && x.Channel == channel && x.Role == role);

    static ManagedRelayParticipantRole Other(ManagedRelayParticipantRole role) =>
        role == ManagedRelayParticipantRole.Host ? ManagedRelayParticipantRole.Operator : ManagedRelayParticipantRole.Host;

    static bool IsStunBindingRequest(byte[] datagram) =>
        datagram.Length >= 20 && BinaryPrimitives.ReadUInt16BigEndian(datagram) == 0x0001 &&
        BinaryPrimitives.ReadUInt16BigEndian(datagram.AsSpan(2)) == datagram.Length - 20 &&
        BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(4)) == StunCookie;

    /// <summary>A binding success with one XOR-MAPPED-ADDRESS (IPv4) carrying the request's source.</summary>
    static byte[] StunBindingResponse(byte[] request, IPEndPoint source)
    {
        var response = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(response, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2), 12);
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(4), StunCookie);
        request.AsSpan(8, 12).CopyTo(response.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(22), 8);
        response[25] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(26), (ushort)(source.Port ^ (int)(StunCookie >> 16)));
        var address = source.Address.MapToIPv4().GetAddressBytes();
        BinaryPrimitives.WriteUInt32BigEndian(response.AsSpan(28), BinaryPrimitives.ReadUInt32BigEndian(address) ^ StunCookie);
        return response;
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _socket.Dispose();
        lock (_gate)
            foreach (var allocation in _allocations.Values) allocation.Socket?.Abort();
    }

    public sealed class RelayAllocation(string sessionId, ManagedRelayChannel channel, ManagedRelayParticipantRole role)
    {
        public string SessionId { get; } = sessionId;
        public ManagedRelayChannel Channel { get; } = channel;
        public ManagedRelayParticipantRole Role { get; } = role;
        public byte[] Id { get; } = RandomNumberGenerator.GetBytes(ManagedRelayProtocol.AllocationIdLength);
        public string IdText => ManagedRelayProtocol.EncodeAllocationId(Id);
        public byte[] Key { get; } = RandomNumberGenerator.GetBytes(ManagedRelayProtocol.AuthenticationKeyLength);
        public string KeyText => Convert.ToBase64String(Key);
        public string PublicKey { get; set; } = "";
        public int AuthVersion { get; set; } = 1;
        public ManagedHandshakeProof? Handshake { get; set; }
        public IPEndPoint? Udp { get; set; }
        public WebSocket? Socket { get; set; }
        public SemaphoreSlim Send { get; } = new(1, 1);
        public long Sequence;

        public bool KeyMatches(string? presented) =>
            presented is not null &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(KeyText));
    }
}
