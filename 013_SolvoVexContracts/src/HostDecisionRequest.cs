using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// The host's answer. ApprovedCapabilities defaults to View even when Approve is false. As in
/// RemoteRequestInfo, only ScreenSettings and Jrs5Resize are omitted when false.
/// </summary>
public sealed record HostDecisionRequest(
    bool Approve,
    RemoteCapability ApprovedCapabilities = RemoteCapability.View,
    bool DisplaySwitch = false,
    bool SecureAttention = false,
    // JRS5: host approval of the bounded video transport.
    bool Jrs5Video = false,
    // TRANSITIONAL (SecureDesktop-only). A host operator's explicit approval
    // of the bounded JRS4 secure-desktop bridge.
    bool SecureDesktopBridge = false,
    bool TextInput = false,
    // Omitted-as-false when not requested: a decision with no ScreenSettings
    // approval leaves the property out of the JSON.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ScreenSettings = false,
    // JRS5: host approval of dynamic remote resolution.
    // Omitted-as-false when not approved.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Jrs5Resize = false);
