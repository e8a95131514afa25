/*
 * Exercises the desktop viewer pieces one by one. A host session and a product viewer session are
 * joined only by two in-memory queues, and packets are moved by hand until a frame decodes. The
 * policy gate's off case is checked, as is the geometry that maps points between the control and
 * the remote image in both directions. The display-switch state machine is driven through accept,
 * stale Ready and reject packets. The recovery credential's retry delays are checked before and
 * after a frame is shown and once it is forbidden.
 */
using System.Drawing;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Tests;

public sealed class DesktopViewerTests
{
    /// <summary>
    /// A gate with both flags true and the built-in backend, which lets TryCreateProductAsync
    /// return a session; the policy test builds one with both flags false.
    /// </summary>
    static readonly NativeVideoRuntimeGate BuiltIn = new(true, true, NativeVideoRuntimeGate.BuiltInBackendId);

    [Fact]
    public async Task WindowsVideoViewerFactory_ProductSessionDecodesTheHostSessionsJrs5Stream()
    {
        // 64x48 keeps the exchange small: one BGRA frame is 64*48*4 = 12288 bytes.
        var dimensions = new VideoDimensions(64, 48);
        // Every await shares this 30-second token, so a stalled handshake fails the test instead
        // of hanging it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // One queue per direction takes the place of the network; ToArray gives each queued packet
        // its own bytes.
        var toViewer = new Queue<byte[]>();
        var toHost = new Queue<byte[]>();
        await using var host = await RoyaltyFreeVideoHostSession.CreateAsync(dimensions, 10_000_000, (packet, _) =>
        {
            toViewer.Enqueue(packet.ToArray());
            return ValueTask.CompletedTask;
        }, stop.Token);
        // The null-forgiving operator relies on BuiltIn enabling the session; the next test covers
        // the null result.
        await using var session = (await WindowsVideoViewerFactory.TryCreateProductAsync(BuiltIn, null, dimensions, (packet, _) =>
        {
            toHost.Enqueue(packet.ToArray());
            return ValueTask.CompletedTask;
        }, stop.Token))!;
        var viewer = new ViewerProtocolSession(session);
        var pixels = new byte[64 * 48 * 4];
        // Alpha bytes are 255 and the B, G and R bytes hold the pixel index mod 251, so pixel 300
        // is (49, 49, 49, 255) and neighbouring pixels differ.
        for (var index = 0; index < pixels.Length; index++) pixels[index] = (byte)(index % 4 == 3 ? 255 : index / 4 % 251);

        VideoFrameSurface? shown = null;
        // The offer goes to the viewer, its accept back to the host; then the host's frame is shown.
        for (var round = 0; shown is null && round < 100; round++)
        {
            // ??= keeps the first decoded surface, but every queued packet is still decoded so the
            // session sees the whole stream in order.
            while (toViewer.TryDequeue(out var packet))
                shown ??= (await viewer.DecodeAsync(packet, stop.Token)).Surface;
            while (toHost.TryDequeue(out var packet)) await host.ProcessControlAsync(packet, stop.Token);
            // The frame is sent again each round until one is shown, so it does not matter which
            // round first follows the accept; the 100-round cap ends a failed exchange.
            if (shown is null) await host.SendFrameAsync(pixels, dimensions, null, stop.Token);
        }

        Assert.Equal(dimensions, shown!.Dimensions);
        // The shown surface must match the host's pixels byte for byte, alpha included.
        Assert.Equal(pixels, shown.CpuPayload.ToArray());
        Assert.True(session.EvaluationSucceeded);
    }

    [Fact]
    public async Task WindowsVideoViewerFactory_NoSessionWhenThePolicyLeavesJrs5Off()
    {
        var quickSupport = new NativeVideoRuntimeGate(false, false, NativeVideoRuntimeGate.BuiltInBackendId);
        Assert.Null(await WindowsVideoViewerFactory.TryCreateProductAsync(quickSupport, null, new VideoDimensions(16, 16),
            static (_, _) => ValueTask.CompletedTask, CancellationToken.None));
    }

    [Theory]
    [InlineData(ViewerScaleMode.Fit, 0, 100, 800, 400)]
    [InlineData(ViewerScaleMode.Center, 200, 200, 400, 200)]
    public void ViewerCoordinateMapper_MapsBothWays(ViewerScaleMode mode, int x, int y, int width, int height)
    {
        // Fit scales by min(800/400, 600/200) = 2 to 800x400 and centres it at y = 100; Center
        // keeps 400x200 at ((800-400)/2, (600-200)/2) = (200, 200). These are the two InlineData
        // rows.
        var control = new Size(800, 600);
        var image = new Size(400, 200);

        // Remote image to control: where the image is drawn.
        Assert.Equal(new Rectangle(x, y, width, height), ViewerScaleGeometry.ImageRectangle(control, image, mode));
        // Control to remote: the image's corners and middle, normalised to 0..65535.
        Assert.True(ViewerScaleGeometry.TryNormalize(control, image, new Point(x, y), mode, out var left, out var top));
        // The image's top-left pixel maps to 0 and its bottom-right pixel, at x + width - 1, maps
        // to 65535.
        Assert.Equal((0, 0), (left, top));
        Assert.True(ViewerScaleGeometry.TryNormalize(control, image, new Point(x + width - 1, y + height - 1), mode,
            out var right, out var bottom));
        Assert.Equal((65535, 65535), (right, bottom));
        Assert.True(ViewerScaleGeometry.TryNormalize(control, image, new Point(400, 300), mode, out var midX, out var midY));
        // The control's centre (400, 300) is the image's middle in both modes; the ranges leave
        // room for rounding.
        Assert.InRange(midX, 32700, 32850);
        Assert.InRange(midY, 32700, 32950);
        // Outside the image (the letterbox) nothing is sent.
        Assert.False(ViewerScaleGeometry.TryNormalize(control, image, new Point(x + width, y - 1), mode, out _, out _));
    }

    [Fact]
    public async Task ViewerDisplaySelection_SwitchIsPendingUntilTheNewDisplaysFirstFrame()
    {
        var sent = new List<DisplayControlPacket>();
        var resets = 0;
        // The send callback decodes every outgoing packet, so a packet that fails to decode fails
        // the test; the third callback counts resets.
        var selection = new ViewerDisplaySelection((bytes, _) =>
        {
            Assert.True(DisplayControlPacket.TryDecode(bytes, out var packet));
            sent.Add(packet!);
            return Task.CompletedTask;
        }, () => 0, () => resets++, CancellationToken.None);
        selection.Receive(new DisplayControlPacket(DisplayControlKind.Inventory, 0, 0, 0, 0,
            [new RemoteDisplay(0, 1920, 1080, true), new RemoteDisplay(1, 1280, 1024, false)]));

        // The first request carries request number 1, and the input fence 42 goes out unchanged in
        // the Select packet.
        await selection.SelectAsync(1, 42);
        Assert.Equal((DisplayControlKind.Select, 1, 1, 42L), (sent[0].Kind, sent[0].Selection, sent[0].Request, sent[0].InputFence));
        Assert.True(selection.Pending);
        // Another switch while one is pending throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => selection.SelectAsync(0, 43));
        // A Ready for another request changes nothing; the right one waits for the first frame.
        selection.Receive(new DisplayControlPacket(DisplayControlKind.Ready, 1, 7, 0, 9));
        // A Ready whose request number (7) does not match the pending one is ignored.
        Assert.False(selection.LifecycleCapture);
        selection.Receive(new DisplayControlPacket(DisplayControlKind.Ready, 1, 1, 0, 9));
        // A matching Ready turns on LifecycleCapture and calls reset exactly once, but the switch
        // stays pending.
        Assert.True(selection.LifecycleCapture && selection.Pending);
        Assert.Equal(1, resets);
        // Only the first frame from the new display ends the switch.
        selection.OnFirstFrame();
        Assert.False(selection.Pending);
        Assert.Equal(1, selection.Selection);

        // A rejected switch ends without changing the display.
        await selection.SelectAsync(0, 50);
        // Request number 2 is the second SelectAsync, which shows that numbers rise by one per
        // request; a Rejected ends pending and keeps display 1.
        selection.Receive(new DisplayControlPacket(DisplayControlKind.Rejected, 0, 2));
        Assert.False(selection.Pending);
        Assert.Equal(1, selection.Selection);
    }

    [Fact]
    public void ViewerRecoveryCredential_RetriesOnlyAfterAShownFrameAndNeverOnceForbidden()
    {
        using var recovery = new ViewerRecoveryCredential("ABCDEFGHJKLM", new string('A', 64), RemoteCapability.View, "Secret-password-1");

        // 0 is the no-retry answer; a transport failure before any frame has been presented gets
        // no retry.
        Assert.Equal(0, recovery.RetryDelay(ConnectionFailure.Transport, stopped: false));
        recovery.Presented();
        // After Presented, a transport failure retries after 1000, unless the caller has stopped.
        Assert.Equal(1000, recovery.RetryDelay(ConnectionFailure.Transport, stopped: false));
        Assert.Equal(0, recovery.RetryDelay(ConnectionFailure.Transport, stopped: true));
        recovery.Forbid();
        // Forbid wins over an earlier Presented: no further retry is offered.
        Assert.Equal(0, recovery.RetryDelay(ConnectionFailure.Transport, stopped: false));
    }
}
