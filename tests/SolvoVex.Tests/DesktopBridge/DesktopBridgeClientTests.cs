using System.Net;
using System.Net.Sockets;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopBridge;

/// <summary>
/// The signed-in host's bridge client against an agent end over loopback. The agent end here is
/// the server's own rules without its capture and input (those need a Windows desktop): the hello
/// check, the fence on every command, an Acknowledge of the same frame, a Failure response on a
/// refused command.
/// </summary>
public sealed class DesktopBridgeClientTests
{
    static async Task<(Stream Client, Stream Agent, IDisposable Owner)> PairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var agent = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (client.GetStream(), agent.GetStream(), new Owner(client, agent));
    }

    sealed class Owner(TcpClient a, TcpClient b) : IDisposable { public void Dispose() { a.Dispose(); b.Dispose(); } }

    static async Task ServeAsync(Stream pipe, Func<DotNetDesktopBridgePacket, DotNetDesktopBridgePacket>? answer = null)
    {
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
                if (packet.Kind == DotNetDesktopBridgeCommand.Presented) fence.Presented(packet.Frame);
                if (packet.Kind == DotNetDesktopBridgeCommand.Revoke) fence.Revoke();
            }
            catch (InvalidDataException ex) { reply = DotNetDesktopBridgeDiagnostics.Response(packet, 70, ex); }
            await (answer?.Invoke(reply) ?? reply).WriteAsync(pipe, CancellationToken.None);
        }
    }

    [Fact]
    public async Task Client_SaysHelloAndSequencesCommandsAsTheAgentsFenceRequires_AndRaisesItsRefusal()
    {
        var (client, agent, owner) = await PairAsync();
        using var pair = owner;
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
        var (client, agent, owner) = await PairAsync();
        using var pair = owner;
        _ = ServeAsync(agent, reply => reply with { Sequence = reply.Sequence + 1 });
        await using var bridge = await DotNetDesktopBridgeClient.OpenAsync(client, 1, true, CancellationToken.None);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => bridge.ReleaseInputAsync(CancellationToken.None));
    }
}
