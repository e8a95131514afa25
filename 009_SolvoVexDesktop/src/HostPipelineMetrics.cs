/*
 * Counts captured, encoded and sent frames and bytes with Interlocked, and keeps a ring of recent
 * latencies for each stage. Snapshot turns these into rates averaged since construction, not over
 * a recent window, plus latency statistics.
 */
using System.Diagnostics;

namespace SolvoVex.Desktop;

internal sealed class HostPipelineMetrics
{
    private readonly long _started = Stopwatch.GetTimestamp();
    private readonly LatencySamples _captureLatency = new(), _encodeLatency = new(), _sendLatency = new();
    private long _captured, _encoded, _visualPackets, _keyFrames, _bytes;

    public void RecordCapture(long started) { Interlocked.Increment(ref _captured); _captureLatency.Record(started); }
    public void RecordEncode(long started) { Interlocked.Increment(ref _encoded); _encodeLatency.Record(started); }
    public void RecordSend(long started, int bytes, bool visual, bool keyFrame)
    {
        Interlocked.Add(ref _bytes, bytes);
        if (visual) Interlocked.Increment(ref _visualPackets);
        if (keyFrame) Interlocked.Increment(ref _keyFrames);
        _sendLatency.Record(started);
    }
    public HostPipelineSnapshot Snapshot(long dropped)
    {
        var seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_started).TotalSeconds);
        var capture = _captureLatency.Snapshot(); var encode = _encodeLatency.Snapshot(); var send = _sendLatency.Snapshot();
        // Bitrate example: 1,250,000 bytes over 10 seconds gives 1,250,000 × 8 / 10 / 1,000,000 =
        // 1 Mbps.
        return new HostPipelineSnapshot(Interlocked.Read(ref _captured) / seconds, Interlocked.Read(ref _visualPackets) / seconds, dropped, Interlocked.Read(ref _keyFrames),
            capture.AverageMilliseconds, capture.P50Milliseconds, capture.P95Milliseconds, capture.MaxMilliseconds,
            encode.AverageMilliseconds, encode.P50Milliseconds, encode.P95Milliseconds, encode.MaxMilliseconds,
            send.AverageMilliseconds, send.P50Milliseconds, send.P95Milliseconds, send.MaxMilliseconds,
            Interlocked.Read(ref _bytes) * 8d / seconds / 1_000_000d);
    }

    private sealed class LatencySamples
    {
        /// <summary>
        /// Only the most recent 2048 samples are kept, and older ones are overwritten in ring
        /// order.
        /// </summary>
        private const int Capacity = 2048;
        private readonly long[] _microseconds = new long[Capacity];
        private readonly object _gate = new();
        private int _next, _count;
        public void Record(long started)
        {
            // The argument is a Stopwatch timestamp from the start of the stage, and the latency
            // is stored in whole microseconds.
            var elapsed = Math.Max(0L, (long)(Stopwatch.GetElapsedTime(started).TotalMilliseconds * 1_000d));
            lock (_gate)
            {
                _microseconds[_next] = elapsed;
                _next = (_next + 1) % Capacity;
                if (_count < Capacity) _count++;
            }
        }
        public LatencySnapshot Snapshot()
        {
            long[] samples;
            lock (_gate) { samples = new long[_count]; Array.Copy(_microseconds, samples, _count); }
            // With no samples, every latency statistic reads as zero.
            if (samples.Length == 0) return default;
            Array.Sort(samples);
            return new(samples.Average() / 1_000d, Percentile(samples, 0.50) / 1_000d, Percentile(samples, 0.95) / 1_000d, samples[^1] / 1_000d);
        }
        /// <summary>
        /// Nearest-rank percentile: with 200 samples, 0.95 picks index ceil(190) - 1 = 189, and a
        /// single sample always yields index 0.
        /// </summary>
        private static long Percentile(long[] sorted, double percentile) => sorted[Math.Clamp((int)Math.Ceiling(sorted.Length * percentile) - 1, 0, sorted.Length - 1)];
    }
    private readonly record struct LatencySnapshot(double AverageMilliseconds, double P50Milliseconds, double P95Milliseconds, double MaxMilliseconds);
}
