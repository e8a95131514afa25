/*
 * Collects video throughput and latency figures for evaluation. RecordFrame sorts each frame into
 * recovery, motion or sharp by its summary, and Record takes per-stage viewer timings; both add to
 * shared Interlocked counters and to a 2048-entry latency ring guarded by _gate. Snapshot turns
 * the counters into rates over the time since construction, takes the p95 of the ring, and can
 * attach encoder selector diagnostics. ToDisplayText formats that snapshot. Counters are read one
 * at a time, so a snapshot taken while frames are being recorded can mix counts from slightly
 * different moments.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SolvoVex.Video.Jrs5Provider;

namespace SolvoVex.Client.Core;

public enum VideoMetricStage { Arrive = 1, Decode }

public enum EvaluationMetricRole { Video = 1 }

public sealed record EvaluationMetricSnapshot(
    double FramesPerSecond,
    double MegabitsPerSecond,
    double StageP95Milliseconds,
    Jrs5TrafficSnapshot? Traffic);

public sealed class EvaluationVideoMetrics
{
    /// <summary>
    /// Size of the latency ring: once it is full, the p95 covers only the most recent 2048 samples.
    /// </summary>
    private const int Capacity = 2048;
    private readonly double[] _latencies = new double[Capacity];
    private readonly object _gate = new();
    /// <summary>
    /// Monotonic start time; every rate in Snapshot divides by the seconds elapsed since
    /// construction.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    private long _frames, _bytes, _recoveryFrames, _recoveryBytes;
    private long _sharpFrames, _sharpBytes, _motionFrames, _motionBytes;
    private long _updates, _rleTiles, _deflateTiles, _solidTiles, _copyRectangles, _motionUpdates;
    /// <summary>
    /// _next is the slot written next and wraps to 0; _count is the number of valid slots and stops
    /// at Capacity. Until the ring fills, _next equals _count, so slots 0.._count-1 hold exactly
    /// the samples written.
    /// </summary>
    private int _count, _next;

    internal void RecordFrame(
        int bytes,
        long stageStarted,
        Jrs5AccessUnitSummary summary = default)
    {
        {
            Interlocked.Increment(ref _frames);
            Interlocked.Add(ref _bytes, bytes);
            // Recovery wins over Motion: a summary with both set counts only as recovery, and one
            // with neither counts as sharp, so each frame lands in exactly one class.
            if (summary.Recovery)
            {
                Interlocked.Increment(ref _recoveryFrames);
                Interlocked.Add(ref _recoveryBytes, bytes);
            }
            else if (summary.Motion)
            {
                Interlocked.Increment(ref _motionFrames);
                Interlocked.Add(ref _motionBytes, bytes);
            }
            else
            {
                Interlocked.Increment(ref _sharpFrames);
                Interlocked.Add(ref _sharpBytes, bytes);
            }
            Interlocked.Add(ref _updates, summary.Updates);
            Interlocked.Add(ref _rleTiles, summary.RleTiles);
            Interlocked.Add(ref _deflateTiles, summary.DeflateTiles);
            Interlocked.Add(ref _solidTiles, summary.SolidTiles);
            Interlocked.Add(ref _copyRectangles, summary.CopyRectangles);
            Interlocked.Add(ref _motionUpdates, summary.MotionUpdates);
            // Latency runs from the caller's timestamp to now, so stageStarted must come from
            // Stopwatch.GetTimestamp.
            var stageMs = Stopwatch.GetElapsedTime(stageStarted).TotalMilliseconds;
            lock (_gate)
            {
                _latencies[_next] = stageMs;
                _next = (_next + 1) % Capacity;
                if (_count < Capacity) _count++;
            }
        }
    }

    /// <summary>
    /// The viewer's form of RecordFrame: an Arrive counts one frame, every stage adds the bytes it
    /// names, and every stage after Arrive adds its latency to the p95 window.
    /// </summary>
    internal void Record(
        VideoMetricStage stage,
        double milliseconds,
        EvaluationMetricRole role = EvaluationMetricRole.Video,
        long wireBytes = 0,
        long messageBytes = 0)
    {
        // Only Arrive counts a frame, but bytes are added at every stage, so bytes passed at
        // several stages are counted more than once.
        if (stage == VideoMetricStage.Arrive) Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _bytes, wireBytes + messageBytes);
        if (stage == VideoMetricStage.Arrive) return;
        lock (_gate)
        {
            _latencies[_next] = milliseconds;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }
    }

    internal string ToDisplayText(string stage = "Encode")
    {
        var snapshot = Snapshot();
        return $"{snapshot.FramesPerSecond:F1} FPS · {snapshot.MegabitsPerSecond:F1} Mbit/s · {stage} p95 {snapshot.StageP95Milliseconds:F1} ms";
    }

    internal EvaluationMetricSnapshot Snapshot(
        Jrs5EncoderDiagnosticSnapshot? diagnostics = null)
    {
        // Floors elapsed at one millisecond so the rates never divide by zero right after
        // construction.
        var elapsed = Math.Max(.001, Stopwatch.GetElapsedTime(_started).TotalSeconds);
        double[] samples;
        lock (_gate)
        {
            // Only the copy happens under the lock; sorting happens outside it.
            samples = new double[_count];
            Array.Copy(_latencies, samples, _count);
        }
        Array.Sort(samples);
        // Nearest-rank p95: with 100 samples the index is ceil(95)-1 = 94, the 95th smallest; with
        // one sample it is index 0; an empty ring gives 0.
        var p95 = samples.Length == 0
            ? 0
            : samples[Math.Clamp((int)Math.Ceiling(samples.Length * .95d) - 1, 0, samples.Length - 1)];
        var frames = Interlocked.Read(ref _frames);
        var bytes = Interlocked.Read(ref _bytes);
        Jrs5SelectorSnapshot? selector = null;
        if (diagnostics is { } value)
        {
            var observed = value.MotionSelector;
            // Changed samples as parts per million of observed samples, capped at 1,000,000: 250
            // changed of 1000 gives 250000, and no observed samples gives 0. checked makes an
            // overflowing multiplication throw instead of wrap.
            var activity = observed.ObservedSamples <= 0
                ? 0
                : checked((int)Math.Min(1_000_000L,
                    observed.ObservedChangedSamples * 1_000_000L
                    / observed.ObservedSamples));
            selector = new Jrs5SelectorSnapshot(
                observed.AdaptiveInputFrames,
                value.PacingSuppressedFrames,
                observed.CandidateStarts,
                observed.CandidateHeldFrames,
                observed.CandidateSettledSharp,
                observed.CandidateRejectedActivity,
                observed.MotionEntries,
                observed.SmallChangeSharpDecisions,
                observed.LowActivityStarts,
                observed.LowActivityFrames,
                observed.LowActivityResets,
                observed.LowActivityMotionEntries,
                observed.ObservedSamples,
                observed.ObservedChangedSamples,
                activity,
                observed.PeakChangedPartsPerMillion);
        }
        // Mbit/s is bytes × 8 / seconds / 10^6: 2,500,000 bytes over 2 s gives 10.0.
        return new EvaluationMetricSnapshot(
            frames / elapsed,
            bytes * 8d / elapsed / 1_000_000d,
            p95,
            new Jrs5TrafficSnapshot(
                frames,
                bytes,
                Interlocked.Read(ref _recoveryFrames),
                Interlocked.Read(ref _recoveryBytes),
                Interlocked.Read(ref _sharpFrames),
                Interlocked.Read(ref _sharpBytes),
                Interlocked.Read(ref _motionFrames),
                Interlocked.Read(ref _motionBytes),
                Interlocked.Read(ref _updates),
                Interlocked.Read(ref _rleTiles),
                Interlocked.Read(ref _deflateTiles),
                Interlocked.Read(ref _solidTiles),
                Interlocked.Read(ref _copyRectangles),
                Interlocked.Read(ref _motionUpdates),
                selector));
    }
}
