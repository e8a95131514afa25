/*
 * Hands decoded video frames, each backed by a pooled byte buffer, to a FramePresented subscriber
 * and gates them by a numeric epoch. StagePending holds at most one frame for an epoch, and Commit
 * makes that epoch active and delivers it. After that, Present delivers frames only while their
 * epoch still equals the active one. Every frame passed in is disposed, either when it is rejected
 * or right after the handler returns, so a handler must copy any pixels it keeps.
 */
namespace SolvoVex.Client.Core;

public sealed class NativeVideoFrame : IDisposable
{
    private byte[]? _owner;

    /// <summary>
    /// Takes ownership of owner, which Dispose returns to the shared ArrayPool; Length bounds the
    /// valid bytes because a rented array can be longer than requested.
    /// </summary>
    internal NativeVideoFrame(byte[] owner, int length, int width, int height, int stride, long timestamp90Khz)
    {
        _owner = owner;
        Length = length;
        Width = width;
        Height = height;
        Stride = stride;
        PresentationTimestamp90Khz = timestamp90Khz;
    }

    public int Length { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public long PresentationTimestamp90Khz { get; }
    public ReadOnlyMemory<byte> Pixels => (_owner ?? throw new ObjectDisposedException(nameof(NativeVideoFrame))).AsMemory(0, Length);

    public void Dispose()
    {
        // The exchange means the buffer goes back to the pool once, even when Dispose runs twice
        // or concurrently; any later Pixels read throws.
        var owner = Interlocked.Exchange(ref _owner, null);
        if (owner is not null) System.Buffers.ArrayPool<byte>.Shared.Return(owner);
    }
}

/// <summary>
/// Atomically releases only the newest frame from a fenced recovery epoch. Older, stale, or
/// disposer-owned frames are disposed rather than exposed through a reusable buffer.
/// </summary>
public sealed class NativeVideoPresenter : IDisposable
{
    private readonly object _gate = new();
    private NativeVideoFrame? _pending;
    private ulong _pendingEpoch;
    private ulong _activeEpoch;
    private bool _disposed;

    public event Action<NativeVideoFrame>? FramePresented;

    public bool StagePending(ulong epoch, NativeVideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_gate)
        {
            // Epoch 0 is refused because _pendingEpoch 0 means nothing is staged; a frame staged
            // over an older one disposes the older one.
            if (_disposed || epoch == 0) { frame.Dispose(); return false; }
            _pending?.Dispose();
            _pending = frame;
            _pendingEpoch = epoch;
            return true;
        }
    }

    public bool Commit(ulong epoch)
    {
        NativeVideoFrame? frame;
        lock (_gate)
        {
            if (_disposed || epoch == 0 || _pendingEpoch != epoch || _pending is null) return false;
            _activeEpoch = epoch;
            frame = _pending;
            _pending = null;
            _pendingEpoch = 0;
        }
        return Deliver(frame);
    }

    public bool Present(ulong epoch, NativeVideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_gate)
        {
            if (_disposed || epoch == 0 || epoch != _activeEpoch) { frame.Dispose(); return false; }
        }
        return Deliver(frame);
    }

    /// <summary>
    /// Switching epochs discards the staged frame, so a Commit for the previous epoch then fails
    /// the _pendingEpoch check.
    /// </summary>
    public void Reset(ulong epoch)
    {
        lock (_gate)
        {
            _activeEpoch = epoch;
            _pendingEpoch = 0;
            _pending?.Dispose();
            _pending = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _activeEpoch = 0;
            _pendingEpoch = 0;
            _pending?.Dispose();
            _pending = null;
            FramePresented = null;
        }
    }

    private bool Deliver(NativeVideoFrame frame)
    {
        // The frame is disposed in finally whether the handler succeeds or throws; a throwing
        // handler only turns the result to false.
        try { FramePresented?.Invoke(frame); return true; }
        catch { return false; } // The handler never owns native frame lifetime past this bound.
        finally { frame.Dispose(); }
    }
}
