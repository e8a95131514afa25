/*
 * The outcome of one push or timeout check: a status, with the completed unit or a recovery
 * request when one applies.
 */
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Transport;

public enum VideoTransportPushStatus
{
    AwaitingMore = 1,
    Completed = 2,
    RecoveryRequired = 3,
    Rejected = 4
}

public sealed record VideoTransportPushResult(
    VideoTransportPushStatus Status,
    EncodedVideoAccessUnit? AccessUnit = null,
    VideoRecoveryRequest? RecoveryRequest = null);
