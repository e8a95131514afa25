/*
 * Runs the host side of a remote session. RunHostSessionChannelsAsync picks a transport: WebRTC
 * first when allowed, then a managed WAN session, otherwise each channel waits for a direct
 * channel or opens its own socket. It then starts the view, control and data tasks and tears them
 * all down together when the view ends or a replacement is requested. RunCaptureAsync connects the
 * view socket, builds the capture source chain and hands off to the frame pipeline.
 * RunInputReceiverAsync applies control messages. RevokeControlAsync and RevokeDataAsync cut
 * channels locally before telling the broker, using the workflow generation so stale results never
 * overwrite the status text.
 */
using System.Diagnostics;
using System.IO;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using Microsoft.Win32;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Returns only after every channel task it started has ended. The capability flags decide
    /// which tasks run, and the boolean switches choose the transport and optional features. A
    /// failed authenticated or quick-support transport throws before any channel starts.
    /// </summary>
    private async Task RunHostSessionChannelsAsync(Screen screen, string sessionId, RemoteCapability capabilities,
        CancellationToken ct, bool displaySwitch = false, bool secureAttention = false, bool jrs5Video = false,
        ManagedTransportAuthenticationContext? authentication = null,
        bool secureDesktopBridge = false,
        SessionAuthority? authority = null,
        bool continuity = false,
        bool textInput = false,
        bool screenSettings = false,
        bool jrs5Resize = false)
    {
        ClientDiagnostics.Event("host", "channels_starting", ("control", capabilities.HasFlag(RemoteCapability.Control)), ("data", (capabilities & (RemoteCapability.FileTransfer | RemoteCapability.Chat)) != 0));
        // A linked source lets this method stop its own children when the view ends or a
        // replacement arrives, without cancelling the caller's token, while the caller's
        // cancellation still reaches them.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await using var mediaCapture = new SessionMediaCaptureController();
        IWebRtcDesktopSession? webRtc = null;
        // WebRTC is tried only when there is no bridge, no authentication context, the mode is not
        // Disabled and a lease exists.
        if (!secureDesktopBridge && authentication is null &&
            _webRtcMode != WebRtcEvaluationMode.Disabled && _hostLease is not null)
        {
            ClientDiagnostics.Event(
                "webrtc_transport",
                "attempt_started",
                ("role", "host"),
                ("mode", WebRtcEvaluationRuntime.ToLogValue(_webRtcMode)),
                ("cpp_runtime_ready", WebRtcVisualCppRuntime.Ready),
                ("native_runtime_ready", WebRtcEvaluationRuntime.NativeRuntimeReady));
            try
            {
                webRtc = await WebRtcDesktopSessionFactory.ConnectHostAsync(
                    _brokerUrl,
                    _allowUntrustedLanCertificate,
                    _hostLease,
                    sessionId,
                    capabilities,
                    _webRtcMode,
                    linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (_webRtcMode == WebRtcEvaluationMode.Auto && !ct.IsCancellationRequested)
            {
                // In Auto mode a failure is only logged and the managed or direct path is tried
                // next. In any other mode, or once the caller has cancelled, the exception leaves
                // the method.
                ClientDiagnostics.Warning(
                    "webrtc_transport",
                    "fallback",
                    ("role", "host"),
                    ("reason", ClassifyWebRtcFallback(ex)));
            }
        }
        ManagedWanSession? managedWan = null;
        // The managed session is used only when WebRTC was not obtained and the bridge, an
        // authentication context or a non-DirectPreferred mode calls for it; it also needs a
        // broker and a lease. Example: DirectPreferred with neither bridge nor authentication
        // skips this block, and the channels later wait for a direct host channel.
        if (webRtc is null &&
            (secureDesktopBridge || authentication is not null ||
             _managedTransportMode != ManagedWanTransportMode.DirectPreferred) &&
            _hostBroker is not null && _hostLease is not null)
        {
            ClientDiagnostics.Event("managed_transport", "attempt_started", ("role", "host"));
            managedWan = await SolvoVex.Client.Core.ManagedWanSessionFactory.ConnectHostAsync(
                _hostBroker,
                _hostLease,
                sessionId,
                capabilities,
                linked.Token,
                secureDesktopBridge ? BridgeTransportMode(_managedTransportMode) : _managedTransportMode,
                _allowUntrustedLanCertificate,
                authentication).ConfigureAwait(false);
            // Bridge and authenticated sessions never continue without a managed session; they end
            // here with an exception.
            if ((secureDesktopBridge || authentication is not null) && managedWan is null)
            {
                throw new System.Security.Authentication.AuthenticationException(
                    "Authenticated transport unavailable.");
            }
            // When the result is null the mode logs as "direct", because IsRelay is not true.
            ClientDiagnostics.Event(
                "managed_transport",
                managedWan is null ? "fallback" : "path_selected",
                ("role", "host"),
                ("mode", managedWan?.IsRelay == true ? "relay" : "direct"));
        }
        // Both declarations come before the quick-support check, so a WebRTC session opened
        // earlier is still disposed if that check throws; null values are simply skipped at
        // disposal.
        await using var managedLifetime = managedWan;
        await using var webRtcLifetime = webRtc;
        if (QuickSupportRuntime.Enabled && managedWan is null) throw new InvalidOperationException("Der verschlüsselte Schnellhilfe-Kanal ist nicht verfügbar.");
        // The screen may be replaced by the one SelectCaptureScreen returns, computed through
        // OnProcessThreadAsync, before any channel uses it.
        try { screen = await OnProcessThreadAsync(() => Task.FromResult(SelectCaptureScreen(screen)), linked.Token); }
        catch { throw; }
        // Publishing these lets RevokeControlAsync and RevokeDataAsync reach the live sessions;
        // the finally block clears them only if they still point at this session's objects.
        if (webRtc is not null) Interlocked.Exchange(ref _activeHostWebRtcSession, webRtc);
        if (managedWan is not null) Interlocked.Exchange(ref _activeHostManagedWanSession, managedWan);
        // For each channel the managed session wins over WebRTC. When both are null, each channel
        // task resolves its own connection.
        IDesktopWebSocketTransport? selectedView =
            managedWan?.ViewTransport ?? webRtc?.ViewTransport;
        IDesktopWebSocketTransport? selectedControl =
            managedWan?.ControlTransport ?? webRtc?.ControlTransport;
        IDesktopWebSocketTransport? selectedData =
            managedWan?.DataTransport ?? webRtc?.DataTransport;
        // Example: a managed relay gives "managed-relay"; with no managed and no WebRTC session
        // the mode is null.
        string? selectedTransportMode = managedWan is not null
            ? managedWan.IsRelay ? "managed-relay" : "managed-direct"
            : webRtc is null ? null : webRtc.IsRelay ? "webrtc-relay" : "webrtc-direct";
        // A secure attention session exists only when it was requested and Control is granted.
        var sas = secureAttention && capabilities.HasFlag(RemoteCapability.Control)
            ? new HostSecureAttentionSession(linked.Token) : null;
        try
        {
            _hostSecureAttention = sas;
            // The first argument is true for bridge sessions, or when quick support is off and the
            // security screen can be opened.
            if (sas is not null) await sas.InitializeAsync(
                secureDesktopBridge || (!QuickSupportRuntime.Enabled && WindowsDesktopThreadContext.CanOpenSecurityScreen()),
                () => !IsDisposed && !Disposing && IsHandleCreated && InvokeRequired);
            // The display session is disposed when this block exits, which is after the inner
            // finally has awaited every channel task, so no task still uses it.
            using var displays = displaySwitch ? new HostDisplaySession(screen, CreateDisplayInputSink) : null;
            await using var bridge = secureDesktopBridge ? new DotNetHostBridgeSession(
                await DotNetDesktopBridgeClient.ConnectAsync(1, capabilities.HasFlag(RemoteCapability.Control), linked.Token),
                sas, capabilities.HasFlag(RemoteCapability.Control), linked.Token) : null;
            // These are longs so they can be changed with Interlocked and read with Volatile from
            // the authority callback and the continuity predicate.
            long authorityControlRevoked = 0, authorityDataRevoked = 0;
            if (authority is not null)
            {
                // Removing Control sets the control flag and revokes the secure attention session
                // and the bridge, but only if one of them exists; granting Control clears the
                // flag. Example: next = FileTransfer only, with a bridge, sets control revoked to
                // 1 and data revoked to 0. Without a secure attention session or a bridge,
                // removing Control leaves the flag unchanged.
                authority.ApplyCapabilitiesAsync = async next =>
                {
                    if ((next & RemoteCapability.Control) == 0 && (sas is not null || bridge is not null))
                    {
                        Interlocked.Exchange(ref authorityControlRevoked, 1);
                        sas?.Revoke(); bridge?.Revoke();
                    }
                    else if (next.HasFlag(RemoteCapability.Control)) Interlocked.Exchange(ref authorityControlRevoked, 0);
                    if ((next & (RemoteCapability.FileTransfer | RemoteCapability.Chat)) == 0) Interlocked.Exchange(ref authorityDataRevoked, 1);
                    else Interlocked.Exchange(ref authorityDataRevoked, 0);
                };
                // Applied once immediately so the flags and revocations match the current
                // capabilities before any channel starts.
                await authority.ApplyCapabilitiesAsync(authority.Capabilities).ConfigureAwait(false);
            }
            // The continuity predicate is passed only when continuity was requested; it stays true
            // while control has not been revoked by the authority.
            var view = StartHostViewAsync(() => RunCaptureAsync(screen, sessionId, mediaCapture, linked.Token, selectedView, selectedTransportMode, displays, sas, jrs5Video, bridge,
                continuity ? () => Volatile.Read(ref authorityControlRevoked) == 0 : null, screenSettings, jrs5Resize));
            // The view task is always present; the control and data tasks are added only for their
            // capabilities.
            List<Task> sessionTasks = [view];
            if (capabilities.HasFlag(RemoteCapability.Control))
            {
                sessionTasks.Add(RunInputReceiverAsync(screen, sessionId, linked.Token, selectedControl, displays,
                    sas, bridge, textInput));
            }
            if ((capabilities & (RemoteCapability.FileTransfer | RemoteCapability.Chat)) != 0)
            {
                sessionTasks.Add(RunHostDataAsync(
                    sessionId,
                    capabilities,
                    mediaCapture,
                    linked.Token,
                    selectedData));
            }

            var replacementRequest = WaitForReplacementRequestAsync(linked.Token, sessionId, managedWan);
            try
            {
                // Only the view and a replacement request end the session here. A control or data
                // task finishing on its own does not.
                var completed = await Task.WhenAny(view, replacementRequest);
                ClientDiagnostics.Warning("host", "view_or_replacement_ended", ("replacement", ReferenceEquals(completed, replacementRequest)), ("faulted", completed.IsFaulted), ("cancelled", completed.IsCanceled));
                // On a replacement, and unless the caller cancelled, the broker is asked to stop
                // the session within 750 ms. Any failure is ignored so the teardown below still
                // runs.
                if (ReferenceEquals(completed, replacementRequest) &&
                    !ct.IsCancellationRequested &&
                    _hostBroker is not null &&
                    _hostLease is not null)
                {
                    using var stopTimeout = new CancellationTokenSource(
                        TimeSpan.FromMilliseconds(750));
                    try
                    {
                        await _hostBroker.StopSessionAsync(
                            _hostLease,
                            sessionId,
                            stopTimeout.Token);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Cancelling first asks every child task to stop before WhenAll waits for them.
                linked.Cancel();
                sas?.Revoke();
                // The shared field is cleared only if it still holds this session's object, so a
                // newer session's object is left in place.
                Interlocked.CompareExchange(ref _hostSecureAttention, null, sas);
                // Faults and cancellations from all channel tasks are absorbed here; they do not
                // leave this method.
                try { await Task.WhenAll(sessionTasks.Append(replacementRequest)); } catch { }
                if (webRtc is not null)
                {
                    Interlocked.CompareExchange(ref _activeHostWebRtcSession, null, webRtc);
                }
                if (managedWan is not null)
                {
                    Interlocked.CompareExchange(ref _activeHostManagedWanSession, null, managedWan);
                }
                ClientDiagnostics.Event("host", "channels_stopped");
                ScheduleHostIdleMemoryRelease();
            }
        }
        finally { sas?.Dispose(); }
    }

    /// <summary>
    /// Does nothing without a lease. Failures are logged and shown in the host status rather than
    /// thrown, and cancellation ends it quietly.
    /// </summary>
    private async Task RunCaptureAsync(Screen screen, string sessionId,
        SessionMediaCaptureController mediaCapture,
        CancellationToken ct,
        IDesktopWebSocketTransport? selectedTransport = null,
        string? selectedTransportMode = null,
        HostDisplaySession? displays = null,
        HostSecureAttentionSession? sas = null,
        bool jrs5Video = false,
        DotNetHostBridgeSession? bridge = null,
        Func<bool>? continuityAllowed = null,
        bool screenSettings = false,
        bool jrs5Resize = false)
    {
        if (_hostLease is null)
        {
            return;
        }
        // Without a preselected transport it waits for a direct video channel. If that is also
        // null, the socket makes its own connection, honouring the untrusted-certificate setting.
        var direct = selectedTransport ??
            await WaitForDirectHostChannelAsync(sessionId, DirectChannelKind.Video, ct);
        await using var socket = direct is null
            ? new ViewSocketClient(_allowUntrustedLanCertificate)
            : new ViewSocketClient(direct);
        // Falls back to Balanced when the picker holds no QualityChoice.
        var quality = _qualityPicker.SelectedItem is QualityChoice choice
            ? choice.Mode
            : ScreenQualityMode.Balanced;
        try
        {
            ClientDiagnostics.Event("host_view", "connect_start", ("quality", quality));
            await socket.ConnectAsync(
                ToWebSocketUri("ws/view/host/" + sessionId),
                _hostLease,
                ct: ct);
            // A logoff handoff is offered only with a bridge and a continuity predicate. Its
            // exceptions are logged, and the finally block clears it when capture ends.
            _hostLogoffHandoff = bridge is not null && continuityAllowed is not null
                ? async gate =>
                {
                    try { await SendLogoffHandoffAsync(bridge, socket, continuityAllowed, gate); }
                    catch (Exception ex) { ClientDiagnostics.Warning("desktop_bridge", "continuity_start_failed", ("type", ex.GetType().Name)); }
                } : null;
            ClientDiagnostics.Event("host_view", "capture_factory_start", ("ui_thread", !InvokeRequired));
            // captureSource stays null with a bridge; the null-forgiving uses below are reached
            // only when there is no bridge. With display switching, the HostDisplaySession source
            // wraps the desktop-aware source and gets a factory for other screens. The GDI source
            // is used whenever video evaluation is enabled.
            IScreenCaptureSource? captureSource = bridge is not null ? null :
                VideoEvaluationRuntime.Enabled ? new GdiScreenCaptureSource(screen) :
                ScreenCaptureFactory.Create(screen);
            IScreenCaptureSource capture = bridge is not null ? new DotNetHostBridgeSession.CaptureSource(
                bridge, screen, displays) :
                displays is not null ? new HostDisplaySession.CaptureSource(displays,
                new DesktopAwareScreenCaptureSource(screen, captureSource!, () => _prelogonManaged, () => SecureCaptureEpoch(sas)),
                nextScreen => VideoEvaluationRuntime.Enabled ? new GdiScreenCaptureSource(nextScreen) : ScreenCaptureFactory.Create(nextScreen)) :
                new DesktopAwareScreenCaptureSource(screen, captureSource!, () => _prelogonManaged, () => SecureCaptureEpoch(sas));
            try
            {
                ClientDiagnostics.Event("host_view", "pipeline_start", ("source", capture.Name));
                // The frame size comes from the physical display geometry of the screen's device.
                var captureBounds = PhysicalDisplayGeometry.Resolve(screen.DeviceName).Bounds;
                var captureDimensions = new VideoDimensions(
                    captureBounds.Width,
                    captureBounds.Height);
                // The pipeline runs on the thread pool, and the capture source is disposed once it
                // returns or throws.
                await Task.Run(() => StartHostFramePipelineAsync(
                    capture,
                    captureDimensions,
                    socket,
                    quality,
                    mediaCapture,
                    selectedTransportMode,
                    direct,
                    ct,
                    displays,
                    sas,
                    jrs5Video,
                    bridge,
                    screenSettings,
                    jrs5Resize),
                    ct);
            }
            finally { capture?.Dispose(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("host_view", "pipeline_failed", ex);
            // In the prelogon state with a bridge, the error is shown only after a 3 s delay, and
            // that delay can be cancelled.
            if (_prelogonManaged && bridge is not null && !ct.IsCancellationRequested)
            {
                try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { }
            }
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke marshals the status change to the UI thread, since this code may be
                // running elsewhere.
                BeginInvoke(new Action(() => _hostStatus.Text = FriendlyCaptureError(ex)));
            }
        }
        finally
        {
            // Cleared on every exit so the handoff no longer refers to this socket or bridge.
            _hostLogoffHandoff = null;
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    // The picker follows the host: usable again once the host has stopped.
                    _qualityPicker.Enabled = _hostCancellation is null;
                    RunInfoChangedTransition(() => { _hostStatus.Visible = true; });
                }));
            }
        }
    }

    /// <summary>
    /// Cancels the capture source however the feedback task ends; an exception from feedback still
    /// propagates after the cancel.
    /// </summary>
    private static async Task EndCaptureOnFeedbackExitAsync(
        Task feedback,
        CancellationTokenSource capture)
    {
        try
        {
            await feedback.ConfigureAwait(false);
        }
        finally
        {
            capture.Cancel();
        }
    }

    /// <summary>
    /// Returns the task from InvokeOnUiAsync, which runs the connect-and-capture delegate.
    /// </summary>
    internal Task StartHostViewAsync(Func<Task> connectAndCapture)
    {
        return InvokeOnUiAsync(connectAndCapture);
    }

    /// <summary>
    /// A blocking loop: capture a frame, publish it to the latest-frame queue, then wait out the
    /// rest of the interval. It stops on cancellation or when Publish refuses a frame, and on every
    /// exit it completes the queue and disposes the capture source.
    /// </summary>
    private static void ProduceCapturedFrames(
        IScreenCaptureSource capture,
        LatestCapturedFrameQueue queue,
        Func<int> captureIntervalMilliseconds,
        HostPipelineMetrics metrics,
        CancellationToken ct)
    {
        using var latency = new PipelineLatencyDiagnostics(
            "host_capture",
            "capture",
            "cycle_gap",
            "requested_interval");
        long previousStarted = 0;
        long cycle = 0;
        Exception? failure = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                CapturedScreenFrame frame;
                try
                {
                    frame = capture.Capture(ct);
                }
                catch (SecureDesktopCaptureUnavailableException) when (!ct.IsCancellationRequested)
                {
                    // While the secure desktop cannot be captured, it retries every 100 ms.
                    // WaitOne returns true on cancellation, which ends the loop.
                    if (ct.WaitHandle.WaitOne(100))
                        break;
                    continue;
                }
                metrics.RecordCapture(started);
                // When Publish returns false the loop ends; the finally block still completes the
                // queue.
                if (!queue.Publish(frame))
                    return;
                // Example: a requested 5 ms becomes 15 and 2000 becomes 1000. On the first cycle
                // previousStarted is 0, so the recorded gap is 0.
                var interval = Math.Clamp(captureIntervalMilliseconds(), 15, 1000);
                latency.Record(
                    ++cycle,
                    0,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    previousStarted == 0 ? 0d : Stopwatch.GetElapsedTime(previousStarted, started).TotalMilliseconds,
                    interval);
                previousStarted = started;
                // Example: with an interval of 33 and a capture that took 20 ms, it waits 13 ms. A
                // 40 ms capture gives no wait, and the next capture starts at once.
                var remaining = interval - (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (remaining > 0 && ct.WaitHandle.WaitOne(remaining))
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Kept so the queue is completed with the failure, then rethrown.
            failure = ex;
            throw;
        }
        finally
        {
            // Complete runs first, then the pending frames are discarded; the nested finally
            // disposes the capture source even if discarding throws.
            queue.Complete(failure);
            try
            {
                queue.DiscardPending();
            }
            finally
            {
                try
                {
                    capture.Dispose();
                }
                catch (Exception ex) when (failure is not null)
                {
                    ClientDiagnostics.Warning("host_view", "capture_cleanup_failed", ("type", ex.GetType().Name));
                }
            }
        }
    }

    /// <summary>
    /// Does nothing without a lease. Receiver failures are logged and shown to the user,
    /// cancellation ends it quietly, and the finally block always releases input state.
    /// </summary>
    private async Task RunInputReceiverAsync(Screen screen, string sessionId,
        CancellationToken ct,
        IDesktopWebSocketTransport? selectedTransport = null,
        HostDisplaySession? displays = null,
        HostSecureAttentionSession? sas = null, DotNetHostBridgeSession? bridge = null, bool textInput = false)
    {
        if (_hostLease is null)
        {
            return;
        }
        // Same channel resolution as the view: preselected transport, else a direct control
        // channel, else the socket's own connection.
        var direct = selectedTransport ??
            await WaitForDirectHostChannelAsync(sessionId, DirectChannelKind.Control, ct);
        await using var socket = direct is null
            ? new ControlSocketClient(_allowUntrustedLanCertificate)
            : new ControlSocketClient(direct);
        // With display switching the display session supplies the input sink; otherwise a
        // WindowsInputInjector for this screen is used.
        using var injector = displays?.InputSink() ?? new WindowsInputInjector(
            screen,
            () => _prelogonManaged);
        // Input goes through HostInputApplication: the secure attention session, the bridge and the
        // application gate in that order, text only when negotiated.
        var application = new HostInputApplication(this, injector, textInput, sas, bridge, ct);
        try
        {
            await socket.ConnectAsync(
                ToWebSocketUri("ws/control/host/" + sessionId),
                _hostLease,
                ct);
            // The acknowledge callback is passed only when a bridge is in use.
            await socket.ReceiveAsync(
                application.ApplyAsync,
                ct,
                bridge is null ? null : application.AcknowledgeAsync);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("control_input", "receiver_failed", ex);
            // The picker is re-enabled only if the host has stopped, and the end of control is
            // reported through the application.
            BeginInvoke(new Action(() =>
            {
                _qualityPicker.Enabled = _hostCancellation is null;
                application.ShowControlEnded(ex);
            }));
        }
        finally
        {
            // Runs on every exit, including cancellation: the secure attention session is revoked
            // and the injector released before the bridge is revoked. A bridge revoke failure is
            // only logged.
            sas?.Revoke();
            injector.ReleaseAll();
            if (bridge is not null)
            {
                try { await bridge.RevokeAsync(); }
                catch (Exception ex) { ClientDiagnostics.Exception("desktop_bridge", "control_revoke", ex); }
            }
        }
    }

    private async Task RevokeControlAsync()
    {
        // The generation, broker, lease and session are captured before any await, so a later
        // workflow cannot change what this call revokes.
        var generation = Volatile.Read(ref _hostWorkflowGeneration);
        var broker = _hostBroker;
        var lease = _hostLease;
        var session = _activeHostSession;
        // With no active session the button is left as it is.
        if (broker is null || lease is null || session is null)
        {
            return;
        }

        _controlStop.Enabled = false;
        _controlStop.Visible = false;
        // The local channels are cut before the broker call, so control stops here even if the
        // broker call fails.
        _hostSecureAttention?.Revoke();
        _activeHostWebRtcSession?.RevokeChannel(DirectChannelKind.Control);
        _activeHostManagedWanSession?.RevokeChannel(DirectChannelKind.Control);
        _directHostListener?.RevokeChannel(
            session,
            DirectChannelKind.Control);
        try
        {
            // No cancellation token is used, so the status is updated only after the broker
            // answers or throws.
            await broker.RevokeControlAsync(
                lease,
                session,
                CancellationToken.None);
            // The status is updated only if no newer host workflow started meanwhile.
            if (generation == Volatile.Read(ref _hostWorkflowGeneration))
            {
                _hostStatus.Text = UiLanguage.Text("desktop.controlStopped");
            }
        }
        catch (Exception ex)
        {
            if (generation == Volatile.Read(ref _hostWorkflowGeneration))
            {
                _hostStatus.Text = UiLanguage.Text(
                    "desktop.controlStopFailed",
                    ex.Message);
            }
        }
    }

    /// <summary>
    /// As RevokeControlAsync, for the data exchange: the auxiliary hosts the button also stands
    /// for end, the local channels and the host's data session are cut, then the broker is told.
    /// </summary>
    private async Task RevokeDataAsync()
    {
        // Unlike RevokeControlAsync, the button is hidden and auxiliary hosts are cancelled even
        // when no session is active, and success leaves the status unchanged.
        var generation = Volatile.Read(ref _hostWorkflowGeneration);
        var broker = _hostBroker;
        var lease = _hostLease;
        var session = _activeHostSession;
        _dataStop.Enabled = false;
        _dataStop.Visible = false;
        foreach (var auxiliary in _auxiliaryHosts.Values) auxiliary.Cancel();
        if (broker is null || lease is null || session is null)
        {
            return;
        }

        // A tunnel session is the data exchange as a whole: it ends here.
        CancelHostTunnel(session);
        _activeHostWebRtcSession?.RevokeChannel(DirectChannelKind.Data);
        _activeHostManagedWanSession?.RevokeChannel(DirectChannelKind.Data);
        _directHostListener?.RevokeChannel(session, DirectChannelKind.Data);
        try
        {
            // A failure revoking the controller's authority skips the broker call and is shown as
            // the data-ended message.
            if (_hostDataController is { } controller) await controller.RevokeAuthorityAsync();
            await broker.RevokeDataAsync(lease, session, CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (generation == Volatile.Read(ref _hostWorkflowGeneration))
            {
                _hostStatus.Text = UiLanguage.Text("desktop.dataEnded", ex.Message);
            }
        }
    }
}
