/*
 * Records carrying a host's service-key delegation as JSON: a payload naming the delegate key,
 * broker, generation and validity window, a certificate pairing that payload with a root
 * signature, and challenge and revocation proofs tied to a certificate digest. Every property is
 * required and unknown JSON members are rejected, so System.Text.Json deserialization throws on
 * any missing or extra field.
 */
using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// Times are Unix seconds in long fields; the record itself does not check that NotBefore precedes
/// Expires.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceDelegationPayload(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string HostLocator,
    [property: JsonRequired] string RootKeyFingerprint,
    [property: JsonRequired] string DelegatePublicKeySpki,
    [property: JsonRequired] string DelegateKeyFingerprint,
    [property: JsonRequired] string BrokerAuthority,
    [property: JsonRequired] long Generation,
    [property: JsonRequired] long IssuedUnixSeconds,
    [property: JsonRequired] long NotBeforeUnixSeconds,
    [property: JsonRequired] long ExpiresUnixSeconds,
    [property: JsonRequired] RemoteCapability Capabilities);

/// <summary>
/// The nested payload keeps its own strict member rules during deserialization, because the
/// attribute sits on that type too.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceDelegationCertificate(
    [property: JsonRequired] HostServiceDelegationPayload Payload,
    [property: JsonRequired] string RootSignature);

/// <summary>
/// Refers to a certificate by its digest string rather than embedding it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceChallengeProof(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string CertificateDigest,
    [property: JsonRequired] string ChallengeId,
    [property: JsonRequired] string ChallengeNonce,
    [property: JsonRequired] string BrokerAuthority,
    [property: JsonRequired] HostServiceDelegationPurpose Purpose,
    [property: JsonRequired] string Signature);

/// <summary>
/// Repeats the payload's host, root fingerprint, broker and generation fields next to the challenge
/// fields, and has no Purpose field.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceRevocationProof(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string HostLocator,
    [property: JsonRequired] string RootKeyFingerprint,
    [property: JsonRequired] string BrokerAuthority,
    [property: JsonRequired] long Generation,
    [property: JsonRequired] string CertificateDigest,
    [property: JsonRequired] string ChallengeId,
    [property: JsonRequired] string ChallengeNonce,
    [property: JsonRequired] string Signature);
