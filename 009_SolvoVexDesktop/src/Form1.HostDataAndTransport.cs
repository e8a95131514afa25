/*
 * Runs the host's data session, acts on media commands sent by the remote side, tears the host
 * down, and chooses direct or relayed transports for host and operator channels. The host data
 * session hands a direct transport, or null for relay, to a DataSessionController and publishes it
 * in _hostDataController. StopHostCoreAsync atomically takes that field and the other host
 * resources, and RunHostDataAsync's finally disposes the controller only if it still owns it. The
 * viewer-side methods build transport status text and colours, then push decoded screen packets
 * into the viewer and fullscreen windows.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using WinForms = System.Windows.Forms;
using SolvoVex.Localization;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.ProviderLoading;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : WinForms.Form
{
        /// <summary>
        /// Runs one host data session from connect until it ends, is cancelled or fails, and
        /// returns at once if there is no broker lease to authenticate with.
        /// </summary>
        private async Task RunHostDataAsync(
            string sessionId,
            SolvoVex.Contracts.RemoteCapability capabilities,
            SessionMediaCaptureController mediaCapture,
            CancellationToken ct,
            IDesktopWebSocketTransport? selectedTransport = null)
        {
            if (_hostLease is null)
            {
                return;
            }

            var directData = selectedTransport;
            // A transport passed in by the caller wins. Otherwise the method waits briefly for a
            // direct channel, and a null result means the socket falls back to the relay URI
            // below.
            directData ??= await WaitForDirectHostChannelAsync(sessionId, DirectChannelKind.Data, ct);
            IDataSessionPanel surface;
            // The WPF shell and the separate host process have no WinForms tools panel to show, so
            // they get a background panel. The WinForms path creates the shared tools panel once
            // on the UI thread and reuses it on later sessions.
            if (_usesWpfShell || _isHostProcess)
            {
                surface = new BackgroundDataPanel();
            }
            else
            {
                await InvokeOnUiAsync(() =>
                {
                    _hostTools ??= new SessionToolsPanel
                    {
                        Dock = WinForms.DockStyle.Fill
                    };
                    return Task.CompletedTask;
                });
                surface = new WinFormsDataSessionPanel(_hostTools);
            }
            var socket = directData is null
                ? new DataSocketClient(_allowUntrustedLanCertificate)
                : new DataSocketClient(directData);
            // Declared before assignment so the clipboard callback can capture it. That callback
            // applies remote clipboard text only while this controller is still the published one
            // and allows the clipboard, so a stale session cannot write the host clipboard.
            DataSessionController? controller = null;
            controller = new DataSessionController(
                surface,
                socket,
                onMediaCommand: command => InvokeOnUiAsync(() =>
                    HandleHostMediaCommandAsync(command, mediaCapture)),
                onClipboardText: text => InvokeOnUiAsync(() =>
                    controller is null
                    || !ReferenceEquals(controller, _hostDataController)
                    || !controller.ClipboardAllowed
                        ? Task.CompletedTask
                        : ApplyRemoteHostClipboardAsync(text)),
                serveHostTools: true,
                transferSpaceCheck: _hostTransferSpaceCheck);
            AttachFileClipboard(controller, setAvailability: false);
            // Publishing the controller lets the clipboard check above and StopHostCoreAsync find
            // it.
            _hostDataController = controller;
            try
            {
                await controller.ConnectAsync(
                    ToWebSocketUri("ws/data/host/" + sessionId),
                    _hostLease,
                    capabilities,
                    ct);
                // Connects over the relay path "ws/data/host/{sessionId}" or the direct transport,
                // then blocks until the session finishes.
                await controller.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Only failures that are not caused by cancellation reach here. They show the
                // error and hide the data stop button through BeginInvoke, since this code may run
                // off the UI thread.
                _hostTools?.SetStatus(UiLanguage.Text("desktop.dataEnded", exception.Message));
                BeginInvoke(new Action(() =>
                {
                    _dataStop.Enabled = false;
                    _dataStop.Visible = false;
                }));
            }
            finally
            {
                // Clears the field only if it still holds this controller. If StopHostCoreAsync
                // already swapped it out, that path disposes it, so the controller is disposed
                // once either way.
                if (ReferenceEquals(
                    Interlocked.CompareExchange(ref _hostDataController, null, controller),
                    controller))
                {
                    await controller.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through InvokeOnUiAsync from the data controller, so it can set
        /// _hostStatus directly. Command values not listed here are ignored.
        /// </summary>
        private async Task HandleHostMediaCommandAsync(
            SessionMediaCommand command,
            SessionMediaCaptureController mediaCapture)
        {
            switch (command)
            {
                case SessionMediaCommand.Screenshot:
                {
                    var directory = ResolveMediaDirectory(
                        video: false,
                        this,
                        UiLanguage.Text("media.hostScreenshotTitle"));
                    // Without a resolved target directory nothing is requested and the status text
                    // stays unchanged.
                    if (directory is null) return;
                    mediaCapture.RequestScreenshot(CreateMediaPath(directory, "Screenshot", ".png"));
                    _hostStatus.Text = UiLanguage.Text("media.screenshotSaving");
                    ClientDiagnostics.Event("host_media", "screenshot_requested");
                    break;
                }
                case SessionMediaCommand.RecordingStart:
                {
                    var directory = ResolveMediaDirectory(
                        video: true,
                        this,
                        UiLanguage.Text("media.hostVideoTitle"));
                    if (directory is null) return;
                    mediaCapture.StartRecording(CreateMediaPath(directory, "Aufnahme", ".avi"));
                    _hostStatus.Text = UiLanguage.Text("media.recordingRunning");
                    ClientDiagnostics.Event("host_media", "recording_started");
                    break;
                }
                // Stopping needs no directory; the recording already knows its path.
                case SessionMediaCommand.RecordingStop:
                    await mediaCapture.StopRecordingAsync();
                    _hostStatus.Text = UiLanguage.Text("media.recordingSaved");
                    ClientDiagnostics.Event("host_media", "recording_stopped");
                    break;
            }
        }

        /// <summary>
        /// In split-viewer mode the actual host lives in another process, so only the stop command
        /// is sent there and nothing local is torn down.
        /// </summary>
        private async Task StopHostAsync()
        {
            if (_isSplitViewer)
            {
                await SendHostCommandAsync(HostProcessCommand.Stop);
                return;
            }
            CancelHostRecovery();
            // Prelogon support is turned off only for an ordinary stop. It is left alone when the
            // session is ending or an update or migration exit has been prepared.
            if (_prelogonManaged
                && !_hostSessionEnding
                && !UpdateExitPrepared
                && !_migrationExitPrepared)
            {
                await DisablePrelogonAsync();
            }
            _hostLogoffHandoff = null;
            // Revokes the direct control and data channels, then tries to close the view within
            // 750 ms. The listed transport and crypto errors are only logged so the local teardown
            // still runs, while any other exception propagates.
            if (!_hostSessionEnding
                && _activeHostManagedWanSession is { } session)
            {
                session.RevokeChannel(DirectChannelKind.Control);
                session.RevokeChannel(DirectChannelKind.Data);
                using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(750));
                try
                {
                    await session.CloseViewAsync(deadline.Token);
                }
                catch (Exception exception) when (exception is IOException
                    or OperationCanceledException
                    or ObjectDisposedException
                    or System.Net.WebSockets.WebSocketException
                    or System.Net.Sockets.SocketException
                    or CryptographicException
                    or UnauthorizedAccessException
                    or InvalidOperationException)
                {
                    ClientDiagnostics.Warning("host", "final_close_not_confirmed", ("type", exception.GetType().Name));
                }
            }
            await StopHostCoreAsync();
        }

        /// <summary>
        /// Synchronous teardown that returns a completed task. The generation counter changes first
        /// so anything comparing against an earlier captured value sees that it is outdated, as
        /// IsCurrentOperatorWorkflow does for the operator side.
        /// </summary>
        private Task StopHostCoreAsync()
        {
            Interlocked.Increment(ref _hostWorkflowGeneration);
            // Every host field is swapped to null atomically. Whichever path gets the non-null
            // value owns that resource, and concurrent callers get null and skip it.
            var cancellation = Interlocked.Exchange(ref _hostCancellation, null);
            cancellation?.Cancel();
            Interlocked.Exchange(ref _quickSupportIdentity, null)?.Dispose();
            var lease = Interlocked.Exchange(ref _hostInstanceLease, null);
            var leaseRenewal = Interlocked.Exchange(ref _hostLeaseRenewal, null);
            var directoryPublisher = Interlocked.Exchange(
                ref _hostDirectoryPublisher,
                null);
            var workflow = Interlocked.Exchange(ref _hostWorkflow, null);
            var controller = Interlocked.Exchange(ref _hostDataController, null);
            var webRtc = Interlocked.Exchange(ref _activeHostWebRtcSession, null);
            var managedWan = Interlocked.Exchange(ref _activeHostManagedWanSession, null);
            var directListener = Interlocked.Exchange(
                ref _directHostListener,
                null);
            var broker = Interlocked.Exchange(ref _hostBroker, null);
            var brokerLease = Interlocked.Exchange(ref _hostLease, null);
            var session = Interlocked.Exchange(ref _activeHostSession, null);
            _hostCode.Text = UiLanguage.Text("desktop.notStarted");
            _hostLanAddress.Text = "";
            if (_trayIdItem is not null)
            {
                _trayIdItem.Text = UiLanguage.Text("tray.hostNotStarted");
                _trayIdItem.Enabled = false;
                if (_trayLanItem is not null)
                {
                    _trayLanItem.Text = UiLanguage.Text("tray.lanInactive");
                    _trayLanItem.Enabled = false;
                }
                _trayIcon.Text = "Link2View";
            }
            _persistentDeviceIdentity = null;
            // Status priority: a profile error beats a configured profile, which beats elevated,
            // which beats the plain inactive text.
            _hostStatus.Text = _unattendedProfileError is not null
                ? UiLanguage.Text("desktop.unattendedConfigBlocked")
                : _unattendedProfile.IsConfigured
                    ? UiLanguage.Text("desktop.hostInactiveConfigured")
                    : _isElevated
                        ? UiLanguage.Text("desktop.hostInactiveAdmin")
                        : UiLanguage.Text("desktop.hostInactive");
            _copyHostCode.Enabled = false;
            _controlStop.Enabled = _dataStop.Enabled = _hostStop.Enabled = false;
            _controlStop.Visible = _dataStop.Visible = _hostStop.Visible = false;
            // Snapshots the auxiliary tasks, then adds each detached background task and each
            // disposal so all are awaited together later.
            var cleanup = new List<Task>(_auxiliaryTasks.Values);
            if (leaseRenewal is not null) cleanup.Add(leaseRenewal);
            if (directoryPublisher is not null) cleanup.Add(directoryPublisher);
            if (workflow is not null) cleanup.Add(workflow);
            // Stopping the session (750 ms budget) and releasing the lease (1500 ms budget) run
            // off the UI thread. Each failure is swallowed so the release is still attempted after
            // a failed stop. The stop is skipped when no session id was active.
            if (broker is not null && brokerLease is not null)
            {
                cleanup.Add(Task.Run(async () =>
                {
                    using var stopTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(750));
                    if (session is not null)
                    {
                        try
                        {
                            await broker.StopSessionAsync(brokerLease, session, stopTimeout.Token);
                        }
                        catch { }
                    }

                    using var releaseTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                    try
                    {
                        await broker.ReleaseHostLeaseAsync(brokerLease, releaseTimeout.Token);
                    }
                    catch { }
                }));
            }
            if (controller is not null) cleanup.Add(controller.DisposeAsync().AsTask());
            if (webRtc is not null) cleanup.Add(webRtc.DisposeAsync().AsTask());
            if (managedWan is not null) cleanup.Add(managedWan.DisposeAsync().AsTask());
            if (directListener is not null) cleanup.Add(directListener.DisposeAsync().AsTask());
            // Chains onto the previous pending cleanup rather than replacing it, so cleanup from
            // repeated stops is never dropped. The method itself does not wait for any of it.
            _pendingHostCleanup = Task.WhenAll(
                _pendingHostCleanup,
                FinishDetachedHostCleanupAsync(
                    cleanup,
                    cancellation,
                    broker,
                    lease));
            _seenRequests.Clear();
            _hostStart.Enabled = true;
            // The operator request button is re-enabled only when no operator workflow holds a
            // cancellation source.
            if (_operatorCancellation is null)
            {
                _operatorRequest.Enabled = true;
            }
            _qualityPicker.Enabled = _screenPicker.Enabled = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// True only while the token is live and the caller's captured generation still matches the
        /// current one.
        /// </summary>
        private bool IsCurrentOperatorWorkflow(long generation, CancellationToken ct)
            => !ct.IsCancellationRequested
                && generation == Volatile.Read(ref _operatorWorkflowGeneration);

        /// <summary>
        /// Host side: with no direct listener the caller must use the relay. Otherwise it waits up
        /// to 4 seconds for the operator to open this channel, and a null result also means relay;
        /// either outcome is logged.
        /// </summary>
        private async Task<IDesktopWebSocketTransport?> WaitForDirectHostChannelAsync(
            string sessionId,
            DirectChannelKind channel,
            CancellationToken cancellationToken)
        {
            var listener = _directHostListener;
            if (listener is null)
            {
                return null;
            }
            var transport = await listener.WaitForChannelAsync(
                sessionId, channel, TimeSpan.FromSeconds(4), cancellationToken)
                .ConfigureAwait(false);
            ClientDiagnostics.Event(
                "hybrid_transport",
                transport is null ? "relay_selected" : "direct_selected",
                ("channel", channel));
            return transport;
        }

        /// <summary>
        /// Operator side: returns a connected direct transport, or null to use the relay, or throws
        /// when a confirmed override endpoint fails.
        /// </summary>
        private async Task<IDesktopWebSocketTransport?> TryConnectDirectOperatorChannelAsync(
            DirectTransportSession? direct,
            string sessionId,
            DirectChannelKind channel,
            CancellationToken cancellationToken)
        {
            if (direct is null)
            {
                return null;
            }
            // An override endpoint replaces the session's list entirely. Otherwise entries that do
            // not parse as absolute URIs are silently dropped.
            var endpoints = _operatorDirectEndpointOverride is { } measurementEndpoint
                ? new[] { measurementEndpoint }
                : direct.Endpoints
                    .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
                    .Where(uri => uri is not null)
                    .Cast<Uri>();
            // Duplicates are removed by AbsoluteUri and the list is capped at 8 before racing. For
            // example, 11 entries with 2 duplicates leave 9 unique URIs, and only the first 8 are
            // tried; the first candidate to connect wins.
            var connected = await DirectCandidateRacer.FirstSuccessfulAsync(
                    endpoints
                        .DistinctBy(endpoint => endpoint.AbsoluteUri)
                        .Take(8)
                        .ToArray()
                        // Each candidate is the product's direct channel (DirectClientTransport: the host
                        // certificate's fingerprint, then the session token), as Form1.HostFramePipeline's factory makes it.
                        .Select(new DirectWebSocketTransportFactory(direct, sessionId, channel).Create),
                    cancellationToken)
                .ConfigureAwait(false);
            if (connected is not null)
            {
                ClientDiagnostics.Event("hybrid_transport", "direct_selected", ("channel", channel));
                return connected;
            }
            // A failed override is an error rather than a silent switch to relay, because the user
            // confirmed that specific IP.
            if (_operatorDirectEndpointOverride is not null)
            {
                throw new IOException("Die bestätigte direkte IP-Verbindung konnte nicht aufgebaut werden.");
            }
            ClientDiagnostics.Event("hybrid_transport", "relay_selected", ("channel", channel));
            return null;
        }

        /// <summary>
        /// Disposes a transport from a selection task only if it completed with a disposable
        /// result. Faulted, cancelled or pending tasks and null results are left alone, and Result
        /// is read only after the status check, so this never blocks or throws.
        /// </summary>
        private static void DisposeSuccessfulSelection(Task<IDesktopWebSocketTransport?> selection)
        {
            if (selection is { Status: TaskStatus.RanToCompletion, Result: IDisposable disposable })
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Maps a WebRTC failure to a diagnostic tag by the first matching type. Subclasses follow
        /// their base: a TaskCanceledException gives "cancelled", and an ObjectDisposedException,
        /// being an InvalidOperationException, gives "ice_or_runtime_failed".
        /// </summary>
        private static string ClassifyWebRtcFallback(Exception exception)
            => exception switch
            {
                TimeoutException => "timeout",
                HttpRequestException => "broker_or_turn_unavailable",
                OperationCanceledException => "cancelled",
                InvalidDataException => "invalid_negotiation",
                InvalidOperationException => "ice_or_runtime_failed",
                _ => "transport_failed"
            };

        /// <summary>
        /// WebRTC reports a single relay or direct result that covers the whole session; relay is
        /// shown in orange and direct in green.
        /// </summary>
        private void SetViewerWebRtcTransportStatus(IWebRtcDesktopSession webRtc)
        {
            _viewerViewDirect = !webRtc.IsRelay;
            _viewerTransportMode = webRtc.IsRelay ? "webrtc-relay" : "webrtc-direct";
            _viewerTransportText = UiLanguage.Text(webRtc.IsRelay ? "transport.turnRelay" : "transport.webRtcDirect");
            _viewerTransportColor = webRtc.IsRelay ? System.Drawing.Color.DarkOrange : System.Drawing.Color.MediumSeaGreen;
            _viewerTransportDetails = UiLanguage.Text(webRtc.IsRelay ? "transport.turnRelayDetails" : "transport.webRtcDirectDetails");
            ClientDiagnostics.Event("webrtc_transport", "selection_complete", ("mode", webRtc.IsRelay ? "relay" : "direct"), ("candidate", webRtc.CandidateType));
            // BeginInvoke needs a window handle, so the status label is updated only when one
            // exists and the form is not disposed.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() => { _operatorStatus.Text = UiLanguage.Text("desktop.connected", _viewerTransportText); }));
            }
        }
        /// <summary>
        /// Same status pattern as the WebRTC variant, driven by the managed WAN session's relay
        /// flag and logged without a candidate type.
        /// </summary>
        private void SetViewerManagedTransportStatus(Client.Core.ManagedWanSession managedWan)
        {
            _viewerViewDirect = !managedWan.IsRelay;
            _viewerTransportMode = managedWan.IsRelay ? "managed-relay" : "managed-direct";
            _viewerTransportText = UiLanguage.Text(managedWan.IsRelay ? "transport.managedRelay" : "transport.managedDirect");
            _viewerTransportColor = managedWan.IsRelay ? System.Drawing.Color.DarkOrange : System.Drawing.Color.MediumSeaGreen;
            _viewerTransportDetails = UiLanguage.Text(managedWan.IsRelay ? "transport.managedRelayDetails" : "transport.managedDirectDetails");
            ClientDiagnostics.Event("managed_transport", "selection_complete", ("mode", managedWan.IsRelay ? "relay" : "direct"));
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() => { _operatorStatus.Text = UiLanguage.Text("desktop.connected", _viewerTransportText); }));
            }
        }

        /// <summary>
        /// A null control or data flag means that channel is not in use, and it is left out of the
        /// aggregate. For example, view direct, control relay and data null gives two entries, so
        /// the mode is "mixed", the colour Goldenrod and the details "image: direct · control:
        /// relay", with the labels localized.
        /// </summary>
        private void SetViewerTransportStatus(bool viewDirect, bool? controlDirect, bool? dataDirect)
        {
            _viewerViewDirect = viewDirect;
            var channels = new List<(string, bool)>
            {
                (UiLanguage.Text("transport.image"), viewDirect)
            };
            if (controlDirect is { } control)
            {
                channels.Add((UiLanguage.Text("transport.control"), control));
            }
            if (dataDirect is { } data)
            {
                channels.Add((UiLanguage.Text("transport.data"), data));
            }
            var allDirect = channels.All(channel => channel.Item2);
            var allRelay = channels.All(channel => !channel.Item2);
            _viewerTransportMode = allDirect ? "direct" : allRelay ? "relay" : "mixed";
            _viewerTransportText = UiLanguage.Text(allDirect ? "transport.direct" : allRelay
                ? "transport.relay" : "transport.mixed");
            _viewerTransportColor = allDirect ? System.Drawing.Color.MediumSeaGreen
                : allRelay ? System.Drawing.Color.DarkOrange : System.Drawing.Color.Goldenrod;
            _viewerTransportDetails = string.Join(" · ", channels.Select(channel =>
                channel.Item1 + ": " + UiLanguage.Text(
                    channel.Item2 ? "transport.directChannel" : "transport.relayChannel")));
            ClientDiagnostics.Event("hybrid_transport", "selection_complete",
                ("mode", allDirect ? "direct" : allRelay ? "relay" : "mixed"));
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    _operatorStatus.Text = UiLanguage.Text(
                        "desktop.connected",
                        _viewerTransportText);
                }));
            }
        }

        /// <summary>
        /// Applies a screen packet to the framebuffer and returns false, with a skipped-delta
        /// status, when the framebuffer rejects it.
        /// </summary>
        private bool DisplayScreenPacket(ScreenPacket packet, bool present = true)
        {
            var hadImage = _remoteFramebuffer.Bitmap is not null;
            if (!_remoteFramebuffer.Apply(packet))
            {
                _operatorStatus.Text = UiLanguage.Text("desktop.deltaSkipped");
                return false;
            }
            // When not presenting, only the cursor is updated and a refresh is requested; the
            // displayed image is not replaced.
            if (!present)
            {
                _viewer.RemoteCursor = _remoteFramebuffer.Cursor;
                if (_fullscreenViewer is { IsDisposed: false } hiddenFullscreen)
                {
                    hiddenFullscreen.RemoteCursor = _remoteFramebuffer.Cursor;
                }
                RequestViewerRefresh();
                return true;
            }
            ResetRfvPresentation();
            if (_remoteFramebuffer.Bitmap is { } image)
            {
                // The previous image is disposed only if it is neither the new bitmap nor the
                // framebuffer's current one, so a bitmap still in use is never disposed.
                var retiredImage = _viewer.Image;
                _viewer.Image = image;
                if (retiredImage is not null
                    && !ReferenceEquals(retiredImage, image)
                    && !ReferenceEquals(retiredImage, _remoteFramebuffer.Bitmap))
                {
                    retiredImage.Dispose();
                }
                if (_fullscreenViewer is { IsDisposed: false } presentedFullscreen)
                {
                    presentedFullscreen.Image = image;
                }
                // The first presented frame enables fullscreen, shows control or view-only status
                // depending on whether input is being transmitted, and opens the viewer window.
                if (!hadImage)
                {
                    _operatorStatus.Text = _inputTransmitter is not null
                        ? UiLanguage.Text("desktop.viewerControlActive")
                        : UiLanguage.Text("desktop.viewerViewOnly");
                    _fullscreen.Enabled = true;
                    _fullscreen.Visible = true;
                    OpenViewerWindowOnFirstFrame();
                }
                NewViewerImage();
                _viewerMediaCapture.OfferFrame(image);
            }
            _viewer.RemoteCursor = _remoteFramebuffer.Cursor;
            RequestViewerRefresh();
            // With a live fullscreen window a second refresh request follows after its cursor is
            // updated.
            if (_fullscreenViewer is { IsDisposed: false } fullscreenViewer)
            {
                fullscreenViewer.RemoteCursor = _remoteFramebuffer.Cursor;
                RequestViewerRefresh();
            }
            return true;
        }
}
