/*
 * Runs the operator (viewer) side of a connection, from the typed target to the end of the
 * session. StartOperatorAsync checks the target, can bind a loopback tunnel listener and probe a
 * direct IP endpoint, and authenticates with a stored password when one exists. It then creates
 * the broker request, starts lease renewal and hands everything to RunOperatorWorkflowAsync, while
 * non-product servers at an IP go to RunCompatibleViewerAsync instead. The workflow polls for the
 * host's decision, checks the granted capabilities and certificate, runs the viewer or tunnel, and
 * after a handoff or a retryable failure re-authenticates with the recovery credential. A
 * generation number stored in shared fields keeps a superseded workflow from touching the UI, and
 * the InvokeOnUi helpers marshal work onto the form's thread.
 */
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.ProviderLoading;
using SolvoVex.Video.Jrs5Provider;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Authentication;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Each pass of the outer loop may first re-authenticate (when resume is set), then polls the
    /// decision and runs one session. The loop repeats only after a handoff from the viewer or a
    /// classified failure with a nonzero retry delay; anything else leaves through the handlers.
    /// The workflow owns the handshake passed in and disposes it, ends the operator attempt in its
    /// finally, and reports the outcome only if its generation is still current.
    /// </summary>
    private async Task RunOperatorWorkflowAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        ManagedOperatorHandshake? handshake,
        PendingViewerCredential? pendingCredential,
        string requestId,
        RemoteCapability? maximumCapabilities,
        TcpListener? tunnelListener,
        int tunnelRemotePort,
        long generation,
        CancellationToken ct)
    {
        // Read once at the start, so a recovery credential installed by a later start is not
        // picked up by this workflow.
        ViewerRecoveryCredential? recovery = _viewerRecovery;
        // These flags carry state between passes: resume requests re-authentication,
        // decisionApproved marks a 404 after approval as temporary, and pastSuccessfulAuth marks
        // that the current request came from re-authentication rather than the first login.
        bool resume = false;
        bool decisionApproved = false;
        bool pastSuccessfulAuth = false;
        // Passed to WaitForHostChallengeAsync: null after a failure, false after a handoff from a
        // device-side recovery, and null again after a handoff when the recovery targets the
        // service.
        bool? toService = null;
        // A handoff resets this to zero, so the next attempt starts at once; a failure sets it
        // from the recovery's retry policy.
        int reconnectDelayMs = 0;
        // Stays null on a normal end or cancellation, which FinishOperatorAsync shows as
        // "connection ended".
        string? workflowFailure = null;
        try
        {
            try
            {
                while (IsCurrentOperatorWorkflow(generation, ct))
                {
                    try
                    {
                        if (resume)
                        {
                            // A recovery that the host rejected (Forbidden) ends the workflow; the
                            // return still passes through the outer finally, which ends the
                            // attempt and updates the UI.
                            if (recovery is null || recovery.Forbidden) return;
                            await InvokeOnUiAsync(() =>
                            {
                                _operatorStatus.Text = recovery.ToService
                                    ? UiLanguage.Text("nativeControl.status.reconnectingService")
                                    : UiLanguage.Text("nativeControl.status.reconnectingDevice");
                                return Task.CompletedTask;
                            }).ConfigureAwait(false);
                            // The previous attempt is ended before waiting, so the broker is not
                            // left holding it during the reconnect delay.
                            await EndOperatorAttemptAsync(broker, lease).ConfigureAwait(false);
                            if (reconnectDelayMs > 0)
                                await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                            // The old handshake is disposed and the field cleared before waiting
                            // for a new challenge, so the finally cannot dispose it twice if the
                            // wait throws.
                            handshake?.Dispose();
                            handshake = null;
                            UnattendedAuthenticationChallengeResponse challenge = await broker.WaitForHostChallengeAsync(recovery.Locator, recovery.RootPin, ct, toService).ConfigureAwait(false);
                            RemoteCapability capabilities = UnattendedAccessCrypto.SelectAuthenticationCapabilities(challenge, recovery.Requested);
                            handshake = new ManagedOperatorHandshake(challenge);
                            string password = recovery.Open();
                            // Continuity is requested only without service delegation and only
                            // when both Video and SecureAttention were selected: Video plus
                            // SecureAttention gives true, while Video alone gives false.
                            recovery.ContinuityRequested = !challenge.HasServiceDelegation
                                && (capabilities & (RemoteCapability.Video | RemoteCapability.SecureAttention)) == (RemoteCapability.Video | RemoteCapability.SecureAttention);
                            UnattendedAuthenticationEnvelope envelope = handshake.Encrypt(broker, challenge, recovery.Locator, capabilities, password, recovery.RootPin, recovery.ContinuityRequested);
                            // Mirrors the request in StartOperatorAsync, but with no discovery
                            // proof and with its flags derived only from whether the challenge
                            // carries service delegation.
                            CreateOperatorRequestResponse created = await broker.CreateOperatorRequestAsync(
                                recovery.Locator,
                                CreateFingerprint(),
                                capabilities,
                                null,
                                envelope,
                                ct,
                                !challenge.HasServiceDelegation,
                                capabilities.HasFlag(RemoteCapability.SecureAttention),
                                !challenge.HasServiceDelegation && NativeVideoRuntimeGate.Evaluate().UsesBuiltInJrs5,
                                !challenge.HasServiceDelegation,
                                false,
                                false,
                                false).ConfigureAwait(false);
                            // A re-authenticated request uses the recovery password, so there is
                            // no pending credential left to persist or to remove on rejection.
                            pendingCredential = null;
                            lease = new LeaseCredentials(created.OperatorLeaseId, created.OperatorLeaseToken);
                            requestId = created.RequestId;
                            // Only a service-delegated challenge sets a ceiling; the check after
                            // approval then rejects any decision that exceeds it.
                            maximumCapabilities = challenge.HasServiceDelegation ? capabilities : null;
                            // When the broker sends no lease expiry, the request expiry plus three
                            // minutes is used instead: a request expiring at T renews toward T + 3
                            // minutes.
                            StartOperatorRenewal(
                                broker,
                                lease,
                                created.OperatorLeaseExpiresUtc == default ? created.ExpiresUtc.AddMinutes(3) : created.OperatorLeaseExpiresUtc,
                                ct);
                            recovery.NewAttempt();
                            resume = false;
                            // From here on, rejection no longer deletes the stored credential,
                            // approval does not persist it again, and no automatic tunnel is
                            // started.
                            pastSuccessfulAuth = true;
                        }
                        // TickCount64 is monotonic, so the 120-second acceptance window is not
                        // affected by changes to the wall clock.
                        long requestedAt = Environment.TickCount64;
                        RequestDecision decision;
                        // The decision is polled every 100 ms until the host approves, refuses or
                        // the window closes.
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();
                            decision = await broker.GetOperatorDecisionAsync(lease, requestId, ct).ConfigureAwait(false);
                            // If this workflow was superseded while the call was in flight, a
                            // session already created for it is stopped so that it does not stay
                            // open without a viewer.
                            if (!IsCurrentOperatorWorkflow(generation, ct))
                            {
                                if (decision.SessionId is not null)
                                    await StopLateSessionAsync(broker, lease, decision.SessionId);
                                return;
                            }
                            if (decision.State is RemoteRequestState.Denied or RemoteRequestState.Expired)
                                throw new ViewerConnectionException(decision.State == RemoteRequestState.Expired ? ConnectionFailure.TimedOut : ConnectionFailure.TemporarilyUnavailable);
                            // A rejection forbids further recovery attempts and, on the first
                            // login only, drops the stored password for that host; a failure to
                            // remove it (IOException) does not hide the rejection.
                            if (decision.State == RemoteRequestState.Rejected)
                            {
                                recovery?.Forbid();
                                if (pendingCredential is not null && !pastSuccessfulAuth)
                                    try { _viewerCredentialStore.Remove(pendingCredential.HostLocator); }
                                    catch (IOException) { }
                                throw new ViewerConnectionException(ConnectionFailure.HostRejected);
                            }
                            // An approval counts only once both the session id and the view grant
                            // are present; until then polling continues.
                            if (decision.State == RemoteRequestState.Approved && decision.SessionId is not null && decision.ViewGrant is not null)
                                break;
                            // A host that does not answer within 120,000 ms gives TimedOut, the
                            // same failure as a broker-side Expired.
                            if (Environment.TickCount64 - requestedAt >= 120_000)
                                throw new ViewerConnectionException(ConnectionFailure.TimedOut);
                            await InvokeOnUiAsync(() =>
                            {
                                // The remaining whole seconds, clamped at zero: after 45,500 ms
                                // the display shows (120000 − 45500) / 1000 = 74.
                                _operatorStatus.Text = UiLanguage.Format("nativeControl.status.acceptanceCountdown", Math.Max(0L, (120_000L - (Environment.TickCount64 - requestedAt)) / 1000L));
                                return Task.CompletedTask;
                            });
                            await Task.Delay(100, ct).ConfigureAwait(false);
                        }
                        // From this point a 404 from the broker is treated as
                        // TemporarilyUnavailable instead of being classified normally.
                        decisionApproved = true;
                        // With service delegation, a decision must include Video and no bit
                        // outside the ceiling, and may not include a display switch, Jrs5 video,
                        // or secure attention without its capability. For example, a ceiling of
                        // View|Video with a granted View|Video|Control fails on the Control bit;
                        // the session is stopped before the exception is thrown.
                        if (maximumCapabilities is not null)
                        {
                            RemoteCapability maximum = maximumCapabilities.Value;
                            if ((!decision.Capabilities.HasFlag(RemoteCapability.Video))
                                || (decision.Capabilities & ~maximum) != 0
                                || decision.DisplaySwitch
                                || (decision.SecureAttention && !decision.Capabilities.HasFlag(RemoteCapability.SecureAttention))
                                || decision.Jrs5Video)
                            {
                                await StopLateSessionAsync(broker, lease, decision.SessionId);
                                throw new AuthenticationException("Unsupported service capabilities.");
                            }
                        }
                        // When discovery pinned a certificate, the approved transport must present
                        // the same fingerprint, compared in fixed time; a decision with no direct
                        // transport fails as well.
                        if (_operatorDiscoveredFingerprint is not null
                            && (decision.DirectTransport is null
                                || !SecretValue.FixedTimeEquals(_operatorDiscoveredFingerprint, decision.DirectTransport.HostCertificateFingerprint)))
                        {
                            await StopLateSessionAsync(broker, lease, decision.SessionId);
                            throw new AuthenticationException(UiLanguage.Text("desktop.errorHostKeyMismatch"));
                        }
                        // A copy is taken before pendingCredential is cleared, so the automatic
                        // tunnel below still has the host's credential.
                        SavedViewerCredential? credential = pendingCredential is null
                            ? null
                            : new SavedViewerCredential(pendingCredential.HostLocator, pendingCredential.HostKeyFingerprint, pendingCredential.Password);
                        // Only the first login persists the approved credential.
                        if (!pastSuccessfulAuth)
                            PersistApprovedViewerCredential(pendingCredential);
                        pendingCredential = null;
                        // Set by the callback given to RunViewerAsync; it is the only path that
                        // loops back for re-authentication after a session ends without an
                        // exception.
                        bool handoff = false;
                        try
                        {
                            // A tunnel requires a grant of exactly TcpTunnel; a grant with any
                            // extra or missing bit is refused.
                            if (tunnelListener is not null)
                            {
                                if (decision.Capabilities != RemoteCapability.TcpTunnel)
                                    throw new AuthenticationException(UiLanguage.Text("tunnel.notAuthorized"));
                                await RunOperatorTunnelAsync(
                                    broker,
                                    lease,
                                    decision.SessionId,
                                    decision.ViewGrant,
                                    tunnelListener,
                                    tunnelRemotePort,
                                    generation,
                                    ct,
                                    handshake?.Authentication);
                            }
                            else
                            {
                                // The linked source lets the automatic tunnel be cancelled when
                                // the viewer returns, without cancelling the whole workflow.
                                using var controlLinks = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                // The automatic tunnel runs only on a first login without a
                                // service ceiling, addressed by the recovery locator or else the
                                // typed target.
                                Task automaticTunnel = maximumCapabilities.HasValue || pastSuccessfulAuth
                                    ? Task.CompletedTask
                                    : RunAutomaticTunnelAsync(credential, recovery?.Locator ?? _operatorCode.Text, controlLinks.Token);
                                try
                                {
                                    await RunViewerAsync(
                                        broker,
                                        lease,
                                        decision.SessionId,
                                        decision.ViewGrant,
                                        decision.Capabilities,
                                        decision.DirectTransport,
                                        generation,
                                        ct,
                                        decision.DisplaySwitch,
                                        decision.SecureAttention,
                                        decision.Jrs5Video,
                                        maximumCapabilities.HasValue,
                                        () => handoff = true,
                                        handshake?.Authentication,
                                        decision.SecureDesktopBridge,
                                        decision.ScreenSettings,
                                        decision.Jrs5Resize);
                                }
                                finally
                                {
                                    // Cancelled and awaited before the outer finally stops the
                                    // session, so the tunnel has finished when the session ends.
                                    controlLinks.Cancel();
                                    await automaticTunnel;
                                }
                            }
                        }
                        finally
                        {
                            // The session is stopped on every outcome, including a handoff, before
                            // any reconnect.
                            await StopLateSessionAsync(broker, lease, decision.SessionId);
                        }
                        // The workflow continues only after a handoff, with a recovery credential
                        // that is not forbidden and a workflow that is still current.
                        if (!handoff || recovery is null || recovery.Forbidden || !IsCurrentOperatorWorkflow(generation, ct))
                            return;
                        toService = recovery.ToService ? null : false;
                        resume = true;
                        decisionApproved = false;
                        reconnectDelayMs = 0;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // An unclassified exception gives null here, which leads to a zero delay
                        // and a rethrow.
                        ConnectionFailure? failure = ConnectionFailurePolicy.Classify(ex);
                        if (ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound } && decisionApproved)
                            failure = ConnectionFailure.TemporarilyUnavailable;
                        if (failure == ConnectionFailure.TemporarilyUnavailable)
                        {
                            // A temporary outage is reclassified as lost connectivity when the
                            // recovery has network evidence and is not forbidden.
                            if (recovery?.NetworkEvidence == true && !recovery.Forbidden)
                                failure = ConnectionFailure.ConnectivityLost;
                        }
                        // A zero delay, which also results from having no failure class or no
                        // recovery, ends the loop by rethrowing to the outer handler.
                        reconnectDelayMs = failure.HasValue && recovery is not null
                            ? recovery.RetryDelay(failure.Value, !IsCurrentOperatorWorkflow(generation, ct))
                            : 0;
                        if (reconnectDelayMs == 0)
                            throw;
                        ClientDiagnostics.Event(
                            "viewer",
                            "reauthentication_retry",
                            ("delay_ms", reconnectDelayMs),
                            ("reason", (int)failure!.Value));
                        // Unlike a handoff, a retry passes no service preference (toService null)
                        // to the next challenge wait.
                        resume = true;
                        decisionApproved = false;
                        toService = null;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Only failures that could not be retried reach this handler. A tunnel shows a
                // generic transport message, while a viewer shows the classified description.
                ClientDiagnostics.Exception(
                    "viewer",
                    "workflow_failed",
                    ex,
                    ("generation", generation),
                    ("cancelled", ct.IsCancellationRequested));
                workflowFailure = tunnelListener is null
                    ? DescribeConnectionError(ex)
                    : UiLanguage.Text("tunnel.transportFailed");
            }
        }
        finally
        {
            // Runs on every exit path. A disposed object while ending the attempt is swallowed so
            // that the UI still gets its final update.
            handshake?.Dispose();
            try { await EndOperatorAttemptAsync(broker, lease).ConfigureAwait(false); }
            catch (ObjectDisposedException) { }
            if (IsCurrentOperatorWorkflow(generation, ct)) await InvokeOnUiAsync(() => FinishOperatorAsync(workflowFailure));
        }
    }

    // The operator (viewer) side's state: one workflow at a time, replaced as a whole by StopOperatorAsync.
    private CancellationTokenSource? _operatorCancellation;
    /// <summary>
    /// These hold the current start's broker, workflow task and tunnel listener; StartOperatorAsync
    /// sets them before its first await.
    /// </summary>
    private BrokerApiClient? _operatorBroker;
    private Task? _operatorWorkflow;
    private TcpListener? _operatorTunnelListener;
    private Task? _operatorLeaseRenewal;
    private CancellationTokenSource? _operatorAttemptRenewal;
    /// <summary>
    /// Set only when discovery found a product host at a typed IP, and cleared at each start.
    /// </summary>
    private Uri? _operatorDirectEndpointOverride;
    /// <summary>
    /// The fingerprint that discovery saw; RunOperatorWorkflowAsync requires the approved transport
    /// to match it.
    /// </summary>
    private string? _operatorDiscoveredFingerprint;
    /// <summary>
    /// Replaced by Interlocked.Exchange when a saved password is used, and the previous credential
    /// is disposed at that point.
    /// </summary>
    private ViewerRecoveryCredential? _viewerRecovery;
    private OperatorControlTransmitter? _inputTransmitter;
    private DataSessionController? _operatorDataController;
    private ViewerDisplaySelection? _displaySelection;
    private ViewerSecureAttention? _viewerSecureAttention;
    private ViewerScreenSettings? _viewerScreenSettings;
    private ViewerScreenSettings? _restoredScreenSettings;
    private ServiceViewerPaintSession? _serviceViewerPresentation;
    private Func<bool>? _viewerPeerRevoked;
    private SolvoVex.Desktop.Wpf.ViewerWindow? _wpfViewer;
    private Form? _fullscreenWindow;
    private FocusablePictureBox? _fullscreenViewer;
    private bool _viewerTransition;
    private bool _viewerWindowInternalClose;
    private bool _viewerWindowIsFullscreen;
    private long _lastRemoteFrameTicks;
    private int _copyAvailabilityReported;
    private int _inputQueuedReported;
    private string? _viewerRecordingPath;

    /// <summary>
    /// Starts one operator connection to the host ID typed in: the broker request (authenticated
    /// with the password remembered for that host, else asking the host's user), then the
    /// workflow. With tunnel the session is a TCP tunnel from the local port to the remote port
    /// instead of a viewer.
    /// </summary>
    private async Task StartOperatorAsync(bool tunnel)
    {
        // Only one operator start at a time: a request while one is running is ignored.
        if (_operatorCancellation is not null) return;
        // A typed IPv4 endpoint (viewer only) is discovered first: the product's direct service,
        // or a standard remote-screen server for the compatible viewer.
        Uri? directIp = null;
        // A host ID is accepted for both modes, but a direct IP endpoint only for the viewer, so a
        // tunnel to a typed IP is refused as an invalid target.
        if (!HostLocator.TryNormalize(_operatorCode.Text, out var locator)
            && (tunnel || !ViewerConnectionTarget.TryParseDirectIpEndpoint(_operatorCode.Text, out directIp)))
        {
            _operatorStatus.Text = UiLanguage.Text("savedConnections.invalidTarget");
            return;
        }
        TcpListener? tunnelListener = null;
        if (tunnel)
        {
            // Bound only on loopback at the chosen local port; a bind failure is reported and
            // returns before any operator state is set.
            tunnelListener = new TcpListener(IPAddress.Loopback, (int)_tunnelLocalPort.Value);
            try { tunnelListener.Start(); }
            catch (SocketException exception)
            {
                ClientDiagnostics.Exception("tunnel", "listen_failed", exception);
                _operatorStatus.Text = UiLanguage.Text("tunnel.transportFailed");
                return;
            }
        }
        var cancellation = new CancellationTokenSource();
        var ct = cancellation.Token;
        // The new generation makes every earlier workflow stale in IsCurrentOperatorWorkflow.
        var generation = Interlocked.Increment(ref _operatorWorkflowGeneration);
        var broker = new BrokerApiClient(_brokerUrl, _allowUntrustedLanCertificate);
        // Published before the first await, so a stop request in the meantime can find and cancel
        // this start.
        _operatorCancellation = cancellation;
        _operatorBroker = broker;
        _operatorTunnelListener = tunnelListener;
        _operatorRequest.Enabled = false;
        _operatorStop.Enabled = _operatorStop.Visible = true;
        _operatorStatus.Text = UiLanguage.Text("desktop.transportBuilding");
        ManagedOperatorHandshake? handshake = null;
        try
        {
            string? discoveryProof = null;
            // Cleared on each start, so a previous discovery cannot pin this connection to its
            // endpoint or certificate.
            _operatorDirectEndpointOverride = null;
            _operatorDiscoveredFingerprint = null;
            if (directIp is not null)
            {
                var discovered = await CompatibleIpDiscovery.ResolveAsync(directIp, ct).ConfigureAwait(false);
                // A server that is not a product host is handled entirely by the compatible
                // viewer, and this start returns when that session ends.
                if (!discovered.IsSolvoVex)
                {
                    _operatorWorkflow = RunCompatibleViewerAsync(discovered.Endpoint, generation, ct);
                    await _operatorWorkflow;
                    return;
                }
                // The session then runs over this endpoint only, to the certificate discovery saw,
                // and the proof lets the host's listener recognise the request.
                if (!HostLocator.TryNormalize(discovered.Discovery!.HostLocator, out locator))
                    throw new InvalidDataException(UiLanguage.Text("extended.requiresHost"));
                discoveryProof = discovered.Discovery.Proof;
                _operatorDirectEndpointOverride = discovered.Endpoint;
                _operatorDiscoveredFingerprint = discovered.Fingerprint;
            }
            // A tunnel asks only for TcpTunnel; a viewer asks for view, control, clipboard and
            // file access, which the host's challenge may narrow below.
            var capabilities = tunnel ? RemoteCapability.TcpTunnel
                : RemoteCapability.View | RemoteCapability.Control | RemoteCapability.Clipboard | RemoteCapability.File;
            SavedViewerCredential? saved = null;
            // A store that fails to read or decrypt is logged and treated as having no saved
            // password, so the host's user is asked instead.
            try { saved = tunnel ? null : _viewerCredentialStore.Get(locator); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or CryptographicException)
            {
                ClientDiagnostics.Exception("viewer", "credential_store_rejected", exception);
            }
            UnattendedAuthenticationEnvelope? envelope = null;
            PendingViewerCredential? pending = null;
            RemoteCapability? maximum = null;
            var serviceChallenge = false;
            if (saved is not null)
            {
                // The remembered password authenticates only to the host key it was saved for.
                var challenge = await broker.WaitForHostChallengeAsync(locator, saved.HostKeyFingerprint, ct).ConfigureAwait(false);
                capabilities = UnattendedAccessCrypto.SelectAuthenticationCapabilities(challenge, capabilities);
                handshake = new ManagedOperatorHandshake(challenge);
                serviceChallenge = challenge.HasServiceDelegation;
                envelope = handshake.Encrypt(broker, challenge, locator, capabilities, saved.Password, saved.HostKeyFingerprint, false);
                // The pending credential is persisted on approval or removed on rejection by the
                // workflow.
                pending = new PendingViewerCredential(locator, saved.HostKeyFingerprint, saved.Password, true, true);
                maximum = serviceChallenge ? capabilities : null;
                // The recovery credential keeps the password and pinned host key so that the
                // workflow can re-authenticate without the user.
                Interlocked.Exchange(ref _viewerRecovery,
                    new ViewerRecoveryCredential(locator, saved.HostKeyFingerprint, capabilities, saved.Password))?.Dispose();
            }
            // The discovery proof is null unless a direct IP was discovered. The flags are all
            // false for a tunnel and depend on service delegation for a viewer.
            var created = await broker.CreateOperatorRequestAsync(locator, CreateFingerprint(), capabilities, discoveryProof!, envelope, ct,
                !tunnel && !serviceChallenge, !tunnel && capabilities.HasFlag(RemoteCapability.SecureAttention),
                !tunnel && !serviceChallenge && NativeVideoRuntimeGate.Evaluate().UsesBuiltInJrs5,
                !tunnel && !serviceChallenge, false, !tunnel && !serviceChallenge, false).ConfigureAwait(false);
            var lease = new LeaseCredentials(created.OperatorLeaseId, created.OperatorLeaseToken);
            StartOperatorRenewal(broker, lease,
                created.OperatorLeaseExpiresUtc == default ? created.ExpiresUtc.AddMinutes(3) : created.OperatorLeaseExpiresUtc, ct);
            // The workflow owns the handshake from here and disposes it.
            var workflowHandshake = handshake;
            handshake = null;
            _operatorWorkflow = RunOperatorWorkflowAsync(broker, lease, workflowHandshake, pending, created.RequestId, maximum,
                tunnelListener, (int)_tunnelRemotePort.Value, generation, ct);
            await _operatorWorkflow;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("viewer", "start_failed", exception);
            // A failure before the workflow started is shown only if no newer start has replaced
            // this one.
            if (IsCurrentOperatorWorkflow(generation, ct)) await FinishOperatorAsync(DescribeConnectionError(exception));
        }
        finally { handshake?.Dispose(); }
    }

    /// <summary>
    /// A standard remote-screen (RFB) server at a typed IP endpoint: the compatible viewer, after
    /// the user confirms an unencrypted session and gives the server's credentials
    /// (CompatibleCredentialDialog), until the window or the session ends.
    /// </summary>
    private async Task RunCompatibleViewerAsync(Uri endpoint, long generation, CancellationToken ct)
    {
        string? failure = null;
        try
        {
            var performance = new CompatiblePerformance();
            // IPAddress.Parse takes the URI host as an IPv4 literal, as the endpoint came from
            // parsing a typed IP.
            var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            await tcp.ConnectAsync(IPAddress.Parse(endpoint.Host), endpoint.Port, ct);
            CompatibleRemoteClient client;
            try
            {
                // The credential callback shows the dialog on the UI thread. With confirmOnly an
                // OK returns empty credentials as consent; a cancel, or a token already cancelled,
                // returns null.
                client = await CompatibleRemoteClient.ConnectAsync(tcp.GetStream(), endpoint.Host, true,
                    async (userName, confirmOnly, token) =>
                    {
                        CompatibleCredentials? credentials = null;
                        await InvokeOnUiAsync(() =>
                        {
                            using var dialog = new CompatibleCredentialDialog(userName, confirmOnly, confirmOnly);
                            if (!token.IsCancellationRequested && dialog.ShowDialog(this) == DialogResult.OK)
                                credentials = confirmOnly ? new CompatibleCredentials("", "") : dialog.Credentials;
                            return Task.CompletedTask;
                        });
                        return credentials;
                    }, performance, ct);
            }
            catch { tcp.Dispose(); throw; }
            _compatibleClient = client;
            // A stop that came first found no client to dispose.
            if (!IsCurrentOperatorWorkflow(generation, ct)) { Interlocked.Exchange(ref _compatibleClient, null)?.Dispose(); return; }
            await InvokeOnUiAsync(() =>
            {
                // Closing the window requests a stop of the whole operator workflow.
                var created = new CompatibleViewerWindow(() => _ = RequestOperatorStopAsync(), performance);
                _compatibleWindow = created;
                created.Show(this);
                created.Connected(client.Encrypted, client.UnencryptedLan);
                created.AttachTools(client);
                _operatorStatus.Text = UiLanguage.Text(client.StatusTextKey);
                return Task.CompletedTask;
            });
            var window = _compatibleWindow!;
            // Input is sent concurrently with the frame loop below and awaited after that loop
            // ends.
            var input = window.SendInputAsync(client, ct);
            await client.RunAsync(snapshot =>
            {
                // Each frame becomes a new 32-bit ARGB bitmap filled by copying snapshot.Pixels
                // into the locked bits, e.g. 1920×1080 gives 2,073,600 pixels.
                var bitmap = new Bitmap(snapshot.Width, snapshot.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, snapshot.Width, snapshot.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                System.Runtime.InteropServices.Marshal.Copy(snapshot.Pixels, 0, data.Scan0, snapshot.Pixels.Length);
                bitmap.UnlockBits(data);
                // If the window is already gone the bitmap is disposed here; otherwise it is
                // handed to Present.
                InvokeOnUi(() => { if (window.IsDisposed) bitmap.Dispose(); else window.Present(bitmap); });
            }, ct);
            await input;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("compatible", "session_failed", exception);
            failure = exception is CompatibleAuthenticationException ? exception.Message : DescribeConnectionError(exception);
        }
        // Reports how the session ended only when no newer start has replaced this one; an
        // authentication failure shows the server's own message.
        if (IsCurrentOperatorWorkflow(generation, ct)) await InvokeOnUiAsync(() => FinishOperatorAsync(failure));
    }

    /// <summary>A fingerprint of this viewer (machine and user) the host is shown with the request.</summary>
    private static string CreateFingerprint()
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName)));

    /// <summary>A broker WebSocket route (ws/…): wss for an https broker, ws for http.</summary>
    private Uri ToWebSocketUri(string path) => new UriBuilder(_brokerUrl)
    {
        Scheme = new Uri(_brokerUrl).Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Path = path
    }.Uri;

    /// <summary>
    /// A classified failure gives its localized description; anything else shows the raw exception
    /// message.
    /// </summary>
    private static string DescribeConnectionError(Exception exception)
        => ConnectionFailurePolicy.Classify(exception) is { } failure ? ConnectionMessages.Describe(failure) : exception.Message;

    /// <summary>
    /// Ends the current operator workflow, viewer or tunnel alike, and says how it ended: the
    /// failure, or that it ended normally.
    /// </summary>
    private async Task FinishOperatorAsync(string? failure)
    {
        // Called from the workflows' own final steps, so the stop does not wait for the workflow.
        await StopOperatorAsync(waitForWorkflow: false);
        _operatorRequest.Enabled = true;
        _operatorStatus.Text = failure is null
            ? UiLanguage.Text("desktop.connectionEndedReady")
            : UiLanguage.Text("desktop.sessionEndedReady", failure);
    }

    /// <summary>Runs the action on the UI thread, at once when already there.</summary>
    private void InvokeOnUi(Action action)
    {
        // After the form is disposed, actions are dropped and not run.
        if (IsDisposed) return;
        // From another thread the action is only posted, so the caller does not wait for it to
        // run.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>Runs the step on the UI thread and completes with it.</summary>
    private Task InvokeOnUiAsync(Func<Task> step)
    {
        // On the UI thread the step runs directly. Otherwise it is posted, and the returned task
        // completes with its outcome; RunContinuationsAsynchronously keeps waiting code from
        // resuming inline on the UI thread.
        if (!InvokeRequired) return step();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginInvoke(async () =>
        {
            try { await step(); done.TrySetResult(); }
            catch (Exception exception) { done.TrySetException(exception); }
        });
        return done.Task;
    }

    /// <summary>Mouse input over a viewer control goes to the remote computer; keys come through the message filter.</summary>
    private void AttachViewerInput(PictureBox viewer)
    {
        // Each attach must be matched by the overload below, because attaching twice would deliver
        // every mouse event twice.
        viewer.MouseMove += ViewerMouseMove;
        viewer.MouseDown += ViewerMouseDown;
        viewer.MouseUp += ViewerMouseUp;
        viewer.MouseWheel += ViewerMouseWheel;
    }

    private void DetachViewerInput(PictureBox viewer)
    {
        viewer.MouseMove -= ViewerMouseMove;
        viewer.MouseDown -= ViewerMouseDown;
        viewer.MouseUp -= ViewerMouseUp;
        viewer.MouseWheel -= ViewerMouseWheel;
    }

    /// <summary>Remote input was withdrawn: no viewer forwards input and the keyboard is disarmed.</summary>
    private void DetachViewerInput()
    {
        DetachViewerInput(_viewer);
        // The fullscreen viewer is detached too when it exists, so neither surface forwards input.
        if (_fullscreenViewer is { } fullscreen) DetachViewerInput(fullscreen);
        // Disarming stops keys that the message filter sees from going to the remote computer.
        _viewerKeyboardArmed = false;
    }

    /// <summary>
    /// Focus on any other control of the window, now or added later, disarms the viewer keyboard,
    /// so keys typed there stay local.
    /// </summary>
    private void AttachViewerKeyboardDisarmHandlers(Control root)
    {
        void Attach(Control control)
        {
            // Viewer surfaces are skipped, and so are their children, so focusing a viewer never
            // disarms the keyboard.
            if (control is FocusablePictureBox) return;
            // The recursion covers nested controls, and each level also watches for controls added
            // later.
            control.GotFocus += (_, _) => _viewerKeyboardArmed = false;
            AttachViewerKeyboardDisarmHandlers(control);
        }
        foreach (Control child in root.Controls) Attach(child);
        // Controls added after this call are handled when they arrive, including their
        // descendants.
        root.ControlAdded += (_, e) => { if (e.Control is { } added) Attach(added); };
    }
}
