/*
 * Adds pinned-root certificate checks for HTTPS hosts whose root certificates are embedded in the
 * assembly as resources. Load runs once, lazily, and builds a host-to-roots map from resources
 * named by prefix, host and SHA-256 hex file name. It throws on any malformed name or on a
 * certificate that is not a root. Configure installs the validation callback only when at least
 * one root is embedded. For unlisted hosts the callback accepts only when the platform found no
 * policy errors; for listed hosts it rebuilds the chain against that host's embedded roots alone.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SysUri = System.Uri;

namespace SolvoVex.Security;

internal static class ServiceTlsTrust
{
    private const string Prefix = "Bravitix.ServiceTrust/";
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const long MaxRootBytes = 65536;
    /// <summary>
    /// Lazy defers resource parsing until first use, and an InvalidDataException thrown by Load is
    /// cached and rethrown on each later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, X509Certificate2Collection>> Embedded = new(Load);
    /// <summary>
    /// Trailing dots are trimmed so a fully qualified "host." finds the same entry; the dictionary
    /// comparer ignores case.
    /// </summary>
    internal static bool IsEnrolled(string host) => Embedded.Value.ContainsKey(host.TrimEnd('.'));
    internal static bool Validate(SysUri endpoint, X509Certificate? certificate, X509Chain? presented, SslPolicyErrors errors)
    {
        string host = endpoint.IdnHost.TrimEnd('.');
        if (!Embedded.Value.TryGetValue(host, out X509Certificate2Collection? roots)) return errors == SslPolicyErrors.None;
        // For pinned hosts a platform chain error is tolerated because the chain is rebuilt below,
        // but a name mismatch, a missing certificate or a scheme other than https or wss still
        // rejects.
        if (certificate is not X509Certificate2 leaf || endpoint.Scheme is not ("https" or "wss") || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
        try
        {
            // The leaf must match the host, must not be a CA, and must list server authentication;
            // a leaf with no EKU extension is rejected.
            if (!leaf.MatchesHostname(host) || leaf.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority) || !leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(oid => oid.Value == ServerAuthenticationOid))) return false;
            using var chain = new X509Chain();
            X509ChainPolicy policy = chain.ChainPolicy;
            policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.CustomTrustStore.AddRange(roots);
            policy.ApplicationPolicy.Add(new Oid(ServerAuthenticationOid));
            // Revocation is checked online for every element except the root, with each fetch
            // limited to five seconds.
            policy.RevocationMode = X509RevocationMode.Online;
            policy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            policy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            // AIA downloads of missing intermediates are off, so intermediates have to come from
            // the chain the server presented.
            policy.DisableCertificateDownloads = true;
            // Skip(1) drops the leaf, so only the presented intermediates are offered as links.
            if (presented is not null) foreach (X509ChainElement element in presented.ChainElements.Cast<X509ChainElement>().Skip(1)) policy.ExtraStore.Add(element.Certificate);
            // Requiring two or more elements rules out a leaf that is itself a root, and the last
            // test confirms that the chain ends at one of this host's roots.
            return chain.Build(leaf) && chain.ChainElements.Count >= 2 && roots.Contains(chain.ChainElements[^1].Certificate);
        }
        catch (CryptographicException) { return false; }
    }
    internal static HttpClientHandler Configure(HttpClientHandler handler)
    {
        // The callback takes the host from the request URI; a request without a URI is rejected.
        if (Embedded.Value.Count != 0) handler.ServerCertificateCustomValidationCallback = static (request, cert, chain, errors) => request.RequestUri is SysUri endpoint && Validate(endpoint, cert, chain, errors);
        return handler;
    }
    private static Dictionary<string, X509Certificate2Collection> Load()
    {
        var result = new Dictionary<string, X509Certificate2Collection>(StringComparer.OrdinalIgnoreCase);
        Assembly assembly = typeof(ServiceTlsTrust).Assembly;
        foreach (string name in assembly.GetManifestResourceNames().Where(static s => s.StartsWith(Prefix, StringComparison.Ordinal)))
        {
            // Backslashes are normalised and exactly host/hash.cer must remain; for example,
            // Prefix plus "example.com/<hex>.cer" splits into "example.com" and "<hex>.cer".
            string[] parts = name[Prefix.Length..].Replace('\\', '/').Split('/');
            // One malformed entry aborts the whole load instead of being skipped.
            if (parts.Length != 2 || SysUri.CheckHostName(parts[0]) is not UriHostNameType.Dns || !parts[0].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.') || parts[0].EndsWith('.') || !parts[1].EndsWith(".cer", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid embedded service trust profile.");
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            if (stream.Length is < 1 or > MaxRootBytes) throw new InvalidDataException("Invalid service root size.");
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            // Dropping the four-character ".cer" leaves the expected hash, which is compared
            // case-insensitively with the uppercase hex SHA-256 of the bytes.
            string expected = parts[1][..^4];
            if (!expected.Equals(Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Service trust root hash mismatch.");
            var root = X509CertificateLoader.LoadCertificate(bytes);
            // The raw data must equal the resource bytes, which rejects PEM or trailing data; the
            // certificate must also be self-issued, marked as a CA and allowed to sign
            // certificates.
            if (!root.RawData.AsSpan().SequenceEqual(bytes) || !root.SubjectName.RawData.SequenceEqual(root.IssuerName.RawData) || !root.Extensions.OfType<X509BasicConstraintsExtension>().Any(static e => e.CertificateAuthority) || !root.Extensions.OfType<X509KeyUsageExtension>().Any(static e => e.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign))) throw new InvalidDataException("Expected a public DER root CA certificate.");
            // Several root files for one host collect into a single collection.
            if (!result.TryGetValue(parts[0], out X509Certificate2Collection? roots)) result.Add(parts[0], roots = []);
            roots.Add(root);
        }
        return result;
    }
}
