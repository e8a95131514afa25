/*
 * Collects measurements for every catalog metric into one fixed-size ring buffer per metric, so
 * recording a sample never grows memory. Gauges and durations go through TryRecord and counters
 * through TryIncrement. Durations can also be timed from a caller-held timestamp, or by a
 * VideoMetricTimer that calls RecordElapsed when disposed. Most invalid input raises the metric's
 * rejection count instead of throwing. Each metric's state has its own lock, and Snapshot copies
 * each buffer under that lock, then sorts and summarises the copy outside it.
 */
using System.Diagnostics;

namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Threadsafe bounded recorder for the canonical video metric catalog.
/// </summary>
public sealed class VideoMetricsRecorder
{
    /// <summary>
    /// Default retained samples per metric.
    /// </summary>
    public const int DefaultSampleCapacity = 2_048;

    /// <summary>
    /// Maximum retained samples per metric.
    /// </summary>
    public const int MaximumSampleCapacity = 16_384;

    /// <summary>
    /// One entry per catalog metric, indexed by the metric kind's numeric value.
    /// </summary>
    private readonly MetricState[] _states;

    /// <summary>
    /// Initializes a recorder with fixed per-metric capacity.
    /// </summary>
    public VideoMetricsRecorder(int sampleCapacity = DefaultSampleCapacity)
    {
        // Capacity is fixed for the recorder's lifetime, and each metric preallocates this many
        // doubles up front.
        if (sampleCapacity is < 1 or > MaximumSampleCapacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleCapacity),
                sampleCapacity,
                $"Capacity must be between 1 and {MaximumSampleCapacity} samples per metric.");
        }

        SampleCapacity = sampleCapacity;
        _states = new MetricState[VideoMetricCatalog.Count];
        for (int index = 0; index < _states.Length; index++)
        {
            _states[index] = new MetricState(sampleCapacity);
        }
    }

    /// <summary>
    /// Gets the fixed number of samples retained for each metric.
    /// </summary>
    public int SampleCapacity { get; }

    /// <summary>
    /// Gets the fixed double/NaN sample-storage budget in bytes.
    /// </summary>
    public long MaximumSampleStorageBytes => checked((long)VideoMetricCatalog.Count * SampleCapacity * sizeof(double));

    /// <summary>
    /// Records a finite non-negative measurement. Invalid values increment only the rejection count.
    /// </summary>
    public bool TryRecord(VideoMetricKind kind, double value)
    {
        // State is resolved first so that even rejected values are counted against the right
        // metric; an out-of-range kind throws here.
        MetricState state = State(kind);
        if (!double.IsFinite(value) || value < 0)
        {
            state.Reject();
            return false;
        }

        VideoMetricDescriptor descriptor = VideoMetricCatalog.Get(kind);
        // Counters must use TryIncrement, so that their running total stays consistent with the
        // increments kept in the buffer.
        if (descriptor.ValueKind == VideoMetricValueKind.Counter)
        {
            state.Reject();
            return false;
        }

        // These three are percentages, so values above 100 are rejected; 100 itself is accepted.
        if (kind is VideoMetricKind.Cpu or VideoMetricKind.Gpu or VideoMetricKind.PacketLoss && value > 100)
        {
            state.Reject();
            return false;
        }

        state.Record(value);
        return true;
    }

    /// <summary>
    /// Adds a positive count to a monotonic event metric.
    /// </summary>
    public bool TryIncrement(VideoMetricKind kind, long delta = 1)
    {
        MetricState state = State(kind);
        // Zero and negative deltas are refused, which also ensures the overflow check in Increment
        // cannot itself overflow.
        if (delta <= 0 || VideoMetricCatalog.Get(kind).ValueKind != VideoMetricValueKind.Counter)
        {
            state.Reject();
            return false;
        }

        return state.Increment(delta);
    }

    /// <summary>
    /// Starts a monotonic stopwatch whose disposal records one duration sample.
    /// </summary>
    public VideoMetricTimer StartDuration(VideoMetricKind kind)
    {
        // Unlike the Try methods, this throws rather than counting a rejection, because no sample
        // exists yet.
        if (VideoMetricCatalog.Get(kind).ValueKind != VideoMetricValueKind.Duration)
        {
            throw new ArgumentException("The selected metric is not a duration metric.", nameof(kind));
        }

        return new VideoMetricTimer(this, kind, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Retrieves the current monotonic high-resolution timestamp.
    /// </summary>
    public static long GetTimestamp() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Records elapsed time from a caller-owned critical-path stopwatch.
    /// </summary>
    public bool TryRecordElapsed(VideoMetricKind kind, long startedTimestamp)
    {
        if (VideoMetricCatalog.Get(kind).ValueKind != VideoMetricValueKind.Duration)
        {
            State(kind).Reject();
            return false;
        }

        long elapsed = Stopwatch.GetTimestamp() - startedTimestamp;
        // A start timestamp later than now gives a negative interval, which is counted as a
        // rejection.
        if (elapsed < 0)
        {
            State(kind).Reject();
            return false;
        }

        // Ticks become milliseconds through the stopwatch frequency: at 10,000,000 ticks per
        // second, 25,000 ticks give 2.5 ms. The result then still passes through TryRecord's
        // checks.
        return TryRecord(kind, elapsed * 1_000d / Stopwatch.Frequency);
    }

    /// <summary>
    /// Produces a snapshot of every metric. No O(N) work or allocation occurs while recording per metric.
    /// </summary>
    public VideoMetricsReport Snapshot()
    {
        VideoMetricSummary[] summaries = new VideoMetricSummary[_states.Length];
        for (int index = 0; index < _states.Length; index++)
        {
            VideoMetricDescriptor descriptor = VideoMetricCatalog.Get((VideoMetricKind)index);
            MetricSnapshot snapshot = _states[index].Snapshot();
            // Sorting happens on the private copy after the lock is released, so recording threads
            // are not held up; Max is then the last element.
            Array.Sort(snapshot.Samples);
            // A counter with no increments reports 0 for P50, P95 and Max, whereas gauges and
            // durations with no samples report null.
            bool noCounts = descriptor.ValueKind == VideoMetricValueKind.Counter && snapshot.Samples.Length == 0;
            summaries[index] = new VideoMetricSummary(
                descriptor.Name,
                descriptor.Unit,
                descriptor.ValueKind.ToString().ToLowerInvariant(),
                "latest",
                SampleCapacity,
                snapshot.Samples.Length,
                snapshot.ObservedSamples,
                snapshot.RejectedSamples,
                descriptor.ValueKind == VideoMetricValueKind.Counter ? snapshot.Total : null,
                noCounts ? 0 : Percentile(snapshot.Samples, 0.50),
                noCounts ? 0 : Percentile(snapshot.Samples, 0.95),
                noCounts ? 0 : snapshot.Samples.Length == 0 ? null : snapshot.Samples[^1]);
        }

        return new VideoMetricsReport(
            1,
            "zenvanix.realtime.video_metrics",
            summaries.Length,
            MaximumSampleStorageBytes,
            summaries);
    }

    /// <summary>
    /// The boolean result is dropped here, but a rejection is still counted inside
    /// TryRecordElapsed.
    /// </summary>
    internal void RecordElapsed(VideoMetricKind kind, long startedTimestamp) => TryRecordElapsed(kind, startedTimestamp);

    private MetricState State(VideoMetricKind kind)
    {
        int index = (int)kind;
        if ((uint)index >= (uint)_states.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        return _states[index];
    }

    private static double? Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0)
        {
            return null;
        }

        // Nearest-rank percentile: with 10 samples, p = 0.95 gives ceil(9.5) - 1 = 9, the largest
        // value, and p = 0.50 gives ceil(5) - 1 = 4. The clamp keeps small arrays in range.
        int zeroBased = Math.Clamp((int)Math.Ceiling(sorted.Length * percentile) - 1, 0, sorted.Length - 1);
        return sorted[zeroBased];
    }

    private sealed class MetricState
    {
        private readonly object _gate = new();
        private readonly double[] _samples;
        /// <summary>
        /// _count grows to capacity and then stays there; _next is the slot the next value
        /// overwrites, which holds the oldest sample once the buffer is full.
        /// </summary>
        private int _count;
        private int _next;
        /// <summary>
        /// _observed counts every accepted value, including ones since overwritten; _total is used
        /// only by counters.
        /// </summary>
        private long _observed;
        private long _rejected;
        private long _total;

        public MetricState(int capacity)
        {
            _samples = new double[capacity];
        }

        public void Record(double value)
        {
            lock (_gate)
            {
                _samples[_next] = value;
                _next = (_next + 1) % _samples.Length;
                if (_count < _samples.Length)
                {
                    _count++;
                }
                _observed++;
            }
        }

        public bool Increment(long delta)
        {
            lock (_gate)
            {
                // The check is written as a subtraction so it cannot overflow itself. A delta that
                // would push the total past long.MaxValue is rejected, and the total stays
                // unchanged.
                if (_total > long.MaxValue - delta)
                {
                    _rejected++;
                    return false;
                }

                _total += delta;
                // For counters the sample buffer holds the observed increments, even when all observations are identical.
                _samples[_next] = delta;
                _next = (_next + 1) % _samples.Length;
                if (_count < _samples.Length)
                {
                    _count++;
                }
                _observed++;
                return true;
            }
        }

        public void Reject()
        {
            lock (_gate)
            {
                _rejected++;
            }
        }

        public MetricSnapshot Snapshot()
        {
            lock (_gate)
            {
                var copy = new double[_count];
                if (_count < _samples.Length)
                {
                    Array.Copy(_samples, copy, _count);
                }
                else
                {
                    // When the buffer is full, the oldest sample sits at _next, so the copy takes
                    // _next to the end and then 0 up to _next. For example, capacity 4 after 6
                    // records gives _next = 2, and the copy order is slots 2, 3, 0, 1.
                    int tail = _samples.Length - _next;
                    Array.Copy(_samples, _next, copy, 0, tail);
                    Array.Copy(_samples, 0, copy, tail, _next);
                }

                return new MetricSnapshot(copy, _observed, _rejected, _total);
            }
        }
    }

    private sealed record MetricSnapshot(double[] Samples, long ObservedSamples, long RejectedSamples, long Total);
}
