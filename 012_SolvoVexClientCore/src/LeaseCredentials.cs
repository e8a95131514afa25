/*
 * Immutable lease identifier and token pair, compared by value.
 */
namespace SolvoVex.Client.Core;

public sealed record LeaseCredentials(string LeaseId, string LeaseToken);
