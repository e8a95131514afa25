namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Immutable aggregate of one bounded sample window for a single metric.
/// </summary>
public sealed record VideoMetricSummary(
    string Name,
    string Unit,
    string ValueKind,
    string SampleWindow,
    int SampleCapacity,
    int RetainedSamples,
    long ObservedSamples,
    long RejectedSamples,
    long? Total,
    double? P50,
    double? P95,
    double? Max);
