/*
 * Runs two managed UDP sessions over loopback. Each sends through a recording route that keeps a
 * copy of every outgoing datagram and can drop every n-th Control datagram. The loss test drops
 * Control datagrams and expects all messages to arrive in order with no plaintext visible in any
 * recorded datagram. The replay test takes a recorded datagram and sends it again straight from
 * A's socket. It then expects B's next message to be the new one.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Tests;

public sealed class ManagedTransportLossTests
{
    [Fact]
    public async Task ManagedTransport_LossyRouteDeliversInOrderAndSealed()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // dropEvery 5 drops the 5th, 10th, … Control datagram on each route.
        await using var pair = await ManagedTransportPair.CreateAsync(dropEvery: 5);
        // Each message starts with a marker that the test later searches for in the recorded
        // datagrams, followed by 2500 filler bytes.
        var messages = Enumerable.Range(0, 6)
            .Select(i => Encoding.ASCII.GetBytes($"managed-plaintext-{i}-" + new string('x', 2500))).ToArray();

        // Receiving runs on its own task, started before any send, and reads exactly as many
        // messages as are sent, in order.
        var receiving = Task.Run(async () =>
        {
            var received = new List<byte[]>();
            foreach (var _ in messages)
                received.Add(await ManagedTransportTests.ReceiveMessageAsync(pair.B.ControlTransport, timeout.Token));
            return received;
        });
        foreach (var message in messages)
            await pair.A.ControlTransport.SendAsync(message, WebSocketMessageType.Binary, true, timeout.Token);

        Assert.Equal(messages, await receiving.WaitAsync(timeout.Token));
        // Sent also holds the dropped datagrams, so every datagram that went through a route is
        // checked for the marker.
        Assert.DoesNotContain(pair.RouteA.Sent.Concat(pair.RouteB.Sent),
            datagram => datagram.AsSpan().IndexOf("managed-plaintext"u8) >= 0);
    }

    [Fact]
    public async Task ManagedTransport_ReplayedDatagramIsDropped()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var pair = await ManagedTransportPair.CreateAsync(dropEvery: 0);
        byte[] first = [1, 2, 3], second = [4, 5, 6];

        // The receive is started before the send so the first message cannot be missed.
        var receiving = ManagedTransportTests.ReceiveMessageAsync(pair.B.ControlTransport, timeout.Token);
        await pair.A.ControlTransport.SendAsync(first, WebSocketMessageType.Binary, true, timeout.Token);
        Assert.Equal(first, await receiving.WaitAsync(timeout.Token));
        // Takes the first datagram route A recorded, without removing it from the queue.
        Assert.True(pair.RouteA.Sent.TryPeek(out var captured));
        // Sends the captured bytes straight to B's endpoint, bypassing the route so they are
        // neither recorded nor counted.
        await pair.SocketA.SendAsync(captured, pair.EndpointB, timeout.Token);
        await pair.A.ControlTransport.SendAsync(second, WebSocketMessageType.Binary, true, timeout.Token);

        // B must deliver the second message next, so the replayed datagram produced no message.
        Assert.Equal(second, await ManagedTransportTests.ReceiveMessageAsync(pair.B.ControlTransport, timeout.Token));
    }

    /// <summary>Two sessions joined over loopback UDP, each through a route that records and may drop sends.</summary>
    sealed class ManagedTransportPair : IAsyncDisposable
    {
        public required ManagedUdpSession A { get; init; }
        public required ManagedUdpSession B { get; init; }
        public required ManagedTransportRecordingRoute RouteA { get; init; }
        public required ManagedTransportRecordingRoute RouteB { get; init; }
        public required UdpClient SocketA { get; init; }
        public required IPEndPoint EndpointB { get; init; }

        /// <summary>
        /// Binds both sockets to loopback on ephemeral ports. Each session gets its own P-256
        /// private key, the peer's public key and the same session id, and its route is aimed at
        /// the other socket's endpoint.
        /// </summary>
        public static Task<ManagedTransportPair> CreateAsync(int dropEvery)
        {
            var socketA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var socketB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var keyA = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var keyB = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var endpointA = (IPEndPoint)socketA.Client.LocalEndPoint!;
            var endpointB = (IPEndPoint)socketB.Client.LocalEndPoint!;
            var routeA = new ManagedTransportRecordingRoute(new ManagedDirectDatagramRoute(endpointB), dropEvery);
            var routeB = new ManagedTransportRecordingRoute(new ManagedDirectDatagramRoute(endpointA), dropEvery);
            return Task.FromResult(new ManagedTransportPair
            {
                A = new ManagedUdpSession(socketA, routeA, "loss-session", keyA, keyB.ExportSubjectPublicKeyInfo()),
                B = new ManagedUdpSession(socketB, routeB, "loss-session", keyB, keyA.ExportSubjectPublicKeyInfo()),
                RouteA = routeA,
                RouteB = routeB,
                SocketA = socketA,
                EndpointB = endpointB,
            });
        }

        public async ValueTask DisposeAsync()
        {
            await A.DisposeAsync();
            await B.DisposeAsync();
        }
    }

    sealed class ManagedTransportRecordingRoute(IManagedDatagramRoute inner, int dropEvery) : IManagedDatagramRoute
    {
        /// <summary>
        /// Counts only Control sends, using Interlocked so concurrent sends cannot share a count.
        /// </summary>
        int _sends;
        public ConcurrentQueue<byte[]> Sent { get; } = new();

        public ValueTask SendAsync(UdpClient socket, ManagedRelayChannel channel, ReadOnlyMemory<byte> encryptedPayload,
            CancellationToken cancellationToken)
        {
            // Recorded before the drop decision, so dropped datagrams appear in Sent too.
            Sent.Enqueue(encryptedPayload.ToArray());
            // Only Control datagrams count, so keepalives on View cannot fall into step with the drops.
            return dropEvery > 0 && channel == ManagedRelayChannel.Control && Interlocked.Increment(ref _sends) % dropEvery == 0
                ? ValueTask.CompletedTask
                : inner.SendAsync(socket, channel, encryptedPayload, cancellationToken);
        }

        public ValueTask<ManagedRouteDatagram> ReceiveAsync(UdpClient socket, CancellationToken cancellationToken) =>
            inner.ReceiveAsync(socket, cancellationToken);

        public void Dispose() => inner.Dispose();
    }
}
