using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopHost;

public sealed class DirectChannelTests
{
    static Uri Loopback(DirectHostListener listener) =>
        new(listener.Endpoints.Single(endpoint => new Uri(endpoint).Host == "127.0.0.1"));

    [Fact]
    public async Task DirectClientTransport_OpensAChannelPinnedToTheHostCertificate()
    {
        await using var listener = DirectHostListener.TryStart(0)!;
        listener.AuthorizeSession("s1", "token-1", RemoteCapability.View);
        var endpoint = Loopback(listener);
        using var viewer = new DirectClientTransport(endpoint, listener.CertificateFingerprint, "s1", "token-1", DirectChannelKind.View);

        await viewer.ConnectAsync(endpoint, CancellationToken.None);
        using var host = await listener.WaitForChannelAsync("s1", DirectChannelKind.View, TimeSpan.FromSeconds(10), CancellationToken.None);

        await host!.SendAsync(new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary, true, CancellationToken.None);
        var buffer = new byte[8];
        var received = await viewer.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Equal((3, WebSocketMessageType.Binary, true), (received.Count, received.MessageType, received.EndOfMessage));
        Assert.Equal(new byte[] { 1, 2, 3 }, buffer[..3]);
        // Revoking the channel cuts the one in use.
        listener.RevokeChannel("s1", DirectChannelKind.View);
        Assert.Equal(WebSocketState.Aborted, host.State);
        await Assert.ThrowsAnyAsync<IOException>(async () => await viewer.ReceiveAsync(buffer, CancellationToken.None));
    }

    [Fact]
    public async Task DirectClientTransport_RefusesAWrongFingerprintTokenOrChannel()
    {
        await using var listener = DirectHostListener.TryStart(0)!;
        listener.AuthorizeSession("s1", "token-1", RemoteCapability.View);
        var endpoint = Loopback(listener);
        async Task ConnectAsync(string fingerprint, string token, DirectChannelKind channel)
        {
            using var viewer = new DirectClientTransport(endpoint, fingerprint, "s1", token, channel);
            await viewer.ConnectAsync(endpoint, CancellationToken.None);
        }

        await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync(new string('A', 64), "token-1", DirectChannelKind.View));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ConnectAsync(listener.CertificateFingerprint, "token-2", DirectChannelKind.View));
        // The session was approved for viewing only, so its control channel is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ConnectAsync(listener.CertificateFingerprint, "token-1", DirectChannelKind.Control));
        listener.RevokeChannel("s1", DirectChannelKind.View);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ConnectAsync(listener.CertificateFingerprint, "token-1", DirectChannelKind.View));
    }

    [Fact]
    public async Task DiscoverConnectedAsync_ReturnsTheLocatorAndAOneTimeProof()
    {
        await using var listener = DirectHostListener.TryStart(0)!;
        listener.SetHostLocator("123456789");
        var endpoint = Loopback(listener);
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint.Host, endpoint.Port);

        var discovery = await DirectClientTransport.DiscoverConnectedAsync(client, CancellationToken.None);

        Assert.Equal("123456789", discovery.Response.HostLocator);
        Assert.Equal(listener.CertificateFingerprint, discovery.Fingerprint);
        Assert.True(listener.ConsumeDiscoveryProof(discovery.Response.Proof));
        Assert.False(listener.ConsumeDiscoveryProof(discovery.Response.Proof));
    }
}
