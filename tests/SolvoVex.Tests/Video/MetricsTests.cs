/*
 * Checks VideoMetricsRecorder snapshots: nearest-rank percentiles, a bounded ring of samples,
 * counters that sum their increments, and rejection counts for invalid input. It also checks that
 * the catalog lines up with the metric enum, so a kind's integer value indexes its summary.
 */
using ZenvaNix.Realtime.Video;

namespace SolvoVex.Tests;

public sealed class VideoMetricsTests
{
    [Fact]
    public void SnapshotReportsNearestRankPercentiles()
    {
        var recorder = new VideoMetricsRecorder();
        // For the ten samples 1 to 10, the nearest rank for p50 is ceil(0.5·10)=5, giving 5, and
        // for p95 it is ceil(9.5)=10, giving 10.
        for (var value = 1; value <= 10; value++)
            Assert.True(recorder.TryRecord(VideoMetricKind.Decode, value));

        var report = recorder.Snapshot();
        var decode = report.Metrics[(int)VideoMetricKind.Decode];

        // 29 metrics are reported; Total is null for a duration metric, which carries percentiles
        // instead.
        Assert.Equal(("zenvanix.realtime.video_metrics", 29), (report.Schema, report.MetricCount));
        Assert.Equal(("decode", "duration", 10), (decode.Name, decode.ValueKind, decode.RetainedSamples));
        Assert.Equal((5d, 10d, 10d), (decode.P50, decode.P95, decode.Max));
        Assert.Null(decode.Total);
    }

    [Fact]
    public void FullRingKeepsOnlyNewestSamples()
    {
        // With capacity 4, samples 1 to 6 leave 3, 4, 5 and 6 retained while all 6 count as
        // observed; the p50 rank ceil(2)=2 gives 4, and the p95 rank ceil(3.8)=4 gives 6.
        var recorder = new VideoMetricsRecorder(sampleCapacity: 4);
        for (var value = 1; value <= 6; value++)
            recorder.TryRecord(VideoMetricKind.QueueDepth, value);

        var queue = recorder.Snapshot().Metrics[(int)VideoMetricKind.QueueDepth];

        Assert.Equal((4, 6L), (queue.RetainedSamples, queue.ObservedSamples));
        Assert.Equal((4d, 6d, 6d), (queue.P50, queue.P95, queue.Max));
    }

    [Fact]
    public void CountersTotalIncrementsAndRefuseSamples()
    {
        var recorder = new VideoMetricsRecorder();
        Assert.True(recorder.TryIncrement(VideoMetricKind.CopiedBytes, 100));
        Assert.True(recorder.TryIncrement(VideoMetricKind.CopiedBytes, 300));
        // A sample on a counter and an increment on a duration kind both return false; the
        // counter's RejectedSamples counts its refused sample.
        Assert.False(recorder.TryRecord(VideoMetricKind.CopiedBytes, 5));
        Assert.False(recorder.TryIncrement(VideoMetricKind.Decode));

        var report = recorder.Snapshot();
        var copied = report.Metrics[(int)VideoMetricKind.CopiedBytes];
        var idle = report.Metrics[(int)VideoMetricKind.Keyframes];

        Assert.Equal((400L, 1L, "counter"), (copied.Total, copied.RejectedSamples, copied.ValueKind));
        // A counter never touched reports a zero total and zero percentiles rather than null.
        Assert.Equal((0L, 0d, 0d), (idle.Total, idle.P50, idle.Max));
    }

    [Theory]
    [InlineData(VideoMetricKind.Cpu, 100.5)]
    [InlineData(VideoMetricKind.Decode, -1)]
    [InlineData(VideoMetricKind.Rtt, double.NaN)]
    public void InvalidSamplesAreCountedAsRejections(VideoMetricKind kind, double value)
    {
        var recorder = new VideoMetricsRecorder();

        Assert.False(recorder.TryRecord(kind, value));
        var summary = recorder.Snapshot().Metrics[(int)kind];
        Assert.Equal((0, 1L), (summary.RetainedSamples, summary.RejectedSamples));
    }

    [Fact]
    public void CatalogOrderMatchesMetricKinds()
    {
        // Catalog order must equal enum order because summaries are looked up by (int)kind;
        // StartDuration refuses Ram with ArgumentException.
        Assert.Equal(Enum.GetValues<VideoMetricKind>(), VideoMetricCatalog.All.Select(item => item.Kind));
        Assert.Throws<ArgumentException>(() => new VideoMetricsRecorder().StartDuration(VideoMetricKind.Ram));
    }
}
