using System.Diagnostics;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopHost;

public sealed class HostPipelineMetricsTests
{
    [Fact]
    public void Snapshot_ReportsNearestRankSendPercentilesKeyFramesAndDrops()
    {
        var metrics = new HostPipelineMetrics();
        var now = Stopwatch.GetTimestamp();
        // Sends that started 1..20 ms ago: p50 is the 10th, p95 the 19th sample.
        for (var milliseconds = 1; milliseconds <= 20; milliseconds++)
            metrics.RecordSend(now - milliseconds * Stopwatch.Frequency / 1000, 1000, true, milliseconds % 10 == 0);

        var snapshot = metrics.Snapshot(dropped: 3);

        Assert.InRange(snapshot.SendP50Milliseconds, 10, 15);
        Assert.InRange(snapshot.SendP95Milliseconds, 19, 24);
        Assert.InRange(snapshot.SendMaxMilliseconds, 20, 25);
        Assert.Equal((2L, 3L), (snapshot.KeyFrames, snapshot.DroppedFrames));
        Assert.Equal(0, snapshot.CaptureP95Milliseconds);
    }
}
