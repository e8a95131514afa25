/*
 * Holds the persisted prelogon binding and checks it before use: Validate throws
 * CryptographicException unless the owner, locator, key name, authority, capabilities and verifier
 * have the expected shape and the delegation certificate verifies for the caller's owner at the
 * given time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed record DotNetPrelogonState(int Version, string Owner, string Locator, string RootSpki,
                                           string Authority, string KeyName, long Generation, long Revision,
                                           bool Enabled, UnattendedPasswordVerifier Verifier,
                                           HostServiceDelegationCertificate Certificate) {
    /// <summary>
    /// Key names are this prefix followed by exactly 32 hex digits; Validate enforces all of it,
    /// while the store's OpenKey checks only prefix and length.
    /// </summary>
    internal const string KeyPrefix = "SolvoVex.DotNet.Prelogon.";
    internal void Validate(string owner, DateTimeOffset now) {
        if (Version != 1 || Owner != owner || Owner == "S-1-5-18"
                || new System.Security.Principal.SecurityIdentifier(Owner).Value != Owner
                || !HostLocator.TryNormalize(Locator, out string? locator) || locator != Locator || Generation <= 0 || Revision <= 0
                || !KeyName.StartsWith(KeyPrefix, StringComparison.Ordinal) || KeyName.Length != KeyPrefix.Length + 32
                || !KeyName[KeyPrefix.Length..].All(char.IsAsciiHexDigit)
                || !Uri.TryCreate(Authority, UriKind.Absolute, out Uri? authority) || authority.Scheme != "https"
                || authority.UserInfo.Length != 0 || authority.Query.Length != 0 || authority.Fragment.Length != 0
                || authority.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) != Authority
                || Certificate.Payload.Capabilities != HostServiceDelegationCrypto.AllowedCapabilities
                || !HostServiceDelegationCrypto.VerifyCertificate(Certificate, RootSpki, Locator, Authority,
                    Generation, now))
            throw new CryptographicException("Invalid prelogon binding.");
        // Iterations may run from 100,000 to 2,000,000 inclusive; malformed base64 in Salt or
        // Verifier raises FormatException from Convert rather than the CryptographicException
        // below.
        if (Verifier.Algorithm is not UnattendedAccessCrypto.PasswordAlgorithm || Verifier.Iterations is < 100_000 or > 2_000_000
                || Convert.FromBase64String(Verifier.Salt).Length != 32
                || Convert.FromBase64String(Verifier.Verifier).Length != 32)
            throw new CryptographicException("Invalid prelogon verifier.");
    }
}
