/*
 * Creates and checks RSA-PSS/SHA-256 signatures for host service delegation: a root key signs a
 * certificate that binds a delegate key to one host locator, broker authority and generation; the
 * delegate key signs challenge proofs, and the root key signs revocation proofs. Every signature
 * covers a Transcript, a byte sequence that starts with a kind-specific domain string followed by
 * length-prefixed text and big-endian integers. Issue and the Sign methods throw on bad input. The
 * Verify methods catch ArgumentException, FormatException and CryptographicException and return
 * false, and other exceptions still propagate. VerifyChallenge runs VerifyCertificate before it
 * looks at the proof.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// Unknown JSON properties make deserialization fail, and JsonRequired makes a missing property
/// fail too.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceDelegationChallengeRequest([property:JsonRequired]string HostLocator,[property:JsonRequired]int Purpose,[property:JsonRequired]long Generation);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceLeaseRegistration([property:JsonRequired]HostServiceDelegationCertificate Certificate,[property:JsonRequired]HostServiceChallengeProof Proof);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceDelegationRevocationRequest([property:JsonRequired]HostServiceRevocationProof Proof);

public static class HostServiceDelegationCrypto
{
    public const int CurrentVersion=1;
    /// <summary>
    /// An ExpiresUnixSeconds of PermanentExpiry (0) means the certificate never expires. Other
    /// expiries must fall within MaximumTemporaryLifetimeSeconds (30 days) of issue.
    /// </summary>
    public const long MaximumTemporaryLifetimeSeconds=2_592_000,ClockSkewSeconds=120,PermanentExpiry=0;
    public const int MaximumPublicKeyBytes=1024,MaximumSignatureBytes=512,MaximumTranscriptBytes=4096,MaximumAuthorityCharacters=512;
    /// <summary>
    /// ValidatePayload requires Capabilities to equal this exact combination, so a subset is
    /// rejected as well.
    /// </summary>
    public const RemoteCapability AllowedCapabilities=RemoteCapability.View|RemoteCapability.Control;
    private const long MaximumUnixSeconds=253_402_300_799;
    /// <summary>
    /// A different domain string opens each transcript kind, so a signature made over one kind of
    /// transcript does not verify as another.
    /// </summary>
    private const string CertificateDomain="SolvoVex-HostService-Delegation-v1",DigestDomain="SolvoVex-HostService-CertificateDigest-v1",ChallengeDomain="SolvoVex-HostService-Challenge-v1",RevocationDomain="SolvoVex-HostService-Revocation-v1";

    /// <summary>
    /// The root key must match the payload's RootKeyFingerprint and be 2048 to 4096 bits before
    /// anything is signed.
    /// </summary>
    public static HostServiceDelegationCertificate Issue(RSA rootKey,HostServiceDelegationPayload payload){ArgumentNullException.ThrowIfNull(rootKey);ValidatePayload(payload);Require(Fingerprint(rootKey.ExportSubjectPublicKeyInfo())==payload.RootKeyFingerprint);Require(rootKey.KeySize is>=2048 and <=MaximumTranscriptBytes);return new(payload,Sign(rootKey,CertificateTranscript(payload)));}
    public static bool VerifyCertificate(HostServiceDelegationCertificate certificate,string expectedRootPublicKeySpki,string expectedHostLocator,string expectedBrokerAuthority,long expectedGeneration,DateTimeOffset now){try{Require(certificate is not null);var p=certificate.Payload;ValidatePayload(p);ValidateExpected(p.HostLocator,p.BrokerAuthority,p.Generation,expectedHostLocator,expectedBrokerAuthority,expectedGeneration);using var root=ImportRsa(expectedRootPublicKeySpki);Require(PublicKeyFingerprint(expectedRootPublicKeySpki)==p.RootKeyFingerprint);
    // Each bound allows ClockSkewSeconds (120). For example, with expires=1000 a certificate still
    // verifies at now=1100, because 1100-120=980 is below 1000, and it stops verifying at
    // now=1120.
    long current=now.ToUnixTimeSeconds(); Require(current>=0&&p.IssuedUnixSeconds<=current+ClockSkewSeconds&&p.NotBeforeUnixSeconds<=current+ClockSkewSeconds&&(p.ExpiresUnixSeconds==0||current-ClockSkewSeconds<p.ExpiresUnixSeconds));return Verify(root,CertificateTranscript(p),certificate.RootSignature);}catch(Exception x)when(IsMalformed(x)){return false;}}
    /// <summary>
    /// The key is imported first only to prove it is a well-formed RSA key of an allowed size. The
    /// hash is then taken over the decoded SPKI bytes.
    /// </summary>
    public static string PublicKeyFingerprint(string publicKeySpki){using var key=ImportRsa(publicKeySpki);return Fingerprint(Decode(publicKeySpki,MaximumPublicKeyBytes));}
    /// <summary>
    /// The digest covers both the signed payload transcript and the root signature. It identifies
    /// one issued certificate, so proofs and revocations refer to it.
    /// </summary>
    public static string CertificateDigest(HostServiceDelegationCertificate certificate){ArgumentNullException.ThrowIfNull(certificate);ValidatePayload(certificate.Payload);byte[] signature=Decode(certificate.RootSignature,MaximumSignatureBytes);
        Require(signature.Length is>=256 and<=MaximumSignatureBytes);
        using var t=new Transcript(DigestDomain);t.Bytes(CertificateTranscript(certificate.Payload));t.Bytes(signature);return Fingerprint(t.Finish());}
    /// <summary>
    /// The proof is built with an empty Signature, its transcript is signed, and `with` sets the
    /// result. The transcript never includes the Signature field.
    /// </summary>
    public static HostServiceChallengeProof SignChallenge(RSA delegateKey,HostServiceDelegationCertificate certificate,string challengeId,string challengeNonce,HostServiceDelegationPurpose purpose){ArgumentNullException.ThrowIfNull(delegateKey);ArgumentNullException.ThrowIfNull(certificate);ValidatePayload(certificate.Payload);Require(Fingerprint(delegateKey.ExportSubjectPublicKeyInfo())==certificate.Payload.DelegateKeyFingerprint);var unsigned=new HostServiceChallengeProof(CurrentVersion,CertificateDigest(certificate),challengeId,challengeNonce,certificate.Payload.BrokerAuthority,purpose,string.Empty);return unsigned with{Signature=Sign(delegateKey,ChallengeTranscript(unsigned))};}
    /// <summary>
    /// ChallengeTranscript is built before the comparisons because it also validates the proof's
    /// version, purpose, digest, authority and token formats.
    /// </summary>
    public static bool VerifyChallenge(HostServiceDelegationCertificate certificate,HostServiceChallengeProof proof,string expectedRootPublicKeySpki,string expectedHostLocator,string expectedBrokerAuthority,long expectedGeneration,string expectedChallengeId,string expectedChallengeNonce,HostServiceDelegationPurpose expectedPurpose,DateTimeOffset now){try{Require(VerifyCertificate(certificate,expectedRootPublicKeySpki,expectedHostLocator,expectedBrokerAuthority,expectedGeneration,now));Require(proof is not null);byte[] transcript=ChallengeTranscript(proof);ValidateChallenge(expectedChallengeId,expectedChallengeNonce);Require(proof.Purpose==expectedPurpose&&IsPurpose(expectedPurpose));Require(proof.CertificateDigest==CertificateDigest(certificate)&&proof.BrokerAuthority==expectedBrokerAuthority&&SecretValue.FixedTimeEquals(proof.ChallengeId,expectedChallengeId)&&SecretValue.FixedTimeEquals(proof.ChallengeNonce,expectedChallengeNonce));
        using var delegateKey=ImportRsa(certificate.Payload.DelegatePublicKeySpki);return Verify(delegateKey,transcript,proof.Signature);}catch(Exception x)when(IsMalformed(x)){return false;}}
    /// <summary>
    /// The inputs are not checked here. RevocationTranscript validates them and throws before
    /// anything is signed.
    /// </summary>
    public static HostServiceRevocationProof SignRevocation(RSA rootKey,string hostLocator,string brokerAuthority,long generation,string certificateDigest,string challengeId,string challengeNonce){ArgumentNullException.ThrowIfNull(rootKey);Require(rootKey.KeySize is>=2048 and <=MaximumTranscriptBytes);var unsigned=new HostServiceRevocationProof(CurrentVersion,hostLocator,Fingerprint(rootKey.ExportSubjectPublicKeyInfo()),brokerAuthority,generation,certificateDigest,challengeId,challengeNonce,string.Empty);return unsigned with{Signature=Sign(rootKey,RevocationTranscript(unsigned))};}
    /// <summary>
    /// Only the root key verifies a revocation. No certificate is needed, just the digest of the
    /// certificate being revoked.
    /// </summary>
    public static bool VerifyRevocation(HostServiceRevocationProof proof,string expectedRootPublicKeySpki,string expectedHostLocator,string expectedBrokerAuthority,long expectedGeneration,string expectedCertificateDigest,string expectedChallengeId,string expectedChallengeNonce){try{Require(proof is not null);byte[] transcript=RevocationTranscript(proof);ValidateExpected(proof.HostLocator,proof.BrokerAuthority,proof.Generation,expectedHostLocator,expectedBrokerAuthority,expectedGeneration);ValidateChallenge(expectedChallengeId,expectedChallengeNonce);ValidateFingerprint(expectedCertificateDigest);Require(proof.RootKeyFingerprint==PublicKeyFingerprint(expectedRootPublicKeySpki)&&proof.CertificateDigest==expectedCertificateDigest&&SecretValue.FixedTimeEquals(proof.ChallengeId,expectedChallengeId)&&SecretValue.FixedTimeEquals(proof.ChallengeNonce,expectedChallengeNonce));
        using var key=ImportRsa(expectedRootPublicKeySpki);return Verify(key,transcript,proof.Signature);}catch(Exception x)when(IsMalformed(x)){return false;}}

    private static void ValidatePayload(HostServiceDelegationPayload payload)
    {
        // Any failure throws through Require. The public Verify methods catch it, and Issue,
        // CertificateDigest and SignChallenge pass it to the caller.
        Require(payload is not null);HostServiceDelegationPayload p=payload!;
        // The root and delegate fingerprints must differ, so a certificate cannot delegate to its
        // own root key.
        Require(p.Version==CurrentVersion);ValidateLocator(p.HostLocator);ValidateAuthority(p.BrokerAuthority);ValidateFingerprint(p.RootKeyFingerprint);ValidateFingerprint(p.DelegateKeyFingerprint);Require(!string.Equals(p.RootKeyFingerprint,p.DelegateKeyFingerprint,StringComparison.Ordinal));
        // NotBefore may not precede Issued. A non-permanent expiry must come after NotBefore.
        // MaximumUnixSeconds caps every timestamp.
        Require(p.DelegateKeyFingerprint==PublicKeyFingerprint(p.DelegatePublicKeySpki));Require(p.Generation>0&&p.Capabilities==AllowedCapabilities);long issued=p.IssuedUnixSeconds;Require(issued>0&&issued<=MaximumUnixSeconds&&p.NotBeforeUnixSeconds>=p.IssuedUnixSeconds&&p.NotBeforeUnixSeconds<=MaximumUnixSeconds);Require(p.ExpiresUnixSeconds==PermanentExpiry||(p.ExpiresUnixSeconds>p.NotBeforeUnixSeconds&&p.ExpiresUnixSeconds<=MaximumUnixSeconds&&p.ExpiresUnixSeconds-p.IssuedUnixSeconds<=MaximumTemporaryLifetimeSeconds));
    }
    /// <summary>
    /// The expected values are validated as well, so an empty or malformed expectation cannot match
    /// an equally malformed payload.
    /// </summary>
    private static void ValidateExpected(string locator,string authority,long generation,string expectedLocator,string expectedAuthority,long expectedGeneration){ValidateLocator(expectedLocator);ValidateAuthority(expectedAuthority);Require(expectedGeneration>0&&generation==expectedGeneration&&locator==expectedLocator&&authority==expectedAuthority);}
    /// <summary>
    /// The locator must already be in normalized form at its fixed raw length. A value that
    /// TryNormalize would rewrite is rejected.
    /// </summary>
    private static void ValidateLocator(string value){Require(value!=null&&value.Length==HostLocator.RawLength&&HostLocator.TryNormalize(value,out string? normalized)&&value==normalized);}
    private static void ValidateAuthority(string value){Require(value is not null&&value.Length is>0 and<=MaximumAuthorityCharacters&&value.All(c=>c is>='!'and<='~'));Require(Uri.TryCreate(value,UriKind.Absolute,out Uri? uri)&&uri.Scheme==Uri.UriSchemeHttps&&uri.UserInfo.Length==0&&uri.Query.Length==0&&uri.Fragment.Length==0&&uri.AbsolutePath=="/"&&uri.Host.Length>0&&value==uri.GetLeftPart(UriPartial.Authority));}
    /// <summary>
    /// This matches the output of Fingerprint: SHA-256 as 64 uppercase hex characters.
    /// </summary>
    private static void ValidateFingerprint(string value){Require(value!=null&&value.Length==64&&value.All(c=>c is(>='0'and<='9')or(>='A'and<='F')));}
    /// <summary>
    /// The Length pattern rejects only null. The min and max bounds and the character set, ASCII
    /// letters, digits, '_' and '-', do the rest.
    /// </summary>
    internal static bool IsToken(string?s,int min,int max){return s is{Length:>=0}&&s.Length>=min&&s.Length<=max&&s.All(c=>c is(>='0'and<='9')or(>='A'and<='Z')or(>='a'and<='z')or'_'or'-');}
    private static void ValidateChallenge(string id,string nonce){Require(IsToken(id,1,128)&&IsToken(nonce,32,256));}
    private static bool IsPurpose(HostServiceDelegationPurpose purpose){return purpose is HostServiceDelegationPurpose.Registration or HostServiceDelegationPurpose.Lease or HostServiceDelegationPurpose.Revocation;}
    /// <summary>
    /// The delegate SPKI goes in as decoded bytes and the other strings as UTF-8 text, so an
    /// encoding difference in the base64 cannot produce a second valid transcript.
    /// </summary>
    private static byte[] CertificateTranscript(HostServiceDelegationPayload p){using var t=new Transcript(CertificateDomain);t.Int32(p.Version);t.Text(p.HostLocator);t.Text(p.RootKeyFingerprint);t.Bytes(Decode(p.DelegatePublicKeySpki,MaximumPublicKeyBytes));t.Text(p.DelegateKeyFingerprint);t.Text(p.BrokerAuthority);t.Int64(p.Generation);t.Int64(p.IssuedUnixSeconds);t.Int64(p.NotBeforeUnixSeconds);t.Int64(p.ExpiresUnixSeconds);t.Int32((int)p.Capabilities);return t.Finish();}
    private static byte[] ChallengeTranscript(HostServiceChallengeProof p){Require(p.Version==CurrentVersion&&IsPurpose(p.Purpose));
        ValidateFingerprint(p.CertificateDigest);ValidateAuthority(p.BrokerAuthority);ValidateChallenge(p.ChallengeId,p.ChallengeNonce);using var t=new Transcript(ChallengeDomain);t.Int32(p.Version);t.Text(p.CertificateDigest);t.Text(p.ChallengeId);t.Text(p.ChallengeNonce);t.Text(p.BrokerAuthority);t.Int32((int)p.Purpose);return t.Finish();}
    private static byte[] RevocationTranscript(HostServiceRevocationProof p){Require(p.Version==CurrentVersion&&p.Generation>0);
        ValidateLocator(p.HostLocator);ValidateFingerprint(p.RootKeyFingerprint);ValidateFingerprint(p.CertificateDigest);ValidateAuthority(p.BrokerAuthority);ValidateChallenge(p.ChallengeId,p.ChallengeNonce);using var t=new Transcript(RevocationDomain);t.Int32(p.Version);t.Text(p.HostLocator);t.Text(p.RootKeyFingerprint);t.Text(p.BrokerAuthority);t.Int64(p.Generation);t.Text(p.CertificateDigest);t.Text(p.ChallengeId);t.Text(p.ChallengeNonce);return t.Finish();}
    /// <summary>
    /// The length cap is the base64 length of the maximum, for example 1368 characters for 1024
    /// bytes. Re-encoding must reproduce the input, which rejects whitespace and non-canonical
    /// padding.
    /// </summary>
    private static byte[] Decode(string value,int maximum){Require(value!=null&&value.Length>0&&value.Length<=((maximum+2)/3)*4);byte[] bytes=Convert.FromBase64String(value);Require(bytes.Length>0&&bytes.Length<=maximum&&Convert.ToBase64String(bytes)==value);return bytes;}
    /// <summary>
    /// Trailing bytes are rejected, and the re-exported SPKI must equal the input byte for byte.
    /// The key is disposed if any check fails.
    /// </summary>
    private static RSA ImportRsa(string spki){byte[] bytes=Decode(spki,MaximumPublicKeyBytes);RSA key=RSA.Create();try{key.ImportSubjectPublicKeyInfo(bytes,out int consumed);Require(consumed==bytes.Length);Require(key.KeySize is>=2048 and<=MaximumTranscriptBytes);Require(key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(bytes));return key;}catch{key.Dispose();throw;}}
    private static string Fingerprint(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    private static string Sign(RSA key,byte[] transcript)=>Convert.ToBase64String(key.SignData(transcript,HashAlgorithmName.SHA256,RSASignaturePadding.Pss));
    /// <summary>
    /// The signature must be exactly the modulus size, for example 256 bytes for a 2048-bit key.
    /// </summary>
    private static bool Verify(RSA key,byte[] transcript,string signature){byte[] bytes=Decode(signature,MaximumSignatureBytes);return bytes.Length==(key.KeySize+7)/8&&key.VerifyData(transcript,bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pss);}
    private static void Require(bool valid){if(!valid)throw new ArgumentException("Invalid host service delegation.");}
    private static bool IsMalformed(Exception ex)=>ex is ArgumentException or FormatException or CryptographicException;
    /// <summary>
    /// Each field is written with no separators. Bytes and Text add a 4-byte big-endian length
    /// prefix, so adjacent fields cannot shift into each other.
    /// </summary>
    private sealed class Transcript:IDisposable
    {
        private readonly MemoryStream stream=new();
        public Transcript(string domain){Text(domain);}
        public void Int32(int value){Span<byte> b=stackalloc byte[4];BinaryPrimitives.WriteInt32BigEndian(b,value);stream.Write(b);}
        public void Int64(long value){Span<byte> b=stackalloc byte[8];BinaryPrimitives.WriteInt64BigEndian(b,value);stream.Write(b);}
        public void Bytes(byte[] bytes){Int32(bytes.Length);stream.Write(bytes);}
        public void Text(string value){Bytes(Encoding.UTF8.GetBytes(value));}
        /// <summary>
        /// The transcript may not exceed MaximumTranscriptBytes (4096). The bound is checked when
        /// the transcript is read, not while fields are written.
        /// </summary>
        public byte[] Finish(){Require(stream.Length<=MaximumTranscriptBytes);return stream.ToArray();}
        public void Dispose()=>stream.Dispose();
    }
}
