using System.Net;

namespace SolvoVex.Client.Core;

/// <summary>
/// Keeps managed control and optional WebSocket media on one auditable proxy decision.
/// </summary>
public static class ManagedProxyPolicy
{
    public static IWebProxy? CreateSystemProxy() => ClientPlatform.Network.CreateSystemProxy();

    /// <summary>Direct is explicit; never use null, which falls back to platform defaults.</summary>
    public static IWebProxy CreateDirectProxy() => DirectProxy.Instance;

    private sealed class DirectProxy : IWebProxy
    {
        /// <summary>
        /// This is one shared instance; it keeps no per-request state apart from Credentials.
        /// </summary>
        public static DirectProxy Instance { get; } = new();
        public ICredentials? Credentials { get; set; }
        /// <summary>
        /// Together with IsBypassed returning true, every destination is reached without a proxy.
        /// </summary>
        public Uri GetProxy(Uri destination) => destination;
        public bool IsBypassed(Uri host) => true;
    }
}
