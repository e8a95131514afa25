/*
 * Tests the named-pipe link between ExtensionPipeClient and ExtensionPipeServer, and the
 * UpdateControl bridge that forwards one JSON request from a reader to a call delegate. The first
 * test runs a server over a real controller and makes two calls on the same pipe name before
 * cancelling it. The second expects a timeout when no server listens. The third feeds an allowed
 * and a refused command into UpdateControl and records which ones reach the delegate.
 */
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;

namespace SolvoVex.Tests;

public sealed class RdpExtensionPipeTests
{
    [Fact]
    public async Task RdpExtensionPipeCarriesRequestsBetweenClientAndServer()
    {
        // A GUID fragment makes each pipe name unique, so tests do not connect to another run's
        // server.
        var pipe = "SolvoVex.RdpExtension.Test." + Guid.NewGuid().ToString("N")[..12];
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var store = new RdpExtensionMemoryStore(new ExtensionSettings(DeviceName: "Desk 1"));
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(stop.Token));
        // The server task is held but not awaited, so the client calls below run while it listens.
        var server = new ExtensionPipeServer(controller, pipe).RunAsync(stop.Token);

        var configuration = await ExtensionPipeClient.CallAsync(new ExtensionRequest(1, "Configuration"), pipe, stop.Token);
        // The server serves one connection after another on the same pipe.
        var status = await ExtensionPipeClient.CallAsync(new ExtensionRequest(1, "Status"), pipe, stop.Token);

        Assert.Equal(("Ok", "Desk 1"), (configuration.Code, configuration.Settings!.DeviceName));
        Assert.Equal("Ok", status.Code);
        stop.Cancel();
        // Cancelling the token ends the server loop with an OperationCanceledException, so its
        // task cannot complete normally.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server);
    }

    [Fact]
    public async Task RdpExtensionPipeClientReportsMissingServiceAsTimeout()
    {
        var pipe = "SolvoVex.RdpExtension.Test." + Guid.NewGuid().ToString("N")[..12];

        await Assert.ThrowsAsync<ExtensionPipeTimeoutException>(() =>
            ExtensionPipeClient.CallAsync(new ExtensionRequest(1, "Status"), pipe, CancellationToken.None, TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task RdpExtensionUpdateControlForwardsAllowedCommandOnly()
    {
        var forwarded = new List<string>();
        // Records each command that gets past UpdateControl and answers a fixed Ok response.
        Task<ExtensionResponse> Call(ExtensionRequest request, CancellationToken _)
        {
            forwarded.Add(request.Command);
            return Task.FromResult(new ExtensionResponse(1, "Ok"));
        }
        var accepted = new StringWriter();
        var refused = new StringWriter();

        var okCode = await UpdateControl.ExecuteAsync(new StringReader("{\"Version\":1,\"Command\":\"PrepareForUpdate\"}"), accepted, Call);
        var refusedCode = await UpdateControl.ExecuteAsync(new StringReader("{\"Version\":1,\"Command\":\"Enroll\"}"), refused, Call);

        // An allowed command returns exit code 0 and writes the serialized response, with null
        // Status and Settings, to the writer.
        Assert.Equal((0, "{\"Version\":1,\"Code\":\"Ok\",\"Status\":null,\"Settings\":null}"), (okCode, accepted.ToString()));
        // Enroll is refused during validation with exit code 2, so only PrepareForUpdate reaches
        // the delegate.
        Assert.Equal(2, refusedCode);
        Assert.Contains("UpdateControlFailed:ValidateRequest:InvalidData", refused.ToString());
        Assert.Equal(["PrepareForUpdate"], forwarded);
    }
}
