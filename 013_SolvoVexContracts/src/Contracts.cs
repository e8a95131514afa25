using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvoVex.Contracts;

public sealed record RdpIdOpenRequest(string HostLocator, int LifetimeSeconds = 3600);

public sealed record RdpTunnelTicket(
    Guid OrganizationId,
    string HostLocator,
    int Port,
    string ServerIdentity,
    string SessionId,
    string OperatorLeaseId,
    string OperatorLeaseToken,
    string Grant,
    DateTimeOffset ExpiresUtc,
    bool RequiresNla = false);

public sealed record RdpHostSession(
    string SessionId,
    Guid OrganizationId,
    string HostLocator,
    int Port,
    string ServerIdentity,
    DateTimeOffset ExpiresUtc,
    bool RequiresNla = false);

public static class RdpHostProof
{
    /// <summary>
    /// When AllowWindowsLogon is true, the payload uses the v2 domain and includes the flag. When
    /// it is false, the payload uses the v1 shape with no flag member, so both values give distinct
    /// bytes.
    /// </summary>
    public static byte[] Payload(RdpHostRegistrationRequest request) =>
        request.AllowWindowsLogon ? JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                domain = "solvovex-rdp-host/v2",
                request.OrganizationId,
                request.Port,
                request.Proof,
                request.AllowWindowsLogon
            }) :
        JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                domain = "solvovex-rdp-host/v1",
                request.OrganizationId,
                request.Port,
                request.Proof
            });
}

public sealed record RdpMaintenanceRequest(
    Guid OrganizationId,
    int Port,
    string ServerIdentity,
    PersistentDeviceLeaseProof Proof,
    DeviceDirectoryUpdate Metadata,
    string Signature);

public sealed record RdpMaintenanceResult(string Outcome);

public static class RdpMaintenanceProof
{
    /// <summary>
    /// Signature is not serialized; the payload covers every other field of the request.
    /// </summary>
    public static byte[] Payload(RdpMaintenanceRequest r) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            domain = "solvovex-rdp-install-update/v1",
            r.OrganizationId,
            r.Port,
            r.ServerIdentity,
            r.Proof,
            r.Metadata
        });
}

public static class HostLocator
{
    public const int RawLength = 12;
    /// <summary>
    /// The alphabet has 32 symbols, so each character carries 5 bits and a 12-character locator
    /// carries 60 bits.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Create()
    {
        Span<char> raw = stackalloc char[RawLength];
        for (var i = 0; i < raw.Length; ++i)
            raw[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return Format(raw.ToString());
    }

    public static bool TryNormalize(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var builder = new StringBuilder(RawLength);
        foreach (var input in value.Trim().ToUpperInvariant())
        {
            if (input is '-' || char.IsWhiteSpace(input)) continue;
            // The alphabet has no I, L or O, so these read as 1 or 0; U is not mapped and fails
            // the next check. For example, "abcd-efgh-ijkl" becomes ABCDEFGH1JK1.
            var c = input is 'I' or 'L' ? '1' : input is 'O' ? '0' : input;
            if (!Alphabet.Contains(c)) return false;
            builder.Append(c);
        }
        // Exactly 12 kept characters are required; shorter or longer input is rejected.
        if (builder.Length != RawLength) return false;
        normalized = builder.ToString();
        return true;
    }

    public static string Format(string raw)
    {
        if (!TryNormalize(raw, out var normalized))
            throw new ArgumentException("A host locator must contain exactly 12 Crockford Base32 characters.", nameof(raw));
        // For example, ABCDEFGH1JK1 becomes ABCD-EFGH-1JK1.
        return normalized[..4] + "-" + normalized[4..8] + "-" + normalized[8..];
    }

    /// <summary>
    /// Never fails: invalid characters are dropped and input is cut at 12 characters, so "abcde"
    /// gives "ABCD-E".
    /// </summary>
    public static string FormatPartial(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var characters = new StringBuilder(RawLength);
        foreach (var raw in value.ToUpperInvariant())
        {
            if (raw is '-' || char.IsWhiteSpace(raw)) continue;
            var c = raw is 'I' or 'L' ? '1' : raw is 'O' ? '0' : raw;
            if (Alphabet.Contains(c) && characters.Length != RawLength) characters.Append(c);
        }

        // The capacity of 14 is 12 characters plus two dashes.
        var result = new StringBuilder(14);
        for (var i = 0; i < characters.Length; ++i)
        {
            if (i == 4 || i == 8) result.Append('-');
            result.Append(characters[i]);
        }
        return result.ToString();
    }
}
