using System.Drawing;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// One captured monitor image with its damage, cursor and provenance. Dispose releases the bitmap
/// when the frame owns it and then hands the capture surface back to its source, once.
/// </summary>
internal sealed class CapturedScreenFrame(
    Bitmap bitmap,
    IReadOnlyList<Rectangle> dirtyRectangles,
    IReadOnlyList<ScreenMoveRectangle> moveRectangles,
    bool hasNativeDamage,
    RemoteCursorState cursor,
    bool ownsBitmap,
    Action? release,
    bool isIdle,
    bool securityScreen,
    long captureGeneration,
    long contentRevision) : IDisposable
{
    private Action? _release = release;
    private int _disposed;

    public Bitmap Bitmap { get; } = bitmap;
    public IReadOnlyList<Rectangle> DirtyRectangles { get; } = dirtyRectangles;
    public IReadOnlyList<ScreenMoveRectangle> MoveRectangles { get; } = moveRectangles;
    /// <summary>
    /// True when the source reported the dirty and move rectangles itself.
    /// </summary>
    public bool HasNativeDamage { get; } = hasNativeDamage;
    public RemoteCursorState Cursor { get; } = cursor;
    /// <summary>
    /// A dropped frame of this kind means the viewer needs a full frame on the next change.
    /// </summary>
    public bool ForceFullFrameOnChange { get; init; }
    /// <summary>
    /// The source returned its last image again without new desktop content.
    /// </summary>
    public bool IsIdle { get; } = isIdle;
    public long CaptureGeneration { get; } = captureGeneration;
    public long ContentRevision { get; } = contentRevision;
    public int DisplayRevision { get; set; }
    public ulong BridgeEpoch { get; init; }
    public ulong BridgeFrame { get; init; }
    public bool SecurityScreen { get; set; } = securityScreen;
    /// <summary>
    /// Stopwatch timestamp at which the desktop state of this frame was read.
    /// </summary>
    public long SecurityCapturedAt { get; set; }
    public long SecureAttentionEpoch { get; set; }
    public bool CursorFallbackRequested { get; init; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { if (ownsBitmap) Bitmap.Dispose(); }
        finally { Interlocked.Exchange(ref _release, null)?.Invoke(); }
    }
}

internal readonly record struct ScreenMoveRectangle(Rectangle Source, Rectangle Destination);

/// <summary>
/// Process-wide generation numbers for capture sources; every source takes a new one.
/// </summary>
internal static class CaptureEpoch
{
    private static long _last;

    public static long Next() => Interlocked.Increment(ref _last);
}

/// <summary>
/// What desktop duplication last said about the pointer; Unknown until it reports a mouse update.
/// </summary>
internal enum DuplicationPointer { Unknown, Native, Hidden }

/// <summary>
/// Asks for the cursor to be drawn by the fallback path when duplication cannot be trusted to show
/// it: the system cursor is visible while duplication reports it hidden, unknown or masked. A probe
/// is repeated at most once a second unless the cursor moved.
/// </summary>
internal sealed class CaptureCursorPolicy
{
    private long _nextProbe;
    private Point? _lastPosition;

    public bool ShouldProbe(DuplicationPointer pointer, bool masked, bool visible, Point position, long tick)
    {
        if (!visible || (pointer == DuplicationPointer.Native && !masked)) return false;
        if (_lastPosition == position && tick < _nextProbe) return false;
        _lastPosition = position;
        _nextProbe = tick + 1000;
        return true;
    }
}

internal enum CaptureDecision { Held, Frame, IdleReuse, DamageReuse, PointerReuse, NativeDamage, FullRefresh, TimeoutReuse }

/// <summary>
/// Counts the decisions a capture or encode loop takes and writes the totals once, on Dispose.
/// </summary>
internal sealed class CaptureDecisionDiagnostics(string? name = null) : IDisposable
{
    private readonly long[] _counts = new long[Enum.GetValues<CaptureDecision>().Length];
    private int _disposed;

    public void Record(CaptureDecision decision) => Interlocked.Increment(ref _counts[(int)decision]);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        ClientDiagnostics.Event("capture_decisions", name ?? "dxgi",
            Enum.GetValues<CaptureDecision>().Select(decision => (decision.ToString(), (object?)Interlocked.Read(ref _counts[(int)decision]))).ToArray());
    }
}
