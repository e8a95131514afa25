/*
 * Immutable record giving a direct peer's readiness, candidates, key, role and expiry; the
 * selected carrier, path proof and handshake default to null, and both peer versions default to 1.
 */
using System;
using System.Collections.Generic;

namespace SolvoVex.Contracts;

public sealed record ManagedDirectPeerInfo(
    bool Ready,
    IReadOnlyList<string> PeerCandidates,
    string PeerKeyExchangePublicKey,
    ManagedRelayParticipantRole Role,
    DateTimeOffset ExpiresUtc,
    string SelectedCarrier = null,
    string SelectedPathProof = null,
    int PeerProtocolVersion = 1,
    int PeerAuthVersion = 1,
    ManagedHandshakeProof PeerHandshake = null);
