using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// The operator's connect request. Only ScreenSettings and Jrs5Resize are left out of the JSON when
/// false; the other flags are always written, false included. ServiceChallenge is not a constructor
/// parameter, so it is set by initializer and stays null unless assigned.
/// </summary>
public sealed record RemoteRequestInfo(
    string RequestId,
    DateTimeOffset ExpiresUtc,
    string OperatorFingerprint,
    RemoteCapability RequestedCapabilities = RemoteCapability.View,
    string? DirectDiscoveryProof = null,
    UnattendedAuthenticationEnvelope? UnattendedAuthentication = null,
    bool DisplaySwitch = false,
    bool SecureAttention = false,
    // JRS5: the operator's client-advertised video transport gate.
    bool Jrs5Video = false,
    // TRANSITIONAL (SecureDesktop-only). The operator's bounded JRS4
    // secure-desktop client selection.
    bool SecureDesktopBridge = false,
    bool TextInput = false,
    // Omitted-as-false when not requested: a normal request with no
    // ScreenSettings selection leaves the property out of the JSON.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ScreenSettings = false,
    // JRS5: the operator's client-advertised dynamic-remote-resolution gate.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Jrs5Resize = false)
{
    // Host-side service challenge, delivered on the denial response.
    // Omitted from the JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UnattendedAuthenticationChallengeResponse? ServiceChallenge { get; init; }
}
