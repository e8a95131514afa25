/*
 * Immutable request record with a candidate list and a key-exchange public key; ValidPaths and
 * Handshake default to null, and both version numbers default to 1.
 */
using System.Collections.Generic;

namespace SolvoVex.Contracts;

public sealed record ManagedDirectOpenRequest(
    IReadOnlyList<string> Candidates,
    string KeyExchangePublicKey,
    IReadOnlyList<ManagedDirectPathProof> ValidPaths = null,
    int ProtocolVersion = 1,
    int AuthVersion = 1,
    ManagedHandshakeProof Handshake = null);
