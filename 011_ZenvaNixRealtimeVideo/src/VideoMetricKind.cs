namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Canonical telemetry series. The numeric values index VideoMetricCatalog, so the order must match it.
/// </summary>
public enum VideoMetricKind
{
    Capture,
    GpuConversion,
    Encode,
    Packetize,
    Send,
    Receive,
    Depacketize,
    Decode,
    Present,
    QueueDepth,
    DroppedFrames,
    RecoveryRequests,
    Keyframes,
    Bitrate,
    Rtt,
    PacketLoss,
    Cpu,
    Gpu,
    Ram,
    Allocations,
    FirstFrame,
    Stop,
    CaptureToDisplay,
    DisplayFramesPerSecond,
    Compose,
    Upload,
    ReceiveToPresent,
    CopiedBytes,
    PresentedFrames
}

/// <summary>
/// How a metric's samples are interpreted; the name is lower-cased into the report.
/// </summary>
public enum VideoMetricValueKind
{
    Duration,
    Gauge,
    Counter
}
