/*
 * Decides when video moves from the Jrs4 path to a native path and back. BeginNative opens a
 * pending attempt under a fresh epoch, and later reports must carry that epoch and arrive while a
 * native mode holds, or they are refused. The attempt commits to NativeActive once the runtime is
 * ready, a connected relay transport is seen and a decodable IDR is decoded; a bad transport
 * report or AbortNative falls back to Jrs4Active under a new epoch. One lock guards all state, and
 * each call returns a snapshot whose flags tell the caller what to do.
 */
namespace SolvoVex.Client.Core;

/// <summary>
/// Accepted false means the call was ignored; the other flags are instructions for the caller.
/// </summary>
public readonly record struct HybridVideoTransition(
    bool Accepted,
    HybridVideoMode Mode,
    ulong Epoch,
    bool FrameAccepted = false,
    bool NativeCommitted = false,
    bool RequestNativeKeyFrame = false,
    bool StopNative = false,
    bool ResetJrs4Framebuffer = false,
    bool ForceJrs4KeyFrame = false);

public sealed class HybridVideoEpochController
{
    private readonly object _gate = new();
    /// <summary>
    /// Grows on each BeginNative and each fallback, so reports tagged with an older attempt's epoch
    /// stop matching.
    /// </summary>
    private ulong _epoch = 1;
    private HybridVideoMode _mode = HybridVideoMode.Jrs4Active;
    private bool _runtimeReady;
    private bool _transportReady;
    private bool _relaySelected;
    private bool _awaitingIdr = true;
    private bool _decodableIdr;
    private bool _hasSequence;
    private ulong _lastSequence;

    public HybridVideoTransition Snapshot
    {
        get
        {
            lock (_gate) return Current(accepted: true);
        }
    }

    /// <summary>
    /// Refused outside Jrs4Active, for example while pending or after Stop; on success it resets
    /// all per-attempt state.
    /// </summary>
    public HybridVideoTransition BeginNative(bool runtimeReady)
    {
        lock (_gate)
        {
            if (_mode != HybridVideoMode.Jrs4Active || !runtimeReady)
                return Current(accepted: false);

            _epoch = NextEpoch(_epoch);
            _mode = HybridVideoMode.NativePending;
            _runtimeReady = true;
            _transportReady = false;
            _relaySelected = false;
            _decodableIdr = false;
            _hasSequence = false;
            _awaitingIdr = true;
            _lastSequence = 0;
            return Current(accepted: true);
        }
    }

    public HybridVideoTransition ObserveTransport(
        ulong epoch,
        bool runtimeReady,
        bool connected,
        string selectedCandidateType)
    {
        lock (_gate)
        {
            if (!IsCurrentNative(epoch)) return Current(accepted: false);
            bool relay = string.Equals(
                selectedCandidateType,
                "relay",
                StringComparison.OrdinalIgnoreCase);
            // Reads as !runtimeReady || (connected && !relay), so a lost runtime or a connection
            // over, say, a "host" candidate ends the attempt.
            if (!runtimeReady || connected && !relay)
                return FallBackCore();
            // Not connected is harmless before the first connection, but afterwards, or once
            // active, it means the transport dropped.
            if (!connected && (_transportReady || _mode == HybridVideoMode.NativeActive))
                return FallBackCore();

            _runtimeReady = true;
            _transportReady |= connected;
            _relaySelected |= connected && relay;
            return TryCommit();
        }
    }

    public HybridVideoTransition InspectAccessUnit(
        ulong epoch,
        ulong sequence,
        bool keyFrame)
    {
        lock (_gate)
        {
            if (!IsCurrentNative(epoch) || sequence == 0)
                return Current(accepted: false);
            if (_hasSequence && sequence <= _lastSequence)
                return Current(accepted: false);

            // With last 5, a repeated 5 is refused above and a 7 counts as a gap; 7 is still
            // recorded, so 8 next is contiguous.
            bool gap = _hasSequence && sequence != _lastSequence + 1;
            _lastSequence = sequence;
            _hasSequence = true;
            if (gap) _awaitingIdr = true;

            if (_awaitingIdr && !keyFrame)
            {
                return Current(accepted: true) with { RequestNativeKeyFrame = true };
            }

            return Current(accepted: true) with { FrameAccepted = true };
        }
    }

    public HybridVideoTransition ObserveDecodedFrame(
        ulong epoch,
        ulong sequence,
        bool decodableIdr)
    {
        lock (_gate)
        {
            // Only the most recently inspected sequence can be confirmed.
            if (!IsCurrentNative(epoch) || !_hasSequence || sequence != _lastSequence)
                return Current(accepted: false);

            // Later gaps leave _decodableIdr set; only a new attempt or a fallback clears it.
            if (decodableIdr)
            {
                _awaitingIdr = false;
                _decodableIdr = true;
            }

            return TryCommit() with { FrameAccepted = true };
        }
    }

    public HybridVideoTransition AbortNative(ulong epoch)
    {
        lock (_gate)
        {
            return IsCurrentNative(epoch)
                ? FallBackCore()
                : Current(accepted: false);
        }
    }

    /// <summary>
    /// Stopped is final, because no method leaves it; StopNative is raised only if a native attempt
    /// was running.
    /// </summary>
    public HybridVideoTransition Stop()
    {
        lock (_gate)
        {
            if (_mode == HybridVideoMode.Stopped)
                return Current(accepted: false);

            bool stopNative = _mode is HybridVideoMode.NativePending or HybridVideoMode.NativeActive;
            _mode = HybridVideoMode.Stopped;
            return Current(accepted: true) with { StopNative = stopNative };
        }
    }

    /// <summary>
    /// The caller holds the lock; a commit happens only from NativePending.
    /// </summary>
    private HybridVideoTransition TryCommit()
    {
        if (_mode == HybridVideoMode.NativePending &&
            _runtimeReady &&
            _transportReady &&
            _relaySelected &&
            _decodableIdr)
        {
            _mode = HybridVideoMode.NativeActive;
            return Current(accepted: true) with { NativeCommitted = true };
        }
        return Current(accepted: true);
    }

    /// <summary>
    /// The caller holds the lock; the flags tell it to stop native and restart Jrs4 from a reset
    /// framebuffer and a key frame.
    /// </summary>
    private HybridVideoTransition FallBackCore()
    {
        _epoch = NextEpoch(_epoch);
        _mode = HybridVideoMode.Jrs4Active;
        _runtimeReady = false;
        _transportReady = false;
        _relaySelected = false;
        _decodableIdr = false;
        _hasSequence = false;
        _awaitingIdr = true;
        _lastSequence = 0;
        return Current(accepted: true) with
        {
            StopNative = true,
            ResetJrs4Framebuffer = true,
            ForceJrs4KeyFrame = true,
        };
    }

    private bool IsCurrentNative(ulong epoch) =>
        epoch == _epoch &&
        _mode is HybridVideoMode.NativePending or HybridVideoMode.NativeActive;

    private HybridVideoTransition Current(bool accepted) => new(accepted, _mode, _epoch);
    /// <summary>
    /// Throws rather than wrapping, which would let old epochs match again.
    /// </summary>
    private static ulong NextEpoch(ulong epoch) =>
        epoch < ulong.MaxValue
            ? epoch + 1
            : throw new InvalidOperationException("Video epoch space is exhausted.");
}
