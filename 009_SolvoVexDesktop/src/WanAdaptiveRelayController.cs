namespace SolvoVex.Desktop;

internal readonly record struct WanRelayControllerSnapshot(
    WanCongestionLevel Level,
    int CaptureIntervalMilliseconds,
    int JpegQuality,
    double SendEwmaMilliseconds,
    long ObservedDroppedFrames,
    long LevelTransitions);

/// <summary>
/// Maps send timings and drop counts to a congestion level through a pressure score held in 0..12.
/// A hard-pressure sample adds 8, a soft one adds 2 and a calm one subtracts 1. The level is
/// Severe at 8 or more and Constrained at 2 or more. One hard sample from 0 goes straight to
/// Severe, while leaving Severe from 12 takes 5 calm samples and reaching Healthy takes 11.
/// </summary>
internal sealed class WanAdaptiveRelayController
{
    private readonly object _gate = new();
    private WanCongestionLevel _level;
    private double _sendEwmaMilliseconds;
    private long _lastDroppedFrames;
    private long _levelTransitions;
    private int _pressureScore;

    public WanCongestionLevel Level
    {
        get
        {
            lock (_gate)
                return _level;
        }
    }

    public int CaptureIntervalMilliseconds => Level switch
    {
        WanCongestionLevel.Healthy => 67,
        WanCongestionLevel.Constrained => 100,
        _ => 160
    };

    public int JpegQuality => Level switch
    {
        WanCongestionLevel.Healthy => 86,
        WanCongestionLevel.Constrained => 80,
        _ => 72
    };

    public bool ObserveSend(TimeSpan elapsed, int packetBytes, long droppedFrames)
    {
        if (elapsed < TimeSpan.Zero || packetBytes < 0 || droppedFrames < 0)
            throw new ArgumentOutOfRangeException();

        lock (_gate)
        {
            var sendMilliseconds = elapsed.TotalMilliseconds;
            // A zero average seeds from the sample instead of blending. Samples of 100 ms then 200
            // ms give 100*0.82 + 200*0.18 = 118 ms.
            _sendEwmaMilliseconds = _sendEwmaMilliseconds == 0
                ? sendMilliseconds
                : _sendEwmaMilliseconds * 0.82 +
                  sendMilliseconds * 0.18;
            // The drop counter is cumulative. A counter that goes backwards yields no new drops
            // rather than a negative count.
            var newDrops = Math.Max(
                0,
                droppedFrames - _lastDroppedFrames);
            // This high-water mark never decreases, so after a counter reset no drops register
            // until the counter passes the old maximum.
            _lastDroppedFrames = Math.Max(
                _lastDroppedFrames,
                droppedFrames);
            var hardPressure = sendMilliseconds >= 250 ||
                newDrops >= 2;
            var softPressure = hardPressure ||
                sendMilliseconds >= 80 ||
                newDrops > 0;
            _pressureScore = hardPressure
                ? Math.Min(12, _pressureScore + 8)
                : softPressure
                    ? Math.Min(12, _pressureScore + 2)
                    : Math.Max(0, _pressureScore - 1);
            var next = _pressureScore >= 8
                ? WanCongestionLevel.Severe
                : _pressureScore >= 2
                    ? WanCongestionLevel.Constrained
                    : WanCongestionLevel.Healthy;
            if (next == _level) return false;
            _level = next;
            _levelTransitions++;
            return true;
        }
    }

    public WanRelayControllerSnapshot Snapshot()
    {
        // The interval and quality properties take the same gate again inside this lock. Monitor
        // locks are reentrant, so this does not deadlock.
        lock (_gate)
            return new(
                _level,
                CaptureIntervalMilliseconds,
                JpegQuality,
                _sendEwmaMilliseconds,
                _lastDroppedFrames,
                _levelTransitions);
    }
}
