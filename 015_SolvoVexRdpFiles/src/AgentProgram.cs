namespace SolvoVex.RdpFiles;

/// <summary>
/// The RDP files agent: it runs inside the user's remote desktop session and serves the jrfiles
/// and jrtcp virtual channels until the session ends.
/// </summary>
public static class AgentProgram
{
    public static async Task<int> Main()
    {
        if (!OperatingSystem.IsWindows())
        {
            await Console.Error.WriteLineAsync("SolvoVex.RdpFiles.Agent runs only inside a Windows remote desktop session.");
            return 1;
        }

        using var stop = new CancellationTokenSource();
        await using var files = RdpVirtualChannel.Open(FilesProtocol.ChannelName);
        await using var tunnel = RdpVirtualChannel.Open(TcpTunnelPeer.ChannelName);
        await using var peer = new TcpTunnelPeer(true, (frame, token) => tunnel.WriteAsync(frame, token), RdpVirtualChannel.ValidateSession);
        await peer.StartAsync(stop.Token);
        var session = FilesAgentSession.RunAsync(files, RdpVirtualChannel.ValidateSession, stop.Token);
        var pump = PumpAsync(tunnel, peer, stop.Token);
        // A channel that ends or fails means the session is gone, so the other one stops too.
        await Task.WhenAny(session, pump, peer.Completion);
        stop.Cancel();
        await Task.WhenAll(session, pump).ContinueWith(static _ => { }, TaskScheduler.Default);
        return 0;
    }

    private static async Task PumpAsync(Stream channel, TcpTunnelPeer peer, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        int count;
        while ((count = await channel.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            peer.Receive(buffer.AsSpan(0, count));
    }
}
