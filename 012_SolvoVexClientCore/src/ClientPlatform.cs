/*
 * Holds process-wide platform hooks: a settable file platform and a network platform that can be
 * set only once. ConfigureNetwork must run before Network is read, since reading it unset throws,
 * and a second ConfigureNetwork call throws instead of replacing the first value.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SolvoVex.Client.Core;

public interface IClientNetworkPlatform
{
    void ConfigureProbeSocket(Socket socket);
    bool IsUsableUnicast(UnicastIPAddressInformation address);
    IDisposable ObserveAddressChanges(Action changed);
    IWebProxy CreateSystemProxy();
    /// <summary>
    /// The default lets every TCP probe proceed unless an implementation overrides it.
    /// </summary>
    bool CanProbeTcp(IPAddress source, IPEndPoint destination) => true;
}

public static class ClientPlatform
{
    private static IClientNetworkPlatform? _network;

    public static IClientFilePlatform Files { get; set; }

    public static IClientNetworkPlatform Network =>
        Volatile.Read(in _network)
        ?? throw new InvalidOperationException("Client network platform has not been configured.");

    public static void ConfigureNetwork(IClientNetworkPlatform network)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (Interlocked.CompareExchange(ref _network, network, null) is not null)
        {
            throw new InvalidOperationException("Client network platform is already configured.");
        }
    }
}
