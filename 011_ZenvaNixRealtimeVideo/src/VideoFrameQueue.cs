/*
 * Hands frames from a producer to one renderer while holding at most two: one leased and one
 * waiting. Publish overwrites the waiting frame, releases the displaced one and sets a recovery
 * flag. TryAcquire moves the waiting frame to active and returns a lease, and disposing the lease
 * calls Complete to free the slot and release the frame. Release callbacks run after the lock is
 * let go.
 */
namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Result of one bounded publish.
/// </summary>
public readonly record struct VideoFramePublishResult(
  bool Accepted,
  bool DroppedPrevious,
  int Depth,
  bool RecoveryRequired);

/// <summary>
/// One renderer slot plus one waiting slot. The waiting value is replaced.
/// </summary>
public sealed class BoundedLatestVideoFrameQueue<T> : IDisposable
  where T : class {
  /// <summary>
  /// Invoked for each frame leaving the queue: displaced by a newer publish, rejected after stop,
  /// left waiting at stop, or completed by its lease.
  /// </summary>
  private readonly Action<T>? _release;
  private readonly object _gate = new();
  private T? _active;
  private T? _waiting;
  private bool _recoveryRequired;
  private bool _stopped;

  public BoundedLatestVideoFrameQueue(Action<T>? release = null) {
    this._release = release;
  }

  public int Depth {
    get {
      lock (this._gate) {
        return (this._active == null ? 0 : 1) + (this._waiting == null ? 0 : 1);
      }
    }
  }

  public bool RecoveryRequired {
    get {
      lock (this._gate) {
        return this._recoveryRequired;
      }
    }
  }

  public VideoFramePublishResult Publish(T frame) {
    ArgumentNullException.ThrowIfNull(frame);

    T? retired = null;
    VideoFramePublishResult result;

    lock (this._gate) {
      // After stop, the incoming frame is released at once and reported as not accepted, with
      // DroppedPrevious set to true.
      if (this._stopped) {
        result = new VideoFramePublishResult(
          false,
          true,
          this._active == null ? 0 : 1,
          this._recoveryRequired);
        retired = frame;
      } else {
        retired = this._waiting;
        this._waiting = frame;

        // A displaced waiting frame means the renderer skipped one. The flag stays set until
        // ConsumeRecoveryRequired clears it.
        if (retired is not null) {
          this._recoveryRequired = true;
        }

        int depth = (this._active == null ? 0 : 1) + 1;
        result = new VideoFramePublishResult(
          true,
          retired is not null,
          depth,
          this._recoveryRequired);
      }
    }

    // Runs outside the gate, so a callback that calls back into the queue does not execute while
    // the lock is held.
    if (retired is not null) {
      this._release?.Invoke(retired);
    }

    return result;
  }

  public bool TryAcquire(out VideoFrameLease<T>? lease) {
    lock (this._gate) {
      // Only one lease exists at a time. The renderer must dispose its current lease before it can
      // acquire the next frame.
      if (this._active is not null || this._waiting is null) {
        lease = null;
        return false;
      }

      this._active = this._waiting;
      this._waiting = null;
      lease = new VideoFrameLease<T>(this, this._active);
      return true;
    }
  }

  /// <summary>
  /// Reads and clears the flag under one lock, so each drop is reported to exactly one caller.
  /// </summary>
  public bool ConsumeRecoveryRequired() {
    lock (this._gate) {
      bool value = this._recoveryRequired;
      this._recoveryRequired = false;
      return value;
    }
  }

  public void Stop() {
    this.Dispose();
  }

  /// <summary>
  /// Releases only the waiting frame. The active frame stays with its lease, which still releases
  /// it through Complete after stop.
  /// </summary>
  public void Dispose() {
    T? waiting;

    lock (this._gate) {
      if (this._stopped) {
        return;
      }

      this._stopped = true;
      waiting = this._waiting;
      this._waiting = null;
    }

    if (waiting is not null) {
      this._release?.Invoke(waiting);
    }
  }

  internal void Complete(T frame) {
    lock (this._gate) {
      // Ignores any frame that is not the current active one, so a stale completion cannot free
      // the slot.
      if (!ReferenceEquals(this._active, frame)) {
        return;
      }

      this._active = null;
    }

    this._release?.Invoke(frame);
  }
}

/// <summary>
/// Active frame lease. Disposal is idempotent.
/// </summary>
public sealed class VideoFrameLease<T> : IDisposable where T : class {
  private BoundedLatestVideoFrameQueue<T>? _owner;

  internal VideoFrameLease(BoundedLatestVideoFrameQueue<T> owner, T item) {
    this._owner = owner;
    this.Item = item;
  }

  public T Item { get; }

  public void Dispose() {
    // Clearing the owner first makes a second Dispose do nothing.
    Interlocked.Exchange(ref this._owner, null)?.Complete(this.Item);
  }
}
