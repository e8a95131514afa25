/*
 * Drives the fence, policy and surface directly, with no pipe. The fence accepts commands only in
 * order for its grant, and takes input only for the frame last presented on the current surface.
 * The policy voids earlier admissions whenever the session, maintenance state or stop changes
 * them. The surface raises its generation only for a new desktop, display or bounds.
 */
using System.Drawing;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopBridge;

public sealed class DesktopBridgeFenceTests
{
    /// <summary>
    /// Value1 defaults to 65; the pointer and secure-attention cases pass their own value.
    /// </summary>
    static byte[] Event(ControlEventKind kind, int value1 = 65) => new ControlEvent(1, kind, ControlEventFlags.None, value1, 0, 0).Encode();

    /// <summary>
    /// Builds a Presented command with epoch 1 and frame 0; only the sequence and grant vary.
    /// </summary>
    static DotNetDesktopBridgePacket Command(ulong sequence, ulong grant = 9) =>
        new(DotNetDesktopBridgeCommand.Presented, 1, grant, sequence, 0, []);

    [Fact]
    public void Fence_AcceptsCommandsOnlyInSequenceForItsGrant()
    {
        var fence = new DotNetDesktopBridgeFence(1, 9, true);
        // Sequence 1 belongs to the hello, so the first command the fence takes is 2.
        Assert.Throws<InvalidDataException>(() => fence.Command(Command(1)));
        fence.Command(Command(2));
        Assert.Throws<InvalidDataException>(() => fence.Command(Command(2)));
        // The wrong grant is refused even at the next sequence, and the refusal does not use that
        // sequence up: 3 is still taken on the next line.
        Assert.Throws<InvalidDataException>(() => fence.Command(Command(3, grant: 8)));
        fence.Command(Command(3));
        fence.Stop();
        Assert.Throws<InvalidDataException>(() => fence.Command(Command(4)));
    }

    [Fact]
    public void Fence_TakesKeysTextAndPointerForThePresentedFrameButNeverSecureAttention()
    {
        var fence = new DotNetDesktopBridgeFence(1, 9, true);
        fence.Emitted(1); fence.Emitted(2);
        // A frame that was emitted but not yet presented yields false, not an exception.
        Assert.False(fence.AcceptInput(2, Event(ControlEventKind.Key)));
        fence.Presented(2);
        Assert.True(fence.AcceptInput(2, Event(ControlEventKind.Key)));
        Assert.True(fence.AcceptInput(2, Event(ControlEventKind.Text)));
        Assert.True(fence.AcceptInput(2, Event(ControlEventKind.MouseMove, 10)));
        // Frame 1 was emitted, but presenting 2 superseded it, so its input is dropped.
        Assert.False(fence.AcceptInput(1, Event(ControlEventKind.Key)));
        // Secure attention, a never-emitted frame and a second Presented for the same frame throw
        // instead of returning false.
        Assert.Throws<InvalidDataException>(() => fence.AcceptInput(2, Event(ControlEventKind.SecureAttention, 1)));
        Assert.Throws<InvalidDataException>(() => fence.AcceptInput(3, Event(ControlEventKind.Key)));
        Assert.Throws<InvalidDataException>(() => fence.Presented(2));
        fence.Revoke();
        // After Revoke, RequireInput throws even for the presented frame.
        Assert.Throws<InvalidDataException>(() => fence.RequireInput(2, Event(ControlEventKind.Key)));
    }

    [Fact]
    public void Fence_NewSurfaceIgnoresFramesOfTheOldOne()
    {
        var fence = new DotNetDesktopBridgeFence(1, 9, true);
        fence.Emitted(1); fence.Presented(1);
        // Surface 2 starts a new generation, so frame 1 from the old surface no longer takes
        // input.
        fence.Surface(2);
        Assert.False(fence.AcceptInput(1, Event(ControlEventKind.Key)));
        fence.Presented(1);                      // ignored, not an error
        Assert.False(fence.AcceptInput(1, Event(ControlEventKind.Key)));
        fence.Emitted(2); fence.Presented(2);
        Assert.True(fence.AcceptInput(2, Event(ControlEventKind.Key)));
        // Generations cannot go back, and frame 2 cannot be emitted twice.
        Assert.Throws<InvalidDataException>(() => fence.Surface(1));
        Assert.Throws<InvalidDataException>(() => fence.Emitted(2));
    }

    [Fact]
    public void Fence_KeepsTakingInputAfterMoreThan256Frames()
    {
        var fence = new DotNetDesktopBridgeFence(1, 9, true);
        // Goes up to 300 frames, so frame numbers past 255 must still line up with input.
        for (ulong frame = 1; frame <= 300; frame++)
        {
            fence.Emitted(frame);
            fence.Presented(frame);
            Assert.True(fence.AcceptInput(frame, Event(ControlEventKind.Key)));
        }
    }

    [Fact]
    public void Policy_AnyChangeVoidsEarlierAdmissions()
    {
        var policy = new DotNetDesktopBridgePolicy();
        var first = policy.Admit(3);
        Assert.True(policy.Permitted(first));
        policy.SessionChanged(4);
        // A change to another session leaves session 3's admission valid; only a change to session
        // 3 voids it.
        Assert.True(policy.Permitted(first));
        policy.SessionChanged(3);
        Assert.False(policy.Permitted(first));
        policy.Maintenance(true);
        // While maintenance is on, Admit refuses; after it ends, a new admission works again.
        Assert.Throws<UnauthorizedAccessException>(() => policy.Admit(3));
        policy.Maintenance(false);
        var second = policy.Admit(3);
        Assert.True(policy.Permitted(second));
        policy.Stop();
        // Stop voids the live admission and refuses all later ones.
        Assert.False(policy.Permitted(second));
        Assert.Throws<UnauthorizedAccessException>(() => policy.Admit(3));
    }

    [Fact]
    public void Surface_CountsOnlyDistinctSurfaces()
    {
        var surface = new DotNetDesktopBridgeSurface();
        Assert.True(surface.Observe(WindowsDesktopKind.Secure, "\\\\.\\DISPLAY1", new Rectangle(0, 0, 800, 600)));
        // Identical desktop, display and bounds return false and leave Generation at 1.
        Assert.False(surface.Observe(WindowsDesktopKind.Secure, "\\\\.\\DISPLAY1", new Rectangle(0, 0, 800, 600)));
        Assert.Equal(1UL, surface.Generation);
        Assert.True(surface.Observe(WindowsDesktopKind.Default, "\\\\.\\DISPLAY1", new Rectangle(0, 0, 800, 600)));
        Assert.Equal(2UL, surface.Generation);
        // A blank display name throws.
        Assert.Throws<InvalidDataException>(() => surface.Observe(WindowsDesktopKind.Secure, " ", new Rectangle(0, 0, 1, 1)));
    }
}
