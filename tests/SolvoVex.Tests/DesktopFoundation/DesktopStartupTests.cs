using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests;

public sealed class DesktopStartupTests
{
    [Fact]
    public void ParseReadsEachSwitchWithoutRegardToCase()
    {
        var options = StartupOptions.Parse(["--BROKER=https://broker.test:9443/", "--allow-unsafe-private-lan-test",
            "--Language=DE", "--webrtc=off", "--managed-transport=relay-only", "--unknown"]);

        Assert.Equal(new StartupOptions("https://broker.test:9443", true, "de", WebRtcEvaluationMode.Disabled,
            ManagedWanTransportMode.RelayOnly), options);
    }

    [Theory]
    [InlineData("--broker=ftp://broker.test/")]
    [InlineData("--broker=https://user:secret@broker.test/")]
    [InlineData("--broker=https://broker.test/#part")]
    [InlineData("--broker=broker.test")]
    [InlineData("--webrtc=auto")]
    public void ParseRefusesABadBrokerAndAnyWebRtcMode(string argument) =>
        Assert.Throws<InvalidDataException>(() => StartupOptions.Parse([argument]));

    [Theory]
    [InlineData(true, false, RemoteCapability.View | RemoteCapability.Control, true)]
    [InlineData(false, false, RemoteCapability.View | RemoteCapability.Control, false)]
    [InlineData(true, true, RemoteCapability.View | RemoteCapability.Control, false)]
    [InlineData(true, false, RemoteCapability.View | RemoteCapability.File, false)]
    [InlineData(true, false, RemoteCapability.Control | RemoteCapability.Tunnel, false)]
    public void QuickSupportAllowsOnlyUnattendedControlWithinTheFourBasicCapabilities(
        bool unattended, bool discoveryProof, RemoteCapability capabilities, bool allowed)
    {
        var request = new RemoteRequestInfo("request", DateTimeOffset.UtcNow.AddMinutes(1), "fingerprint", capabilities,
            discoveryProof ? "proof" : null,
            unattended ? new UnattendedAuthenticationEnvelope("id", "nonce", "host", "key", "iv", "data", "tag") : null);

        Assert.Equal(allowed, QuickSupportRuntime.Allows(request));
    }
}
