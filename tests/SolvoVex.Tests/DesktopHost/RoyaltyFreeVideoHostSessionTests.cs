using System.Net;
using System.Net.Sockets;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Tests.DesktopHost;

public sealed class RoyaltyFreeVideoHostSessionTests
{
    /// <summary>
    /// Two view sockets joined over loopback TCP with the direct channel's framing.
    /// </summary>
    static async Task<(ViewSocketClient Host, ViewSocketClient Viewer, IDisposable Sockets)> SocketPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var viewer = new TcpClient();
        await viewer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var host = await listener.AcceptTcpClientAsync();
        listener.Stop();
        var hostSocket = new ViewSocketClient(new DirectClientTransport(host.GetStream()));
        var viewerSocket = new ViewSocketClient(new DirectClientTransport(viewer.GetStream()));
        // As on the host, the view socket connects over the channel that is already open.
        await hostSocket.ConnectAsync(new Uri("wss://localhost/ws/view/host/s1"), new("lease", "token"));
        return (hostSocket, viewerSocket, new Pair(host, viewer));
    }

    sealed record Pair(TcpClient A, TcpClient B) : IDisposable
    {
        public void Dispose() { A.Dispose(); B.Dispose(); }
    }

    [Fact]
    public async Task HostSession_StreamsJrs5ThatTheViewerSessionShowsPixelForPixel()
    {
        var dimensions = new VideoDimensions(96, 64);
        var frame = new byte[96 * 64 * 4];
        for (var index = 0; index < frame.Length; index += 4)
        {
            var pixel = index / 4;
            frame[index] = (byte)(pixel % 96 < 48 ? 200 : 30);
            frame[index + 1] = (byte)(pixel / 96 * 3);
            frame[index + 2] = (byte)(pixel % 7 * 30);
            frame[index + 3] = 255;
        }
        var (hostSocket, viewerSocket, sockets) = await SocketPairAsync();
        using var _ = sockets;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var host = await RoyaltyFreeVideoHostSession.CreateAsync(dimensions, 10_000_000,
            (packet, ct) => new ValueTask(hostSocket.SendFrameAsync(packet, ct)), stop.Token);
        await using var viewer = await RoyaltyFreeVideoViewerSession.CreateBuiltInAsync(dimensions,
            (packet, ct) => new ValueTask(viewerSocket.SendFrameAsync(packet, ct)), stop.Token, TimeSpan.FromSeconds(20));
        var protocol = new ViewerProtocolSession(viewer);
        var shown = new TaskCompletionSource<VideoFrameSurface>(TaskCreationOptions.RunContinuationsAsynchronously);
        var viewerLoop = viewerSocket.ReceiveFramesAsync(async packet =>
        {
            var decoded = await protocol.DecodeAsync(packet, stop.Token);
            if (decoded.Surface is not null) shown.TrySetResult(decoded.Surface);
        }, stop.Token);
        var hostLoop = hostSocket.ReceiveFramesAsync(async packet => await host.ProcessControlAsync(packet, stop.Token), stop.Token);

        // Until the viewer accepts the offer, frames are not sent.
        while (!await host.SendFrameAsync(frame, dimensions, null, stop.Token)) await Task.Delay(20, stop.Token);
        var surface = await shown.Task.WaitAsync(stop.Token);

        Assert.Equal(dimensions, surface.Dimensions);
        Assert.Equal(frame, surface.CpuPayload.ToArray());
        // The viewer reports the shown frame; the host then stops needing JRS4 visuals.
        while (host.ShouldSendJrs4Visuals) await Task.Delay(20, stop.Token);
        Assert.True(viewer.EvaluationSucceeded);
        stop.Cancel();
        await Task.WhenAll(viewerLoop, hostLoop).ContinueWith(_ => { });
        await hostSocket.DisposeAsync();
        await viewerSocket.DisposeAsync();
    }

    [Fact]
    public async Task HostSession_RefusesAForeignAcceptAndStopsJrs5WhenTheViewerFallsBack()
    {
        var dimensions = new VideoDimensions(32, 32);
        var sent = new List<ViewVideoControlPacket>();
        await using var host = await RoyaltyFreeVideoHostSession.CreateAsync(dimensions, 10_000_000, (packet, _) =>
        {
            if (ViewVideoControlPacket.TryDecode(packet.Span, out var control)) sent.Add(control!);
            return ValueTask.CompletedTask;
        }, CancellationToken.None);
        var offer = Assert.Single(sent);
        ReadOnlyMemory<byte> Accept(ulong epoch) =>
            new ViewVideoControlPacket(ViewVideoControlKind.CapabilityAccept, epoch, 0, offer.CodecId, offer.Profile).Encode();

        await Assert.ThrowsAsync<InvalidDataException>(async () => await host.ProcessControlAsync(Accept(offer.Epoch + 1), CancellationToken.None));
        await host.ProcessControlAsync(Accept(offer.Epoch), CancellationToken.None);
        Assert.True(await host.SendFrameAsync(new byte[32 * 32 * 4], dimensions, null, CancellationToken.None));

        await host.ProcessControlAsync(new ViewVideoControlPacket(ViewVideoControlKind.RecoveryRequest, offer.Epoch, 0,
            ScreenPacket.ContractVersion, "", ViewVideoRecoveryReason.DecoderFailure).Encode(), CancellationToken.None);

        Assert.True(host.ShouldSendJrs4Visuals);
        Assert.False(await host.SendFrameAsync(new byte[32 * 32 * 4], dimensions, null, CancellationToken.None));
    }
}
