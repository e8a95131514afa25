/*
 * Runs one form in two roles, split across two processes. As the host process it stays in the tray
 * and answers HostProcessRequest commands, and as the split viewer it sends those commands and
 * polls the host for status. Each request reaching either side is moved onto the UI thread by
 * OnProcessThreadAsync and answered with a LocalHostProcessState snapshot, which the viewer shows
 * through ApplyRemoteHostState. _hostCommandsRunning and _hostCommandSequence keep a background
 * status poll from overwriting the state returned by a command. The rest covers registration
 * recovery with backoff, idle memory compaction in the host, prelogon revocation and a
 * clipboard-driven reliability test loop.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using ZenvaNix.Realtime.Video;
using ZenvaNix.Realtime.Video.Windows;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using JetUpdater;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.ProviderLoading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Runs synchronously, so the logoff is blocked until the handoff and the lease release finish
    /// or their time runs out.
    /// </summary>
    private void NotifyHostLogoff()
    {
        // Created outside the try so the finally block can bound the lease release with the same
        // outer 3 s budget.
        using var handoffTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            using var handoff = CancellationTokenSource.CreateLinkedTokenSource(handoffTimeout.Token);
            // The handoff gets only 750 ms of the 3 s, which leaves the rest for the release. For
            // example, a handoff that runs its full 750 ms still leaves about 2.25 s for
            // ReleaseHostLeaseAsync.
            handoff.CancelAfter(TimeSpan.FromMilliseconds(750));
            // Copied to a local so the null check and the call see the same delegate.
            var handler = _hostLogoffHandoff;
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, which lets the filter below match its type.
            if (handler is not null) handler(handoff.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
            System.Net.Sockets.SocketException or System.Net.WebSockets.WebSocketException or
            CryptographicException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only the listed exception types are reduced to a warning. Any other type propagates,
            // but the finally block still runs first.
            ClientDiagnostics.Warning("host", "logoff_handoff_not_sent", ("type", ex.GetType().Name));
        }
        finally
        {
            try
            {
                // The release is attempted whether or not the handoff succeeded, but only when
                // both a broker and a lease exist.
                if (_hostBroker is not null && _hostLease is not null)
                    _hostBroker.ReleaseHostLeaseAsync(_hostLease, handoffTimeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) { DotNetDesktopBridgeDiagnostics.Failure(90, ex); }
        }
    }
    /// <summary>
    /// The host process's tray Exit: the start shuts the host down and ends the process.
    /// </summary>
    internal event Action? HostProcessExit;
    /// <summary>
    /// Set only by InitializeHostProcess. It makes ScheduleHostIdleMemoryRelease do anything at
    /// all.
    /// </summary>
    private bool _isHostProcess;
    /// <summary>
    /// Stays false in a viewer that only serves the channel, which disables status polling and
    /// self-exit.
    /// </summary>
    private bool _isSplitViewer;
    /// <summary>
    /// Read by the channel's second callback: a MigrationExit request exits the viewer only when
    /// this is set.
    /// </summary>
    private bool _migrationExitPrepared;
    /// <summary>
    /// Prevents RefreshRemoteHost from starting a second poll while one is still awaiting.
    /// </summary>
    private bool _hostRefreshBusy;
    /// <summary>
    /// Count of SendHostCommandAsync calls in flight, changed only with Interlocked.
    /// </summary>
    private int _hostCommandsRunning;
    /// <summary>
    /// Bumped whenever a command ends, whether it succeeded or failed. A poll that saw an older
    /// value drops its answer.
    /// </summary>
    private int _hostCommandSequence;
    /// <summary>
    /// Earliest UTC time of the next status poll. This throttles polling to one per second.
    /// </summary>
    private DateTime _nextHostRefresh;
    /// <summary>
    /// Last state received from the host. Null before the first answer or after the host became
    /// unreachable.
    /// </summary>
    private HostProcessState? _remoteHost;
    private HostInstanceLease? _hostInstanceLease;
    private Task? _viewerProcessServer;
    /// <summary>
    /// Created stopped. It only runs after ScheduleHostIdleMemoryRelease restarts it.
    /// </summary>
    private System.Windows.Forms.Timer? _hostIdleMemoryTimer;
    private System.Windows.Forms.Timer? _splitViewerLifetimeTimer;

    /// <summary>
    /// The split viewer's host commands, with its screen and quality choice. The answer replaces
    /// the shown host state, and the sequence step discards a status poll that overlapped it. False
    /// when the host process cannot be reached.
    /// </summary>
    private async Task<bool> SendHostCommandAsync(HostProcessCommand command)
    {
        // Incremented before the call so a poll starting during the await sees HostCommandBusy and
        // skips.
        Interlocked.Increment(ref _hostCommandsRunning);
        try
        {
            // The request carries the viewer's current picker indices, which the host validates
            // only for Start.
            var state = await HostProcessChannel.CallAsync(false,
                new HostProcessRequest(command, _screenPicker.SelectedIndex, _qualityPicker.SelectedIndex),
                _processChannelLifetime.Token, 30000);
            // Bumped before the state is applied, so a poll that began earlier finds a changed
            // sequence and discards its older answer.
            _hostCommandSequence++;
            _remoteHost = state;
            ApplyRemoteHostState();
            return true;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or
            UnauthorizedAccessException or Win32Exception)
        {
            // A failure also invalidates any overlapping poll, so the unavailable text set below
            // is not overwritten by stale state.
            _hostCommandSequence++;
            ClientDiagnostics.Warning("host_process", "command_failed", ("command", command), ("type", ex.GetType().Name));
            if (!_applicationClosing)
                _hostStatus.Text = QuickSupportRuntime.Text("Hostprozess nicht erreichbar", "Host process unavailable");
            return false;
        }
        finally
        {
            // Done in finally so the busy flag clears even for exception types the filter lets
            // through.
            Interlocked.Decrement(ref _hostCommandsRunning);
        }
    }
    /// <summary>
    /// Volatile read pairs with the Interlocked writes made from async continuations.
    /// </summary>
    private bool HostCommandBusy => Volatile.Read(ref _hostCommandsRunning) != 0;
    internal void InitializeHostProcess()
    {
        // Marks the host role, which RefreshRemoteHost and the idle memory release rely on.
        _isHostProcess = true;
        _usesWpfShell = false;
        ShowInTaskbar = false;
        // Reading Handle forces the window handle to exist, so BeginInvoke works although the form
        // is never shown.
        _ = Handle;
        // Makes awaits started on this thread resume on the UI thread.
        SynchronizationContext.SetSynchronizationContext(
            new WindowsFormsSynchronizationContext());
        RefreshScreens();
        _trayIcon.Visible = true;
        if (_trayJobs is not null) _trayJobs.Visible = false;
        // The 3 s interval is a quiet period: each restart by ScheduleHostIdleMemoryRelease pushes
        // the tick back.
        _hostIdleMemoryTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        _hostIdleMemoryTimer.Tick += (_, _) =>
        {
            if (_applicationClosing)
            {
                _hostIdleMemoryTimer.Stop();
                return;
            }
            // While any session, data controller, pending cleanup, auxiliary host or unfinished
            // auxiliary task remains, the timer keeps running and checks again on the next tick.
            if (_activeHostSession is not null ||
                _activeHostManagedWanSession is not null ||
                _activeHostWebRtcSession is not null || _hostDataController is not null ||
                !_pendingHostCleanup.IsCompleted ||
                _auxiliaryHosts.Count != 0 ||
                _auxiliaryTasks.Values.Any(task => !task.IsCompleted)) return;
            // Stopped once idle, so each schedule leads to at most one compaction.
            _hostIdleMemoryTimer.Stop();
            // Skipped only when both limits hold. For example, a 10 MiB heap with 40 MiB committed
            // still triggers compaction.
            if (GC.GetTotalMemory(false) < 16 * 1024 * 1024 &&
                GC.GetGCMemoryInfo().TotalCommittedBytes < 32 * 1024 * 1024)
                return;
            // CompactOnce applies to the next blocking full collection only, after which the
            // setting reverts by itself.
            GCSettings.LargeObjectHeapCompactionMode =
                GCLargeObjectHeapCompactionMode.CompactOnce;
            // A blocking, compacting, aggressive collection of all generations, which lets the
            // runtime release committed memory.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
        };
    }
    private void ScheduleHostIdleMemoryRelease()
    {
        // BeginInvoke needs a live handle, so the call is dropped before the handle exists or
        // after disposal.
        if (!_isHostProcess || _applicationClosing || IsDisposed || !IsHandleCreated)
            return;
        BeginInvoke(() =>
        {
            if (_applicationClosing || _hostIdleMemoryTimer is null) return;
            // Stop followed by Start restarts the full 3 s interval, so repeated calls debounce
            // into one release.
            _hostIdleMemoryTimer.Stop();
            _hostIdleMemoryTimer.Start();
        });
    }

    /// <summary>
    /// The viewer's end of the channel and, in a split viewer, its host process's lifetime. A viewer
    /// without a host process (split false) only serves the channel: the migration helper asks every
    /// viewer it finds running.
    /// </summary>
    internal void InitializeSplitViewer(bool split = true)
    {
        _isSplitViewer = split;
        _ = Handle;
        // Requests are run on the UI thread via OnProcessThreadAsync. The second callback also
        // receives each request and acts only on a prepared MigrationExit.
        _viewerProcessServer = HostProcessChannel.ServeAsync(viewer: true, (request, ct) =>
            OnProcessThreadAsync(() =>
            {
                // MigrationStatus only reads state. MigrationExit prepares the exit, HideViewer
                // hides to the tray, and any other command restores the window.
                if (request.Command != HostProcessCommand.MigrationStatus)
                {
                    if (request.Command == HostProcessCommand.MigrationExit)
                        PrepareMigrationExit();
                    else if (request.Command == HostProcessCommand.HideViewer) HideWpfToTray();
                    else RestoreWpfWindow();
                }
                return Task.FromResult(LocalHostProcessState());
            }, ct), _processChannelLifetime.Token, request =>
        {
            if (request.Command != HostProcessCommand.MigrationExit ||
                !_migrationExitPrepared) return;
            // The exit is queued on the UI thread rather than run inside the channel callback.
            BeginInvoke(async () => await ExitWpfAsync());
        });
        // A viewer without its own host process gets no lifetime timer.
        if (!split) return;
        _splitViewerLifetimeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _splitViewerLifetimeTimer.Tick += async (_, _) =>
        {
            if (_applicationClosing) return;
            // While the WPF window exists the host is polled. Once it is gone, the viewer exits as
            // soon as nothing else keeps it open.
            if (_wpfWindow is not null)
                RefreshRemoteHost();
            else if (CanExitSplitViewer())
                await ExitWpfAsync();
        };
        _splitViewerLifetimeTimer.Start();
    }

    /// <summary>
    /// All conditions must hold: split role, no WPF window, no operator session, no extended
    /// window, no pending distribution work and no visible WPF window of any kind.
    /// </summary>
    private bool CanExitSplitViewer()
    {
        return _isSplitViewer &&
               _wpfWindow is null &&
               _operatorCancellation is null &&
               _extendedWindow is null &&
               !(_distribution?.HasPendingWork ?? false) &&
               !System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().Any(window => window.IsVisible);
    }

    internal Task<HostProcessState> HandleHostProcessRequestAsync(
        HostProcessRequest request, CancellationToken ct) => OnProcessThreadAsync(async () =>
        {
            // Once closing has started, every command, including Start and Stop, only returns the
            // current snapshot.
            if (_applicationClosing) return LocalHostProcessState();
            switch (request.Command)
            {
                case HostProcessCommand.Diagnostics:
                    // The with expression copies the snapshot and adds the compact diagnostics
                    // export, the only place Diagnostics is filled.
                    return LocalHostProcessState() with { Diagnostics = ClientDiagnostics.CompactExport() };
                case HostProcessCommand.MigrationExit:
                    PrepareMigrationExit();
                    return LocalHostProcessState();
                case HostProcessCommand.UpdateExit:
                    PrepareUpdateExit();
                    return LocalHostProcessState();
                // Start while a host is already running returns the snapshot. This guarded case
                // must stay above the plain Start case, which therefore only matches when
                // _hostCancellation is null.
                case HostProcessCommand.Start when _hostCancellation is not null:
                case HostProcessCommand.Status:
                case HostProcessCommand.Exit:
                case HostProcessCommand.MigrationStatus:
                    return LocalHostProcessState();
                case HostProcessCommand.Start:
                    // Settings and screens are reloaded before validation, so the allowed index
                    // range matches the monitors present now.
                    ReloadHostProcessSettings();
                    RefreshScreens();
                    // -1 keeps the current selection, and anything outside -1 to count-1 rejects
                    // the request. With two screens, 1 selects the second screen, -1 keeps the
                    // selection and 2 throws.
                    if (request.Screen < -1 || request.Screen >= _screenPicker.Items.Count ||
                        request.Quality < -1 || request.Quality >= _qualityPicker.Items.Count)
                        throw new InvalidDataException();
                    if (request.Screen >= 0 && request.Screen < _screenPicker.Items.Count)
                        _screenPicker.SelectedIndex = request.Screen;
                    if (request.Quality >= 0 && request.Quality < _qualityPicker.Items.Count)
                        _qualityPicker.SelectedIndex = request.Quality;
                    await StartHostAsync();
                    return LocalHostProcessState();
                case HostProcessCommand.Stop:
                    // Waiting for the pending cleanup makes the returned state describe a fully
                    // stopped host.
                    await StopHostAsync();
                    await _pendingHostCleanup;
                    return LocalHostProcessState();
                case HostProcessCommand.RevokeControl:
                    await RevokeControlAsync();
                    return LocalHostProcessState();
                case HostProcessCommand.RevokeData:
                    await RevokeDataAsync();
                    return LocalHostProcessState();
                case HostProcessCommand.ReloadSettings:
                    ReloadHostProcessSettings();
                    return LocalHostProcessState();
                default:
                    // An unknown command is rejected.
                    throw new InvalidDataException();
            }
        }, ct);

    /// <summary>
    /// Runs action on the UI thread and hands its result back to the caller's thread. A form that
    /// is disposed or closing yields an already-canceled task without queueing anything.
    /// </summary>
    private Task<T> OnProcessThreadAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the UI thread inside TrySetResult.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed || _applicationClosing)
            return Task.FromCanceled<T>(new CancellationToken(true));
        BeginInvoke(async () =>
        {
            try
            {
                // ct is checked only when the queued work starts. It is not passed into action.
                ct.ThrowIfCancellationRequested();
                completion.TrySetResult(await action());
            }
            catch (OperationCanceledException)
            {
                // Any cancellation inside action, whatever its token, ends the task as canceled.
                completion.TrySetCanceled();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        // WaitAsync lets the caller stop waiting when ct fires, but queued or running UI work is
        // not aborted.
        return completion.Task.WaitAsync(ct);
    }

    /// <summary>
    /// Built from the host's own controls and fields, so it is read on the UI thread. Callers here
    /// reach it through OnProcessThreadAsync or the UI thread itself.
    /// </summary>
    private HostProcessState LocalHostProcessState() => new(
        ProcessId: Environment.ProcessId,
        Active: _hostCancellation is not null,
        CanControl: _controlStop.Enabled,
        CanData: _dataStop.Enabled,
        Code: _hostCode.Text,
        Address: _hostLanAddress.Text,
        Status: _hostStatus.Text,
        Performance: _hostPerformanceStatus.Text,
        Screen: _screenPicker.SelectedIndex,
        Quality: _qualityPicker.SelectedIndex,
        ScreenItems: _screenPicker.Items.Cast<object>().Select(item => item.ToString() ?? "").ToArray(),
        Generation: _hostWorkflowGeneration,
        StartupPending: _hostWorkflow is { IsCompleted: false },
        ApplicationClosing: _applicationClosing,
        Reconnecting: HostReconnecting,
        UpdateBusy: UpdateBusy,
        UpdateExitPrepared: UpdateExitPrepared,
        MigrationBusy: MigrationBusy,
        MigrationExitPrepared: _migrationExitPrepared,
        Diagnostics: null);

    private void ReloadHostProcessSettings()
    {
        // Order matters: the access profile first, then settings, then the language they name, and
        // last the relabelling of controls.
        LoadUnattendedAccessProfile();
        _clientSettings = ClientSettings.Load();
        UiLanguage.Use(UiLanguage.Resolve(_clientSettings.Language));
        ApplyLanguage();
    }

    internal async Task ShutdownHostProcessAsync()
    {
        // The flags are set first so timers, BeginInvoke guards and the request handler see the
        // shutdown before anything is stopped.
        _applicationClosing = true;
        _exitRequestedFromTray = true;
        _trayIcon.Visible = false;
        await StopAllAsync();
        // Sessions are stopped first, then their cleanup and any registration recovery are awaited
        // before the method returns.
        await _pendingHostCleanup;
        await _hostRecoveryTask;
    }

    /// <summary>
    /// Called from the 1 s lifetime timer. Being async void, its failures are handled entirely
    /// inside.
    /// </summary>
    private async void RefreshRemoteHost()
    {
        // A poll is skipped outside the split role, while another poll or a command is running, or
        // before the throttle time.
        if (!_isSplitViewer || _hostRefreshBusy || HostCommandBusy || DateTime.UtcNow < _nextHostRefresh) return;
        _hostRefreshBusy = true;
        // The sequence is captured before awaiting, so a command that ends meanwhile makes this
        // answer stale.
        var sequence = _hostCommandSequence;
        // The throttle is set before the call, so failures are also retried at most once per
        // second.
        _nextHostRefresh = DateTime.UtcNow.AddSeconds(1);
        try
        {
            var state = await HostProcessChannel.CallAsync(false,
                new HostProcessRequest(HostProcessCommand.Status, -1, -1, 1),
                _processChannelLifetime.Token, 1500);
            // The answer is applied only if no command is running and none ended since the poll
            // began.
            if (!_applicationClosing && !HostCommandBusy && sequence == _hostCommandSequence)
            {
                _remoteHost = state;
                ApplyRemoteHostState();
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or
            UnauthorizedAccessException or Win32Exception)
        {
            // The reset happens once per outage: after _remoteHost is cleared, further failures
            // leave the UI alone.
            if (!_applicationClosing && !HostCommandBusy && sequence == _hostCommandSequence &&
                _remoteHost is not null)
            {
                _remoteHost = null;
                _hostCode.Text = UiLanguage.Text("desktop.notStarted");
                _hostStatus.Text = QuickSupportRuntime.Text(
                    "Hostprozess nicht erreichbar", "Host process unavailable");
                _hostStop.Enabled = _copyHostCode.Enabled =
                    _controlStop.Enabled = _dataStop.Enabled = false;
                // The pickers and Start are re-enabled so a new host can be started from the
                // viewer.
                _hostStart.Enabled = _qualityPicker.Enabled =
                    _screenPicker.Enabled = true;
            }
        }
        finally
        {
            _hostRefreshBusy = false;
        }
    }

    private void ApplyRemoteHostState()
    {
        var state = _remoteHost;
        if (state is null) return;
        _hostCode.Text = state.Code;
        _hostLanAddress.Text = state.Address;
        _hostStatus.Text = state.Status;
        _hostPerformanceStatus.Text = state.Performance;
        // Start and Stop are mutually exclusive, and a reconnecting host counts as running.
        _hostStart.Enabled = !state.Active && !state.Reconnecting;
        _hostStop.Enabled = state.Active || state.Reconnecting;
        _controlStop.Enabled = state.CanControl;
        _dataStop.Enabled = state.CanData;
        _copyHostCode.Enabled = state.Active;
        _screenPicker.Enabled = _qualityPicker.Enabled = !state.Active && !state.Reconnecting;
        // The pickers follow the host only while it shares. When idle, the viewer's own choice
        // stays.
        if (state.Active)
        {
            if (state.Screen >= 0 && state.Screen < _screenPicker.Items.Count)
                _screenPicker.SelectedIndex = state.Screen;
            if (state.Quality >= 0 && state.Quality < _qualityPicker.Items.Count)
                _qualityPicker.SelectedIndex = state.Quality;
        }
        // The tray icon shows only when the WPF window is gone but the viewer still cannot exit.
        _trayIcon.Visible = _wpfWindow is null && !CanExitSplitViewer();
    }

    /// <summary>
    /// Returns false when no host is sharing, true when a running host was stopped and confirmed
    /// inactive, and null when this cannot be confirmed. A failed or unconfirmed Stop returns null
    /// without a message, and an unreachable channel shows the message first.
    /// </summary>
    private async Task<bool?> PrepareSplitHostSettingsAsync()
    {
        try
        {
            var status = await HostProcessChannel.CallAsync(false,
                new HostProcessRequest(HostProcessCommand.Status, -1, -1, 1),
                CancellationToken.None, 3000);
            _remoteHost = status;
            // An idle host needs no stop.
            if (!status.Active && !status.Reconnecting) return false;
            // Confirmation relies on the state SendHostCommandAsync stored from the Stop reply.
            return await SendHostCommandAsync(HostProcessCommand.Stop) &&
                   _remoteHost is { Active: false, Reconnecting: false }
                ? true
                : null;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // Closing can be the reason the channel is unavailable. Its stale
            // server name must never make a changed profile look active.
            if (HostInstanceLease.TryAcquire(out var probe))
            {
                probe.Dispose();
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        // Reached when the lease is held by an unreachable host or access to the channel was
        // denied.
        DesktopMessageBox.Show(this, QuickSupportRuntime.Text(
            "Der laufende Host ist nicht erreichbar. Bitte die Freigabe am Host beenden, bevor die Zugangsdaten geändert werden.",
            "The running host is unavailable. Stop sharing at the host before changing access credentials."),
            "Link2View", MessageBoxButtons.OK, MessageBoxIcon.None);
        return null;
    }

    /// <summary>
    /// Tries two revocation paths: a signed proof file and the prelogon disable command. A failure
    /// of the command is only logged once the proof file was written.
    /// </summary>
    private async Task DisablePrelogonAsync()
    {
        bool revoked = false;
        // The proof file is attempted only when both a prelogon certificate and a persistent
        // device identity exist.
        if (_prelogonCertificate is { } certificate && _persistentDeviceIdentity is { } identity)
        {
            try
            {
                // The private key is disposed as soon as the proof is signed.
                using var key = _persistentDeviceIdentityStore.OpenPrivateKey(identity);
                var proof = HostServiceDelegationCrypto.SignRevocation(
                    key, certificate.Payload.HostLocator, certificate.Payload.BrokerAuthority,
                    certificate.Payload.Generation, HostServiceDelegationCrypto.CertificateDigest(certificate),
                    "local-stop", SecretValue.CreateToken());
                var path = Path.GetDirectoryName(Environment.ProcessPath)! + ".update\\prelogon-stop.json";
                // Link targets are refused before the atomic write.
                ReleaseSecurity.RejectLinks(path);
                UnattendedAccessProfileStore.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(
                    proof, ReleaseSecurity.Json));
                revoked = true;
            }
            catch (Exception ex) { DotNetDesktopBridgeDiagnostics.Failure(86, ex); }
        }
        try
        {
            // The command runs even after the proof file was written.
            await DotNetPrelogonClient.CommandAsync("disable", CancellationToken.None);
            revoked = true;
        }
        catch (Exception ex) when (revoked)
        {
            DotNetDesktopBridgeDiagnostics.Failure(87, ex);
        }
        if (!revoked) throw new IOException("Prelogon stop could not be confirmed.");
    }

    /// <summary>
    /// Reconnecting means a recovery source exists and has not been canceled.
    /// </summary>
    private bool HostReconnecting =>
        Volatile.Read(ref _hostRecoveryCancellation) is { IsCancellationRequested: false };

    /// <summary>
    /// Exchange takes and clears the source atomically, so only one caller cancels a given
    /// recovery.
    /// </summary>
    private void CancelHostRecovery() =>
        Interlocked.Exchange(ref _hostRecoveryCancellation, null)?.Cancel();

    private void RequestHostRecovery(long generation, bool registrationConflict = false)
    {
        // Recovery is never scheduled in QuickSupport mode, while closing, or without a live
        // handle.
        if (QuickSupportRuntime.Enabled || _applicationClosing || IsDisposed || !IsHandleCreated)
            return;
        try
        {
            BeginInvoke(() =>
            {
                // Rechecked on the UI thread: a newer workflow generation, a host that was stopped
                // (unless this is a registration conflict) or an already running recovery drops
                // the request.
                if (_applicationClosing || generation != _hostWorkflowGeneration ||
                    (!registrationConflict && _hostCancellation is null) || HostReconnecting)
                    return;
                var recovery = new CancellationTokenSource();
                _hostRecoveryCancellation = recovery;
                _hostRecoveryTask = RecoverHostRegistrationAsync(recovery);
            });
        }
        catch (InvalidOperationException) when (_applicationClosing || IsDisposed || !IsHandleCreated)
        {
            // The disposal race can be observed by an abandoned renewal loop.
        }
    }

    private async Task RecoverHostRegistrationAsync(CancellationTokenSource recovery)
    {
        var ct = recovery.Token;
        try
        {
            // The current host is fully stopped and cleaned up before the first retry.
            await StopHostCoreAsync();
            await _pendingHostCleanup;
            var attempt = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (_applicationClosing) return;
                await WaitForOwnConsoleAsync(ct);
                _hostStart.Enabled = false;
                _hostStop.Enabled = _hostStop.Visible = true;
                _screenPicker.Enabled = _qualityPicker.Enabled = false;
                _hostStatus.Text = _hostRegistrationConflict
                    ? QuickSupportRuntime.Text("Diese feste ID ist noch online. Die Freigabe wird automatisch erneut angemeldet …", "This fixed ID is still online. Sharing will be registered again automatically …")
                    : QuickSupportRuntime.Text("Verbindung zum Server unterbrochen. Freigabe wird automatisch wieder angemeldet …",
                        "Server connection interrupted. Automatically registering sharing again …");
                // Exponential backoff capped at 10 s: attempts 0 to 4 wait 1, 2, 4, 8 and 10 s,
                // and later attempts stay at 10 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, 1 << Math.Min(attempt, 4))), ct);
                ClientDiagnostics.Event("host", "registration_retry", ("attempt", attempt + 1));
                await StartHostCoreAsync(ct);
                ct.ThrowIfCancellationRequested();
                // The loop ends on a lease, meaning registration succeeded, or on a rejection that
                // is not retryable.
                if (_hostLease is not null || !_hostStartRetryable)
                {
                    ClientDiagnostics.Event("host", _hostLease is not null ? "registration_recovered" : "registration_rejected",
                        ("attempt", attempt + 1));
                    return;
                }
                // The cleanup of the failed start must finish before the next attempt.
                await _pendingHostCleanup;
                attempt++;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Warning("host", "reconnect_failed", ("type", ex.GetType().Name));
        }
        finally
        {
            // The field is cleared only if it still holds this recovery, so a newer recovery is
            // not erased.
            Interlocked.CompareExchange(ref _hostRecoveryCancellation, null, recovery);
            recovery.Dispose();
        }
    }

    /// <summary>
    /// Waits for the lease renewal loop and requests recovery for its generation when the loop ends
    /// with an error while ct is not canceled.
    /// </summary>
    private async Task ObserveHostRenewalAsync(Task renewal, long generation, CancellationToken ct)
    {
        // ConfigureAwait(false) lets this continuation run off the UI thread. RequestHostRecovery
        // marshals back with BeginInvoke.
        try { await renewal.ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ClientDiagnostics.Warning("host", "lease_renewal_ended", ("type", ex.GetType().Name));
            if (!ct.IsCancellationRequested) RequestHostRecovery(generation);
        }
    }

    /// <summary>
    /// Reads a session ID from the clipboard and runs up to ReliabilityIterations connect-and-stop
    /// cycles. Each iteration is timed to the first frame and to the stop, and the report is
    /// rewritten after each one. The loop ends early on the first result that is not CONNECTED.
    /// </summary>
    private async Task RunReliabilityModeAsync()
    {
        var results = new List<ReliabilityIteration>();
        try
        {
            var text = Clipboard.GetText().Trim();
            // The clipboard text must normalize to a host locator, or the run ends at once with a
            // RUNNER_ERROR entry.
            if (!HostLocator.TryNormalize(text, out var normalizedLocator))
                throw new InvalidOperationException("Zwischenablage enthält keine gültige kurzlebige Sitzungs-ID.");

            for (var iteration = 1; iteration <= ReliabilityIterations; iteration++)
            {
                Text = $"Link2View – Zuverlässigkeitstest {iteration}/{ReliabilityIterations}";
                _operatorCode.Text = normalizedLocator;
                var firstFrameTimer = Stopwatch.StartNew();
                await StartOperatorAsync(false);

                // Stays TIMEOUT unless a frame or an error text appears before
                // ReliabilityFirstFrameTimeout.
                var result = "TIMEOUT";
                var detail = string.Empty;
                while (firstFrameTimer.Elapsed < ReliabilityFirstFrameTimeout)
                {
                    if (_viewer.Image is not null)
                    {
                        result = "CONNECTED";
                        // A non-blank performance text is preferred as the detail, otherwise the
                        // operator status is used.
                        detail = string.IsNullOrWhiteSpace(_performanceStatus.Text)
                            ? _operatorStatus.Text
                            : _performanceStatus.Text;
                        break;
                    }
                    if (IsReliabilityError(_operatorStatus.Text))
                    {
                        result = "ERROR";
                        detail = _operatorStatus.Text;
                        break;
                    }
                    // Polls every 25 ms.
                    await Task.Delay(25);
                }
                var firstFrameMs = firstFrameTimer.ElapsedMilliseconds;

                var stopTimer = Stopwatch.StartNew();
                await StopOperatorAsync(true, true);
                var stopMs = stopTimer.ElapsedMilliseconds;
                results.Add(new ReliabilityIteration(iteration, result, firstFrameMs, stopMs, detail));
                WriteReliabilityReports(results);
                // One failed iteration ends the run, so the report never mixes failures with later
                // successes.
                if (!string.Equals(result, "CONNECTED", StringComparison.Ordinal)) break;
                await Task.Delay(ReliabilityInterIterationDelay);
            }
        }
        catch (Exception ex)
        {
            // A runner failure is numbered after the entries already recorded.
            results.Add(new ReliabilityIteration(results.Count + 1, "RUNNER_ERROR", 0, 0, ex.Message));
            WriteReliabilityReports(results);
        }
        finally
        {
            // Shows how many iterations connected out of the planned count, even when the run
            // stopped early.
            Text = $"Link2View – Zuverlässigkeitstest beendet ({results.Count(x => x.Result == "CONNECTED")}/{ReliabilityIterations})";
            await Task.Delay(500);
            // Close alone would count as a user close and hide the window to the tray.
            ExitApplicationFromTray();
        }
    }

    /// <summary>
    /// Only the ended-session and ended-screen-transfer texts of the current language, each up to
    /// its {0}, count as errors. Any other status text runs until the timeout.
    /// </summary>
    private static bool IsReliabilityError(string status) =>
        status.StartsWith(UiLanguage.Text("desktop.sessionEndedReady").Split("{0}")[0], StringComparison.Ordinal) ||
        status.StartsWith(UiLanguage.Text("desktop.videoEnded").Split("{0}")[0], StringComparison.Ordinal);
}
