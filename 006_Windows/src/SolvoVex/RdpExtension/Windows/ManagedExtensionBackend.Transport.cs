using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

internal sealed partial class ManagedExtensionBackend
{
    /// <summary>
    /// Direct paths are tried first unless the settings allow only the relay; the tunnel then
    /// carries exactly one connection to the configured local RDP port.
    /// </summary>
    private static async Task RunTunnelAsync(BrokerApiClient broker, LeaseCredentials lease, RdpHostSession session,
        ExtensionSettings settings, Action<bool> connected, CancellationToken ct)
    {
        await using var transport = await ManagedWanSessionFactory.ConnectHostAsync(broker, lease, session.SessionId,
            RemoteCapability.RdpTunnel, ct,
            settings.AllowDirectTransport ? ManagedWanTransportMode.DirectFirst : ManagedWanTransportMode.RelayOnly)
            ?? throw new IOException("RdpTransportUnavailable");
        connected(transport.IsRelay);
        await RdpTunnelConnection.RunHostAsync(transport.DataTransport, settings.RdpPort, session.RequiresNla, ct, session.SessionId);
    }
}
