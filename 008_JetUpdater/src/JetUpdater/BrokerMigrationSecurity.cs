/*
 * Signs and verifies broker migration envelopes, turns https authorities into one canonical form,
 * and writes and reads readiness records. Sign checks a migration and serializes it. It signs the
 * domain-prefixed bytes with RSA-PSS SHA-256 and wraps the payload and the signature as base64 in
 * a JSON envelope. Verify reverses these steps with the trust's public key. It then checks the
 * decoded migration against the trust, sequence, protocol, time window and optional source
 * authority. Each rejection raised here, and each mapped library failure, surfaces as the same
 * InvalidDataException from Invalid.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JetUpdater;

public sealed record BrokerMigrationReadinessV1(int ProtocolVersion, Guid MigrationId, string EnvelopeHash,
    string ToAuthority);
public sealed record SignedBrokerMigration(string Purpose, string Payload, string Signature);
public sealed record BrokerMigrationCandidate(BrokerMigrationV1 Migration, byte[] Envelope, string EnvelopeHash);

public static class BrokerMigrationSecurity
{
    public const int ProtocolVersion = 1, MaximumEnvelopeBytes = 64 * 1024, MaximumPayloadBytes = 16 * 1024, MaximumReadinessBytes = 4 * 1024;
    public const string Purpose = "SolvoVex.BrokerMigration.v1", DiscoveryPath = "/.well-known/solvovex/migration.json", ReadinessPath = "/.well-known/solvovex/migration-ready";
    private static readonly byte[] SignatureDomain = Encoding.ASCII.GetBytes(Purpose + "\0");
    /// <summary>
    /// Strict settings: names must match case exactly, unknown members and missing required
    /// parameters are rejected, numbers must be JSON numbers, and nesting is at most eight levels.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,MaxDepth=8,NumberHandling=JsonNumberHandling.Strict
    };

    public static string CanonicalAuthority(string? value)
    {
        // Accepts only an absolute https URI with no user info, query, fragment or path beyond
        // "/", and with a recognised host. Whitespace, control and non-ASCII characters, backslash
        // and percent are refused before parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 ||
            value.Any(c=>c<=' '||c>='\x7f'||c=='\\'||c=='%') || !Uri.TryCreate(value,UriKind.Absolute,out Uri? u)
            || u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length != 0 || u.Query.Length != 0 || u.Fragment.Length != 0
            || u.AbsolutePath != "/" || u.Port is < 1 or > 65535 || u.HostNameType is UriHostNameType.Unknown or UriHostNameType.Basic)
            throw Invalid();
        // Also inspects the raw text after "://", because the parsed Uri may differ from what was
        // written.
        int scheme = value.IndexOf("://", StringComparison.Ordinal); if (scheme < 0 || value.Contains('?') || value.Contains('#')) throw Invalid();
        string supplied = value[(scheme + 3)..]; if (supplied.EndsWith('/')) supplied = supplied[..^1];
        if (supplied.Contains('/') || supplied.Contains('@') || supplied.Length == 0) throw Invalid();
        string host = u.IdnHost.ToLowerInvariant();
        if (host.EndsWith('.') || host.StartsWith('.') || host.Contains("..")) throw Invalid();
        string canonicalHost = u.HostNameType == UriHostNameType.IPv6 ? "[" + host.Trim('[', ']') + "]" : host;
        string canonical = "https://" + canonicalHost + (u.Port == 443 ? "" : ":" + u.Port.ToString(CultureInfo.InvariantCulture)) + "/";
        string suppliedCanonical = canonical[8..^1];
        if (!supplied.Equals(suppliedCanonical, StringComparison.OrdinalIgnoreCase) && (u.Port != 443 || !supplied.Equals(suppliedCanonical + ":443",
            StringComparison.OrdinalIgnoreCase))) throw Invalid();
        return canonical;
    }

    public static byte[] Sign(BrokerMigrationV1 migration,RSA key)
    {
        // Key size must be 3072 bits, which gives the 384-byte signature that Verify requires.
        Validate(migration); if (key.KeySize != 3072) throw Invalid();
        byte[] payload=JsonSerializer.SerializeToUtf8Bytes(migration,Json);
        // The domain prefix is signed with the payload, so the signature only verifies against
        // this prefix.
        byte[] signature=key.SignData(SignatureInput(payload),HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedBrokerMigration(Purpose,Convert.ToBase64String(payload),
            Convert.ToBase64String(signature)),Json);
    }

    public static BrokerMigrationV1 Verify(byte[] envelope,UpdateTrust trust,DateTimeOffset now,
        long minimumSequence=0,string? expectedFromAuthority=null,int clientProtocol=ProtocolVersion)
    {
        try
        {
            // A negative minimum sequence or a client protocol below 1 is rejected before any
            // parsing.
            if (trust is null || minimumSequence < 0 || clientProtocol < 1) throw Invalid();
            ReleaseSecurity.ValidateTrust(trust);
            SignedBrokerMigration signed = Parse<SignedBrokerMigration>(envelope, MaximumEnvelopeBytes);
            if (signed.Purpose != Purpose) throw Invalid();
            // 384 bytes is exactly one 3072-bit RSA signature.
            byte[] payload=Base64(signed.Payload,MaximumPayloadBytes), signature=Base64(signed.Signature,384);
            if (signature.Length != 384) throw Invalid();
            using RSA key=RSA.Create();
            byte[] publicKey=Base64(trust.PublicKey,1024);
            key.ImportSubjectPublicKeyInfo(publicKey,out int read);
            // The key import must consume the whole decoded buffer and give a 3072-bit key before
            // the PSS check runs.
            if (read != publicKey.Length || key.KeySize != 3072 || !key.VerifyData(SignatureInput(payload),signature,
                HashAlgorithmName.SHA256,RSASignaturePadding.Pss)) throw Invalid();
            BrokerMigrationV1 migration=Parse<BrokerMigrationV1>(payload,MaximumPayloadBytes); Validate(migration);
            // Sequence must strictly exceed minimumSequence, so a sequence already seen fails.
            // Validity runs from PublishedUtc inclusive to ExpiresUtc exclusive.
            if (migration.Product!=trust.Product||migration.Channel!=trust.Channel||migration.Platform!=trust.Platform||
                migration.Sequence<=minimumSequence||migration.MinimumClientProtocol>clientProtocol||now<migration.PublishedUtc||now>=migration.ExpiresUtc||
                expectedFromAuthority is not null&&migration.FromAuthority!=CanonicalAuthority(expectedFromAuthority))
                throw Invalid();
            return migration;
        }
        catch(Exception x) when(x is CryptographicException or FormatException or ArgumentException or JsonException)
        { throw Invalid(); }
    }
    public static string EnvelopeHash(byte[] envelope)
    {
        if (envelope is null || envelope.Length is < 1 or > MaximumEnvelopeBytes) throw Invalid();
        // Uppercase 64-character hex, the form ValidateReadiness accepts.
        return Convert.ToHexString(SHA256.HashData(envelope));
    }
    public static byte[] SerializeReadiness(BrokerMigrationReadinessV1 readiness)
    {
        ValidateReadiness(readiness);
        return JsonSerializer.SerializeToUtf8Bytes(readiness,Json);
    }
    public static BrokerMigrationReadinessV1 ParseReadiness(byte[] bytes)
    {
        BrokerMigrationReadinessV1 readiness=Parse<BrokerMigrationReadinessV1>(bytes,MaximumReadinessBytes);
        ValidateReadiness(readiness); return readiness;
    }
    private static void Validate(BrokerMigrationV1? m)
    {
        // Authorities must already equal their canonical form. CanonicalAuthority throws on bad
        // input, so a null value is rejected too. Times must have a zero offset, and the window
        // must be positive and at most 366 days.
        if (m is null||m.ProtocolVersion!=ProtocolVersion||!ReleaseSecurity.Identifier(m.Product)||
            !ReleaseSecurity.Identifier(m.Channel)||!ReleaseSecurity.Identifier(m.Platform)||m.MigrationId==Guid.Empty||
            m.Sequence<1||m.MinimumClientProtocol<ProtocolVersion||m.FromAuthority!=CanonicalAuthority(m.FromAuthority)||m.ToAuthority!=CanonicalAuthority(m.ToAuthority)
            ||m.FromAuthority==m.ToAuthority||m.PublishedUtc==default||m.PublishedUtc.Offset!=TimeSpan.Zero||
            m.ExpiresUtc.Offset!=TimeSpan.Zero||m.ExpiresUtc<=m.PublishedUtc||m.ExpiresUtc-m.PublishedUtc>TimeSpan.FromDays(366)) throw Invalid();
    }
    private static void ValidateReadiness(BrokerMigrationReadinessV1? r)
    {
        // EnvelopeHash must be exactly 64 uppercase hex digits; lowercase is rejected.
        if (r is null || r.ProtocolVersion != ProtocolVersion || r.MigrationId == Guid.Empty ||
            r.EnvelopeHash is not { Length: 64 } || r.EnvelopeHash.Any(c => !(c is >= '0' and <= '9' or >= 'A' and <= 'F')) ||
            r.ToAuthority != CanonicalAuthority(r.ToAuthority)) throw Invalid();
    }
    private static byte[] SignatureInput(byte[] payload)
    { var bytes=new byte[SignatureDomain.Length+payload.Length];SignatureDomain.CopyTo(bytes,0);payload.CopyTo(bytes,SignatureDomain.Length);return bytes; }
    private static byte[] Base64(string? value,int max)
    {
        // Caps the text before decoding. For max 384 the limit is ((384+2)/3)*4 = 512 characters.
        if (value is null || value.Length > ((max + 2) / 3) * 4) throw Invalid();
        byte[] bytes = Convert.FromBase64String(value);
        // Re-encoding and comparing rejects any non-canonical base64, so each byte string has only
        // one accepted text.
        if (bytes.Length > max || Convert.ToBase64String(bytes) != value) throw Invalid(); return bytes;
    }
    private static T Parse<T>(byte[] bytes,int max)
    {
        if (bytes is null || bytes.Length < 1 || bytes.Length > max) throw Invalid();
        try
        {
            // A first pass keeps a set of property names for each open object and rejects a name
            // repeated within the same object, before typed deserialization.
            var reader=new Utf8JsonReader(bytes,new JsonReaderOptions{MaxDepth=8}); var names=new Stack<HashSet<string>>();
            while (reader.Read())
            {
                if (reader.TokenType==JsonTokenType.StartObject) names.Push(new HashSet<string>(StringComparer.Ordinal));
                else if (reader.TokenType==JsonTokenType.EndObject) names.Pop();
                else if (reader.TokenType==JsonTokenType.PropertyName&&!names.Peek().Add(reader.GetString()!)) throw Invalid();
            }
            return JsonSerializer.Deserialize<T>(bytes,Json)??throw Invalid();
        }
        catch(Exception x) when(x is JsonException or InvalidOperationException){throw Invalid();}
    }
    /// <summary>
    /// One fixed message for every rejection.
    /// </summary>
    internal static InvalidDataException Invalid() => new("BROKER_MIGRATION_REJECTED");
}
