using System.Net;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

public sealed class BrokerRendezvousTests() : StandInBrokerTest(30)
{
    /// <summary>
    /// Both tests that approve ask for exactly this set, so the decision and session status are
    /// expected to echo it unchanged.
    /// </summary>
    const RemoteCapability ViewAndControl = RemoteCapability.View | RemoteCapability.Control;

    [Fact]
    public async Task BrokerRendezvous_ApprovedRequestCarriesControlAndScreenUntilStopped()
    {
        var ct = _timeout.Token;
        var (host, locator) = await CreateHostAsync(ct);
        Assert.True(HostLocator.TryNormalize(locator, out _));
        var (operatorLease, requestId) = await RequestAsync(locator, ct);

        // Only one request has been filed against this host, so the host's pending list must hold
        // exactly that one.
        var request = Assert.Single(await _client.GetHostRequestsAsync(host, ct));
        Assert.Equal(requestId, request.RequestId);
        var approval = await _client.DecideAsync(host, request.RequestId, true, request.RequestedCapabilities, ct);
        var decision = await _client.GetOperatorDecisionAsync(operatorLease, requestId, ct);
        Assert.Equal(RemoteRequestState.Approved, decision.State);
        Assert.Equal(approval.SessionId, decision.SessionId);
        Assert.Equal(ViewAndControl, decision.Capabilities);
        var sessionId = decision.SessionId;
        Assert.Equal(ViewAndControl,
            (await _client.GetSessionStatusAsync(operatorLease, sessionId, decision.ViewGrant, ct)).Capabilities);

        await using var hostControl = new ControlSocketClient();
        await using var operatorControl = new ControlSocketClient();
        await using var hostView = new ViewSocketClient();
        await using var operatorView = new ViewSocketClient();
        await hostControl.ConnectAsync(Socket($"ws/control/host/{sessionId}"), host, ct);
        await operatorControl.ConnectAsync(Socket($"ws/control/operator/{sessionId}"), operatorLease, ct);
        // The host's view socket connects without a grant; the operator's must present the view
        // grant from the decision.
        await hostView.ConnectAsync(Socket($"ws/view/host/{sessionId}"), host, null, ct);
        await operatorView.ConnectAsync(Socket($"ws/view/operator/{sessionId}"), operatorLease, decision.ViewGrant, ct);

        var input = new TaskCompletionSource<ControlEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The host's receive loop is started before the operator sends, and the completion source
        // runs its continuations asynchronously so the assertion does not run inside the receive
        // callback.
        var hostReceive = hostControl.ReceiveAsync(value => { input.TrySetResult(value); return Task.CompletedTask; }, ct);
        var move = new ControlEvent(1, ControlEventKind.MouseMove, ControlEventFlags.None, 640, 360, 0);
        await operatorControl.SendAsync(move, ct);
        // The relay forwards messages unchanged, so the event decoded on the host side must equal
        // the one sent.
        Assert.Equal(move, await input.Task.WaitAsync(ct));

        var screen = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var operatorReceive = operatorView.ReceiveFramesAsync(frame => { screen.TrySetResult(frame.ToArray()); return Task.CompletedTask; }, ct);
        var packet = new ScreenPacket(1, 0, ScreenPacketKind.KeyFrame, 2, 2,
            [new ScreenRegion(0, 0, 2, 2, ScreenRegionCodec.Png, [1, 2, 3, 4])]).Encode();
        await hostView.SendFrameAsync(packet, ct);
        // The encoded packet must arrive byte for byte, since the relay keeps message boundaries
        // and bytes.
        Assert.Equal(packet, await screen.Task.WaitAsync(ct));

        await _client.StopSessionAsync(host, sessionId, ct);
        // Stopping the session is expected to end both receive loops; the timeout token keeps a
        // hung loop from stalling the run.
        await Task.WhenAll(hostReceive, operatorReceive).WaitAsync(ct);
        var ended = await Assert.ThrowsAsync<HttpRequestException>(
            () => _client.GetSessionStatusAsync(operatorLease, sessionId, decision.ViewGrant, ct));
        // Once stopped, the session is gone, so the operator's status query is refused with
        // NotFound rather than returning an ended state.
        Assert.Equal(HttpStatusCode.NotFound, ended.StatusCode);
    }

    [Fact]
    public async Task BrokerRendezvous_ApprovalCarriesTheHostsDirectPathThatTheViewerCommits()
    {
        var ct = _timeout.Token;
        await using var listener = DirectHostListener.TryStart(0)!;
        // This lease advertises the listener's endpoints and certificate fingerprint, so the
        // approval can hand the operator a direct path.
        var lease = await _client.CreateHostLeaseAsync(listener.CertificateFingerprint, new DirectTransportAdvertisement(listener.Endpoints), ct);
        var host = new LeaseCredentials(lease.LeaseId, lease.LeaseToken);
        var (operatorLease, requestId) = await RequestAsync(lease.HostLocator, ct);

        // The host authorises the approved session on its listener (Form1.HostRequests), the viewer connects
        // with the decision's fingerprint and token (Form1.ViewerChannels) and commits the direct path.
        var approval = await _client.DecideAsync(host, requestId, true, ViewAndControl, ct);
        // The host must authorise the session's token on its listener before the viewer's channel
        // arrives.
        listener.AuthorizeSession(approval.SessionId, approval.DirectTransport!.SessionToken, approval.Capabilities);
        var decision = await _client.GetOperatorDecisionAsync(operatorLease, requestId, ct);
        var direct = decision.DirectTransport!;
        Assert.Equal(listener.CertificateFingerprint, direct.HostCertificateFingerprint);
        var endpoint = new Uri(direct.Endpoints.Single(endpoint => new Uri(endpoint).Host == "127.0.0.1"));
        using var view = new DirectClientTransport(endpoint, direct.HostCertificateFingerprint, decision.SessionId, direct.SessionToken, DirectChannelKind.View);
        await view.ConnectAsync(endpoint, ct);
        // Waits up to ten seconds for the listener to see the viewer's view channel before the
        // path is committed.
        using var hostView = await listener.WaitForChannelAsync(decision.SessionId, DirectChannelKind.View, TimeSpan.FromSeconds(10), ct);
        Assert.NotNull(hostView);
        await _client.CommitDirectAsync(operatorLease, decision.SessionId, decision.ViewGrant, direct.SessionToken, ct);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(
            () => _client.CommitDirectAsync(operatorLease, decision.SessionId, decision.ViewGrant, "wrong-token", ct));
        // A commit whose token is not the session's direct token is refused with Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task BrokerRendezvous_UnknownLocatorIsHostUnavailable()
    {
        await CreateHostAsync(_timeout.Token);
        // A host lease exists, but a freshly created locator matches none, so the request is
        // expected to fail in a way the policy classifies as host unavailable.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => RequestAsync(HostLocator.Create(), _timeout.Token));
        Assert.Equal(ConnectionFailure.HostUnavailable, ConnectionFailurePolicy.Classify(error));
    }

    [Fact]
    public async Task BrokerRendezvous_DeniedRequestCarriesNoSession()
    {
        var ct = _timeout.Token;
        var (host, locator) = await CreateHostAsync(ct);
        var (operatorLease, requestId) = await RequestAsync(locator, ct);

        var denial = await _client.DecideAsync(host, requestId, false, ViewAndControl, ct);
        var decision = await _client.GetOperatorDecisionAsync(operatorLease, requestId, ct);
        Assert.Equal(RemoteRequestState.Denied, denial.State);
        Assert.Equal(RemoteRequestState.Denied, decision.State);
        Assert.Null(decision.SessionId);
        Assert.Null(decision.ViewGrant);
        // A denied request leaves the host's pending list, so nothing is waiting afterwards.
        Assert.Empty(await _client.GetHostRequestsAsync(host, ct));
    }

    async Task<(LeaseCredentials Lease, string Locator)> CreateHostAsync(CancellationToken ct)
    {
        // Uses a placeholder fingerprint and advertises no endpoints, so these hosts offer no
        // direct path.
        var lease = await _client.CreateHostLeaseAsync("host-fingerprint", new DirectTransportAdvertisement([]), ct);
        return (new LeaseCredentials(lease.LeaseId, lease.LeaseToken), lease.HostLocator);
    }

    async Task<(LeaseCredentials Lease, string RequestId)> RequestAsync(string locator, CancellationToken ct)
    {
        var created = await _client.CreateOperatorRequestAsync(locator, "operator-fingerprint", ViewAndControl, null!, ct);
        return (new LeaseCredentials(created.OperatorLeaseId, created.OperatorLeaseToken), created.RequestId);
    }

    Uri Socket(string path) => new(new UriBuilder(_broker.BaseAddress) { Scheme = "ws" }.Uri, path);
}
