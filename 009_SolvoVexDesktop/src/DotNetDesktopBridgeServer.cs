using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO.Pipes;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// The agent's end of the bridge pipe (DotNetDesktopBridgeAgentProcess starts it with
/// --desktop-bridge-agent on the session's sign-in desktop): it answers the service's hello, then
/// each command in turn, a Capture with a Frame of the requested display and every other command
/// with an Acknowledge of the same frame, until the pipe closes or a command breaks the fence; a
/// refused command is answered with a Failure and ends the agent.
/// </summary>
internal static class DotNetDesktopBridgeServer
{
    /// <summary>
    /// The failure stage of the agent side.
    /// </summary>
    private const int Stage = 70;

    internal static async Task ServeAsync(Stream pipe, uint session, CancellationToken ct)
    {
        var hello = await DotNetDesktopBridgePacket.ReadAsync(pipe, ct).ConfigureAwait(false);
        // The hello carries version 1, the control flag and 1.
        DotNetDesktopBridgeWindows.Require(hello.Kind == DotNetDesktopBridgeCommand.Hello && hello.Sequence == 1 && hello.Frame == 0
            && hello.Payload is [1, 0 or 1, 1]);
        var fence = new DotNetDesktopBridgeFence(hello.Epoch, hello.Grant, hello.Payload[1] == 1);
        var policy = new DotNetDesktopBridgePolicy();
        var admitted = policy.Admit(session);
        var surface = new DotNetDesktopBridgeSurface();
        using var input = new DotNetDesktopBridgeInput(() => policy.Permitted(admitted), Screen.PrimaryScreen!.DeviceName);
        ulong frames = 0;
        await (hello with { Kind = DotNetDesktopBridgeCommand.Acknowledge, Payload = [] }).WriteAsync(pipe, ct).ConfigureAwait(false);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                DotNetDesktopBridgePacket packet;
                try { packet = await DotNetDesktopBridgePacket.ReadAsync(pipe, ct).ConfigureAwait(false); }
                catch (EndOfStreamException) { return; }
                DotNetDesktopBridgePacket reply;
                try
                {
                    fence.Command(packet);
                    reply = packet with { Kind = DotNetDesktopBridgeCommand.Acknowledge, Payload = [] };
                    switch (packet.Kind)
                    {
                        case DotNetDesktopBridgeCommand.Capture:
                            DotNetDesktopBridgeWindows.Require(packet.Payload.Length == 4);
                            var screens = Screen.AllScreens;
                            var index = BinaryPrimitives.ReadInt32LittleEndian(packet.Payload);
                            DotNetDesktopBridgeWindows.Require(index >= 0 && index < screens.Length);
                            var screen = screens[index];
                            if (surface.Observe(WindowsDesktopKind.Secure, screen.DeviceName, screen.Bounds)) fence.Surface(surface.Generation);
                            input.DeviceName = screen.DeviceName;
                            var payload = Capture(screen.Bounds, surface.Generation);
                            fence.Emitted(++frames);
                            reply = packet with { Kind = DotNetDesktopBridgeCommand.Frame, Frame = frames, Payload = payload };
                            break;
                        case DotNetDesktopBridgeCommand.Presented: fence.Presented(packet.Frame); break;
                        case DotNetDesktopBridgeCommand.RetainFrame: fence.Retain(packet.Frame); break;
                        case DotNetDesktopBridgeCommand.Input:
                            // Input for a frame that is no longer the presented one is dropped.
                            if (fence.AcceptInput(packet.Frame, packet.Payload) && ControlEvent.TryDecode(packet.Payload, out var change) && change is not null)
                            {
                                input.ObserveSequence(change.Sequence);
                                input.Apply(change);
                            }
                            break;
                        case DotNetDesktopBridgeCommand.Revoke: fence.Revoke(); input.Release(); break;
                        case DotNetDesktopBridgeCommand.ReleaseInput: input.Release(); break;
                        default: throw new InvalidDataException("Unexpected bridge command.");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    DotNetDesktopBridgeDiagnostics.Failure(Stage, ex);
                    await DotNetDesktopBridgeDiagnostics.Response(packet, Stage, ex).WriteAsync(pipe, ct).ConfigureAwait(false);
                    return;
                }
                await reply.WriteAsync(pipe, ct).ConfigureAwait(false);
            }
        }
        finally { fence.Stop(); policy.Stop(); }
    }

    /// <summary>
    /// The display as this agent's desktop shows it, with the pointer where it is on that display.
    /// </summary>
    private static byte[] Capture(Rectangle bounds, ulong generation)
    {
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        var pointer = Cursor.Position;
        var cursor = bounds.Contains(pointer)
            ? new RemoteCursorState(pointer.X - bounds.X, pointer.Y - bounds.Y, true) : new RemoteCursorState(-1, -1, false);
        return DotNetDesktopBridgeFrame.Encode(bitmap, DateTimeOffset.UtcNow.UtcTicks, cursor, generation, securityScreen: true);
    }

    /// <summary>
    /// The --desktop-bridge-agent start: connect to the service's pipe, make sure the other end is
    /// the pre-logon service running this image, and serve it.
    /// </summary>
    internal static async Task<int> RunAgentAsync(string pipeName, CancellationToken ct)
    {
        try
        {
            var image = DotNetDesktopBridgeWindows.Image;
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10_000, ct).ConfigureAwait(false);
            var pid = DotNetDesktopBridgeWindows.ServerPid(pipe);
            using var process = DotNetDesktopBridgeWindows.Process(pid);
            DotNetDesktopBridgeWindows.Require(pid == DotNetDesktopBridgeWindows.ServicePid()
                && DotNetDesktopBridgeWindows.SystemPermitted(process, pid, DotNetDesktopBridgeWindows.Created(process), image));
            using var own = DotNetDesktopBridgeWindows.Process((uint)Environment.ProcessId);
            await ServeAsync(pipe, DotNetDesktopBridgeWindows.Session(own), ct).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DotNetDesktopBridgeDiagnostics.Failure(Stage, ex);
            return 1;
        }
    }
}
