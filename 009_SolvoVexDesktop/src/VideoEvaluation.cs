/*
 * Measures one video evaluation run of this process and compares a JRS4 run against a JRS5 run of
 * the same role. A VideoEvaluationProcessSampler is created when a run starts. At the end,
 * VideoEvaluationLog.Save takes its snapshot, adds the evaluation metrics, frame size and
 * transport, and stores the result as a measurement. Once stored JRS4 and JRS5 measurements both
 * exist and are marked comparable, Save builds a VideoEvaluationComparison, and ToDisplayText
 * turns it into the German summary text.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;

namespace SolvoVex.Desktop;

internal sealed record VideoEvaluationMeasurement(
    int SchemaVersion,
    string Role,
    string Mode,
    DateTimeOffset CompletedUtc,
    double DurationSeconds,
    double FramesPerSecond,
    double MegabitsPerSecond,
    double StageP95Milliseconds,
    double ProcessCpuPercent,
    long WorkingSetBytes,
    int Width,
    int Height,
    string Transport,
    bool Comparable,
    Jrs5TrafficSnapshot? Jrs5Traffic = null,
    string? PairId = null);

/// <summary>
/// All percentage fields are positive when JRS5 does better: less bandwidth, processing time, CPU
/// or memory, or a higher frame rate.
/// </summary>
internal sealed record VideoEvaluationComparison(
    int SchemaVersion,
    string Role,
    DateTimeOffset CreatedUtc,
    VideoEvaluationMeasurement Jrs4,
    VideoEvaluationMeasurement Jrs5,
    double FramesPerSecondChangePercent,
    double BandwidthReductionPercent,
    double StageP95ReductionPercent,
    double CpuReductionPercent,
    double WorkingSetReductionPercent,
    bool SameDimensions,
    bool SameTransport)
{
    /// <summary>
    /// The last line says "passend" only when both frame size and transport match; otherwise it
    /// warns that the result is only a hint.
    /// </summary>
    internal string ToDisplayText() =>
        $"JRS5 gegenüber JRS4 ({Role}):\r\n\r\n" +
        $"FPS: {Signed(FramesPerSecondChangePercent)}\r\n" +
        $"Bandbreite: {ReductionText(BandwidthReductionPercent)}\r\n" +
        $"p95-Verarbeitung: {ReductionText(StageP95ReductionPercent)}\r\n" +
        $"CPU: {ReductionText(CpuReductionPercent)}\r\n" +
        $"Arbeitsspeicher: {ReductionText(WorkingSetReductionPercent)}\r\n\r\n" +
        $"Vergleichsbedingungen: {(SameDimensions && SameTransport ? "passend" : "abweichend – Ergebnis nur als Hinweis verwenden")}.";
    /// <summary>
    /// The three format sections cover positive, negative and zero values, so 12.34 renders as
    /// "+12.3 %".
    /// </summary>
    private static string Signed(double value) => $"{value:+0.0;-0.0;0.0} %";
    /// <summary>
    /// A negative reduction means JRS5 used more, so -5 renders as "5.0 % mehr".
    /// </summary>
    private static string ReductionText(double value) => value >= 0 ? $"{value:0.0} % weniger" : $"{-value:0.0} % mehr";
}

internal sealed class VideoEvaluationProcessSampler
{
    /// <summary>
    /// Both baselines are taken at construction, so create the sampler when the run starts.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    private readonly TimeSpan _cpuStarted = Process.GetCurrentProcess().TotalProcessorTime;

    internal (double Seconds, double CpuPercent, long WorkingSetBytes) Snapshot()
    {
        using var process = Process.GetCurrentProcess();
        // The 0.001 s floor prevents a division by zero when a snapshot is taken right after
        // construction.
        var seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_started).TotalSeconds);
        // CPU time is averaged across all logical processors. For example, 4 s of CPU over 2 s on
        // 4 cores gives 4 / 2 / 4 * 100 = 50 %, clamped to 0–100.
        var cpu = Math.Clamp(Math.Max(0, (process.TotalProcessorTime - _cpuStarted).TotalSeconds) /
            seconds / Math.Max(1, Environment.ProcessorCount) * 100d, 0d, 100d);
        return (seconds, cpu, Math.Max(0L, process.WorkingSet64));
    }
}

/// <summary>
/// Keeps each role's last evaluation measurement per mode as JSON in the diagnostics folder
/// (video-evaluation/ROLE-MODE.json); once both a JRS4 and a JRS5 measurement of the role are
/// there, saving one also writes and returns their comparison (ROLE-comparison.json).
/// </summary>
internal static class VideoEvaluationLog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static VideoEvaluationComparison? Save(string role, VideoEvaluationMode mode, EvaluationMetricSnapshot metrics,
        VideoEvaluationProcessSampler sampler, int width, int height, string transport, bool comparable)
    {
        var (seconds, cpu, workingSet) = sampler.Snapshot();
        var measurement = new VideoEvaluationMeasurement(1, role, mode.ToString(), DateTimeOffset.UtcNow, seconds,
            metrics.FramesPerSecond, metrics.MegabitsPerSecond, metrics.StageP95Milliseconds, cpu, workingSet,
            width, height, transport, comparable, metrics.Traffic);
        var folder = Path.Combine(ClientDiagnostics.FolderPath, "video-evaluation");
        Directory.CreateDirectory(folder);
        // This overwrites any earlier measurement of the same role and mode, so only the latest
        // one takes part in a comparison.
        File.WriteAllText(Path.Combine(folder, $"{role}-{mode}.json"), JsonSerializer.Serialize(measurement, Json));
        var jrs4 = Read(folder, role, VideoEvaluationMode.Jrs4);
        var jrs5 = Read(folder, role, VideoEvaluationMode.Jrs5);
        // The new measurement stays saved even when null is returned because the other mode is
        // missing or not comparable.
        if (jrs4 is not { Comparable: true } || jrs5 is not { Comparable: true }) return null;
        // The frame rate change is negated because more FPS is better. For example, 50 → 60 gives
        // a Reduction of -20, stored as +20.
        var comparison = new VideoEvaluationComparison(1, role, DateTimeOffset.UtcNow, jrs4, jrs5,
            -Reduction(jrs4.FramesPerSecond, jrs5.FramesPerSecond),
            Reduction(jrs4.MegabitsPerSecond, jrs5.MegabitsPerSecond),
            Reduction(jrs4.StageP95Milliseconds, jrs5.StageP95Milliseconds),
            Reduction(jrs4.ProcessCpuPercent, jrs5.ProcessCpuPercent),
            Reduction(jrs4.WorkingSetBytes, jrs5.WorkingSetBytes),
            jrs4.Width == jrs5.Width && jrs4.Height == jrs5.Height,
            string.Equals(jrs4.Transport, jrs5.Transport, StringComparison.Ordinal));
        File.WriteAllText(Path.Combine(folder, $"{role}-comparison.json"), JsonSerializer.Serialize(comparison, Json));
        return comparison;
    }

    private static VideoEvaluationMeasurement? Read(string folder, string role, VideoEvaluationMode mode)
    {
        var path = Path.Combine(folder, $"{role}-{mode}.json");
        // A file that cannot be parsed makes Deserialize throw out of Save.
        return File.Exists(path) ? JsonSerializer.Deserialize<VideoEvaluationMeasurement>(File.ReadAllText(path), Json) : null;
    }

    /// <summary>How much lower the JRS5 value is than the JRS4 one, in percent of JRS4 (0 when JRS4 is 0).</summary>
    private static double Reduction(double jrs4, double jrs5) => jrs4 == 0 ? 0 : (jrs4 - jrs5) / jrs4 * 100;
}
