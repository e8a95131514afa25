namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Complete description of one canonical telemetry series.
/// </summary>
public readonly record struct VideoMetricDescriptor(
    VideoMetricKind Kind,
    string Name,
    string Unit,
    VideoMetricValueKind ValueKind);
