using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

public sealed record UnattendedAuthenticationChallengeResponse(
    string ChallengeId,
    string ChallengeNonce,
    string HostPublicKeySpki,
    string HostKeyFingerprint,
    DateTimeOffset ExpiresUtc)
{
    private HostServiceDelegationCertificate? _serviceDelegation;
    /// <summary>
    /// Set only by the init accessor, so it stays false when the property is absent from the JSON.
    /// System.Text.Json also runs the accessor for an explicit null, so a supplied null still sets
    /// this flag. Record equality and with-copies carry this field.
    /// </summary>
    private bool _hasServiceDelegation;

    /// <summary>
    /// Present only for a singleton-issued lease record. Omitted for an older service response,
    /// while an explicit value is preserved rather than recalculated during re-signing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostServiceDelegationCertificate? ServiceDelegation
    {
        get => _serviceDelegation;
        init
        {
            _serviceDelegation = value;
            _hasServiceDelegation = true;
        }
    }

    /// <summary>
    /// Excluded from JSON, so the flag never travels on the wire. Because a null value is dropped
    /// on write, an explicit null does not survive re-serialization.
    /// </summary>
    [JsonIgnore]
    public bool HasServiceDelegation => _hasServiceDelegation;
}

public sealed record UnattendedAuthenticationEnvelope(
    string ChallengeId,
    string ChallengeNonce,
    string HostKeyFingerprint,
    string EncryptedKey,
    string Nonce,
    string Ciphertext,
    string AuthenticationTag)
{
    private HostServiceAuthenticationBinding? _serviceBinding;
    /// <summary>
    /// Same rule: true once ServiceBinding is assigned, null included.
    /// </summary>
    private bool _hasServiceBinding;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostServiceAuthenticationBinding? ServiceBinding
    {
        get => _serviceBinding;
        init
        {
            _serviceBinding = value;
            _hasServiceBinding = true;
        }
    }

    [JsonIgnore]
    public bool HasServiceBinding => _hasServiceBinding;
}

public sealed record CreateHostLeaseRequest(
    string PublicKeyFingerprint,
    string ClientRateKey,
    DirectTransportAdvertisement? DirectTransport = null,
    PersistentDeviceLeaseProof? PersistentDevice = null,
    string? TemporaryHostPublicKeySpki = null)
{
    private HostServiceLeaseRegistration? _serviceDelegation;
    /// <summary>
    /// True once ServiceDelegation is assigned, null included; false only when omitted.
    /// </summary>
    private bool _hasServiceDelegation;

    /// <summary>
    /// An older client may omit this object entirely. A newer client must be permitted to submit
    /// an explicit null to distinguish "no delegation context" from an omitted property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostServiceLeaseRegistration? ServiceDelegation
    {
        get => _serviceDelegation;
        init
        {
            _serviceDelegation = value;
            _hasServiceDelegation = true;
        }
    }

    [JsonIgnore]
    public bool HasServiceDelegation => _hasServiceDelegation;
}

public sealed record CreateHostLeaseResponse(
    string LeaseId,
    string HostLocator,
    string LeaseToken,
    DateTimeOffset ExpiresUtc,
    bool PersistentDevice = false,
    bool PasswordRequired = false);
