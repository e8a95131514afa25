namespace SolvoVex.Contracts;

/// <summary>Optional managed relay and STUN endpoints advertised to clients.</summary>
public sealed record ManagedTransportConfiguration(
    bool ManagedRelayEnabled,
    string StunDatagramEndpoint,
    IReadOnlyList<string>? StunDatagramEndpoints = null,
    IReadOnlyList<string>? RelayDatagramEndpoints = null,
    IReadOnlyList<string>? RelayWebSocketEndpoints = null,
    string? StunStreamEndpoint = null,
    IReadOnlyList<string>? StunStreamEndpoints = null);
