/*
 * Works out what kind of server listens at an IP endpoint. The direct-protocol default port is
 * probed first, then the endpoint's own port, or 5900 when the endpoint already named the default
 * port, and the first target found wins. A probe connects over IPv4 and waits briefly for the
 * server to speak first; a server that does must send a 12-byte version banner, while a silent one
 * is asked for direct-protocol discovery. A target that carries a discovery response counts as
 * SolvoVex.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Client.Core;

public sealed record IpRemoteTarget(
    Uri Endpoint,
    DirectDiscoveryResponse? Discovery = null,
    string? Fingerprint = null)
{
    public bool IsSolvoVex => Discovery is not null;
}

public static class CompatibleIpDiscovery
{
    internal const int CompatiblePort = 5900;

    public static Task<IpRemoteTarget> ResolveAsync(Uri endpoint, CancellationToken cancellationToken) =>
        ResolveAsync(endpoint, ProbeAsync, cancellationToken);

    internal static async Task<IpRemoteTarget> ResolveAsync(
        Uri endpoint,
        Func<Uri, bool, CancellationToken, Task<IpRemoteTarget?>> probe,
        CancellationToken cancellationToken)
    {
        // The first probe always uses DirectProtocol.DefaultPort, whatever port the caller gave.
        var direct = new UriBuilder(endpoint) { Port = DirectProtocol.DefaultPort }.Uri;
        cancellationToken.ThrowIfCancellationRequested();
        var target = await probe(direct, true, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (target is not null)
        {
            return target;
        }

        // If the caller gave the default direct port the fallback is 5900, otherwise the caller's
        // own port; e.g. port 6000 is probed after the default port finds nothing.
        var port = endpoint.Port == DirectProtocol.DefaultPort ? CompatiblePort : endpoint.Port;
        var compatible = new UriBuilder(endpoint) { Port = port }.Uri;
        target = await probe(compatible, true, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return target
            ?? throw new IOException(LanguageCatalog.Text("compatible.notFound"));
    }

    internal static async Task<IpRemoteTarget?> ProbeAsync(
        Uri endpoint,
        bool allowSolvoVex,
        CancellationToken cancellationToken)
    {
        // The endpoint host must be an IP literal, as IPAddress.Parse throws on a host name.
        using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        using (var connectBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The connect gets 1.5 seconds; an unreachable host, a refused or timed-out connect,
            // or this budget running out returns null so the caller can try the next port, while
            // the caller's own cancellation still propagates.
            connectBudget.CancelAfter(TimeSpan.FromMilliseconds(1500));
            try
            {
                await client.ConnectAsync(
                    IPAddress.Parse(endpoint.Host),
                    endpoint.Port,
                    connectBudget.Token).ConfigureAwait(false);
            }
            catch (SocketException socket) when (
                socket.SocketErrorCode is SocketError.NetworkUnreachable
                or SocketError.HostUnreachable
                or SocketError.TimedOut
                or SocketError.ConnectionRefused)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }
        var firstByte = new byte[1];
        var serverFirst = false;
        using (var firstByteBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            firstByteBudget.CancelAfter(TimeSpan.FromMilliseconds(300));
            try
            {
                // Peeking leaves the byte in the socket for the banner read below; zero bytes
                // means the peer closed, which is an error, while 300 ms of silence just leaves
                // serverFirst false.
                if (await client.Client.ReceiveAsync(
                    firstByte,
                    SocketFlags.Peek,
                    firstByteBudget.Token).ConfigureAwait(false) == 0)
                {
                    throw new IOException(LanguageCatalog.Text("compatible.discoveryFailed"));
                }
                serverFirst = true;
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested && firstByteBudget.IsCancellationRequested)
            {
            }
        }
        if (serverFirst)
        {
            var banner = new byte[12];
            using var discoveryBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            discoveryBudget.CancelAfter(TimeSpan.FromSeconds(3));
            await client.GetStream().ReadExactlyAsync(banner, discoveryBudget.Token).ConfigureAwait(false);
            // A server that speaks first becomes a target without discovery data once its 12-byte
            // banner passes ParseVersion.
            CompatibleRemoteClient.ParseVersion(banner);
            return new IpRemoteTarget(endpoint);
        }
        // Without allowSolvoVex, a silent server is a failure rather than a dedicated-service
        // target.
        if (!allowSolvoVex)
        {
            throw new IOException(LanguageCatalog.Text("compatible.discoveryFailed"));
        }

        // Discovery runs over the connection already opened and gets 5 seconds; its response and
        // fingerprint mark the target as SolvoVex.
        using var protocolBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        protocolBudget.CancelAfter(TimeSpan.FromSeconds(5));
        var discovery = await DirectClientTransport.DiscoverConnectedAsync(
            client,
            protocolBudget.Token).ConfigureAwait(false);
        return new IpRemoteTarget(endpoint, discovery.Response, discovery.Fingerprint);
    }
}
