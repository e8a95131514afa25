using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// Host-persisted PBKDF2 password verifier.
/// </summary>
public sealed record UnattendedPasswordVerifier(
    string Salt,
    string Verifier,
    int Iterations,
    string Algorithm = "PBKDF2-HMAC-SHA256");

/// <summary>
/// Unattended authentication request body. The optional operator key commitment and session continuity flag are
/// omitted from JSON when null.
/// </summary>
public sealed record UnattendedAuthenticationPayload(
    string ChallengeId,
    string ChallengeNonce,
    string HostLocator,
    string HostKeyFingerprint,
    RemoteCapability RequestedCapabilities,
    long CreatedUnixSeconds,
    string ClientNonce,
    string Password,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OperatorKeyCommitment = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? SessionContinuity = null);
