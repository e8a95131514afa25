using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed record ViewerConnectionProfile(string ProfileId, string Name, string Target)
{
    /// <summary>A host locator in its grouped form (XXXX-XXXX-XXXX), an IP endpoint as stored.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayTarget => HostLocator.TryNormalize(Target, out _) ? HostLocator.Format(Target) : Target;
}

/// <summary>
/// A connection target is a host locator, kept in its 12-character raw form, or a direct IPv4
/// endpoint, kept as address:port with the direct service port when none is given.
/// </summary>
public static class ViewerConnectionTarget
{
    public static bool TryNormalize(string? target, out string normalized)
    {
        if (target is not null && HostLocator.TryNormalize(target, out normalized))
            return true;
        normalized = string.Empty;
        if (!TryParseDirectIpEndpoint(target, out var endpoint))
            return false;
        normalized = endpoint.Authority;
        return true;
    }

    /// <summary>
    /// Accepts a dotted IPv4 address with an optional port from 1 to 65535, e.g. "192.168.1.20" or
    /// "192.168.1.20:5900", and gives a tcp:// URI.
    /// </summary>
    public static bool TryParseDirectIpEndpoint(string? target, [NotNullWhen(true)] out Uri? endpoint)
    {
        endpoint = null;
        var value = target?.Trim() ?? string.Empty;
        var colon = value.IndexOf(':');
        var host = colon < 0 ? value : value[..colon];
        var port = DirectProtocol.DefaultPort;
        if (colon >= 0 && (!int.TryParse(value.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
            || port is < 1 or > 65535))
            return false;
        if (host.Count(c => c == '.') != 3 || !IPAddress.TryParse(host, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return false;
        endpoint = new UriBuilder("tcp", address.ToString(), port).Uri;
        return true;
    }
}
