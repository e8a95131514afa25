/*
 * Holds the host's capture, encode and send timings along with frame rates, bitrate and frame
 * counters, and reduces them either to an evaluation metric or to a one-line status string; a
 * separate record pairs a host process command with screen, quality and version arguments.
 */
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

internal readonly record struct HostPipelineSnapshot(
    double CaptureFps,
    double SentFps,
    long DroppedFrames,
    long KeyFrames,
    double CaptureAverageMilliseconds,
    double CaptureP50Milliseconds,
    double CaptureP95Milliseconds,
    double CaptureMaxMilliseconds,
    double EncodeAverageMilliseconds,
    double EncodeP50Milliseconds,
    double EncodeP95Milliseconds,
    double EncodeMaxMilliseconds,
    double SendAverageMilliseconds,
    double SendP50Milliseconds,
    double SendP95Milliseconds,
    double SendMaxMilliseconds,
    double MegabitsPerSecond)
{
    /// <summary>
    /// Only sent FPS, bitrate and encode p95 are passed on, and the fourth argument is always null.
    /// </summary>
    internal EvaluationMetricSnapshot ToEvaluationSnapshot()
    {
        return new EvaluationMetricSnapshot(
            SentFps,
            MegabitsPerSecond,
            EncodeP95Milliseconds,
            null);
    }

    /// <summary>
    /// Shows p50/p95 pairs at one decimal each, leaving out averages, maxima and capture FPS.
    /// </summary>
    public override string ToString()
    {
        return $"Host: {SentFps:F1} FPS · Capture p50/p95 {CaptureP50Milliseconds:F1}/{CaptureP95Milliseconds:F1} ms · " +
            $"Encode {EncodeP50Milliseconds:F1}/{EncodeP95Milliseconds:F1} ms · " +
            $"Send {SendP50Milliseconds:F1}/{SendP95Milliseconds:F1} ms · {MegabitsPerSecond:F1} Mbit/s · " +
            $"Drops {DroppedFrames} · Keyframes {KeyFrames}";
    }
}

internal sealed record HostProcessRequest(
    HostProcessCommand Command,
    int Screen = -1,
    int Quality = -1,
    int Version = 1);
