using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Performs a bounded binding discovery without writing any data to managed media.
/// </summary>
public static class ManagedStunClient
{
    public static async Task<IPEndPoint> DiscoverAsync(
        UdpClient socket,
        IPEndPoint stunEndpoint,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(stunEndpoint);
        // The endpoint and the socket must both be IPv4 or IPv6 and of the same family; a mismatch
        // throws before any request is sent.
        if (stunEndpoint.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6) ||
            socket.Client.AddressFamily != stunEndpoint.AddressFamily)
            throw new InvalidDataException("MelteVo STUN socket and endpoint address families must match.");
        // The transaction id returned here is what TryParseResponse checks later, so replies to
        // any other request are ignored.
        byte[] request = StunBindingProtocol.CreateRequest(out byte[] transactionId);
        try
        {
            // Each attempt resends the same request and waits 700, then 1000, then 1300 ms, about
            // 3 seconds in total before TimeoutException is thrown.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await socket.SendAsync(request, stunEndpoint, cancellationToken).ConfigureAwait(false);
                // The linked source ends the wait either at the per-attempt deadline or when the
                // caller cancels.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromMilliseconds(700 + (attempt * 300)));
                while (!timeout.IsCancellationRequested)
                {
                    // A cancellation caused only by the per-attempt deadline ends this attempt and
                    // moves on to the next send; a cancellation from the caller is not caught and
                    // propagates.
                    try
                    {
                        var result = await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                        // Datagrams from any other sender, unparseable replies and replies for
                        // another transaction are skipped, and the wait continues until the
                        // deadline.
                        if (!result.RemoteEndPoint.Equals(stunEndpoint) ||
                            !StunBindingProtocol.TryParseResponse(
                                result.Buffer,
                                transactionId,
                                out IPEndPoint? reflexive) ||
                            reflexive is null)
                            continue;
                        return reflexive;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }

            throw new TimeoutException("MelteVo STUN endpoint did not answer.");
        }
        finally
        {
            // The request bytes and the transaction id are zeroed on every exit: a returned
            // endpoint, a timeout or an exception.
            CryptographicOperations.ZeroMemory(transactionId);
            CryptographicOperations.ZeroMemory(request);
        }
    }

    public static IReadOnlyList<string> GatherCandidates(UdpClient socket, IPEndPoint? reflexiveEndpoint)
    {
        // A null reflexive endpoint yields only local candidates.
        return GatherCandidates(
            socket,
            reflexiveEndpoint is null ? Array.Empty<IPEndPoint>() : [reflexiveEndpoint]);
    }

    public static IReadOnlyList<string> GatherCandidates(
        UdpClient socket,
        IEnumerable<IPEndPoint> reflexiveEndpoints)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(reflexiveEndpoints);
        // LocalEndPoint is null until the socket is bound; the bound port is reused for every
        // local and loopback candidate.
        var local = (IPEndPoint?)socket.Client.LocalEndPoint ??
                    throw new InvalidOperationException("UDP socket is not bound.");
        var candidates = new List<string>();
        // Reflexive endpoints of the other address family are dropped, and at most four distinct
        // ones are kept; these come first in the result.
        var reflexives = reflexiveEndpoints
            .Where(endpoint => endpoint.AddressFamily == socket.Client.AddressFamily)
            .Distinct()
            .Take(4)
            .ToArray();
        foreach (var reflexive in reflexives) candidates.Add(Format(reflexive));
        if (!local.Address.Equals(IPAddress.Any) && !local.Address.Equals(IPAddress.IPv6Any))
        {
            if (IsUsableCandidate(local.Address) || IPAddress.IsLoopback(local.Address))
                candidates.Add(Format(local));
        }
        else
        {
            foreach (var address in GetCandidateAddresses().Where(address => address.AddressFamily == socket.Client.AddressFamily))
                candidates.Add(Format(new IPEndPoint(address, local.Port)));
        }

        // A loopback reflexive endpoint also adds a loopback candidate of the socket's family on
        // the local port; the wildcard path never yields loopback addresses.
        if (reflexives.Any(endpoint => IPAddress.IsLoopback(endpoint.Address)))
        {
            candidates.Add(Format(new IPEndPoint(
                socket.Client.AddressFamily == AddressFamily.InterNetwork
                    ? IPAddress.Loopback
                    : IPAddress.IPv6Loopback,
                local.Port)));
        }

        // Prevent a misbehaving peer or network cache from inflating host UI or ICE setup.
        return candidates.Distinct(StringComparer.Ordinal).Take(16).ToArray();
    }

    /// <summary>
    /// Returns at most 12 distinct addresses from adapters that are up and not loopback. Adapters
    /// are ordered wired, then wireless, PPP, tunnel and others, with ties broken by name, which
    /// keeps the order stable. Both address families are returned here; GatherCandidates filters
    /// them by family.
    /// </summary>
    public static IReadOnlyList<IPAddress> GetCandidateAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                              adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(AdapterPriority)
            .ThenBy(adapter => adapter.Name, StringComparer.Ordinal)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses
                .Where(unicast => ClientPlatform.Network.IsUsableUnicast(unicast))
                .Select(unicast => unicast.Address))
            .Where(IsUsableCandidate)
            .Distinct()
            .Take(12)
            .ToArray();
    }

    public static IPEndPoint ParseEndpoint(string value)
    {
        // Only absolute udp URIs pass, and they need an IPv4 or IPv6 literal host and a port from
        // 1 to 65535; a host name or a missing port throws InvalidDataException.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "udp" ||
            uri.Port is <= 0 or > ushort.MaxValue || !IPAddress.TryParse(uri.Host, out var address) ||
            address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
            throw new InvalidDataException("Invalid MelteVo UDP endpoint.");
        return new IPEndPoint(address, uri.Port);
    }

    /// <summary>
    /// Resolves a relay endpoint before the bounded native STUN binding exchange.
    /// The endpoint remains a UDP URI; only the transport host portion may be DNS.
    /// </summary>
    public static async Task<IPEndPoint> ResolveEndpointAsync(
        string value,
        CancellationToken cancellationToken)
    {
        var endpoints = await ResolveEndpointsAsync(value, cancellationToken).ConfigureAwait(false);
        // This returns an IPv6 address whenever DNS gave any, because ResolveEndpointsAsync orders
        // IPv6 first; for a literal host it returns that literal.
        return endpoints.First();
    }

    /// <summary>Resolves all compatible relay addresses for family-aware ICE probing.</summary>
    public static async Task<IReadOnlyList<IPEndPoint>> ResolveEndpointsAsync(
        string value,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "udp" ||
            uri.Port is <= 0 or > ushort.MaxValue)
            throw new InvalidDataException("Invalid MelteVo UDP endpoint.");
        // A literal host skips DNS and yields exactly one endpoint.
        if (IPAddress.TryParse(uri.Host, out var literal))
        {
            if (literal.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
                throw new InvalidDataException("MelteVo UDP requires IPv4 or IPv6.");
            return [new IPEndPoint(literal, uri.Port)];
        }

        // Results that are not IPv4 or IPv6 are dropped and duplicates removed. The stable OrderBy
        // puts IPv6 before IPv4 while keeping DNS order within each family.
        var resolved = (await Dns.GetHostAddressesAsync(uri.Host, cancellationToken).ConfigureAwait(false))
            .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .Distinct()
            .OrderBy(address => address.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1)
            .Select(address => new IPEndPoint(address, uri.Port))
            .ToArray();
        // A name with no IPv4 or IPv6 address throws SocketException with HostNotFound rather than
        // returning an empty list.
        return resolved.Length > 0
            ? resolved
            : throw new SocketException((int)SocketError.HostNotFound);
    }

    private static int AdapterPriority(NetworkInterface adapter) => adapter.NetworkInterfaceType switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => 0,
        NetworkInterfaceType.Wireless80211 => 1,
        NetworkInterfaceType.Ppp => 2,
        NetworkInterfaceType.Tunnel => 3,
        _ => 4
    };

    /// <summary>
    /// Excludes loopback, unspecified, IPv4 broadcast, IPv6 multicast and IPv6 link-local
    /// addresses; private IPv4 addresses stay as candidates.
    /// </summary>
    private static bool IsUsableCandidate(IPAddress address) =>
        !IPAddress.IsLoopback(address) &&
        !address.Equals(IPAddress.Any) &&
        !address.Equals(IPAddress.IPv6Any) &&
        !address.Equals(IPAddress.Broadcast) &&
        !address.IsIPv6Multicast &&
        !address.IsIPv6LinkLocal;

    private static string Format(IPEndPoint endpoint)
    {
        string host = endpoint.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{endpoint.Address}]"
            : endpoint.Address.ToString();
        return $"udp://{host}:{endpoint.Port}";
    }
}
