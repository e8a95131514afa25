/*
 * Runs the host side of the desktop client. It registers a host lease with the broker, polls the
 * broker for incoming remote requests, decides each request and runs the session that results.
 * StartHostCoreAsync claims the single-instance lease, registers with the broker, locks the UI and
 * starts background loops that all share one host token; PollHostRequestsAsync is one of those
 * loops. For unattended requests, the device key decrypts the request's envelope and the profile
 * password is checked. Requests for files alone or a tunnel alone branch off as auxiliary
 * sessions, tracked in _auxiliaryHosts and _auxiliaryTasks. After each await,
 * IsCurrentHostWorkflow compares a generation counter and the token, so stale work returns early
 * and a session the broker granted too late is stopped.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Desktop.Wpf;
using System.Threading.Channels;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Logs the failure under the viewer_connections area, then shows the exception message in a
    /// modal error box owned by this form.
    /// </summary>
    private void ShowViewerConnectionProfileError(string eventName, Exception exception)
    {
        ClientDiagnostics.Exception("viewer_connections", eventName, exception);
        DesktopMessageBox.Show(this, UiLanguage.Text("savedConnections.operationFailed", exception.Message), UiLanguage.Text("common.error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Rebuilds the screen list in Screen.AllScreens order, so a list index and an AllScreens index
    /// refer to the same display.
    /// </summary>
    private void RefreshScreens()
    {
        _screenPicker.Items.Clear();
        foreach (var screen in Screen.AllScreens) _screenPicker.Items.Add(new ScreenChoice(screen));
        // FindIndex returns -1 when no screen reports Primary, which leaves no selection; the next
        // line then falls back to the first entry.
        if (_screenPicker.Items.Count > 0) _screenPicker.SelectedIndex = Array.FindIndex(Screen.AllScreens, x => x.Primary);
        if (_screenPicker.SelectedIndex < 0 && _screenPicker.Items.Count > 0) _screenPicker.SelectedIndex = 0;
    }

    /// <summary>
    /// In split-viewer mode, the start is forwarded to the separate host process as a command.
    /// Otherwise a start request is ignored while a host recovery is in progress.
    /// </summary>
    private async Task StartHostAsync()
    {
        if (_isSplitViewer)
        {
            await SendHostCommandAsync(HostProcessCommand.Start);
            return;
        }
        if (HostReconnecting) return;
        await StartHostCoreAsync();
    }

    /// <summary>
    /// recoveryToken ties this start to a recovery attempt: it is linked into the host token below,
    /// and the catch block uses it to tell a cancelled recovery from a retryable failure.
    /// </summary>
    private async Task StartHostCoreAsync(CancellationToken recoveryToken = default)
    {
        // Nothing starts while updates are quiescing. Both flags are cleared first so that a
        // previous failure's retry or conflict state does not carry into this attempt.
        if (_updateAdmission.IsQuiescing) return;
        _hostStartRetryable = false;
        _hostRegistrationConflict = false;
        // Waits for the previous stop's cleanup before any state check, and checks the recovery
        // token only after that wait, which may be long.
        await _pendingHostCleanup;
        recoveryToken.ThrowIfCancellationRequested();
        // A non-null _hostCancellation means a host is already started or starting; a missing
        // screen selection also aborts without a message.
        if (_hostCancellation is not null || _screenPicker.SelectedItem is not ScreenChoice selected) return;
        // Hosting is refused while an outgoing operator connection holds _operatorCancellation.
        if (_operatorCancellation is not null)
        {
            _hostStatus.Text = UiLanguage.Text("desktop.hostBlockedByViewer");
            return;
        }
        // Only one host instance may run: when the lease is already held, the existing instance is
        // asked to activate and this start ends.
        if (!HostInstanceLease.TryAcquire(out var instanceLease))
        {
            _hostStatus.Text = UiLanguage.Text("desktop.hostAlreadyRunning");
            ClientDiagnostics.Warning("host", "duplicate_instance_blocked");
            HostInstanceLease.TryActivateExisting();
            return;
        }
        _hostInstanceLease = instanceLease;
        instanceLease.SetWindowHandle(Handle);
        // Each start takes a new generation number. Any later increment of the counter makes the
        // remaining steps of this workflow return early.
        var generation = Interlocked.Increment(ref _hostWorkflowGeneration);
        try
        {
            ClientDiagnostics.Event("host", "start_requested", ("generation", generation));
            // Linked to recoveryToken, so cancelling a recovery also cancels this host; storing it
            // in _hostCancellation arms the already-running guard above.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(recoveryToken);
            _hostCancellation = cancellationSource;

            await WaitForOwnConsoleAsync(cancellationSource.Token);
            var broker = new BrokerApiClient(_brokerUrl, _allowUntrustedLanCertificate);
            _hostBroker = broker;
            // With quick support there is no direct LAN listener, so the fingerprint comes from
            // CreateFingerprint and no direct endpoints are advertised.
            _directHostListener = QuickSupportRuntime.Enabled
                ? null
                : _createDirectHostListener();
            var fingerprint = _directHostListener?.CertificateFingerprint ?? CreateFingerprint();
            var direct = _directHostListener is null
                ? null
                : new DirectTransportAdvertisement(_directHostListener.Endpoints);
            PersistentDeviceLeaseProof? persistentDevice = null;
            // A broken unattended profile fails the whole start instead of quietly registering as
            // an ephemeral host.
            if (_unattendedProfileError is not null)
                throw new InvalidDataException(UiLanguage.Text("desktop.errorUnattendedConfig"));
            // A configured unattended host registers under its fixed locator. The device identity
            // is loaded or created and checked against the profile, then the broker's challenge is
            // answered with a lease proof for that locator.
            if (_unattendedProfile.IsConfigured)
            {
                var fixedLocator = _unattendedProfile.FixedHostLocator;
                _persistentDeviceIdentity = _persistentDeviceIdentityStore.LoadOrCreate(true, true);
                PersistentDeviceIdentityStore.ValidateProfileBinding(_unattendedProfile, _persistentDeviceIdentity);
                // Prelogon management applies only when untrusted LAN certificates are disallowed
                // and the prelogon client is installed; in that case it receives the takeover
                // command before registration.
                _prelogonManaged = !_allowUntrustedLanCertificate && DotNetPrelogonClient.Installed();
                if (_prelogonManaged) await DotNetPrelogonClient.CommandAsync("takeover", cancellationSource.Token);
                var challenge = await broker.CreatePersistentDeviceRegistrationChallengeAsync(fixedLocator, cancellationSource.Token);
                persistentDevice = _persistentDeviceIdentityStore.CreateLeaseProof(_persistentDeviceIdentity, fixedLocator, challenge);
            }
            // Quick support creates a new identity on every start, and its public key goes with
            // the lease request.
            if (QuickSupportRuntime.Enabled) _quickSupportIdentity = new();
            var lease = await broker.CreateHostLeaseAsync(fingerprint, direct, persistentDevice, cancellationSource.Token, _quickSupportIdentity?.PublicKeySpki);
            // Rechecked after the network call because a stop can land while it awaits. If the
            // workflow went stale after publishing, the lease is withdrawn only if _hostLease
            // still holds this exact lease, so a newer start's lease survives.
            if (!IsCurrentHostWorkflow(generation, cancellationSource.Token)) return;
            var newHostLease = new LeaseCredentials(lease.LeaseId, lease.LeaseToken);
            Interlocked.Exchange(ref _hostLease, newHostLease);
            if (!IsCurrentHostWorkflow(generation, cancellationSource.Token))
            {
                Interlocked.CompareExchange(ref _hostLease, null, newHostLease);
                return;
            }
            _hostCode.Text = lease.HostLocator;
            // Quick support must run behind a password; a lease without PasswordRequired fails the
            // start through the catch block below.
            if (QuickSupportRuntime.Enabled && !lease.PasswordRequired)
                throw new InvalidDataException(QuickSupportRuntime.Text(
                    "Der Server muss für kennwortgeschützte Schnellhilfe aktualisiert werden.",
                    "The server must be updated for password-protected Quick Support."));
            if (_prelogonManaged && _persistentDeviceIdentity is not null)
                _prelogonCertificate = await DotNetPrelogonClient.ProvisionAsync(_unattendedProfile!, _persistentDeviceIdentity, _persistentDeviceIdentityStore, broker.ServiceBrokerAuthority, cancellationSource.Token);
            _directHostListener?.SetHostLocator(lease.HostLocator);
            UpdateDirectLanAddress();
            UpdateTrayHostCode(lease.HostLocator);
            _copyHostCode.Enabled = true;
            // Persistent leases report whether the device key is hardware-backed; only an explicit
            // HardwareBacked of false picks the Windows-key text. Ephemeral leases show their
            // expiry as local short time.
            _hostStatus.Text = lease.PersistentDevice
                ? UiLanguage.Text(_persistentDeviceIdentity?.HardwareBacked == false ? "identity.windowsReady" : "desktop.persistentReady")
                : UiLanguage.Text("desktop.ephemeralReady", lease.ExpiresUtc.LocalDateTime.ToString("t"));
            _hostStart.Enabled = false;
            _operatorRequest.Enabled = false;
            _screenPicker.Enabled = _qualityPicker.Enabled = false;
            _hostStop.Enabled = _hostStop.Visible = true;
            // Renewal, console watching, directory publishing and polling all take the same token,
            // so cancelling _hostCancellation ends them together. The renewal task is also
            // observed for this generation.
            _hostLeaseRenewal = RenewLeaseLoopAsync(broker, newHostLease, lease.ExpiresUtc, cancellationSource.Token);
            ObserveHostRenewalAsync(_hostLeaseRenewal, generation, cancellationSource.Token);
            ObserveConsoleOwnershipAsync(generation, cancellationSource.Token);
            if (_unattendedProfile.IsConfigured) _hostDirectoryPublisher = PublishDeviceDirectoryLoopAsync(broker, newHostLease, cancellationSource.Token);
            // The screen chosen at start time is passed in, so later picker changes do not affect
            // this host.
            _hostWorkflow = PollHostRequestsAsync(selected.Screen, broker, newHostLease, generation, cancellationSource.Token);
            // key_protection is tpm for a hardware-backed persistent key, windows for any other
            // persistent lease, and ephemeral otherwise.
            ClientDiagnostics.Event("host", "lease_ready", ("generation", generation), ("key_protection", lease.PersistentDevice ? _persistentDeviceIdentity?.HardwareBacked == true ? "tpm" : "windows" : "ephemeral"));
        }
        catch (Exception ex)
        {
            // A failure from a stale generation is only logged; the UI and flags belong to the
            // newer workflow.
            ClientDiagnostics.Exception("host", "start_failed", ex, ("generation", generation));
            if (generation == Volatile.Read(ref _hostWorkflowGeneration))
            {
                // Marks a fixed-locator host whose registration got ConflictingLease before this
                // start held a lease of its own, when no recovery was cancelled.
                var previousFixedLease = !QuickSupportRuntime.Enabled
                    && _unattendedProfile.IsConfigured
                    && _hostLease is null
                    && !recoveryToken.IsCancellationRequested
                    && ex is HostRegistrationException { Code: HostRegistrationError.ConflictingLease };
                // The flags are assigned only after StopHostCoreAsync has torn down the
                // half-started host.
                await StopHostCoreAsync();
                _hostRegistrationConflict = previousFixedLease;
                // A start is retryable after a conflict, after a broker, timeout, transport or
                // security-policy failure, or after a cancellation that did not come from
                // recoveryToken.
                _hostStartRetryable = previousFixedLease
                    || ConnectionFailurePolicy.Classify(ex) is ConnectionFailure.BrokerUnavailable or ConnectionFailure.Timeout or ConnectionFailure.TransportUnavailable or ConnectionFailure.SecurityPolicyBlocked
                    || (ex is OperationCanceledException && !recoveryToken.IsCancellationRequested);
                _hostStatus.Text = UiLanguage.Text("desktop.hostStartFailed", DescribeConnectionError(ex));
                // On a conflict, recovery is requested with the generation current after the stop,
                // unless a recovery is already running.
                if (previousFixedLease && !HostReconnecting)
                    RequestHostRecovery(Volatile.Read(ref _hostWorkflowGeneration), registrationConflict: true);
            }
        }
    }

    /// <summary>
    /// Polls every 350 ms. Each unseen request is handled in turn, and an approved main session
    /// runs inside the loop, so polling pauses until that session ends; auxiliary sessions do not
    /// pause it.
    /// </summary>
    private async Task PollHostRequestsAsync(
        Screen screen,
        BrokerApiClient broker,
        LeaseCredentials lease,
        long generation,
        CancellationToken ct)
    {
        while (IsCurrentHostWorkflow(generation, ct))
        {
            try
            {
                var requests = await broker.GetHostRequestsAsync(lease, ct);
                if (!IsCurrentHostWorkflow(generation, ct)) break;
                // _seenRequests keeps a request the broker still lists from being handled twice.
                // An id is added only after its decision succeeds, so a request whose decision
                // call throws is tried again on the next poll.
                foreach (var request in requests.Where(x => !_seenRequests.Contains(x.RequestId)))
                {
                    // Each request holds update admission for all of its handling, including its
                    // session. When admission is refused, the poll loop ends entirely.
                    using var updateAdmission = _updateAdmission.TryEnter();
                    if (updateAdmission is null) return;
                    // Auxiliary requests that were handled, approved or not, are skipped here;
                    // quick support never takes that path.
                    if (!QuickSupportRuntime.Enabled && await TryStartAuxiliaryHostAsync(request, broker, lease, generation, ct)) continue;
                    var unattended = request.UnattendedAuthentication is not null;
                    var continuity = false;
                    // Quick support asks the local user. Otherwise a request without an unattended
                    // envelope is approved at this point, and an unattended one needs an accepted
                    // password, which may also ask for session continuity.
                    var approve = QuickSupportRuntime.Enabled
                        ? await ConfirmQuickSupportAsync(request, ct)
                        : !unattended || AuthenticateUnattendedRequest(request, out _, out continuity);
                    // An attended direct-discovery request also needs the listener to accept its
                    // proof; only then, because of the short-circuit, is the Yes/No dialog shown.
                    if (approve && request.DirectDiscoveryProof is not null && !unattended)
                        approve = _directHostListener?.ConsumeDiscoveryProof(request.DirectDiscoveryProof) == true
                            && await ConfirmDirectIpRequestAsync(ct);
                    // CreateHostHandshake returns null unless the unattended authentication
                    // succeeds, so attended sessions carry no host handshake.
                    var handshake = approve ? CreateHostHandshake(request) : null;
                    // The secure desktop bridge is used only for approved requests that ask for
                    // it, outside quick support and video evaluation, and only when the bridge
                    // probe succeeds.
                    var prelogon = approve
                        && request.SecureDesktopBridge
                        && !QuickSupportRuntime.Enabled
                        && !VideoEvaluationRuntime.Enabled
                        && await DotNetDesktopBridgeClient.ProbeAsync(ct);
                    // Optional features are offered only when allowed: Jrs5 video requires no
                    // bridge and a gate reporting built-in Jrs5, and resize also excludes the
                    // bridge.
                    var decision = await broker.DecideAsync(
                        lease, request.RequestId, approve,
                        request.RequestedCapabilities, ct,
                        request.DisplaySwitch && !VideoEvaluationRuntime.Enabled,
                        request.SecureAttention && !VideoEvaluationRuntime.Enabled,
                        !prelogon
                        && request.Jrs5Video
                        && NativeVideoRuntimeGate.Evaluate().UsesBuiltInJrs5,
                        prelogon,
                        approve && request.TextInput,
                        approve && request.ScreenSettings && !VideoEvaluationRuntime.Enabled,
                        approve && request.Jrs5Resize && !prelogon && !VideoEvaluationRuntime.Enabled);
                    // If the host stopped during the decision, a session the broker already opened
                    // is stopped so that it is not left running. The request stays unmarked.
                    if (!IsCurrentHostWorkflow(generation, ct))
                    {
                        if (decision.SessionId is not null) await StopLateSessionAsync(broker, lease, decision.SessionId);
                        return;
                    }
                    _seenRequests.Add(request.RequestId);
                    if (decision.SessionId is not null)
                    {
                        // A direct session's token and capabilities are authorised on the
                        // listener, and the finally block below revokes them however the session
                        // ends.
                        if (decision.DirectTransport is not null)
                            _directHostListener?.AuthorizeSession(decision.SessionId, decision.DirectTransport.SessionToken, decision.Capabilities);
                        ClientDiagnostics.Event("host", "session_approved", ("generation", generation), ("unattended", unattended), ("control", decision.Capabilities.HasFlag(RemoteCapability.Control)), ("data", (decision.Capabilities & (RemoteCapability.Files | RemoteCapability.Clipboard)) != 0));
                        // Published, then rechecked; CompareExchange clears the slot only if it
                        // still holds this session id.
                        Interlocked.Exchange(ref _activeHostSession, decision.SessionId);
                        if (!IsCurrentHostWorkflow(generation, ct))
                        {
                            Interlocked.CompareExchange(ref _activeHostSession, null, decision.SessionId);
                            await StopLateSessionAsync(broker, lease, decision.SessionId);
                            return;
                        }
                        // Control stop appears for Control; data stop appears for Files, Clipboard
                        // or Tunnel. The status distinguishes tunnel only, password control,
                        // attended control, and view only.
                        await InvokeOnUiAsync(() =>
                        {
                            if (!IsCurrentHostWorkflow(generation, ct)) return Task.CompletedTask;
                            _controlStop.Enabled = decision.Capabilities.HasFlag(RemoteCapability.Control);
                            _dataStop.Enabled = (decision.Capabilities & (RemoteCapability.Files | RemoteCapability.Clipboard | RemoteCapability.Tunnel)) != 0;
                            _controlStop.Visible = _controlStop.Enabled;
                            _dataStop.Visible = _dataStop.Enabled;
                            _hostStatus.Text = decision.Capabilities == RemoteCapability.Tunnel
                                ? UiLanguage.Text("tunnel.hostStarting")
                                : decision.Capabilities.HasFlag(RemoteCapability.Control)
                                ? unattended ? UiLanguage.Text("desktop.remoteActivePassword") : UiLanguage.Text("desktop.remoteActiveSession")
                                : UiLanguage.Text("desktop.viewActiveOnly");
                            // The window goes to the tray for every main session except in quick
                            // support or for a tunnel-only session.
                            if (!QuickSupportRuntime.Enabled && decision.Capabilities != RemoteCapability.Tunnel) { HideHostToTray(); if (_isHostProcess) HostProcessRuntime.HideViewerAsync(); }
                            return Task.CompletedTask;
                        });
                        if (!IsCurrentHostWorkflow(generation, ct))
                        {
                            await StopLateSessionAsync(broker, lease, decision.SessionId);
                            return;
                        }
                        try
                        {
                            // Awaited inline, so the next request is handled only after this
                            // session returns or throws.
                            if (decision.Capabilities == RemoteCapability.Tunnel) await RunHostTunnelAsync(broker, lease, decision.SessionId, unattended, generation, ct, handshake);
                            else await RunHostSessionAsync(screen, decision.SessionId, decision.Capabilities, ct, decision.DisplaySwitch, decision.SecureAttention, decision.Jrs5Video, handshake, decision.SecureDesktopBridge, continuity, decision.TextInput, decision.ScreenSettings, decision.Jrs5Resize);
                        }
                        finally { _directHostListener?.RevokeSession(decision.SessionId); }
                        ClientDiagnostics.Event("host", "session_ended", ("generation", generation), ("cancelled", ct.IsCancellationRequested));
                        // Cleared only if the slot still holds this session, so a newer session id
                        // is not wiped.
                        Interlocked.CompareExchange(ref _activeHostSession, null, decision.SessionId);
                        if (IsCurrentHostWorkflow(generation, ct))
                            await InvokeOnUiAsync(() =>
                            {
                                if (!IsCurrentHostWorkflow(generation, ct)) return Task.CompletedTask;
                                _controlStop.Enabled = _controlStop.Visible = false;
                                // Data stop stays available while any auxiliary session is still
                                // running.
                                _dataStop.Enabled = _dataStop.Visible = !_auxiliaryHosts.IsEmpty;
                                _hostStatus.Text = _auxiliaryHosts.IsEmpty
                                    ? UiLanguage.Text("desktop.connectionEndedReady")
                                    : UiLanguage.Text("extended.active");
                                return Task.CompletedTask;
                            });
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized && !QuickSupportRuntime.Enabled)
            {
                // A 401 outside quick support means the lease no longer works. Recovery is
                // requested for a current workflow, and this loop ends instead of retrying.
                if (IsCurrentHostWorkflow(generation, ct)) RequestHostRecovery(generation);
                break;
            }
            catch (Exception exception)
            {
                // Any other failure, including a cancellation not caused by ct, clears the active
                // session and resets the buttons. The loop then retries after 1 s, skipping the
                // usual 350 ms delay.
                ClientDiagnostics.Exception("host", "poll_failed", exception, ("generation", generation));
                if (!IsCurrentHostWorkflow(generation, ct)) break;
                Interlocked.Exchange(ref _activeHostSession, null);
                await InvokeOnUiAsync(() =>
                {
                    if (!IsCurrentHostWorkflow(generation, ct)) return Task.CompletedTask;
                    _controlStop.Enabled = _controlStop.Visible = false;
                    _dataStop.Enabled = _dataStop.Visible = !_auxiliaryHosts.IsEmpty;
                    _hostStatus.Text = exception is HttpRequestException
                        ? UiLanguage.Text("desktop.brokerTemporarilyUnavailable")
                        : UiLanguage.Text("desktop.sessionEndedReady", exception.Message);
                    return Task.CompletedTask;
                });
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            try { await Task.Delay(350, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Example: a workflow started as generation 3 stays current until its token is cancelled or
    /// another start raises the counter to 4.
    /// </summary>
    private bool IsCurrentHostWorkflow(long generation, CancellationToken ct) => !ct.IsCancellationRequested && generation == Volatile.Read(ref _hostWorkflowGeneration);

    /// <summary>
    /// An unattended request for files alone or for a tunnel alone (an AuxiliaryConnection: a
    /// distribution delivery or an automatic tunnel) is served beside the main session: approved
    /// only when its password checks out, then run in the background under _auxiliaryHosts, which
    /// the data stop button ends. Any other request is left to the main path (false).
    /// </summary>
    private async Task<bool> TryStartAuxiliaryHostAsync(RemoteRequestInfo request, BrokerApiClient broker, LeaseCredentials lease, long generation, CancellationToken ct)
    {
        var capabilities = request.RequestedCapabilities;
        // Enum equality is used, so only File alone or TcpTunnel alone qualifies; combined flags
        // such as File with Clipboard go to the main path.
        if (request.UnattendedAuthentication is null || capabilities is not (RemoteCapability.File or RemoteCapability.TcpTunnel))
            return false;
        // A rejected password still sends a denial to the broker and marks the request seen;
        // returning true keeps the main path from handling it again.
        var approve = AuthenticateUnattendedRequest(request);
        var authentication = approve ? CreateHostHandshake(request) : null;
        var decision = await broker.DecideAsync(lease, request.RequestId, approve, capabilities, ct);
        _seenRequests.Add(request.RequestId);
        // With no session id there is nothing to run, but the request still counts as handled.
        if (decision.SessionId is not { } sessionId) return true;
        if (!IsCurrentHostWorkflow(generation, ct))
        {
            await StopLateSessionAsync(broker, lease, sessionId);
            return true;
        }
        // Linked to the host token so that stopping the host ends auxiliary sessions; it is
        // registered before its task starts.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _auxiliaryHosts[sessionId] = lifetime;
        await InvokeOnUiAsync(() =>
        {
            _dataStop.Enabled = _dataStop.Visible = true;
            return Task.CompletedTask;
        });
        // Task.Run keeps the session off the poll loop, which moves straight on to the next
        // request.
        _auxiliaryTasks[sessionId] = Task.Run(() => RunAuxiliaryHostAsync(broker, lease, sessionId, decision.Capabilities, authentication, lifetime));
        return true;
    }

    /// <summary>
    /// One auxiliary session over its own managed channel: a tunnel whose ports the password
    /// already authorised, or a data session that stores and lists files as the main one does.
    /// </summary>
    private async Task RunAuxiliaryHostAsync(BrokerApiClient broker, LeaseCredentials lease, string sessionId,
        RemoteCapability capabilities, ManagedTransportAuthenticationContext? authentication, CancellationTokenSource lifetime)
    {
        ManagedWanSession? transport = null;
        try
        {
            // A null transport is treated as a failure with a localized message.
            transport = await ManagedWanSessionFactory.ConnectHostAsync(broker, lease, sessionId, capabilities, lifetime.Token,
                _managedTransportMode, _allowUntrustedLanCertificate, authentication).ConfigureAwait(false)
                ?? throw new IOException(UiLanguage.Text("extended.hostUnavailable"));
            // The tunnel runs as the host side and approves every connection request until the
            // lifetime token is cancelled.
            if (capabilities == RemoteCapability.TcpTunnel)
                await new TcpTunnelSession(transport.DataTransport, true, (_, token) => Task.FromResult(!token.IsCancellationRequested))
                    .RunAsync(null, 0, null, lifetime.Token).ConfigureAwait(false);
            else
            {
                await using var controller = new DataSessionController(new BackgroundDataPanel(),
                    new DataSocketClient(transport.DataTransport), transferSpaceCheck: _hostTransferSpaceCheck);
                // Connects to this session's host data endpoint, then waits on the controller
                // until it ends or the lifetime is cancelled.
                await controller.ConnectAsync(ToWebSocketUri("ws/data/host/" + sessionId), lease, capabilities, lifetime.Token).ConfigureAwait(false);
                await controller.WaitAsync(lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ClientDiagnostics.Exception("host", "auxiliary_failed", exception);
        }
        finally
        {
            // Cleanup order: the session leaves _auxiliaryHosts and its token is disposed,
            // transport disposal errors are ignored, the broker is told to stop, and the task
            // entry is removed last.
            _auxiliaryHosts.TryRemove(sessionId, out _);
            lifetime.Dispose();
            if (transport is not null) try { await transport.DisposeAsync().ConfigureAwait(false); } catch { }
            await StopLateSessionAsync(broker, lease, sessionId).ConfigureAwait(false);
            _auxiliaryTasks.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// The two overloads run the full check and discard the outputs they do not return.
    /// </summary>
    private bool AuthenticateUnattendedRequest(RemoteRequestInfo request) =>
        AuthenticateUnattendedRequest(request, out _);

    private bool AuthenticateUnattendedRequest(RemoteRequestInfo request, out string? operatorCommitment) =>
        AuthenticateUnattendedRequest(request, out operatorCommitment, out _);

    /// <summary>
    /// The host's half of an authenticated (unattended) connection: the device key signs the
    /// handshake the operator committed to in its request. Null for a request without one.
    /// </summary>
    private ManagedTransportAuthenticationContext? CreateHostHandshake(RemoteRequestInfo request)
    {
        if (!AuthenticateUnattendedRequest(request, out var commitment) || commitment is null
            || _persistentDeviceIdentity is not { } identity)
            return null;
        // The signing callback opens the private key for each signature and disposes it right
        // after signing.
        return ManagedTransportAuthenticationContext.ForHost(identity.PublicKeySpki, transcript =>
        {
            using var key = _persistentDeviceIdentityStore.OpenPrivateKey(identity);
            return ManagedHandshakeCrypto.Sign(key, transcript);
        }, commitment);
    }

    private bool AuthenticateUnattendedRequest(RemoteRequestInfo request, out string? operatorCommitment, out bool continuity)
    {
        continuity = false;
        operatorCommitment = null;
        try
        {
            // A request is rejected unless the profile and identity are loaded and the envelope
            // names this device's key fingerprint, compared in fixed time.
            if (!_unattendedProfile.IsConfigured
                || _persistentDeviceIdentity is null
                || request.UnattendedAuthentication is not { } envelope
                || !SecretValue.FixedTimeEquals(
                    _persistentDeviceIdentity.PublicKeyFingerprint,
                    envelope.HostKeyFingerprint))
            {
                return false;
            }

            using var privateKey = _persistentDeviceIdentityStore.OpenPrivateKey(_persistentDeviceIdentity);
            // The envelope must decrypt for this fixed locator, the requested capabilities and the
            // current time, and must carry an operator key commitment.
            if (!UnattendedAccessCrypto.TryDecryptAuthentication(
                privateKey,
                envelope,
                _unattendedProfile.FixedHostLocator,
                request.RequestedCapabilities,
                DateTimeOffset.UtcNow,
                out var payload)
                || payload?.OperatorKeyCommitment is null)
            {
                return false;
            }
            var passwordAccepted = UnattendedAccessProfileStore.VerifyPassword(_unattendedProfile, payload.Password);
            // The outputs are set only when the password is accepted, so a rejection leaves both
            // at their defaults.
            if (passwordAccepted)
            {
                operatorCommitment = payload.OperatorKeyCommitment;
                continuity = payload.SessionContinuity == true;
            }
            ClientDiagnostics.Event("host", passwordAccepted
                ? "unattended_authentication_accepted"
                : "unattended_authentication_rejected");
            return passwordAccepted;
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ClientDiagnostics.Warning("host", "unattended_authentication_rejected");
            return false;
        }
    }
    /// <summary>
    /// Returns false without asking if the form has no handle, is disposed, or the token is
    /// cancelled. No is the default button.
    /// </summary>
    private Task<bool> ConfirmDirectIpRequestAsync(CancellationToken ct)
    {
        if (!IsHandleCreated || IsDisposed || ct.IsCancellationRequested) return Task.FromResult(false);
        // RunContinuationsAsynchronously keeps the awaiting poll loop from resuming inline on the
        // UI thread inside the callback.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The box is owned by the form, so it is shown on the UI thread.
        BeginInvoke(new Action(() =>
        {
            try { completion.TrySetResult(DesktopMessageBox.Show(this, UiLanguage.Text("hostRequest.directBody"), UiLanguage.Text("hostRequest.directTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }));
        // Cancelling completes the task as canceled, so the poll loop's await throws
        // OperationCanceledException.
        ct.Register(() => completion.TrySetCanceled(ct));
        return completion.Task;
    }

    /// <summary>
    /// Best effort: the call is limited to 750 ms and every error is swallowed, so late-session
    /// cleanup never blocks or throws.
    /// </summary>
    private static async Task StopLateSessionAsync(BrokerApiClient broker, LeaseCredentials lease, string sessionId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(750));
        try
        {
            await broker.StopSessionAsync(lease, sessionId, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
