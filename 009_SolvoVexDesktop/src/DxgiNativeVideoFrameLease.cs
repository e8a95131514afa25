/*
 * Wraps one captured NV12 frame together with pooled dirty and move rectangle arrays and the
 * cursor and frame details from the duplication frame info. The lease takes ownership of the frame
 * and both arrays. Dispose releases the frame, returns the arrays to the shared ArrayPool and
 * empties the rectangle views, and it can be called more than once.
 */
using ZenvaNix.Realtime.Video;
using Vortice.DXGI;
using System.Buffers;
using System.Drawing;

namespace SolvoVex.Desktop;

internal sealed class DxgiNativeVideoFrameLease : IDisposable
{
    private Nv12FrameLease? _videoFrame;
    private Rectangle[]? _dirtyRectangles;
    private ScreenMoveRectangle[]? _moveRectangles;

    internal DxgiNativeVideoFrameLease(
        Nv12FrameLease videoFrame,
        Rectangle[]? dirtyRectangles,
        int dirtyCount,
        ScreenMoveRectangle[]? moveRectangles,
        int moveCount,
        OutduplFrameInfo frameInfo)
    {
        _videoFrame = videoFrame;
        _dirtyRectangles = dirtyRectangles;
        _moveRectangles = moveRectangles;
        // Only the first dirtyCount entries are exposed because a pooled array can be longer; a
        // count above the array length throws.
        DirtyRectangles = dirtyRectangles is null
            ? ReadOnlyMemory<Rectangle>.Empty
            : dirtyRectangles.AsMemory(0, dirtyCount);
        MoveRectangles = moveRectangles is null
            ? ReadOnlyMemory<ScreenMoveRectangle>.Empty
            : moveRectangles.AsMemory(0, moveCount);
        CursorX = frameInfo.PointerPosition.Position.X;
        CursorY = frameInfo.PointerPosition.Position.Y;
        CursorVisible = frameInfo.PointerPosition.Visible;
        AccumulatedFrames = frameInfo.AccumulatedFrames;
        RectanglesCoalesced = frameInfo.RectsCoalesced;
        ProtectedContentMaskedOut = frameInfo.ProtectedContentMaskedOut;
    }

    /// <summary>
    /// The volatile read pairs with the exchange in Dispose, so a disposed lease throws instead of
    /// returning a released frame.
    /// </summary>
    public Nv12FrameLease VideoFrame =>
        Volatile.Read(in _videoFrame) ?? throw new ObjectDisposedException(nameof(DxgiNativeVideoFrameLease));
    public ReadOnlyMemory<Rectangle> DirtyRectangles { get; private set; }
    public ReadOnlyMemory<ScreenMoveRectangle> MoveRectangles { get; private set; }
    public int CursorX { get; }
    public int CursorY { get; }
    public bool CursorVisible { get; }
    public uint AccumulatedFrames { get; }
    public bool RectanglesCoalesced { get; }
    public bool ProtectedContentMaskedOut { get; }
    public bool IsZeroCopy => true;

    public void Dispose()
    {
        // Each exchange gives the resource to only one Dispose call, so a second call finds nulls
        // and does nothing.
        Interlocked.Exchange(ref _videoFrame, null)?.Dispose();
        var dirty = Interlocked.Exchange(ref _dirtyRectangles, null);
        var moves = Interlocked.Exchange(ref _moveRectangles, null);
        // The views are cleared before the arrays go back to the pool; slices taken earlier must
        // not be used after Dispose.
        DirtyRectangles = ReadOnlyMemory<Rectangle>.Empty;
        MoveRectangles = ReadOnlyMemory<ScreenMoveRectangle>.Empty;
        if (dirty is not null) ArrayPool<Rectangle>.Shared.Return(dirty);
        if (moves is not null) ArrayPool<ScreenMoveRectangle>.Shared.Return(moves);
    }
}
