using System.Net.NetworkInformation;
using System.Net.Sockets;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

internal sealed partial class WindowsClientNetworkPlatform :
    IClientNetworkPlatform,
    IClientFilePlatform
{
    public string ValidateLocalPath(string path) =>
        FileSystemSessionService.ValidateLocalPath(path);

    /// <summary>
    /// Only addresses marked Duplicate by duplicate address detection are excluded. Tentative or
    /// deprecated ones still pass.
    /// </summary>
    public bool IsUsableUnicast(UnicastIPAddressInformation address) =>
        address.DuplicateAddressDetectionState !=
        DuplicateAddressDetectionState.Duplicate;

    public void ConfigureProbeSocket(Socket socket)
    {
        // With a zero four-byte input, Windows stops reporting ICMP port-unreachable as a
        // connection reset on later UDP receives. Otherwise a single unreachable probe target
        // would break the shared socket.
        const int UdpConnectionReset =
            unchecked((int)0x9800000C);
        socket.IOControl(
            UdpConnectionReset,
            new byte[4],
            null);
    }

    public IDisposable ObserveAddressChanges(Action changed) =>
        new AddressSubscription(changed);

    public System.Net.IWebProxy CreateSystemProxy()
    {
        return new WindowsCredentialProxy(
            System.Net.Http.HttpClient.DefaultProxy);
    }

    public bool CanProbeTcp(
        System.Net.IPAddress source,
        System.Net.IPEndPoint destination) =>
        WindowsTcpRoute.CanProbe(source, destination);

    private sealed partial class WindowsCredentialProxy :
        System.Net.IWebProxy
    {
        private System.Net.IWebProxy _inner;

        public System.Net.ICredentials? Credentials { get; set; }

        /// <summary>
        /// Falls back to the destination itself when the inner proxy returns null, so callers
        /// always receive a Uri.
        /// </summary>
        public Uri GetProxy(Uri destination) =>
            _inner.GetProxy(destination) ?? destination;

        public bool IsBypassed(Uri host) =>
            _inner.IsBypassed(host);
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

internal static class WindowsClientComposition
{
    /// <summary>
    /// Runs on module load before other code in this assembly, so the core sees the Windows
    /// platform and diagnostic sinks before its first use.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        var network = new WindowsClientNetworkPlatform();
        ClientPlatform.ConfigureNetwork(network);
        ClientPlatform.Files = network;
        CoreDiagnostics.Sink = (level, component, name, fields) =>
        {
            // Only the exact level "warning" maps to a warning. Every other level, including
            // unknown ones, is logged as an event.
            if (level == "warning")
                ClientDiagnostics.Warning(component, name, fields);
            else
                ClientDiagnostics.Event(component, name, fields);
        };
        CoreDiagnostics.ExceptionSink = ClientDiagnostics.Exception;
    }
}
