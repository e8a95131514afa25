/*
 * Immutable record pairing a carrier string with a proof string; record equality compares both
 * values.
 */
namespace SolvoVex.Contracts;

public sealed record ManagedDirectPathProof(
    string Carrier,
    string Proof);
