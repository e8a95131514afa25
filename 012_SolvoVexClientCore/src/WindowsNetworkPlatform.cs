using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SolvoVex.Client.Core;

/// <summary>
/// The Windows network platform shared by the desktop client and the RDP extension service.
/// </summary>
public class WindowsNetworkPlatform : IClientNetworkPlatform
{
    /// <summary>
    /// Only addresses marked Duplicate by duplicate address detection are excluded. Tentative or
    /// deprecated ones still pass.
    /// </summary>
    public bool IsUsableUnicast(UnicastIPAddressInformation address) =>
        address.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Duplicate;

    public void ConfigureProbeSocket(Socket socket)
    {
        // With a zero four-byte input, Windows stops reporting ICMP port-unreachable as a
        // connection reset on later UDP receives. Otherwise a single unreachable probe target
        // would break the shared socket.
        const int UdpConnectionReset = unchecked((int)0x9800000C);
        socket.IOControl(UdpConnectionReset, new byte[4], null);
    }

    public IDisposable ObserveAddressChanges(Action changed) => new AddressSubscription(changed);

    public IWebProxy CreateSystemProxy() => new WindowsCredentialProxy(HttpClient.DefaultProxy);

    public bool CanProbeTcp(IPAddress source, IPEndPoint destination) => WindowsTcpRoute.CanProbe(source, destination);

    private sealed class WindowsCredentialProxy(IWebProxy inner) : IWebProxy
    {
        /// <summary>
        /// The system proxy authenticates as the signed-in user, or as the machine account for a
        /// service.
        /// </summary>
        public ICredentials? Credentials { get; set; } = CredentialCache.DefaultCredentials;

        /// <summary>
        /// Falls back to the destination itself when the inner proxy returns null, so callers
        /// always receive a Uri.
        /// </summary>
        public Uri GetProxy(Uri destination) => inner.GetProxy(destination) ?? destination;

        public bool IsBypassed(Uri host) => inner.IsBypassed(host);
    }

    private sealed class AddressSubscription : IDisposable
    {
        private NetworkAddressChangedEventHandler? _handler;

        public AddressSubscription(Action changed)
        {
            // The delegate is kept so the same instance can be removed on Dispose.
            _handler = (_, _) => changed();
            NetworkChange.NetworkAddressChanged += _handler;
        }

        public void Dispose()
        {
            // Only the first Dispose, even across threads, unsubscribes. Later calls do nothing.
            var handler = Interlocked.Exchange(ref _handler, null);
            if (handler is not null)
                NetworkChange.NetworkAddressChanged -= handler;
        }
    }
}

/// <summary>
/// A TCP probe from a source address is useful only when Windows routes the destination through
/// the interface that owns that address.
/// </summary>
internal static class WindowsTcpRoute
{
    internal static bool CanProbe(IPAddress source, IPEndPoint destination)
    {
        if (!OperatingSystem.IsWindows()) return true;
        var target = destination.Address.IsIPv4MappedToIPv6 ? destination.Address.MapToIPv4() : destination.Address;
        var local = source.IsIPv4MappedToIPv6 ? source.MapToIPv4() : source;
        if (target.AddressFamily != local.AddressFamily) return false;
        var address = new IPEndPoint(target, destination.Port).Serialize();
        // Without a route answer the probe is not vetoed.
        if (GetBestInterfaceEx(address.Buffer.ToArray(), out var index) != 0) return true;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = adapter.GetIPProperties();
            var adapterIndex = local.AddressFamily == AddressFamily.InterNetwork
                ? properties.GetIPv4Properties()?.Index
                : properties.GetIPv6Properties()?.Index;
            if (adapterIndex == (int)index)
                return properties.UnicastAddresses.Any(unicast => unicast.Address.Equals(local));
        }
        return false;
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterfaceEx(byte[] destinationAddress, out uint bestIfIndex);
}
