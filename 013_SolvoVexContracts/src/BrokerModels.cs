/*
 * Immutable positional records carry broker answers and session data between the broker and the
 * host. The two decision records share the same state, session, expiry, capability, transport and
 * feature-flag fields and differ only by the ViewGrant string. When serialized with
 * System.Text.Json, ScreenSettings and Jrs5Resize are left out while they are false, so a payload
 * only gains those keys once the flag is set.
 */
using System;
using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// Broker decision returned to the host. It carries no view grant.
/// </summary>
public sealed record HostRequestDecision(
    RemoteRequestState State,
    string SessionId,
    DateTimeOffset ExpiresUtc,
    RemoteCapability Capabilities = RemoteCapability.None,
    DirectTransportSession? DirectTransport = null,
    bool DisplaySwitch = false,
    bool SecureAttention = false,
    bool Jrs5Video = false,
    bool SecureDesktopBridge = false,
    bool TextInput = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ScreenSettings = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Jrs5Resize = false);

/// <summary>
/// Broker decision that also carries the view grant.
/// </summary>
public sealed record RequestDecision(RemoteRequestState State, string SessionId, string ViewGrant, DateTimeOffset ExpiresUtc, RemoteCapability Capabilities = RemoteCapability.None, DirectTransportSession? DirectTransport = null, bool DisplaySwitch = false, bool SecureAttention = false, bool Jrs5Video = false, bool SecureDesktopBridge = false, bool TextInput = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ScreenSettings = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Jrs5Resize = false);
/// <summary>
/// Unlike the decision records, Capabilities has no default here, so every caller must pass it, and
/// no state, transport or feature flags are kept.
/// </summary>
public sealed record SessionInfo(string SessionId, DateTimeOffset ExpiresUtc, RemoteCapability Capabilities);
/// <summary>
/// Holds only an event name and when it happened, and record value equality makes two events with
/// the same type and time compare equal.
/// </summary>
public sealed record BrokerAuditEvent(string EventType, DateTimeOffset OccurredUtc);
