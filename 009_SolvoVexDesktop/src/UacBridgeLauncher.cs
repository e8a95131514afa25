namespace SolvoVex.Desktop;

/// <summary>
/// The pre-logon service's bridge for a signed-in host (DotNetDesktopBridgeClient.ConnectAsync): on
/// its own pipe, after the provisioning pipe's caller checks, it starts a bridge agent in the
/// caller's session on its secure desktop (DotNetDesktopBridgeAgentProcess), admitted under the
/// service's DotNetDesktopBridgePolicy, and passes the host's packets to the agent and the agent's
/// replies back, one at a time, until either side ends or the policy no longer permits it.
/// </summary>
internal static class UacBridgeLauncher
{
    internal const string PipeName = "SolvoVex.DotNet.Prelogon.Bridge.v1";
    /// <summary>
    /// The failure stage of the service's bridge.
    /// </summary>
    private const int Stage = 81;

    internal static async Task ServeAsync(DotNetDesktopBridgeTrust trust, DotNetDesktopBridgePolicy policy, CancellationToken ct)
    {
        DotNetDesktopBridgeWindows.EnsureSystem();
        using var image = new DotNetDesktopBridgeImage(trust.Authorize);
        using var pipe = DotNetDesktopBridgeWindows.Pipe(PipeName, trust.OwnerSid);
        while (!ct.IsCancellationRequested)
        {
            await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            try
            {
                // The caller is checked as on the provisioning pipe, and again with every packet.
                var (process, session, client) = DotNetPrelogonProvisioning.Caller(pipe, image, trust);
                using var handle = process;
                await RelayAsync(pipe, session, policy, client, async (hello, permitted, token) =>
                {
                    var agent = await DotNetDesktopBridgeAgentProcess.LaunchAsync(image, session, hello, permitted, token).ConfigureAwait(false);
                    return (agent.Pipe, agent);
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                DotNetDesktopBridgeDiagnostics.Failure(Stage, ex);
            }
            finally
            {
                if (pipe.IsConnected) pipe.Disconnect();
            }
        }
    }

    /// <summary>
    /// Takes the host's hello, admits the session and launches its agent with that hello (the agent
    /// answers it), acknowledges the hello, then relays. A refusal is answered to the host with a
    /// Failure bound to its packet; the agent is ended on the way out.
    /// </summary>
    internal static async Task RelayAsync(Stream host, uint session, DotNetDesktopBridgePolicy policy, Func<bool> client,
        Func<DotNetDesktopBridgePacket, Func<bool>, CancellationToken, Task<(Stream Pipe, IDisposable Agent)>> launch, CancellationToken ct)
    {
        var packet = await DotNetDesktopBridgePacket.ReadAsync(host, ct).ConfigureAwait(false);
        (Stream Pipe, IDisposable Agent)? agent = null;
        try
        {
            var admitted = policy.Admit(session);
            bool Permitted() => policy.Permitted(admitted) && client();
            agent = await launch(packet, Permitted, ct).ConfigureAwait(false);
            var reply = packet with { Kind = DotNetDesktopBridgeCommand.Acknowledge, Payload = [] };
            while (true)
            {
                await reply.WriteAsync(host, ct).ConfigureAwait(false);
                try { packet = await DotNetDesktopBridgePacket.ReadAsync(host, ct).ConfigureAwait(false); }
                catch (EndOfStreamException) { return; }
                DotNetDesktopBridgeWindows.Require(Permitted());
                await packet.WriteAsync(agent.Value.Pipe, ct).ConfigureAwait(false);
                reply = await DotNetDesktopBridgePacket.ReadAsync(agent.Value.Pipe, ct).ConfigureAwait(false);
                DotNetDesktopBridgeWindows.Require(Permitted());
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await DotNetDesktopBridgeDiagnostics.Response(packet, Stage, ex).WriteAsync(host, ct).ConfigureAwait(false);
            throw;
        }
        finally { agent?.Agent.Dispose(); }
    }
}
