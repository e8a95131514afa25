/*
 * Decides whether the client may use an endpoint and how its TLS certificates are judged.
 * EnsureEndpointAllowed always lets https and wss through. Plain http or ws is allowed only for
 * hosts not enrolled in ServiceTlsTrust that are loopback, or private IPv4 when the LAN test flag
 * is set. Create builds a validation callback that first defers to ServiceTlsTrust.Validate and,
 * under the same LAN conditions, accepts any presented certificate.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using SolvoVex.Security;

namespace SolvoVex.Client.Core;

public static class LanTestCertificatePolicy
{
    public static void EnsureEndpointAllowed(Uri endpoint, bool allowUnsafePrivateLanTest)
    {
        if (endpoint.Scheme is "https" or "wss") return;
        if (endpoint.Scheme is not ("http" or "ws")) throw new InvalidOperationException("Nur HTTP(S)- und WS(S)-Endpunkte werden unterstützt.");
        // The enrollment check runs before the loopback check, so an enrolled host is refused over
        // plaintext even when it is localhost.
        if (ServiceTlsTrust.IsEnrolled(endpoint.IdnHost)) throw new InvalidOperationException("Dieser Server erfordert eine verschlüsselte Verbindung.");
        if (IsLoopback(endpoint.Host)) return;
        if (allowUnsafePrivateLanTest && IsPrivateOrLoopback(endpoint.Host)) return;
        throw new InvalidOperationException("Unverschlüsseltes HTTP/WS außerhalb von Loopback ist nur mit der sichtbaren privaten LAN-Testfreigabe erlaubt.");
    }

    // nosemgrep: csharp.lang.security.disabled-cert-validation.disabled-cert-validation
    public static RemoteCertificateValidationCallback Create(Uri endpoint, bool allowUntrustedLanCertificate)
        => (_, certificate, chain, errors) => ServiceTlsTrust.Validate(endpoint, certificate, chain, errors)
            || (allowUntrustedLanCertificate && !ServiceTlsTrust.IsEnrolled(endpoint.IdnHost) && certificate is not null && IsPrivateOrLoopback(endpoint.Host));

    private static bool IsPrivateOrLoopback(string host)
    {
        if (IsLoopback(host)) return true;
        if (!IPAddress.TryParse(host, out var address)) return false;
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return bytes[0] is 10
                || bytes[0] is 172 && bytes[1] is >= 16 and <= 31
                || bytes[0] is 192 && bytes[1] is 168;
        return false;
    }

    private static bool IsLoopback(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
}
