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
    /// Conditions count as matching only when both dimensions and transport agree.
    /// </summary>
    internal string ToDisplayText() =>
        $"JRS5 gegenüber JRS4 ({Role}):\r\n\r\n" +
        $"FPS: {Signed(FramesPerSecondChangePercent)}\r\n" +
        $"Bandbreite: {ReductionText(BandwidthReductionPercent)}\r\n" +
        $"p95-Verarbeitung: {ReductionText(StageP95ReductionPercent)}\r\n" +
        $"CPU: {ReductionText(CpuReductionPercent)}\r\n" +
        $"Arbeitsspeicher: {ReductionText(WorkingSetReductionPercent)}\r\n\r\n" +
        $"Vergleichsbedingungen: {(SameDimensions && SameTransport ? "passend" : "abweichend – Ergebnis nur als Hinweis verwenden")}.";
    private static string Signed(double value) => $"{value:+0.0;-0.0;0.0} %";
    /// <summary>
    /// A negative reduction is an increase and is printed by its magnitude with "mehr".
    /// </summary>
    private static string ReductionText(double value) => value >= 0 ? $"{value:0.0} % weniger" : $"{-value:0.0} % mehr";
}

internal sealed class VideoEvaluationProcessSampler
{
    private readonly long _started = Stopwatch.GetTimestamp();
    /// <summary>
    /// The baseline is taken at construction, so snapshots cover only the time since this sampler
    /// was created.
    /// </summary>
    private readonly TimeSpan _cpuStarted = Process.GetCurrentProcess().TotalProcessorTime;

    internal (double Seconds, double CpuPercent, long WorkingSetBytes) Snapshot()
    {
        using var process = Process.GetCurrentProcess();
        // Floored at one millisecond so a snapshot taken right after construction does not divide
        // by zero.
        var seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_started).TotalSeconds);
        // CPU time since construction is divided by elapsed wall time and core count, then clamped
        // to 0–100. For example, 2 s of CPU over 4 s on 4 cores gives 12.5 %.
        var cpu = Math.Clamp(Math.Max(0, (process.TotalProcessorTime - _cpuStarted).TotalSeconds) /
            seconds / Math.Max(1, Environment.ProcessorCount) * 100d, 0d, 100d);
        return (seconds, cpu, Math.Max(0L, process.WorkingSet64));
    }
}
