/*
 * Runs the operator side of one approved remote session, from choosing a transport to tearing down
 * every channel. It first picks a path: a WebRTC session, a managed WAN session, or separate
 * direct view, control and data sockets. It then wraps the view transport in a ViewSocketClient
 * and, depending on capabilities, connects an input transmitter and a data controller, publishing
 * each in a shared form field. Frames flow through a ViewReceiveScope until the view socket
 * closes. The way it ended then decides between a user-session handoff, a session-ended or
 * network-interrupted failure, or an IOException for service sessions. Nested finally blocks
 * unpublish the shared fields, log summaries and dispose what this call created.
 */
using ZenvaNix.Realtime.Video;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Orchestration;
using System.Diagnostics;
using System.Drawing;
using System.Security.Authentication;
using System.Windows.Forms;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>The viewer's channels of one approved session, inside its session authority.</summary>
    private Task RunViewerChannelsAsync(BrokerApiClient broker, LeaseCredentials lease, string sessionId, string grant,
        RemoteCapability capabilities, DirectTransportSession? directTransport, long generation, CancellationToken ct,
        bool displaySwitch, bool secureAttention, bool jrs5Video, bool serviceSession, Action? userSessionHandoff,
        ManagedTransportAuthenticationContext? authentication, bool secureDesktopBridge, SessionAuthority? authority,
        bool screenSettings, bool jrs5Resize)
        => ConnectViewerChannelsAsync(generation, lease, broker, sessionId, grant, directTransport, capabilities,
            serviceSession, secureDesktopBridge, authentication, authority, jrs5Video, displaySwitch, screenSettings,
            jrs5Resize, secureAttention, userSessionHandoff, ct);

    /// <summary>
    /// The generation is compared with _operatorWorkflowGeneration after each long await, so a
    /// superseded workflow stops early. The nested finally blocks still unpublish and dispose
    /// whatever was created up to that point.
    /// </summary>
    private async Task ConnectViewerChannelsAsync(long generation, LeaseCredentials lease,
        BrokerApiClient broker, string sessionId, string grant,
        DirectTransportSession? directTransport, RemoteCapability capabilities,
        bool serviceSession, bool secureDesktopBridge, ManagedTransportAuthenticationContext? authentication,
        SessionAuthority? authority, bool jrs5Video, bool displaySwitch,
        bool screenSettings, bool jrs5Resize, bool secureAttention, Action? userSessionHandoff,
        CancellationToken ct)
    {
        // Checked inside the UI callback before any transport is opened. If the form is disposing,
        // a newer workflow has started or the token is cancelled, the OperationCanceledException
        // aborts before a socket is allocated.
        await InvokeOnUiAsync(() =>
        {
            if (Disposing || IsDisposed
                || _operatorWorkflowGeneration != generation
                || ct.IsCancellationRequested)
                throw new OperationCanceledException();
            return Task.CompletedTask;
        });
        VideoEvaluationProcessSampler? evaluationProcessSampler = null;
        // Resets the input-queued report flag to 0 atomically so this session can report it again.
        Interlocked.Exchange(ref _inputQueuedReported, 0);
        var acceptedHandoff = false;

        // These locals track ownership. Each raw transport is set to null once a wrapper takes it
        // over, so the disposals in the finally blocks touch only transports nobody else owns.
        IDesktopWebSocketTransport? socket = null;
        IDesktopWebSocketTransport? control = null;
        IDesktopWebSocketTransport? data = null;
        OperatorControlTransmitter? transmitter = null;
        DataSessionController? dataController = null;
        ViewerScreenSettings? liveScreenSettings = null;
        ViewerSecureAttention? sasViewer = null;
        ViewerDisplaySelection? displays = null;
        IWebRtcDesktopSession? webRtc = null;
        ManagedWanSession? managedWan = null;
        RoyaltyFreeVideoViewerSession? royaltyFreeVideo = null;

        // WebRTC is attempted only for ordinary sessions. A secure desktop bridge, an
        // authentication context or a service session skips it, and so does Disabled mode.
        if (!secureDesktopBridge && authentication is null && !serviceSession
            && _webRtcMode != WebRtcEvaluationMode.Disabled)
        {
            ClientDiagnostics.Event("webrtc_transport", "attempt_started",
                ("role", "operator"), ("mode", WebRtcEvaluationRuntime.ToLogValue(_webRtcMode)),
                ("cpp_runtime_ready", WebRtcVisualCppRuntime.Ready),
                ("native_runtime_ready", WebRtcEvaluationRuntime.NativeRuntimeReady));
            try
            {
                webRtc = await WebRtcDesktopSessionFactory.ConnectOperatorAsync(
                    _brokerUrl,
                    _allowUntrustedLanCertificate,
                    lease,
                    sessionId,
                    grant,
                    capabilities,
                    _webRtcMode,
                    ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (_webRtcMode == WebRtcEvaluationMode.Auto && !ct.IsCancellationRequested)
            {
                // A WebRTC failure is swallowed only in Auto mode without cancellation; webRtc
                // stays null and the code below falls back to managed or direct transport. In any
                // other enabled mode, or after cancellation, the exception propagates.
                ClientDiagnostics.Warning("webrtc_transport", "fallback",
                    ("role", "operator"), ("reason", ClassifyWebRtcFallback(exception)));
            }
        }

        // A WebRTC session supplies all three transports, and they are taken as they are, whatever
        // the capabilities.
        if (webRtc is not null)
        {
            socket = webRtc.ViewTransport;
            control = webRtc.ControlTransport;
            data = webRtc.DataTransport;
            SetViewerWebRtcTransportStatus(webRtc);
        }
        else if (secureDesktopBridge || authentication is not null || serviceSession
            || (_operatorDirectEndpointOverride is null
                && _managedTransportMode != ManagedWanTransportMode.Off))
        {
            // This path is mandatory for bridge, authenticated and service sessions. For ordinary
            // sessions it is used only when no direct endpoint override is set and managed mode is
            // not Off.
            ClientDiagnostics.Event("managed_transport", "attempt_started", ("role", "operator"));
            // The transport mode is chosen in this order: a bridge gets BridgeTransportMode of the
            // configured mode; otherwise an endpoint override gives DirectOnly; otherwise a
            // service session gives SecureServiceCombined; otherwise the configured mode is used.
            // For example, a service session with an override set gets DirectOnly, because the
            // override is tested first.
            managedWan = await ManagedWanSessionFactory.ConnectOperatorAsync(
                broker,
                lease,
                sessionId,
                grant,
                capabilities,
                ct,
                secureDesktopBridge ? BridgeTransportMode(_managedTransportMode)
                    : _operatorDirectEndpointOverride is not null ? ManagedWanTransportMode.DirectOnly
                    : serviceSession ? ManagedWanTransportMode.SecureServiceCombined
                    : _managedTransportMode,
                _allowUntrustedLanCertificate,
                authentication).ConfigureAwait(false);
            // For bridge, authenticated and service sessions a null managed session is fatal. For
            // an ordinary managed attempt, null falls through to the direct sockets below.
            if ((secureDesktopBridge || authentication is not null || serviceSession) && managedWan is null)
                throw new AuthenticationException(
                    "The service requires its authenticated reliable view channel.");
            // When managedWan is null the event is "fallback" and its mode field still reads
            // "direct".
            ClientDiagnostics.Event("managed_transport",
                managedWan is null ? "fallback" : "path_selected",
                ("role", "operator"),
                ("mode", managedWan?.IsRelay == true ? "relay" : "direct"));
        }

        if (managedWan is not null)
        {
            // The view transport is always taken. Control is taken only with RemoteInput, and data
            // only with FileTransfer or Clipboard. An untaken channel stays null, so its wrapper
            // later opens its own connection by URI.
            socket = managedWan.ViewTransport;
            control = capabilities.HasFlag(RemoteCapability.RemoteInput)
                ? managedWan.ControlTransport : null;
            data = (capabilities &
                (RemoteCapability.FileTransfer | RemoteCapability.Clipboard)) != 0
                ? managedWan.DataTransport : null;
            SetViewerManagedTransportStatus(managedWan);
        }
        else if (webRtc is null)
        {
            // The three direct channels connect concurrently. A channel the capabilities don't
            // need is replaced by an already-completed null task, so WhenAll always waits on three
            // tasks.
            var viewTask = TryConnectDirectOperatorChannelAsync(
                directTransport, sessionId, DirectChannelKind.View, ct);
            var controlTask = capabilities.HasFlag(RemoteCapability.RemoteInput)
                ? TryConnectDirectOperatorChannelAsync(directTransport, sessionId, DirectChannelKind.Control, ct)
                : Task.FromResult<IDesktopWebSocketTransport?>(null);
            var dataTask = (capabilities &
                (RemoteCapability.FileTransfer | RemoteCapability.Clipboard)) != 0
                ? TryConnectDirectOperatorChannelAsync(directTransport, sessionId, DirectChannelKind.Data, ct)
                : Task.FromResult<IDesktopWebSocketTransport?>(null);
            // If any connection throws, the ones that did connect are disposed before the
            // exception is rethrown, so no opened socket outlives the failure.
            try { await Task.WhenAll(viewTask, controlTask, dataTask).ConfigureAwait(false); }
            catch
            {
                DisposeSuccessfulSelection(viewTask);
                DisposeSuccessfulSelection(controlTask);
                DisposeSuccessfulSelection(dataTask);
                throw;
            }
            // All three tasks have already completed here, so these awaits only unwrap results;
            // each may be null when that channel could not connect directly.
            socket = await viewTask.ConfigureAwait(false);
            control = await controlTask.ConfigureAwait(false);
            data = await dataTask.ConfigureAwait(false);
            // Channels that were not requested are reported as null rather than false, so the
            // status can tell "not needed" apart from "failed".
            SetViewerTransportStatus(
                socket is not null,
                capabilities.HasFlag(RemoteCapability.RemoteInput) ? control is not null : null,
                (capabilities & (RemoteCapability.FileTransfer | RemoteCapability.Clipboard)) != 0
                    ? data is not null : null);
        }

        try
        {
            // The broker commit happens only on the pure direct path with a connected view socket.
            // If it fails, all three raw transports are disposed here, because no wrapper owns
            // them yet and the later finally blocks are not reached.
            if (webRtc is null && managedWan is null && socket is not null)
                await broker.CommitDirectAsync(
                    lease, sessionId, grant, directTransport!.SessionToken, ct);
        }
        catch
        {
            socket?.Dispose();
            control?.Dispose();
            data?.Dispose();
            throw;
        }
        // Without a transport the client opens its own connection, honouring the
        // untrusted-LAN-certificate setting. Setting socket to null next hands ownership to
        // viewer, which the outermost finally disposes.
        var viewer = socket is null ? new ViewSocketClient(_allowUntrustedLanCertificate) : new ViewSocketClient(socket);
        try
        {
            socket = null;
            try
            {
                // This deferred check is read in the finally below. It is true only when the peer
                // closed with authentication or the network dropped, and the remote exception is
                // classified as a revocation.
                _viewerPeerRevoked = () =>
                    ((viewer.AuthenticatedPeerClose || viewer.NetworkInterrupted)
                        && ClientClosePeerRevoked(viewer.RemoteException));
                ClientDiagnostics.Event("viewer", "view_connect_start",
                    ("generation", generation));
                await viewer.ConnectAsync(
                    ToWebSocketUri($"ws/view/operator/{sessionId}"), lease, grant, ct);
                ClientDiagnostics.Event("viewer", "view_connected",
                    ("generation", generation));
                var videoRuntimeGate = NativeVideoRuntimeGate.Evaluate();
                // The royalty-free video viewer is created only when the native runtime gate
                // allows offering it for jrs5Video. Frames are capped at 8192 by 8192, and
                // outgoing packets go through viewer.SendFrameAsync. Creation may still return
                // null.
                royaltyFreeVideo = videoRuntimeGate.CanOfferToPeer(jrs5Video)
                    ? await WindowsVideoViewerFactory.TryCreateProductAsync(
                        NativeVideoRuntimeGate.Evaluate(), null,
                        new VideoDimensions(8192, 8192),
                        (packet, token) => new ValueTask(viewer.SendFrameAsync(packet, token)), ct)
                        .ConfigureAwait(false) : null;
                try
                {
                    // Returning here still runs every enclosing finally, so royaltyFreeVideo and
                    // the viewer get disposed.
                    if (!IsCurrentOperatorWorkflow(generation, ct))
                        return;
                    if (royaltyFreeVideo is not null) royaltyFreeVideo.AllowResize = jrs5Resize;
                    // Screen settings are published in _viewerScreenSettings for the form. The
                    // compare-exchange at the end clears that field only if it still holds this
                    // instance, so a newer session's value survives.
                    liveScreenSettings = screenSettings
                        ? new ViewerScreenSettings(viewer.SendFrameAsync, ct) : null;
                    _viewerScreenSettings = liveScreenSettings;
                    transmitter = null;
                    dataController = null;
                    displays = null;
                    try
                    {
                        // The transmitter wraps the control transport when one exists and
                        // otherwise connects by URI. Setting control to null right after makes the
                        // transmitter its sole owner.
                        if (capabilities.HasFlag(RemoteCapability.RemoteInput))
                        {
                            transmitter = control is null ? new OperatorControlTransmitter(_allowUntrustedLanCertificate)
                                : new OperatorControlTransmitter(new ControlSocketClient(control));
                            control = null;
                            await transmitter.ConnectAsync(
                                ToWebSocketUri($"ws/control/operator/{sessionId}"), lease, ct);
                            ClientDiagnostics.Event("viewer", "control_connected",
                                ("generation", generation));
                            if (!IsCurrentOperatorWorkflow(generation, ct)) return;
                            // Only one input transmitter may be published at a time; a second
                            // session finds the field occupied and throws. The finally still
                            // disposes this transmitter, and its compare-exchange leaves the other
                            // session's field untouched.
                            if (Interlocked.CompareExchange(ref _inputTransmitter, transmitter, null) is not null)
                                throw new InvalidOperationException("Eine Eingabesitzung ist bereits aktiv.");
                            if (!IsCurrentOperatorWorkflow(generation, ct)) return;
                        }
                        if ((capabilities & (RemoteCapability.FileTransfer | RemoteCapability.Clipboard)) != 0)
                        {
                            // The waiting text is shown before the data socket connects, which may
                            // take a while.
                            await InvokeOnUiAsync(() =>
                            {
                                _operatorStatus.Text = UiLanguage.Text("sessionTools.waiting");
                                return Task.CompletedTask;
                            });
                            if (!IsCurrentOperatorWorkflow(generation, ct)) return;
                            // As with control, the data transport is handed to the socket client
                            // and the local is cleared so the finally does not dispose it twice.
                            var dataSocket = data is null ? new DataSocketClient(_allowUntrustedLanCertificate) : new DataSocketClient(data);
                            data = null;
                            dataController = new DataSessionController(
                                _operatorTools, _fileManager, dataSocket, null, ApplyRemoteViewerClipboardAsync, false);
                            // The data controller treats presentation as ready once the viewer
                            // picture box has an image.
                            dataController.PresentationReady = () => _viewer.Image is not null;
                            AttachFileClipboard(dataController, trusted: true);
                            var dataPeer = authentication?.TrustedHostFingerprint;
                            // A trusted download peer is pinned only when the authentication
                            // context supplies a host fingerprint and untrusted LAN certificates
                            // are not allowed.
                            if (dataPeer is not null && !_allowUntrustedLanCertificate)
                                dataController.SetTrustedDownloadPeer(_brokerUrl, dataPeer);
                            dataController.RemoteHostToolsAvailable += HandleRemoteHostToolsAvailable;
                            await dataController.ConnectAsync(
                                ToWebSocketUri($"ws/data/operator/{sessionId}"), lease, capabilities, ct);
                            ClientDiagnostics.Event("viewer", "data_connected",
                                ("generation", generation));
                            if (!IsCurrentOperatorWorkflow(generation, ct)) return;
                            // Same single-instance rule as the input transmitter, with the same
                            // compare-exchange release in the finally.
                            if (Interlocked.CompareExchange(
                                ref _operatorDataController, dataController, null) is not null)
                                throw new InvalidOperationException("Eine Datensitzung ist bereits aktiv.");
                            if (!IsCurrentOperatorWorkflow(generation, ct)) return;
                        }
                        // Presentation metrics come from the royalty-free pipeline when it exists,
                        // otherwise from a new recorder sized 2048.
                        _performance.Reset(); _rfvPresentationMetrics = royaltyFreeVideo?.PipelineMetrics
                            ?? new VideoMetricsRecorder(2048);
                        _clickDiagnostics.End(System.Diagnostics.Stopwatch.GetTimestamp());
                        using var viewerLatencyDiagnostics = new PipelineLatencyDiagnostics(
                            "viewer_jrs4", "ui_queue", "parse", "compose");
                        using var providerLatencyDiagnostics = new PipelineLatencyDiagnostics(
                            "viewer_provider", "decode", "ui_queue", "present");
                        evaluationProcessSampler = VideoEvaluationRuntime.Enabled
                            ? new VideoEvaluationProcessSampler() : null;
                        // Linked to ct, so cancelling ct ends receiving, while the service paint
                        // session can cancel receiving through this source without cancelling ct.
                        using var receiveLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var firstFrameReceived = false;
                        // Service painting, which confirms presentation back to the host, exists
                        // only for service and bridge sessions.
                        var servicePaint = serviceSession || secureDesktopBridge
                            ? new ServiceViewerPaintSession(this, transmitter,
                                viewer.SendFrameAsync, receiveLifetime.Token)
                            : null;
                        try
                        {
                            _serviceViewerPresentation = servicePaint;
                            var protocol = new ViewerProtocolSession(royaltyFreeVideo, null);
                            // The display selector reads the last frame time atomically. Its reset
                            // callback sets firstFrameReceived back to false and returns the old
                            // value, so after a display switch the next frame is treated as first
                            // again.
                            displays = displaySwitch
                                ? new ViewerDisplaySelection(viewer.SendFrameAsync,
                                () => Interlocked.Read(ref _lastRemoteFrameTicks),
                                () => Interlocked.Exchange(ref firstFrameReceived, false),
                                ct) : null;
                            _displaySelection = displays;
                            sasViewer = secureAttention
                            // The request goes out on the control channel (through the service paint
                            // session when there is one), which holds other input until the host has
                            // shown the secure desktop (as Form1.Session's ViewReceiveScope does).
                            ? new ViewerSecureAttention(
                                request => servicePaint?.RequestSecureAttention(request) ?? _inputTransmitter?.RequestSecureAttention(request) == true,
                                () => { if (servicePaint is null) _inputTransmitter?.ResumeAfterDisplaySwitch(); else servicePaint.SecureAttentionReady(); },
                                ct, serviceSession || secureDesktopBridge) : null;
                            // Links secure attention into the service paint session so both sides
                            // see the same instance.
                            if (servicePaint is not null) servicePaint.SecureAttention = sasViewer;
                            _viewerSecureAttention = sasViewer;
                            var authorityControlRevoked = 0;
                            // Guards controller revocation so it runs at most once, even if the
                            // authority applies capabilities several times.
                            var authorityDataRevoked = 0;
                            if (authority is not null)
                            {
                                // Example: allowed = View | RemoteInput | Clipboard keeps input
                                // and the UI tools. Because FileTransfer is missing, the data
                                // controller is still revoked once. allowed = View alone also
                                // detaches input, secure attention, displays, screen settings and
                                // the file clipboard.
                                authority.ApplyCapabilitiesAsync = async allowed =>
                                {
                                    await InvokeOnUiAsync(() =>
                                    {
                                        if ((allowed & RemoteCapability.RemoteInput) == 0)
                                            DetachViewerInput();
                                        if (allowed == RemoteCapability.View)
                                        {
                                            sasViewer?.SetEnabled(false);
                                            displays?.Detach();
                                            liveScreenSettings?.Detach();
                                            DetachFileClipboard();
                                        }
                                        return Task.CompletedTask;
                                    }).ConfigureAwait(false);

                                    // Captured after the UI step, so it is the controller created
                                    // above, or null when no data channel was requested.
                                    var controller = dataController;
                                    if ((allowed & (RemoteCapability.FileTransfer | RemoteCapability.Clipboard))
                                        == (RemoteCapability.FileTransfer | RemoteCapability.Clipboard))
                                        return;
                                    if (Interlocked.Exchange(ref authorityDataRevoked, 1) != 0) return;
                                    if (controller is not null)
                                        await controller.RevokeAuthorityAsync().ConfigureAwait(false);
                                };
                                // Applies the current capabilities once at start, so the channels
                                // match the authority before the first frame arrives.
                                await authority.ApplyCapabilitiesAsync(authority.Capabilities).ConfigureAwait(false);
                            }

                            // The first WAN viewer diagnostic is due 5000 ms from now; the receive
                            // scope receives this deadline.
                            var nextWanViewerDiagnosticAt = Environment.TickCount64 + 5000;
                            try
                            {
                                // Each packet goes through Form1.Session's receive scope, which
                                // decodes it and presents screens, video, display and secure-
                                // attention packets on the UI thread.
                                var receiver = new ViewReceiveScope
                                {
                                    servicePaint = servicePaint, sasViewer = sasViewer!, protocol = protocol,
                                    providerLatencyDiagnostics = providerLatencyDiagnostics,
                                    viewerLatencyDiagnostics = viewerLatencyDiagnostics,
                                    receiveLifetime = receiveLifetime,
                                    nextWanViewerDiagnosticAt = nextWanViewerDiagnosticAt,
                                    channels = new ViewChannelScope
                                    {
                                        dataController = dataController!, transmitter = transmitter!,
                                        liveScreenSettings = liveScreenSettings!, displays = displays!,
                                        royaltyFreeVideo = royaltyFreeVideo!,
                                        transport = new ViewTransportScope
                                        {
                                            managedWan = managedWan, socket = viewer, webRtc = webRtc,
                                            start = new ViewStartScope
                                            {
                                                form = this, generation = generation, ct = ct,
                                                capabilities = capabilities, serviceSession = serviceSession,
                                                secureDesktopBridge = secureDesktopBridge, jrs5Video = jrs5Video
                                            }
                                        }
                                    }
                                };
                                await viewer.ReceiveFramesAsync(async frame =>
                                {
                                    // The presented-frame count before and after ReceiveAsync
                                    // tells a frame from a control packet, and the bookkeeping
                                    // below runs only for frames.
                                    var presented = receiver.presentedFrames;
                                    await receiver.ReceiveAsync(frame).ConfigureAwait(false);
                                    // What follows is for frames only, not for control packets.
                                    if (receiver.presentedFrames == presented) return;
                                    // Stored atomically because the display selector reads it from
                                    // another context.
                                    Interlocked.Exchange(ref _lastRemoteFrameTicks, Stopwatch.GetTimestamp());
                                    // With lifecycle capture, the first frame goes to the display
                                    // selector. That also sets firstFrameReceived, so the block
                                    // below is skipped for that frame and no service first-frame
                                    // report or copy-availability reset happens.
                                    if (displays?.LifecycleCapture == true && !firstFrameReceived)
                                    { firstFrameReceived = true; displays.OnFirstFrame(); }
                                    if (!firstFrameReceived)
                                    {
                                        firstFrameReceived = true;
                                        servicePaint?.ReportFirstFrame();
                                        Interlocked.Exchange(ref _copyAvailabilityReported, 0);
                                    }
                                }, servicePaint?.Token ?? receiveLifetime.Token);
                                // A peer close with authentication forbids automatic recovery
                                // unless the service paint session asked for a handoff.
                                if (viewer.AuthenticatedPeerClose
                                    && servicePaint?.HandoffRequested != true)
                                    _viewerRecovery?.Forbid();
                                // A service viewer must have presented at least once or asked for
                                // a handoff, and must not have failed. Otherwise the end counts as
                                // an I/O failure carrying the service failure as inner exception.
                                if (servicePaint is not null
                                    && ((!servicePaint.HasPresented && !servicePaint.HandoffRequested)
                                        || servicePaint.Failure is not null))
                                    throw new IOException("Service viewer ended before a confirmed presentation.",
                                        servicePaint.Failure);
                                // A requested handoff takes priority over recovery. A plain end
                                // that is neither an authenticated close nor a network
                                // interruption returns normally.
                                if (servicePaint?.HandoffRequested == true && !ct.IsCancellationRequested)
                                    userSessionHandoff?.Invoke();
                                else if (!ct.IsCancellationRequested && _viewerRecovery is not null)
                                {
                                    if (viewer.AuthenticatedPeerClose)
                                    {
                                        _viewerRecovery.Forbid();
                                        throw new ViewerConnectionException(
                                            ConnectionFailure.SessionEnded);
                                    }
                                    // Marks network evidence so recovery can treat the loss as a
                                    // dropped connection rather than an ended session.
                                    if (viewer.NetworkInterrupted)
                                    {
                                        _viewerRecovery.NetworkEvidence = true;
                                        throw new ViewerConnectionException(
                                            ConnectionFailure.NetworkInterrupted);
                                    }
                                }
                            }
                            catch (OperationCanceledException) when (
                                servicePaint?.HandoffRequested == true
                                && servicePaint.Failure is null && !ct.IsCancellationRequested)
                            { userSessionHandoff?.Invoke(); }
                            catch (Exception) when (!ct.IsCancellationRequested
                                && viewer.NetworkInterrupted && _viewerRecovery is not null)
                            {
                                // The catch filters are tried in order. A cancellation from a
                                // clean handoff is handled first. Any other exception during a
                                // network interruption then becomes a NetworkInterrupted failure
                                // with network evidence recorded.
                                _viewerRecovery.NetworkEvidence = true;
                                throw new ViewerConnectionException(
                                            ConnectionFailure.NetworkInterrupted);
                            }
                            catch (OperationCanceledException) when (servicePaint?.Failure is not null)
                            {
                                // A cancellation caused by a service paint failure becomes an
                                // IOException carrying that failure.
                                throw new IOException("Service presentation acknowledgement failed.",
                                    servicePaint.Failure);
                            }
                        }
                        finally
                        {
                            // The service paint session is disposed before the shared fields are
                            // cleared and the channels torn down.
                            if (servicePaint is not null) await servicePaint.DisposeAsync();
                        }
                    }
                    finally
                    {
                        // Each compare-exchange clears a field only while it still holds this
                        // session's instance.
                        Interlocked.CompareExchange(ref _viewerScreenSettings, null, liveScreenSettings);
                        Interlocked.CompareExchange(ref _displaySelection, null, displays);
                        _viewerSecureAttention = null;
                        // The WAN summary is logged when the view path was not direct, and the
                        // WebRTC summary when the transport mode starts with "webrtc-". A relayed
                        // WebRTC session logs both.
                        if (!_viewerViewDirect)
                        {
                            var summary = _performance.Snapshot();
                            ClientDiagnostics.Event("wan_adaptive", "viewer_session_summary",
                                ("display_fps", Math.Round(summary.FramesPerSecond, 2)),
                                ("mbit_s", Math.Round(summary.MegabitsPerSecond, 3)),
                                ("transport_above_best_ms", summary.TransportAboveBestMilliseconds),
                                ("ui_queue_p95_ms", Math.Round(summary.UiQueueP95Milliseconds, 1)),
                                ("parse_p95_ms", Math.Round(summary.ParseP95Milliseconds, 1)),
                                ("compose_p95_ms", Math.Round(summary.ComposeP95Milliseconds, 1)),
                                ("input_response_ms", summary.LastInputResponseMilliseconds ?? -1L));
                        }
                        if (_viewerTransportMode.StartsWith("webrtc-", StringComparison.Ordinal))
                        {
                            var summary = _performance.Snapshot();
                            ClientDiagnostics.Event("webrtc_transport", "viewer_session_summary",
                                ("mode", _viewerViewDirect ? "direct" : "relay"),
                                ("display_fps", Math.Round(summary.FramesPerSecond, 2)),
                                ("mbit_s", Math.Round(summary.MegabitsPerSecond, 3)),
                                ("transport_above_best_ms", summary.TransportAboveBestMilliseconds),
                                ("ui_queue_p95_ms", Math.Round(summary.UiQueueP95Milliseconds, 1)),
                                ("parse_p95_ms", Math.Round(summary.ParseP95Milliseconds, 1)),
                                ("compose_p95_ms", Math.Round(summary.ComposeP95Milliseconds, 1)),
                                ("input_response_ms", summary.LastInputResponseMilliseconds ?? -1L));
                        }

                        if (evaluationProcessSampler is not null)
                        {
                            try
                            {
                                // In Jrs5 evaluation mode with a royalty-free viewer, that
                                // pipeline's metrics are reported; otherwise the form's
                                // performance snapshot is.
                                var present = VideoEvaluationRuntime.Current == VideoEvaluationMode.Jrs5
                                    && royaltyFreeVideo is not null
                                    ? royaltyFreeVideo.MetricsSnapshot
                                    : _performance.EvaluationSnapshot();
                                var imageSize = _viewer.Image?.Size ?? Size.Empty;
                                // The final argument is true for every mode other than Jrs5. In
                                // Jrs5 mode it is true only when the royalty-free viewer reports a
                                // successful evaluation. Save may return null, in which case no
                                // comparison is shown.
                                var comparison = VideoEvaluationLog.Save(
                                    "viewer", VideoEvaluationRuntime.Current, present,
                                    evaluationProcessSampler, imageSize.Width, imageSize.Height,
                                    _viewerTransportMode,
                                    VideoEvaluationRuntime.Current != VideoEvaluationMode.Jrs5
                                    || royaltyFreeVideo?.EvaluationSucceeded == true);
                                ClientDiagnostics.Event("video_evaluation", "viewer_report_saved",
                                    ("mode", VideoEvaluationRuntime.Current),
                                    ("comparison", comparison is not null));
                                // The status text is posted through BeginInvoke and only while the
                                // window handle exists and the form is not disposed.
                                if (comparison is not null && IsHandleCreated && !IsDisposed)
                                    BeginInvoke(() =>
                                    {
                                        _operatorStatus.Text = comparison.ToDisplayText();
                                    });
                            }
                            catch (Exception exception)
                            {
                                // Report failures are logged rather than thrown, so teardown of
                                // the transmitter and controller below still runs.
                                ClientDiagnostics.Exception("video_evaluation", "viewer_report_failed", exception);
                            }
                        }
                        if (transmitter is not null)
                        {
                            // Unpublished before disposal, so the form does not keep using a
                            // transmitter that is being disposed.
                            Interlocked.CompareExchange(ref _inputTransmitter, null, transmitter);
                            await transmitter.DisposeAsync();
                        }
                        if (dataController is not null)
                        {
                            Interlocked.CompareExchange(ref _operatorDataController, null, dataController);
                            await dataController.DisposeAsync();
                        }
                    }
                }
                finally
                {
                    // The video viewer is disposed after the transmitter and data controller,
                    // because its packets travel over the view socket, which is disposed last.
                    if (royaltyFreeVideo is not null) await royaltyFreeVideo.DisposeAsync();
                }
            }
            finally
            {
                // Recovery is forbidden when the deferred peer-revocation check holds and no
                // handoff was accepted. The check is then cleared so a later session does not read
                // this viewer.
                if (!acceptedHandoff && (_viewerPeerRevoked?.Invoke() ?? false))
                    _viewerRecovery?.Forbid();
                _viewerPeerRevoked = null;
                // Control and data are non-null here only if no wrapper ever took them.
                control?.Dispose();
                data?.Dispose();
                // Disposal errors from WebRTC and managed WAN are swallowed, so the viewer
                // disposal in the outer finally always runs.
                if (webRtc is not null)
                    try { await webRtc.DisposeAsync().ConfigureAwait(false); }
                    catch { }
                if (managedWan is not null)
                    try { await managedWan.DisposeAsync().ConfigureAwait(false); }
                    catch { }
            }
        }
        finally
        {
            // The view socket client is disposed last, on every path that got past its creation.
            await viewer.DisposeAsync();
        }
    }
}
