/*
 * Carries encrypted datagrams over UDP through a route, including a direct peer route that follows
 * the peer's latest address. SendAsync targets only the current peer until RefreshAsync or
 * UpdateCandidates sets a probe flag; the next send then also goes to each stored candidate of the
 * socket's family. DiscoverReflexiveAsync publishes a STUN transaction under the lock, so the
 * ReceiveAsync loop on the same socket can complete it.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public interface IManagedDatagramRoute : IDisposable
{
    /// <summary>
    /// These defaults apply to routes that do not override them; because the maximum equals the
    /// initial length, such routes report no room above 1182.
    /// </summary>
    int InitialInnerDatagramLength => 1182;
    int MaximumInnerDatagramLength => InitialInnerDatagramLength;
    ValueTask SendAsync(UdpClient socket, ManagedRelayChannel channel, ReadOnlyMemory<byte> encryptedPayload, CancellationToken cancellationToken);
    ValueTask<ManagedRouteDatagram> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken);
    ValueTask RefreshAsync(UdpClient socket, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    void OnAuthenticatedReceive(ManagedRouteDatagram datagram) { }
}

public sealed record ManagedRouteDatagram(ManagedRelayChannel Channel, byte[] Payload, IPEndPoint? Source = null);

public sealed class ManagedDirectDatagramRoute(IPEndPoint peer, IEnumerable<IPEndPoint>? candidates = null) : IManagedDatagramRoute
{
    private readonly object _sync = new();
    /// <summary>
    /// The collection initializer adds the peer after the given candidates, so the set holds the
    /// peer even when the candidates list omits it.
    /// </summary>
    private readonly HashSet<IPEndPoint> _candidates = new(candidates ?? [peer]) { peer };
    private IPEndPoint _peer = peer;
    private int _probeCandidates;
    private byte[]? _stunTransaction;
    private TaskCompletionSource<IPEndPoint>? _stunResponse;
    public int InitialInnerDatagramLength => 1232;
    public int MaximumInnerDatagramLength => 1452;

    public async ValueTask SendAsync(UdpClient socket, ManagedRelayChannel channel, ReadOnlyMemory<byte> encryptedPayload, CancellationToken cancellationToken)
    {
        IPEndPoint[] targets;
        lock (_sync)
            targets = Interlocked.Exchange(ref _probeCandidates, 0) != 0
                ? [_peer, .. _candidates.Where(candidate => candidate.AddressFamily == socket.Client.AddressFamily && !candidate.Equals(_peer))]
                : [_peer];
        var sent = false;
        SocketException? failure = null;
        foreach (var destination in targets)
            try { await socket.SendAsync(encryptedPayload, destination, cancellationToken).ConfigureAwait(false); sent = true; }
            catch (SocketException error) { failure ??= error; }
        // A send counts as done if any target accepted it. The first socket error is rethrown with
        // its original stack only when every target failed.
        if (!sent && failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public async ValueTask<ManagedRouteDatagram> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            byte[]? transaction;
            TaskCompletionSource<IPEndPoint>? pending;
            lock (_sync)
            {
                transaction = _stunTransaction;
                pending = _stunResponse;
            }
            if (transaction is not null && pending is not null && StunBindingProtocol.TryParseResponse(result.Buffer, transaction, out var mapped) && mapped is not null)
                pending.TrySetResult(mapped);
            else if (result.Buffer.Length >= 6 && Enum.IsDefined((ManagedRelayChannel)result.Buffer[5]))
                return new((ManagedRelayChannel)result.Buffer[5], result.Buffer, result.RemoteEndPoint);
        }
        // This is reached only when cancellation stops the loop between reads, so callers can get
        // null despite the non-nullable return type.
        return null!;
    }

    public void Dispose() { }

    public void OnAuthenticatedReceive(ManagedRouteDatagram datagram)
    {
        if (datagram.Source is null) return;
        lock (_sync)
        {
            _peer = datagram.Source;
            // The source becomes the peer even when the set already has 32 entries; it is just not
            // stored as a candidate.
            if (_candidates.Count < 32) _candidates.Add(datagram.Source);
        }
    }

    public ValueTask RefreshAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        Interlocked.Exchange(ref _probeCandidates, 1);
        return ValueTask.CompletedTask;
    }

    public void UpdateCandidates(IEnumerable<IPEndPoint> candidates)
    {
        lock (_sync)
        {
            foreach (var candidate in candidates.Where(candidate => candidate.AddressFamily == _peer.AddressFamily).Take(32))
                if (_candidates.Count < 32)
                    _candidates.Add(candidate);
        }
        Interlocked.Exchange(ref _probeCandidates, 1);
    }

    public async Task<IPEndPoint?> DiscoverReflexiveAsync(UdpClient socket, IEnumerable<IPEndPoint> stunEndpoints, CancellationToken cancellationToken)
    {
        // At most eight distinct servers of the socket's family are tried in turn, each with a 600
        // ms wait. A timeout moves on to the next server, and null means none answered.
        foreach (var endpoint in stunEndpoints.Where(endpoint => endpoint.AddressFamily == socket.Client.AddressFamily).Distinct().Take(8))
        {
            var request = StunBindingProtocol.CreateRequest(out var transaction);
            var pending = new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                _stunTransaction = transaction;
                _stunResponse = pending;
            }
            try
            {
                await socket.SendAsync(request, endpoint, cancellationToken).ConfigureAwait(false);
                return await pending.Task.WaitAsync(TimeSpan.FromMilliseconds(600), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException) { }
            finally
            {
                lock (_sync)
                    if (ReferenceEquals(_stunResponse, pending)) { _stunTransaction = null; _stunResponse = null; }
                CryptographicOperations.ZeroMemory(transaction);
                CryptographicOperations.ZeroMemory(request);
            }
        }
        return null;
    }
}
