using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

public sealed class ManagedTransportTests() : StandInBrokerTest(60)
{
    /// <summary>
    /// Requested by the operator and granted by the host in StartSessionAsync, and passed to both
    /// connects.
    /// </summary>
    const RemoteCapability Capabilities = RemoteCapability.View | RemoteCapability.Control |
        RemoteCapability.Clipboard | RemoteCapability.File | RemoteCapability.Tunnel;

    static ManagedTransportTests() => ManagedTransportLoopbackNetwork.EnsureConfigured();

    [Theory]
    [InlineData("direct-udp", false, false)]
    [InlineData("direct-tcp", false, false)]
    [InlineData("relay", true, false)]
    [InlineData("relay-wss", true, false)]
    [InlineData("auto", null, false)]
    [InlineData("direct-udp", false, true)]
    [InlineData("relay", true, true)]
    public async Task ManagedTransport_ChannelsCarryMessagesBothWays(string mode, bool? relay, bool authenticated)
    {
        var ct = _timeout.Token;
        var session = await StartSessionAsync(ct);
        var (hostAuth, operatorAuth) = authenticated ? Authentication(trusted: true) : (null, null);
        // Both connects start together and are awaited only afterwards, because each side's
        // connect runs alongside the other's.
        var connecting = ConnectAsync(session, ManagedWanTransportModeParser.Parse(mode), hostAuth, operatorAuth, ct);
        await using var host = (await connecting.Host)!;
        await using var @operator = (await connecting.Operator)!;

        Assert.Equal(host.IsRelay, @operator.IsRelay);
        // The "auto" row passes null because either path may win; it only checks that both sides
        // agree.
        if (relay is { } expected) Assert.Equal(expected, host.IsRelay);
        foreach (var (hostSide, operatorSide) in new[]
        {
            (host.ViewTransport, @operator.ViewTransport),
            (host.ControlTransport, @operator.ControlTransport),
            (host.DataTransport, @operator.DataTransport),
        })
        {
            // 3000 bytes one way and 40 the other on each of the three channels.
            await AssertCarriesAsync(hostSide, operatorSide, RandomNumberGenerator.GetBytes(3000), ct);
            await AssertCarriesAsync(operatorSide, hostSide, RandomNumberGenerator.GetBytes(40), ct);
        }
    }

    [Theory]
    [InlineData(ManagedWanTransportMode.ZenvaNixRealtimeMediaPreferred)]
    [InlineData(ManagedWanTransportMode.Lan)]
    [InlineData(ManagedWanTransportMode.LanApi)]
    [InlineData(ManagedWanTransportMode.BridgeLan)]
    public async Task ManagedTransport_DesktopModesConnect(ManagedWanTransportMode mode)
    {
        var ct = _timeout.Token;
        var connecting = ConnectAsync(await StartSessionAsync(ct), mode, null, null, ct);
        await using var host = (await connecting.Host)!;
        await using var @operator = (await connecting.Operator)!;

        // The LAN modes are direct only; the default races direct against relay like Auto.
        if (mode != ManagedWanTransportMode.ZenvaNixRealtimeMediaPreferred) Assert.False(host.IsRelay);
        await AssertCarriesAsync(host.ViewTransport, @operator.ViewTransport, RandomNumberGenerator.GetBytes(3000), ct);
        await AssertCarriesAsync(@operator.ControlTransport, host.ControlTransport, RandomNumberGenerator.GetBytes(40), ct);
    }

    [Fact]
    public async Task ManagedTransport_OperatorRefusesHostSignedWithOtherKey()
    {
        // With trusted false the operator pins a fingerprint that does not match the host's
        // identity key.
        var session = await StartSessionAsync(_timeout.Token);
        var (hostAuth, operatorAuth) = Authentication(trusted: false);
        using var hostStop = CancellationTokenSource.CreateLinkedTokenSource(_timeout.Token);
        var connecting = ConnectAsync(session, ManagedWanTransportMode.RelayOnly, hostAuth, operatorAuth, hostStop.Token);

        // The operator fails authentication while the host keeps waiting for a peer.
        await Assert.ThrowsAsync<AuthenticationException>(() => connecting.Operator);
        // Only cancelling the linked token ends the host's connect, which then has to throw a
        // cancellation.
        hostStop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connecting.Host);
    }

    [Fact]
    public async Task ManagedTransport_TcpTunnelForwardsToLoopbackService()
    {
        var ct = _timeout.Token;
        var session = await StartSessionAsync(ct);
        var connecting = ConnectAsync(session, ManagedWanTransportMode.DirectUdpOnly, null, null, ct);
        await using var host = (await connecting.Host)!;
        await using var @operator = (await connecting.Operator)!;
        // The echo service stands in for the host-side service; it listens on an ephemeral port.
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoing = EchoOnceAsync(echo, ct);
        using var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        var echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        using var tunnels = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The host tunnel's callback allows a connection only to the echo port.
        var hostTunnel = new TcpTunnelSession(host.DataTransport, true, (port, _) => Task.FromResult(port == echoPort))
            .RunAsync(null, 0, null, tunnels.Token);
        // The operator tunnel accepts on the local listener, forwards to echoPort and signals
        // ready through the callback.
        var operatorTunnel = new TcpTunnelSession(@operator.DataTransport, false)
            .RunAsync(local, echoPort, ready.SetResult, tunnels.Token);
        // Connecting before the operator tunnel reports ready could reach the listener before the
        // tunnel is serving it.
        await ready.Task.WaitAsync(ct);

        using var client = new TcpClient();
        await client.ConnectAsync((IPEndPoint)local.LocalEndpoint, ct);
        var stream = client.GetStream();
        // 100_000 bytes matches the count at which EchoOnceAsync stops.
        var payload = RandomNumberGenerator.GetBytes(100_000);
        await stream.WriteAsync(payload, ct);
        var echoed = new byte[payload.Length];
        await stream.ReadExactlyAsync(echoed, ct);
        Assert.Equal(payload, echoed);
        await echoing.WaitAsync(ct);
        tunnels.Cancel();
        // ContinueWith drops the tunnels' outcome, since after cancellation they may end canceled
        // or faulted.
        await Task.WhenAll(hostTunnel, operatorTunnel).ContinueWith(_ => { });
    }

    async Task<(LeaseCredentials Host, LeaseCredentials Operator, string SessionId, string ViewGrant)> StartSessionAsync(
        CancellationToken ct)
    {
        // The host advertises an empty direct-transport list.
        var hostLease = await _client.CreateHostLeaseAsync("host-fingerprint", new DirectTransportAdvertisement([]), ct);
        var host = new LeaseCredentials(hostLease.LeaseId, hostLease.LeaseToken);
        var created = await _client.CreateOperatorRequestAsync(hostLease.HostLocator, "operator-fingerprint", Capabilities, null!, ct);
        var @operator = new LeaseCredentials(created.OperatorLeaseId, created.OperatorLeaseToken);
        await _client.DecideAsync(host, created.RequestId, true, Capabilities, ct);
        // The operator learns the session id and view grant from the decision that the host has
        // just made.
        var decision = await _client.GetOperatorDecisionAsync(@operator, created.RequestId, ct);
        return (host, @operator, decision.SessionId, decision.ViewGrant);
    }

    (Task<ManagedWanSession?> Host, Task<ManagedWanSession?> Operator) ConnectAsync(
        (LeaseCredentials Host, LeaseCredentials Operator, string SessionId, string ViewGrant) session,
        ManagedWanTransportMode mode,
        ManagedTransportAuthenticationContext? hostAuth,
        ManagedTransportAuthenticationContext? operatorAuth,
        CancellationToken ct) =>
        (ManagedWanSessionFactory.ConnectHostAsync(_client, session.Host, session.SessionId, Capabilities, ct, mode,
                authentication: hostAuth),
            ManagedWanSessionFactory.ConnectOperatorAsync(_client, session.Operator, session.SessionId, session.ViewGrant,
                Capabilities, ct, mode, authentication: operatorAuth));

    /// <summary>The operator pins the host identity's fingerprint, or with trusted false another key's.</summary>
    static (ManagedTransportAuthenticationContext Host, ManagedTransportAuthenticationContext Operator) Authentication(bool trusted)
    {
        // identity is returned inside the host's context and is not disposed here, unlike other,
        // which only supplies a mismatched key.
        var identity = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var exchange = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The pin is the uppercase hex SHA-256 of a public key's SubjectPublicKeyInfo.
        var pinned = Convert.ToHexString(SHA256.HashData((trusted ? identity : other).ExportSubjectPublicKeyInfo()));
        // The host gets its identity and a commitment to the operator's exchange public key; the
        // operator gets that exchange key and the pin.
        return (ManagedTransportAuthenticationContext.ForHost(identity,
                ManagedHandshakeCrypto.CreateOperatorCommitment(Convert.ToBase64String(exchange.ExportSubjectPublicKeyInfo()))),
            ManagedTransportAuthenticationContext.ForOperator(exchange, pinned));
    }

    static async Task AssertCarriesAsync(IDesktopWebSocketTransport from, IDesktopWebSocketTransport to, byte[] message,
        CancellationToken ct)
    {
        // The receive is started before the send so the message cannot arrive before anyone is
        // reading.
        var receiving = ReceiveMessageAsync(to, ct);
        await from.SendAsync(message, WebSocketMessageType.Binary, true, ct);
        Assert.Equal(message, await receiving.WaitAsync(ct));
    }

    internal static async Task<byte[]> ReceiveMessageAsync(IDesktopWebSocketTransport transport, CancellationToken ct)
    {
        // Pieces are appended until EndOfMessage, so a message must fit in 64 KiB; the largest
        // sent here is about 2.5 KB.
        var buffer = new byte[64 * 1024];
        var length = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await transport.ReceiveAsync(buffer.AsMemory(length), ct);
            length += result.Count;
        } while (!result.EndOfMessage);
        return buffer[..length];
    }

    static async Task EchoOnceAsync(TcpListener listener, CancellationToken ct)
    {
        using var client = await listener.AcceptTcpClientAsync(ct);
        var stream = client.GetStream();
        var buffer = new byte[16 * 1024];
        var total = 0;
        // Echoes each read back at once, until 100_000 bytes have passed or the peer closes.
        while (total < 100_000)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
        }
    }
}

/// <summary>
/// Keeps managed-transport tests on loopback: no interface address is a candidate, so candidates
/// come from the stand-in's STUN answer on 127.0.0.1.
/// </summary>
sealed class ManagedTransportLoopbackNetwork : IClientNetworkPlatform
{
    public static void EnsureConfigured()
    {
        // An InvalidOperationException from ConfigureNetwork is ignored, so calling this from more
        // than one test class does not fail.
        try { ClientPlatform.ConfigureNetwork(new ManagedTransportLoopbackNetwork()); }
        catch (InvalidOperationException) { }
    }

    public void ConfigureProbeSocket(Socket socket) { }
    public bool IsUsableUnicast(UnicastIPAddressInformation address) => false;
    /// <summary>
    /// Returns a disposable that never calls changed, so no address change is ever reported.
    /// </summary>
    public IDisposable ObserveAddressChanges(Action changed) => new CancellationTokenSource();
    public IWebProxy CreateSystemProxy() => HttpClient.DefaultProxy;
}
