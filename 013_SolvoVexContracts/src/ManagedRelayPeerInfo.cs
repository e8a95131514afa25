/*
 * Immutable relay peer record with readiness, key and expiry; PeerAuthVersion defaults to 1 and
 * PeerHandshake to null.
 */
using System;

namespace SolvoVex.Contracts;

public sealed record ManagedRelayPeerInfo(
    bool Ready,
    string PeerKeyExchangePublicKey,
    DateTimeOffset ExpiresUtc,
    int PeerAuthVersion = 1,
    ManagedHandshakeProof PeerHandshake = null);
