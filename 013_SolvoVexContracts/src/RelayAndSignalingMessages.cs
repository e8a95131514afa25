/*
 * Positional records carry WebRTC signals, TURN credentials with an expiry, and the request and
 * grant for a managed relay channel; the record syntax gives each one init-only properties and
 * value-based equality.
 */
using System;
using System.Collections.Generic;

namespace SolvoVex.Contracts;

public sealed record WebRtcSignal(WebRtcSignalKind Kind, string Payload);

public sealed record WebRtcIceErrorDiagnostic(int ErrorCode);

public sealed record TurnRelayCredentials(
    IReadOnlyList<string> Urls,
    string Username,
    string Credential,
    DateTimeOffset ExpiresUtc);

public sealed record ManagedHandshakeProof(
    ManagedHandshakeTranscript Transcript,
    string Signature);

/// <summary>
/// Trailing defaults let callers omit the auth version, which becomes 1, and the handshake proof,
/// which stays null.
/// </summary>
public sealed record ManagedRelayOpenRequest(
    ManagedRelayChannel Channel,
    string KeyExchangePublicKey,
    int AuthVersion = 1,
    ManagedHandshakeProof Handshake = null);

/// <summary>
/// The plural endpoint lists and the peer handshake default to null, so a grant can be built with
/// only the single endpoints.
/// </summary>
public sealed record ManagedRelayCredentials(
    string DatagramEndpoint,
    string FallbackWebSocketEndpoint,
    string AllocationId,
    string AuthenticationKey,
    ManagedRelayParticipantRole Role,
    ManagedRelayChannel Channel,
    DateTimeOffset ExpiresUtc,
    string PeerKeyExchangePublicKey,
    IReadOnlyList<string> DatagramEndpoints = null,
    IReadOnlyList<string> FallbackWebSocketEndpoints = null,
    int PeerAuthVersion = 1,
    ManagedHandshakeProof PeerHandshake = null);
