using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

public sealed record UnattendedAuthenticationChallengeRequest(string HostLocator);

public sealed record PersistentDeviceRegistrationChallengeRequest(string HostLocator);

/// <summary>
/// Also the answer to a service-delegation challenge request.
/// </summary>
public sealed record PersistentDeviceRegistrationChallengeResponse(
    string ChallengeId,
    string ChallengeNonce,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// A persistent device's signed answer to a registration challenge; Signature is
/// UnattendedAccessCrypto.SignDeviceRegistration over the other fields.
/// </summary>
public sealed record PersistentDeviceLeaseProof(
    string HostLocator,
    string PublicKeySpki,
    string ChallengeId,
    string ChallengeNonce,
    string Signature);

/// <summary>
/// The operator's connect request; the broker hands it to the host as RemoteRequestInfo.
/// </summary>
public sealed record CreateOperatorRequest(
    string HostLocator,
    string OperatorFingerprint,
    string ClientRateKey,
    RemoteCapability RequestedCapabilities = RemoteCapability.View,
    string? DirectDiscoveryProof = null,
    UnattendedAuthenticationEnvelope? UnattendedAuthentication = null,
    bool DisplaySwitch = false,
    bool SecureAttention = false,
    bool Jrs5Video = false,
    bool SecureDesktopBridge = false,
    bool TextInput = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ScreenSettings = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Jrs5Resize = false);

/// <summary>
/// OperatorLeaseExpiresUtc is default when the broker does not send it.
/// </summary>
public sealed record CreateOperatorRequestResponse(
    string RequestId,
    string OperatorLeaseId,
    string OperatorLeaseToken,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset OperatorLeaseExpiresUtc = default);

public sealed record LeaseRenewalResponse(DateTimeOffset ExpiresUtc);

public enum DirectChannelRole
{
    Acceptor = 1,
    Connector = 2,
}

/// <summary>
/// The host's direct listener endpoints, sent with its lease request.
/// </summary>
public sealed record DirectTransportAdvertisement(IReadOnlyList<string> Endpoints);

/// <summary>
/// Direct-path details of an approved session. CertificateChallenge and PrivateKeyPkcs8 are Base64;
/// DirectRole is null when the broker assigns no role.
/// </summary>
public sealed record DirectTransportSession(
    IReadOnlyList<string> Endpoints,
    string HostCertificateFingerprint,
    string SessionToken,
    string CertificateChallenge,
    string PublicKeySha384,
    string PrivateKeyPkcs8,
    DirectChannelRole? DirectRole = null);

public sealed record DirectTransportCommit(string ViewGrant, string SessionToken);

public sealed record RemoteDisplay(int Index, int Width, int Height, bool Primary);
