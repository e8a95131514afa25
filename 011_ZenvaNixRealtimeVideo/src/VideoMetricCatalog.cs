/*
 * Defines the fixed table of telemetry series, giving each metric kind its name, unit and value
 * kind: duration in milliseconds, gauge or counter. Each entry's position in the array must equal
 * its kind's numeric value, because Get indexes by that value. The recorder also sizes and indexes
 * its per-metric state the same way through Count. Lookups are checked, so a kind whose slot holds
 * a different entry throws instead of returning another metric's descriptor.
 */
namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Immutable lookup table for every canonical telemetry series.
/// </summary>
public static class VideoMetricCatalog
{
    /// <summary>
    /// Order matters: the entry at index i must carry the kind whose numeric value is i. Otherwise
    /// Get throws for that kind, and the recorder's Snapshot, which walks indices 0 to Count - 1,
    /// fails.
    /// </summary>
    private static readonly VideoMetricDescriptor[] Items =
    [
        Duration(VideoMetricKind.Capture, "capture"),
        Duration(VideoMetricKind.GpuConversion, "gpu_conversion"),
        Duration(VideoMetricKind.Encode, "encode"),
        Duration(VideoMetricKind.Packetize, "packetize"),
        Duration(VideoMetricKind.Send, "send"),
        Duration(VideoMetricKind.Receive, "receive"),
        Duration(VideoMetricKind.Depacketize, "depacketize"),
        Duration(VideoMetricKind.Decode, "decode"),
        Duration(VideoMetricKind.Present, "present"),
        Gauge(VideoMetricKind.QueueDepth, "queue_depth", "frames"),
        Counter(VideoMetricKind.DroppedFrames, "dropped_frames", "frames"),
        Counter(VideoMetricKind.RecoveryRequests, "recovery_requests", "requests"),
        Counter(VideoMetricKind.Keyframes, "keyframes", "frames"),
        Gauge(VideoMetricKind.Bitrate, "bitrate", "bits_per_second"),
        Gauge(VideoMetricKind.Rtt, "rtt", "milliseconds"),
        Gauge(VideoMetricKind.PacketLoss, "packet_loss", "percent"),
        Gauge(VideoMetricKind.Cpu, "cpu", "percent"),
        Gauge(VideoMetricKind.Gpu, "gpu", "percent"),
        Gauge(VideoMetricKind.Ram, "ram", "bytes"),
        Gauge(VideoMetricKind.Allocations, "allocations", "bytes"),
        Duration(VideoMetricKind.FirstFrame, "first_frame"),
        Duration(VideoMetricKind.Stop, "stop"),
        Duration(VideoMetricKind.CaptureToDisplay, "capture_to_display"),
        Gauge(VideoMetricKind.DisplayFramesPerSecond, "display_fps", "frames_per_second"),
        Duration(VideoMetricKind.Compose, "compose"),
        Duration(VideoMetricKind.Upload, "upload"),
        Duration(VideoMetricKind.ReceiveToPresent, "receive_to_present"),
        Counter(VideoMetricKind.CopiedBytes, "copied_bytes", "bytes"),
        Counter(VideoMetricKind.PresentedFrames, "presented_frames", "frames")
    ];

    /// <summary>
    /// Read-only wrapper over the same array, so callers of All cannot replace entries.
    /// </summary>
    private static readonly IReadOnlyList<VideoMetricDescriptor> ReadOnlyItems = Array.AsReadOnly(Items);

    /// <summary>
    /// Gets every canonical descriptor in numeric metric order.
    /// </summary>
    public static IReadOnlyList<VideoMetricDescriptor> All => ReadOnlyItems;

    /// <summary>
    /// Retrieves the descriptor associated with <paramref name="kind"/>.
    /// </summary>
    public static VideoMetricDescriptor Get(VideoMetricKind kind)
    {
        int index = (int)kind;
        // The unsigned comparison rejects both negative and too-large values in one test, and the
        // Kind check catches a table that is out of step with the enum.
        if ((uint)index >= (uint)Items.Length || Items[index].Kind != kind)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        return Items[index];
    }

    internal static int Count => Items.Length;

    /// <summary>
    /// Every duration series is reported in milliseconds, which matches the tick-to-millisecond
    /// conversion in the recorder's TryRecordElapsed.
    /// </summary>
    private static VideoMetricDescriptor Duration(VideoMetricKind kind, string name) =>
        new(kind, name, "milliseconds", VideoMetricValueKind.Duration);

    private static VideoMetricDescriptor Gauge(VideoMetricKind kind, string name, string unit) =>
        new(kind, name, unit, VideoMetricValueKind.Gauge);

    private static VideoMetricDescriptor Counter(VideoMetricKind kind, string name, string unit) =>
        new(kind, name, unit, VideoMetricValueKind.Counter);
}
