/*
 * Holds at most one captured frame, and a newer frame replaces and disposes any frame still
 * unread. Each dropped frame is counted, and if it carried damage it flags that the next read must
 * produce a key frame. A semaphore capped at one wakes a reader, and after Complete every reader
 * wakes once the slot is empty and sees the channel as closed.
 */
using System.Diagnostics;

namespace SolvoVex.Desktop;

internal sealed class LatestCapturedFrameQueue : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Released only when the slot goes from empty to full, so its count stays at most one.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0, 1);
    private CapturedScreenFrame? _pending;
    private long _pendingAt;
    private Exception? _completionError;
    private bool _recoveryRequired;
    private long _dropped;
    private int _completed;
    public long DroppedCount => Interlocked.Read(ref _dropped);

    public bool Publish(CapturedScreenFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        CapturedScreenFrame? previous; bool empty;
        lock (_gate)
        {
            // After completion, new frames are disposed here and the caller gets false.
            if (_completed != 0) { frame.Dispose(); return false; }
            previous = _pending; empty = previous is null;
            if (previous is not null)
            {
                // Losing a frame that forced a full frame or held dirty or move rectangles loses
                // changes, so the next read must send a key frame.
                _recoveryRequired |= previous.ForceFullFrameOnChange || previous.HasNativeDamage && (previous.DirtyRectangles.Count > 0 || previous.MoveRectangles.Count > 0);
                Interlocked.Increment(ref _dropped);
            }
            _pending = frame; _pendingAt = Stopwatch.GetTimestamp();
            if (empty) _available.Release();
        }
        previous?.Dispose();
        return true;
    }

    public async ValueTask<QueuedCapturedFrame> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                if (_pending is { } frame)
                {
                    _pending = null;
                    var recovery = _recoveryRequired; _recoveryRequired = false;
                    // Passes the wake-up on after completion, so the next read finds the slot
                    // empty and throws.
                    if (_completed != 0) _available.Release();
                    return new(frame, recovery, _pendingAt);
                }
                if (_completed != 0) throw new System.Threading.Channels.ChannelClosedException(_completionError);
            }
        }
    }

    public void Complete(Exception? error = null)
    {
        lock (_gate)
        {
            if (_completed != 0) return;
            _completionError = error;
            Volatile.Write(ref _completed, 1);
        }
        // The count may already be one because a frame is pending, and a reader will wake in that
        // case anyway.
        try { _available.Release(); } catch (SemaphoreFullException) { }
    }

    public void Dispose()
    {
        // Completing first wakes waiting readers before the pending frame is disposed and the
        // semaphore is freed.
        Complete();
        DiscardPending();
        _available.Dispose();
    }

    public void DiscardPending()
    {
        CapturedScreenFrame? frame;
        lock (_gate)
        {
            frame = _pending; _pending = null;
            // The slot is empty again, so its signal is taken back unless readers must still wake to see the closed state.
            if (frame is not null && _completed == 0) _available.Wait(0);
        }
        frame?.Dispose();
    }
}

/// <summary>
/// PublishedAt is the Stopwatch timestamp of the newest publish into the slot.
/// </summary>
internal readonly record struct QueuedCapturedFrame(CapturedScreenFrame Frame, bool RequiresKeyFrame, long PublishedAt = 0);
