using System.Net;
using System.Net.Sockets;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

public sealed class RdpExtensionControllerTests
{
    /// <summary>
    /// Stamps every request with ExtensionProtocol.Version, so only the rejection test below can
    /// send a different version.
    /// </summary>
    private static ExtensionRequest Request(string command, ExtensionSettings? settings = null, string? token = null) =>
        new(ExtensionProtocol.Version, command, settings, token);

    [Fact]
    public async Task RdpExtensionEnrollsRegistersReconcilesRenamesAndPauses()
    {
        var (broker, url) = await RdpExtensionTestKit.StartBrokerAsync();
        await using var _ = broker;
        // Bounds the whole flow, including the polling loop, to 60 seconds.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var store = new RdpExtensionMemoryStore(new ExtensionSettings());
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(stop.Token));
        await controller.InitializeAsync(stop.Token);
        var settings = RdpExtensionTestKit.Settings(url);

        Assert.Equal("Ok", (await controller.HandleAsync(Request("Configure", settings), stop.Token)).Code);
        var enrolled = await controller.HandleAsync(Request("Enroll", settings, RdpStandIn.AdminToken), stop.Token);
        Assert.Equal("Ok", enrolled.Code);
        Assert.True(store.Current.Enabled);
        // The host loop registers its own lease at the stand-in broker.
        var status = enrolled.Status!;
        // Status is polled every 100 ms because the host registers its lease in the background
        // after Enroll returns. If the token fires first, Task.Delay throws, so the test fails
        // instead of hanging.
        while (status.State != "Ready" && !stop.IsCancellationRequested)
        {
            await Task.Delay(100, stop.Token);
            status = (await controller.HandleAsync(Request("Status"), stop.Token)).Status!;
        }
        Assert.True(status.TransportReady);
        // The locator returned by Enroll must stay the same once the host is Ready.
        Assert.Equal(enrolled.Status!.HostLocator, status.HostLocator);

        // The host is already running, so a reconcile request answers AlreadyActive instead of Ok.
        Assert.Equal("AlreadyActive", (await controller.HandleAsync(Request("ReconcileAfterUpdate"), stop.Token)).Code);
        // The new name arrives padded with spaces; the stored name is trimmed, so "  Desk 2 "
        // becomes "Desk 2".
        var renamed = await controller.HandleAsync(Request("RenameDevice", settings with { DeviceName = "  Desk 2 " }, RdpStandIn.AdminToken), stop.Token);
        Assert.Equal(("Ok", "Desk 2"), (renamed.Code, store.Current.DeviceName));
        var paused = await controller.HandleAsync(Request("Pause"), stop.Token);
        // Pause reports the Paused state and also clears Enabled in the stored settings.
        Assert.Equal(("Ok", "Paused", false), (paused.Code, paused.Status!.State, store.Current.Enabled));
    }

    /// <summary>
    /// A member token is refused by the profile stage with an access-denied HRESULT, and an unknown
    /// token with HTTP 401. Both codes carry the "EnrollmentProfile" stage prefix.
    /// </summary>
    [Theory]
    [InlineData(RdpStandIn.MemberToken, "EnrollmentProfile:0x80070005")]
    [InlineData("unknown-token", "EnrollmentProfile:HTTP401")]
    public async Task RdpExtensionEnrollmentFailureNamesStage(string token, string code)
    {
        var (broker, url) = await RdpExtensionTestKit.StartBrokerAsync();
        await using var _ = broker;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var store = new RdpExtensionMemoryStore(new ExtensionSettings());
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(stop.Token));

        var response = await controller.HandleAsync(Request("Enroll", RdpExtensionTestKit.Settings(url), token), stop.Token);

        Assert.Equal(code, response.Code);
        // A failed enrollment must not leave the store enabled.
        Assert.False(store.Current.Enabled);
    }

    [Fact]
    public async Task RdpExtensionReconcileWithoutIdentityAnswersNotEnrolled()
    {
        // Settings point at port 1 with no enrolled identity, so reconcile has nothing to resume.
        var store = new RdpExtensionMemoryStore(RdpExtensionTestKit.Settings("https://127.0.0.1:1"));
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(CancellationToken.None));

        Assert.Equal("NotEnrolled", (await controller.HandleAsync(Request("ReconcileAfterUpdate"), CancellationToken.None)).Code);
    }

    [Theory]
    [InlineData(true, "Ok")]
    [InlineData(false, "RdpUnavailable")]
    public async Task RdpExtensionProbeChecksLocalRdpPort(bool listening, string code)
    {
        // Port 0 makes the OS pick a free loopback port. Stopping the listener in the false case
        // leaves that port with nothing listening, so the probe answers RdpUnavailable.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (!listening) listener.Stop();
        await using var controller = new ExtensionController(new RdpExtensionMemoryStore(new ExtensionSettings()), RdpExtensionTestKit.Backend(CancellationToken.None));

        var response = await controller.HandleAsync(Request("Probe", RdpExtensionTestKit.Settings("https://127.0.0.1:1") with { RdpPort = port }), CancellationToken.None);

        Assert.Equal(code, response.Code);
    }

    /// <summary>
    /// The cases cover a plain-http broker URL, a command the controller does not know, and
    /// protocol version 2.
    /// </summary>
    [Theory]
    [InlineData(1, "Configure", "http://127.0.0.1:8443", "HttpsBrokerRequired")]
    [InlineData(1, "Launch", "https://127.0.0.1:8443", "UnknownCommand")]
    [InlineData(2, "Status", "https://127.0.0.1:8443", "UnsupportedVersion")]
    public async Task RdpExtensionRejectsInvalidRequests(int version, string command, string broker, string code)
    {
        var store = new RdpExtensionMemoryStore(new ExtensionSettings());
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(CancellationToken.None));

        var response = await controller.HandleAsync(new ExtensionRequest(version, command, RdpExtensionTestKit.Settings(broker)), CancellationToken.None);

        Assert.Equal(code, response.Code);
        // Record equality with default settings shows that a rejected request wrote nothing to the
        // store.
        Assert.Equal(new ExtensionSettings(), store.Current);
    }

    [Fact]
    public async Task RdpExtensionPreparedUpdateKeepsHostStoppedUntilResume()
    {
        var store = new RdpExtensionMemoryStore(new ExtensionSettings());
        await using var controller = new ExtensionController(store, RdpExtensionTestKit.Backend(CancellationToken.None));

        // After PrepareForUpdate, a Configure still succeeds but the state stays Updating.
        // ResumeAfterUpdate then lands in DisabledOrUnconfigured, because this store was never
        // enrolled.
        Assert.Equal("Ok", (await controller.HandleAsync(Request("PrepareForUpdate"), CancellationToken.None)).Code);
        var configured = await controller.HandleAsync(Request("Configure", RdpExtensionTestKit.Settings("https://127.0.0.1:8443")), CancellationToken.None);
        var resumed = await controller.HandleAsync(Request("ResumeAfterUpdate"), CancellationToken.None);

        Assert.Equal(("Ok", "Updating"), (configured.Code, configured.Status!.State));
        Assert.Equal(("Ok", "DisabledOrUnconfigured"), (resumed.Code, resumed.Status!.State));
    }
}
