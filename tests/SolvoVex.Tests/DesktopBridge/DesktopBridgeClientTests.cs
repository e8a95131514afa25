using System.IO.Pipes;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopBridge;

/// <summary>
/// The signed-in host's bridge client against an agent end over a loopback pipe. The agent end
/// here is the server's own rules without a Windows desktop: the hello check, the fence on every
/// command, a one-pixel Frame for a Capture, input taken for the presented frame, an Acknowledge of
/// the same frame, a Failure response on a refused command.
/// </summary>
public sealed class DesktopBridgeClientTests
{
    static async Task<(Stream Client, Stream Server)> PipesAsync()
    {
        var name = "SolvoVex.Tests.Bridge." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (client, server);
    }

    static async Task ServeAsync(Stream pipe, Func<DotNetDesktopBridgePacket, DotNetDesktopBridgePacket>? answer = null,
        List<ControlEvent>? inputs = null)
    {
        ulong frames = 0;
        var hello = await DotNetDesktopBridgePacket.ReadAsync(pipe, CancellationToken.None);
        Assert.True(hello.Kind == DotNetDesktopBridgeCommand.Hello && hello.Sequence == 1 && hello.Payload is [1, 1, 1]);
        var fence = new DotNetDesktopBridgeFence(hello.Epoch, hello.Grant, true);
        await (hello with { Kind = DotNetDesktopBridgeCommand.Acknowledge, Payload = [] }).WriteAsync(pipe, CancellationToken.None);
        while (true)
        {
            DotNetDesktopBridgePacket packet;
            try { packet = await DotNetDesktopBridgePacket.ReadAsync(pipe, CancellationToken.None); }
            catch (EndOfStreamException) { return; }
            var reply = packet with { Kind = DotNetDesktopBridgeCommand.Acknowledge, Payload = [] };
            try
            {
                fence.Command(packet);
                if (packet.Kind == DotNetDesktopBridgeCommand.Capture)
                {
                    fence.Emitted(++frames);
                    // 1×1 pixels, captured at tick 1, desktop generation 1.
                    var pixels = new byte[44];
                    pixels[0] = pixels[4] = pixels[8] = pixels[32] = 1;
                    reply = packet with { Kind = DotNetDesktopBridgeCommand.Frame, Frame = frames, Payload = pixels };
                }
                if (packet.Kind == DotNetDesktopBridgeCommand.Presented) fence.Presented(packet.Frame);
                if (packet.Kind == DotNetDesktopBridgeCommand.Input && fence.AcceptInput(packet.Frame, packet.Payload)
                    && ControlEvent.TryDecode(packet.Payload, out var input)) inputs?.Add(input!);
                if (packet.Kind == DotNetDesktopBridgeCommand.Revoke) fence.Revoke();
            }
            catch (InvalidDataException ex) { reply = DotNetDesktopBridgeDiagnostics.Response(packet, 70, ex); }
            await (answer?.Invoke(reply) ?? reply).WriteAsync(pipe, CancellationToken.None);
        }
    }

    [Fact]
    public async Task Client_SaysHelloAndSequencesCommandsAsTheAgentsFenceRequires_AndRaisesItsRefusal()
    {
        var (client, agent) = await PipesAsync();
        await using var agentEnd = agent;
        var served = ServeAsync(agent);
        await using (var bridge = await DotNetDesktopBridgeClient.OpenAsync(client, 1, true, CancellationToken.None))
        {
            await bridge.ReleaseInputAsync(CancellationToken.None);
            await bridge.RevokeAsync(CancellationToken.None);
            // Frame 5 was never emitted: the agent refuses it and the client raises its stage.
            var refused = await Assert.ThrowsAsync<DotNetDesktopBridgeFailure>(() => bridge.PresentedAsync(5, CancellationToken.None));
            Assert.Equal(70, refused.Stage);
        }
        await served.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Client_RefusesAReplyNotBoundToItsRequest()
    {
        var (client, agent) = await PipesAsync();
        await using var agentEnd = agent;
        _ = ServeAsync(agent, reply => reply with { Sequence = reply.Sequence + 1 });
        await using var bridge = await DotNetDesktopBridgeClient.OpenAsync(client, 1, true, CancellationToken.None);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => bridge.ReleaseInputAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Service_RelaysAHostsBridgeToTheAgentItLaunches_UntilMaintenance_ThenRefusesANewOne()
    {
        var policy = new DotNetDesktopBridgePolicy();
        var inputs = new List<ControlEvent>();
        var agentServed = Task.CompletedTask;
        // As DotNetDesktopBridgeAgentProcess.LaunchAsync does, with the agent at the end of a
        // loopback pipe instead of a process on the secure desktop: it answers the host's hello.
        async Task<(Stream, IDisposable)> Launch(DotNetDesktopBridgePacket hello, Func<bool> permitted, CancellationToken ct)
        {
            var (service, agent) = await PipesAsync();
            agentServed = ServeAsync(agent, inputs: inputs);
            await hello.WriteAsync(service, ct);
            Assert.Equal(DotNetDesktopBridgeCommand.Acknowledge, (await DotNetDesktopBridgePacket.ReadAsync(service, ct)).Kind);
            return (service, service);
        }
        var (host, served) = await PipesAsync();
        using var serviceEnd = served;
        var relay = UacBridgeLauncher.RelayAsync(served, 3, policy, () => true, Launch, CancellationToken.None);
        await using (var bridge = await DotNetDesktopBridgeClient.OpenAsync(host, 1, true, CancellationToken.None))
        {
            // The Frame passes the client's binding checks; its bitmap needs System.Drawing, which
            // is there on Windows only.
            try { (await bridge.CaptureAsync(CancellationToken.None)).Dispose(); } catch (FileNotFoundException) { }
            await bridge.PresentedAsync(1, CancellationToken.None);
            var key = new ControlEvent(1, ControlEventKind.Key, ControlEventFlags.Down, 0x41, 0, 0);
            await bridge.InputAsync(key.Encode(), 1, CancellationToken.None);
            Assert.Equal([key], inputs);
            policy.Maintenance(true);
            var ended = await Assert.ThrowsAsync<DotNetDesktopBridgeFailure>(() => bridge.ReleaseInputAsync(CancellationToken.None));
            Assert.Equal(81, ended.Stage);
        }
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => relay);
        // The relay ended the agent by closing its pipe.
        await agentServed.WaitAsync(TimeSpan.FromSeconds(10));
        var (again, refusing) = await PipesAsync();
        using var refusingEnd = refusing;
        var refused = UacBridgeLauncher.RelayAsync(refusing, 3, policy, () => true, Launch, CancellationToken.None);
        await using (again)
            Assert.Equal(81, (await Assert.ThrowsAsync<DotNetDesktopBridgeFailure>(
                () => DotNetDesktopBridgeClient.OpenAsync(again, 1, true, CancellationToken.None))).Stage);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => refused);
    }
}
