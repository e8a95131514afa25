/*
 * Checks that two TcpTunnelPeer instances, joined only by in-memory queues, carry a TCP connection
 * from a local listener to a loopback echo service and back. Each peer's outgoing frames go into a
 * channel that a pump task drains into the other peer's Receive. The test sends 200,000 random
 * bytes and expects them echoed unchanged. It then half-closes to see end of stream cross the
 * tunnel both ways, and finally completes the queues so the pumps stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using SolvoVex.RdpFiles;

namespace SolvoVex.Tests;

public sealed class RdpFilesTunnelTests
{
    [Fact]
    public async Task RdpFilesTunnelForwardsToLoopbackEchoService()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = timeout.Token;
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoing = EchoOnceAsync(echo, token);

        // Each side's frames go through a queue to the other, like the two ends of a virtual channel.
        var toHost = Channel.CreateUnbounded<byte[]>();
        var toClient = Channel.CreateUnbounded<byte[]>();
        await using var host = new TcpTunnelPeer(true, (frame, _) => Queue(toClient, frame));
        await using var client = new TcpTunnelPeer(false, (frame, _) => Queue(toHost, frame));
        var pumps = Task.WhenAll(PumpAsync(toHost, host, token), PumpAsync(toClient, client, token));
        await host.StartAsync(token);
        await client.StartAsync(token);
        await client.Ready.WaitAsync(token);

        using var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        using var user = new TcpClient();
        await user.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)local.LocalEndpoint).Port, token);
        // The accepted local socket goes to the client peer together with the echo service's port.
        var forwarding = client.ForwardAsync(await local.AcceptTcpClientAsync(token), ((IPEndPoint)echo.LocalEndpoint).Port, token);

        var payload = new byte[200_000];
        Random.Shared.NextBytes(payload);
        var stream = user.GetStream();
        // Writing runs alongside the read, so neither direction stalls while 200,000 bytes sit in
        // socket buffers.
        var writing = stream.WriteAsync(payload, token).AsTask();
        var echoed = new byte[payload.Length];
        await stream.ReadExactlyAsync(echoed, token);
        await writing;
        Assert.Equal(payload, echoed);

        // Closing the send side ends the echo service's copy loop; it then shuts down its own send
        // side, which the user sees as a zero-byte read.
        user.Client.Shutdown(SocketShutdown.Send);
        Assert.Equal(0, await stream.ReadAsync(new byte[1], token));
        await forwarding.WaitAsync(token);
        await echoing.WaitAsync(token);
        // Completing both writers ends ReadAllAsync, so both pumps finish.
        toHost.Writer.Complete();
        toClient.Writer.Complete();
        await pumps;
    }

    private static ValueTask Queue(Channel<byte[]> queue, ReadOnlyMemory<byte> frame)
    {
        // ToArray copies the frame, so the queued bytes don't depend on the sender's buffer; an
        // unbounded channel accepts the write until it is completed.
        queue.Writer.TryWrite(frame.ToArray());
        return ValueTask.CompletedTask;
    }

    private static async Task PumpAsync(Channel<byte[]> queue, TcpTunnelPeer peer, CancellationToken token)
    {
        await foreach (var frame in queue.Reader.ReadAllAsync(token)) peer.Receive(frame);
    }

    private static async Task EchoOnceAsync(TcpListener listener, CancellationToken token)
    {
        using var accepted = await listener.AcceptTcpClientAsync(token);
        var stream = accepted.GetStream();
        // Copying the stream into itself echoes every byte until the other side stops sending.
        await stream.CopyToAsync(stream, token);
        accepted.Client.Shutdown(SocketShutdown.Send);
    }
}
