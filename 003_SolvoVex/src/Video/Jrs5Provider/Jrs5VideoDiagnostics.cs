/*
 * Turns an encoded JRS5 payload into flat counters for diagnostics. TrySummarize reads only the
 * packet's wire summary and copies its fields into Jrs5AccessUnitSummary.
 * Jrs5EncoderDiagnosticSnapshot pairs the encoder's motion-selector state with the number of
 * frames dropped by pacing.
 */
using SolvoVex.Jrs5;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>Describes the already locally decoded packet committed to a JRS5 access unit.</summary>
public readonly record struct Jrs5AccessUnitSummary(
    bool Recovery,
    bool Motion,
    int Updates,
    int RleTiles,
    int DeflateTiles,
    int SolidTiles,
    int CopyRectangles,
    int MotionUpdates,
    long PayloadBytes);

/// <summary>
/// Built by Jrs5VideoEncoder.DiagnosticSnapshot under its lock; MotionSelector is default until the
/// first frame creates the inner encoder.
/// </summary>
public readonly record struct Jrs5EncoderDiagnosticSnapshot(
    Jrs5MotionSelectorSnapshot MotionSelector,
    long PacingSuppressedFrames);

public static class Jrs5VideoDiagnostics
{
    public static bool TrySummarize(ReadOnlySpan<byte> payload, out Jrs5AccessUnitSummary summary)
    {
        summary = default;
        // An unreadable payload returns false and leaves summary at default.
        if (!Jrs5Packet.TryReadWireSummary(payload, out var wire)) return false;
        var recovery = wire.Kind == Jrs5PacketKind.RecoveryFrame;
        var motion = wire.Quality is Jrs5QualityMode.MotionAdaptiveV1 or Jrs5QualityMode.MotionAdaptiveV2;
        // Updates, RleTiles and MotionUpdates come from the wire fields UpdateCount, TileCount and
        // MotionBlockCount.
        summary = new Jrs5AccessUnitSummary(
            recovery,
            motion,
            wire.UpdateCount,
            wire.TileCount,
            wire.DeflateTileCount,
            wire.SolidTileCount,
            wire.CopyRectangleCount,
            wire.MotionBlockCount,
            wire.UpdatePayloadBytes);
        return true;
    }
}
