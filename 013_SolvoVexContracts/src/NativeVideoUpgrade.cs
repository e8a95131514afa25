using System.Text.Json;

namespace SolvoVex.Contracts;

/// <summary>
/// Room-local request to preserve control/desktop and switch only native video.
/// The HTTP room handler authenticates the participant and supplies these exact
/// session-derived fields; the client never chooses the atomic generation.
/// </summary>
public sealed record NativeVideoUpgradeState(
    string SessionId,
    NativeVideoMode Mode,
    long Generation,
    DateTimeOffset ExpiresUtc,
    bool Changed = false);

/// <summary>
/// Per-participant media grant returned by the signaling room. The bearer token
/// remains secret to that participant; Mode and Generation bind it to exactly
/// one native media subsession.
/// </summary>
public sealed record NativeVideoParticipantAuthorization(
    string SessionId,
    string ParticipantId,
    NativeVideoParticipantRole Role,
    NativeVideoMode Mode,
    long Generation,
    DateTimeOffset ExpiresUtc);
