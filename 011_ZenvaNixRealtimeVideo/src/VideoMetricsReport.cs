namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Snapshot of every canonical metric, in catalog order.
/// </summary>
public sealed record VideoMetricsReport(
    int SchemaVersion,
    string Schema,
    int MetricCount,
    long MaximumSampleStorageBytes,
    IReadOnlyList<VideoMetricSummary> Metrics);
