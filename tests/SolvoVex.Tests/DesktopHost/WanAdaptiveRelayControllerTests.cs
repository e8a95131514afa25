/*
 * Tests how WanAdaptiveRelayController turns each send observation into a pressure score and a
 * congestion level. An observation is a send time, a second value and a cumulative drop total.
 * Each level sets the capture interval and JPEG quality, and ObserveSend returns true only when
 * the level changes.
 */
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopHost;

public sealed class WanAdaptiveRelayControllerTests
{
    /// <summary>
    /// 20 ms is well under the 100 ms that counts as a slow send, so these sends add no pressure.
    /// </summary>
    static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(20);

    [Fact]
    public void ObserveSend_MovesThroughTheLevelsWithTheirIntervalAndQuality()
    {
        var controller = new WanAdaptiveRelayController();
        // At rest the controller starts Healthy, with a 67 ms interval and quality 86.
        Assert.Equal((WanCongestionLevel.Healthy, 67, 86), (controller.Level, controller.CaptureIntervalMilliseconds, controller.JpegQuality));

        // One slow send (soft pressure, +2) constrains the relay.
        Assert.True(controller.ObserveSend(TimeSpan.FromMilliseconds(100), 1000, 0));
        Assert.Equal((WanCongestionLevel.Constrained, 100, 80), (controller.Level, controller.CaptureIntervalMilliseconds, controller.JpegQuality));

        // Two new drops are hard pressure (+8): score 10 is severe.
        Assert.True(controller.ObserveSend(Fast, 1000, 2));
        Assert.Equal((WanCongestionLevel.Severe, 160, 72), (controller.Level, controller.CaptureIntervalMilliseconds, controller.JpegQuality));

        // The drop counter is cumulative: the same total is no new drop, so calm sends count down.
        Assert.False(controller.ObserveSend(Fast, 1000, 2));
        Assert.False(controller.ObserveSend(Fast, 1000, 2));
        // The third calm send lowers the score enough to step down from Severe to Constrained.
        Assert.True(controller.ObserveSend(Fast, 1000, 2));
        Assert.Equal(WanCongestionLevel.Constrained, controller.Level);
        for (var calm = 0; calm < 5; calm++) controller.ObserveSend(Fast, 1000, 2);
        Assert.Equal(WanCongestionLevel.Constrained, controller.Level);
        // After five more calm sends that stay Constrained, this sixth one returns the controller
        // to Healthy.
        Assert.True(controller.ObserveSend(Fast, 1000, 2));
        Assert.Equal(WanCongestionLevel.Healthy, controller.Level);
        // The four transitions are Healthy to Constrained, to Severe, back to Constrained, and
        // back to Healthy.
        Assert.Equal(4, controller.Snapshot().LevelTransitions);
        // A negative send time is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => controller.ObserveSend(TimeSpan.FromMilliseconds(-1), 0, 0));
    }
}
