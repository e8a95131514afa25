/*
 * One-byte-backed enums naming JRS5 packet kinds, quality modes and update kinds, plus the
 * outcomes a decoder reports when it applies or rejects a packet.
 */
using SolvoVex.Video.Contracts;
using System.Runtime.CompilerServices;

namespace SolvoVex.Jrs5;

public enum Jrs5PacketKind : byte
{
    RecoveryFrame = 1,
    DeltaFrame = 2
}

public enum Jrs5QualityMode : byte
{
    Sharp = 1,
    MotionAdaptiveV1 = 2,
    MotionAdaptiveV2 = 3
}

public enum Jrs5UpdateKind : byte
{
    Tile = 1,
    CopyRectangle = 2,
    MotionBlocksV1 = 3,
    DeflateTile = 4,
    SolidTile = 5,
    MotionBlocksV2 = 6
}

public enum Jrs5DecodeResult
{
    AppliedRecovery,
    AppliedDelta,
    RejectedAwaitingRecovery,
    RejectedStale,
    RejectedInvalid
}
