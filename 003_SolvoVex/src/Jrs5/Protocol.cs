/*
 * Defines plain data records for one rectangular update and for a packet's counts, with no logic
 * beyond the equality that records generate.
 */
using System.Buffers.Binary;

namespace SolvoVex.Jrs5;

/// <summary>
/// Equality compares Payload by array reference, so updates holding equal bytes in separate arrays
/// are unequal.
/// </summary>
public sealed record Jrs5Update(
    Jrs5UpdateKind Kind,
    int X,
    int Y,
    int Width,
    int Height,
    int SourceX,
    int SourceY,
    byte[] Payload);

public readonly record struct Jrs5PacketWireSummary(
    Jrs5PacketKind Kind,
    Jrs5QualityMode Quality,
    int UpdateCount,
    int TileCount,
    int DeflateTileCount,
    int SolidTileCount,
    int CopyRectangleCount,
    int MotionBlockCount,
    long UpdatePayloadBytes);
