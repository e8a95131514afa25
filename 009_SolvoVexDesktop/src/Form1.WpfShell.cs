/*
 * Provides the WPF shell side of the main form: tunnel port consent, exit gating for updates and
 * migration, operator lease renewal, the swap from one viewer session to the next, and the WPF
 * main, tray, extended and viewer windows. CreateWpfModel attaches the window and creates the form
 * handle; StartWpfAsync then runs once, and StopWpfAsync runs its teardown only once, however
 * often it is called. A viewer transition keeps a copied last frame on screen:
 * BeginViewerTransition makes the copy, NewViewerImage releases it, and ConfirmFreshViewerPaint
 * ends the transition once a new image has been seen. _applicationClosing is shared by most
 * methods here, and they back off once it is set.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.ProviderLoading;
using System.Buffers;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Asks whether a tunnel to the port may be opened; the WPF shell uses its own dialog,
    /// otherwise a fixed WinForms dialog is built here, and cancelling the token closes either one
    /// as a refusal.
    /// </summary>
    private bool ConfirmTunnelPort(int port, CancellationToken ct)
    {
        if (_usesWpfShell)
            return DialogWindows.Confirm(
                SolvoVex.Localization.UiLanguage.Text("tunnel.title"),
                SolvoVex.Localization.UiLanguage.Text("tunnel.consent", port),
                SolvoVex.Localization.UiLanguage.Text("tunnel.allow"),
                ct);
        using var dialog = new Form
        {
            Text = SolvoVex.Localization.UiLanguage.Text("tunnel.title"),
            ClientSize = new Size(460, 190),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            Font = Font
        };
        dialog.Controls.Add(new Label { Text = SolvoVex.Localization.UiLanguage.Text("tunnel.consent", port), Location = new Point(20, 18), Size = new Size(420, 110) });
        var allow = new Button { Text = SolvoVex.Localization.UiLanguage.Text("tunnel.allow"), DialogResult = DialogResult.Yes, Location = new Point(225, 140), Size = new Size(105, 32) };
        var deny = new Button { Text = SolvoVex.Localization.UiLanguage.Text("tunnel.deny"), DialogResult = DialogResult.No, Location = new Point(335, 140), Size = new Size(105, 32) };
        dialog.Controls.AddRange([allow, deny]);
        // Enter and Escape both map to deny, so allowing needs an explicit click on the allow
        // button.
        dialog.AcceptButton = deny;
        dialog.CancelButton = deny;
        // Forces creation of the dialog's handle before ShowDialog, so the cancellation callback's
        // BeginInvoke has a handle to post to even if cancellation fires early.
        _ = dialog.Handle;
        // When cancellation arrives while the dialog is up, it is closed on its own thread;
        // InvalidOperationException from a handle that is already gone is ignored.
        using var registration = ct.Register(() =>
        {
            try { dialog.BeginInvoke(() => { if (!dialog.IsDisposed) dialog.Close(); }); }
            catch (InvalidOperationException) { }
        });
        // The token is checked before showing, so nothing is shown if it is already cancelled, and
        // again afterwards, so a click that races a cancellation still yields false.
        return !ct.IsCancellationRequested && dialog.ShowDialog(this) == DialogResult.Yes && !ct.IsCancellationRequested;
    }
    internal bool UpdateExitPrepared => _updateAdmission.IsQuiescing;

    /// <summary>
    /// True unless this is the host process and every host session, cleanup, auxiliary host and
    /// task, and update admission is idle; outside the host process the left side is always true.
    /// It is also true while a host cancellation source exists without a workflow.
    /// </summary>
    private bool UpdateBusy =>
        !(_isHostProcess &&
        !HostCommandBusy &&
        !HostReconnecting &&
        _activeHostSession == null &&
        _activeHostManagedWanSession == null &&
        _activeHostWebRtcSession == null &&
        _hostDataController == null &&
        _pendingHostCleanup.IsCompleted &&
        _auxiliaryHosts.IsEmpty &&
        !_auxiliaryTasks.Values.Any(t => !t.IsCompleted) &&
        !_updateAdmission.Busy) ||
        (_hostCancellation != null &&
        _hostWorkflow == null);

    /// <summary>
    /// The busy check runs first, so the admission is only asked to quiesce when nothing is
    /// running; TryQuiesce's result is the answer.
    /// </summary>
    private bool PrepareUpdateExit() =>
        !UpdateBusy &&
        _updateAdmission.TryQuiesce();

    internal bool MigrationExitPrepared => _migrationExitPrepared;

    /// <summary>
    /// An explicit broker in the launch arguments always blocks migration; otherwise
    /// MigrationActivity decides from the flags. Because &amp;&amp; binds tighter than ||, the
    /// visible-WPF-window check applies only outside the host process, while any other visible
    /// WinForms form counts in both.
    /// </summary>
    private bool MigrationBusy =>
        ClientMigrationCoordinator.HasExplicitBroker(HostProcessRuntime.LaunchArguments) ||
        !new MigrationActivity(
            _applicationClosing,
            HostCommandBusy,
            HostReconnecting,
            _activeHostSession is not null || _activeHostManagedWanSession is not null || _activeHostWebRtcSession is not null,
            _hostDataController is not null || !_pendingHostCleanup.IsCompleted,
            !_auxiliaryHosts.IsEmpty || _auxiliaryTasks.Values.Any(task => !task.IsCompleted),
            _operatorCancellation is not null,
            _distribution?.HasPendingWork == true,
            _extendedWindow is not null,
            _updateAdmission.Busy,
            _hostCancellation is not null && _hostWorkflow is null,
            !_isHostProcess && System.Windows.Application.Current?.Windows.Cast<System.Windows.Window>().Any(window =>
                window != _wpfWindow && window.IsVisible) == true ||
            Application.OpenForms.Cast<Form>().Any(form => form != this && form.Visible)).CanExit;

    private bool PrepareMigrationExit()
    {
        // Busy is checked before quiescing so a failed check leaves the admission untouched.
        if (MigrationBusy || !_updateAdmission.TryQuiesce()) return false;
        _migrationExitPrepared = true;
        // Disabling the window and marking the application as closing makes RestoreWpfWindow,
        // OpenExtended and DistributionChanged return early from here on.
        if (_wpfWindow is not null) _wpfWindow.IsEnabled = false;
        _applicationClosing = true;
        return true;
    }

    private void StartOperatorRenewal(BrokerApiClient broker, LeaseCredentials lease, DateTimeOffset expiry, CancellationToken token)
    {
        // Any previous attempt's renewal is cancelled and disposed before a new source is linked
        // to the caller's token, so only one renewal loop is driven at a time.
        _operatorAttemptRenewal?.Cancel();
        _operatorAttemptRenewal?.Dispose();
        _operatorAttemptRenewal = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The loop's task is kept so EndOperatorAttemptAsync can wait for it before releasing the
        // lease.
        _operatorLeaseRenewal = RenewLeaseLoopAsync(broker, lease, expiry, _operatorAttemptRenewal.Token);
    }

    private async Task EndOperatorAttemptAsync(BrokerApiClient broker, LeaseCredentials lease)
    {
        // Taking the source atomically means only one caller cancels and disposes it.
        var renewal = Interlocked.Exchange(ref _operatorAttemptRenewal, null);
        renewal?.Cancel();
        // The renewal loop is awaited before the release so a renewal can't run after the lease is
        // given back; cancellation and network failures of the loop are expected here and ignored.
        try { if (_operatorLeaseRenewal is not null) await _operatorLeaseRenewal.ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException) { }
        finally { renewal?.Dispose(); }
        // The release is bounded to two seconds and its failures ignored, so ending an attempt
        // doesn't hang on an unreachable broker.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await broker.ReleaseOperatorLeaseAsync(lease, deadline.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException) { }
    }

    /// <summary>
    /// Starts a switch to a new viewer session while showing the last frame: input is paused, tool
    /// windows are closed, the clipboard lease is dropped, and the current image is replaced by a
    /// retained copy.
    /// </summary>
    private void BeginViewerTransition()
    {
        _viewerTransition = true;
        _viewerNewImageSeen = false;
        _viewerKeyboardArmed = false;
        _inputTransmitter?.PauseForServiceFence();
        HideFileManagerWindow();
        CloseHostToolWindows();
        if (_operatorTools is not null) _operatorTools.Enabled = false;
        Interlocked.Exchange(ref _viewerClipboardLease, null)?.Dispose();
        _pendingViewerClipboardText = null;
        // When the viewer already shows the retained copy, as in a second transition in a row,
        // nothing is copied or disposed.
        var oldImage = _viewer.Image;
        if (oldImage is not null && !ReferenceEquals(oldImage, _retainedViewerImage))
        {
            var previousRetained = _retainedViewerImage;
            var oldFullscreenImage = _fullscreenViewer?.Image;
            // A copy is needed because the original may be the framebuffer's bitmap, which Reset
            // below reuses.
            _retainedViewerImage = new System.Drawing.Bitmap(oldImage);
            _viewer.Image = _retainedViewerImage;
            var fullscreen = _fullscreenViewer;
            if (fullscreen is not null && !fullscreen.IsDisposed) fullscreen.Image = _retainedViewerImage;
            // The old retained copy is disposed only after both viewers point to the new one.
            previousRetained?.Dispose();
            // The old fullscreen image is disposed only when it is none of the bitmaps handled
            // elsewhere: the old viewer image, the previous copy (already disposed) or the
            // framebuffer's own bitmap.
            if (oldFullscreenImage is not null && !ReferenceEquals(oldFullscreenImage, oldImage) &&
                !ReferenceEquals(oldFullscreenImage, previousRetained) &&
                !ReferenceEquals(oldFullscreenImage, _remoteFramebuffer.Bitmap)) oldFullscreenImage.Dispose();
            // The framebuffer's bitmap is never disposed here; it stays with the framebuffer.
            if (!ReferenceEquals(oldImage, _remoteFramebuffer.Bitmap)) oldImage.Dispose();
        }
        ResetRfvPresentation();
        _remoteFramebuffer.Reset();
        _operatorStatus.Text = QuickSupportRuntime.Text("Verbindung wird wiederhergestellt · letztes Bild", "Reconnecting · last image");
        RequestViewerRefresh();
    }

    /// <summary>
    /// Marks that a new frame has arrived and frees the retained copy once no viewer still shows
    /// it.
    /// </summary>
    private void NewViewerImage()
    {
        _viewerNewImageSeen = true;
        var retained = Interlocked.Exchange(ref _retainedViewerImage, null);
        // If either viewer still displays the copy it is put back, so a later call can dispose it
        // once it is replaced.
        if (retained is not null && !ReferenceEquals(_viewer.Image, retained) && !ReferenceEquals(_fullscreenViewer?.Image, retained))
            retained.Dispose();
        else
            _retainedViewerImage = retained;
    }

    /// <summary>
    /// Ends the transition only after NewViewerImage has run, so a paint of the old retained frame
    /// alone doesn't end it.
    /// </summary>
    private void ConfirmFreshViewerPaint()
    {
        if (!_viewerNewImageSeen) return;
        _viewerTransition = false;
        // The screen settings are restored without waiting, so a paint confirmation isn't held up
        // by the host.
        _ = RestoreScreenSettingsAsync();
        _viewerRecovery?.Presented();
        if (_operatorTools is not null) _operatorTools.Enabled = true;
        UpdateViewerHostToolButtons();
        // With a service presentation active, input stays paused here; the viewport's completed
        // paint reports to that presentation instead.
        if (_serviceViewerPresentation is null) _inputTransmitter?.ResumeAfterDisplaySwitch();
    }

    internal bool WpfClosing => _applicationClosing;
    internal void AttachWpfWindow(MainWindow window)
    {
        _usesWpfShell = true;
        _wpfWindow = window;
        DesktopApplication.RuntimeAttached = true;
    }

    /// <summary>
    /// Attaches the window and forces the form's handle, so calls marshalled through it, such as
    /// DistributionChanged's BeginInvoke, work while the WinForms form itself is never shown.
    /// </summary>
    internal WpfMainModel CreateWpfModel(MainWindow window)
    {
        AttachWpfWindow(window);
        _ = Handle;
        // Local screens are refreshed only when no host run is active.
        if (_hostCancellation is null) RefreshScreens();
        if (!QuickSupportRuntime.Enabled)
            RefreshViewerConnectionProfiles(_wpfSelectedConnection?.ProfileId);
        return new WpfMainModel(this);
    }

    internal async Task StartWpfAsync()
    {
        // Runs once per form; later calls return at once.
        if (_wpfStarted) return;
        _wpfStarted = true;
        if (!QuickSupportRuntime.Enabled)
        {
            Distribution.Changed += DistributionChanged;
            Distribution.Start();
            UpdateTrayJobs();
        }
        if (_autoStartHost) await StartHostAsync();
        if (_isSplitViewer) RefreshRemoteHost();
        // The onboarding switch opens settings page 2, then page 3 unless the application began
        // closing meanwhile.
        if (!QuickSupportRuntime.Enabled &&
            Environment.GetCommandLineArgs().Contains(
                "--setup-onboarding",
                StringComparer.OrdinalIgnoreCase))
        {
            await ShowSettingsAsync(2);
            if (!_applicationClosing) await ShowSettingsAsync(3);
        }
        else if (_startInTray && (!_autoStartHost || _hostCancellation is not null || (_remoteHost?.Active ?? false)))
            HideWpfToTray();
    }

    /// <summary>
    /// The tray icon is shown before the window closes so the application stays reachable.
    /// </summary>
    internal void HideWpfToTray() { _trayIcon.Visible = true; _wpfWindow?.CloseToTray(); }
    internal void ShowWpfTrayIcon() => _trayIcon.Visible = true;
    internal void DetachWpfWindow(MainWindow window)
    {
        // RestoreBounds and state are saved so a window created later by RestoreWpfWindow reopens
        // where this one was.
        _wpfBounds = window.RestoreBounds;
        _wpfWindowState = window.WindowState;
        // References are cleared only if they still point to this window, so detaching an old
        // window doesn't drop a newer one.
        if (ReferenceEquals(_wpfWindow, window)) _wpfWindow = null;
        if (ReferenceEquals(System.Windows.Application.Current?.MainWindow, window))
            System.Windows.Application.Current.MainWindow = null;
    }

    /// <summary>
    /// Shows the main window, creating a new one from the saved bounds if none is attached.
    /// </summary>
    private void RestoreWpfWindow()
    {
        if (_applicationClosing) return;
        var window = _wpfWindow;
        if (window is null)
        {
            window = new MainWindow(this);
            if (!_wpfBounds.IsEmpty)
            {
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                window.Left = _wpfBounds.Left; window.Top = _wpfBounds.Top;
                window.Width = _wpfBounds.Width; window.Height = _wpfBounds.Height;
                // Only Maximized is carried over; a window saved as Minimized comes back Normal at
                // its saved bounds.
                window.WindowState = _wpfWindowState == System.Windows.WindowState.Maximized
                    ? System.Windows.WindowState.Maximized
                    : System.Windows.WindowState.Normal;
            }
        }
        System.Windows.Application.Current.MainWindow = window;
        window.Restore();
    }

    internal void OpenWpfMainWindow() => RestoreWpfWindow();
    /// <summary>
    /// The shell is stopped before WPF shuts down, so teardown finishes first.
    /// </summary>
    private async Task ExitWpfAsync() { await StopWpfAsync(); System.Windows.Application.Current.Shutdown(); }
    internal void BeginWpfSessionEnding()
    {
        _applicationClosing = true;
        // Session ending can't wait, so the stop is started and not awaited.
        _ = StopWpfAsync();
    }

    internal Task StopWpfAsync()
    {
        // The first call's task is stored and returned to every later caller, so the teardown runs
        // only once.
        return _wpfStop ??= StopWpfCoreAsync();
    }

    private async Task StopWpfCoreAsync()
    {
        // The closing flag is set first so event handlers and restore paths back off during
        // teardown.
        _applicationClosing = true;
        _splitViewerLifetimeTimer?.Stop();
        _processChannelLifetime.Cancel();
        _exitRequestedFromTray = true;
        _trayRecoveryTimer?.Dispose();
        _trayIcon.Visible = false;
        _viewerRefreshTimer.Stop();
        _extendedWindow?.Close();
        if (_distribution is not null)
        {
            // Unsubscribing before disposal keeps the distribution from posting status updates
            // into a closing form.
            _distribution.Changed -= DistributionChanged;
            await _distribution.DisposeAsync();
        }
        System.Windows.Forms.Application.RemoveMessageFilter(_remoteKeyboardFilter);
        await StopAllAsync();
        // The tray icon is disposed last, after it was hidden and all sessions stopped.
        _trayIcon.Dispose();
    }

    // The distribution runner, made on first use; its deliveries go through each target's broker.
    private DistributionService? _distribution;
    /// <summary>
    /// Created on first use; StopWpfCoreAsync disposes it only if it was ever created.
    /// </summary>
    internal DistributionService Distribution => _distribution ??= new(new BrokerDistributionTransport(_viewerCredentialStore, _allowUntrustedLanCertificate));
    private ExtendedWindow? _extendedWindow;

    /// <summary>
    /// The extended window (tunnel, jobs and runs, runtime diagnostics): one at a time, shown again
    /// when already open.
    /// </summary>
    private void OpenExtended()
    {
        if (_applicationClosing) return;
        // An open window is only activated; the Closed handler clears the field only if it still
        // holds this window.
        if (_extendedWindow is { } open) { open.Activate(); return; }
        var window = new ExtendedWindow(this, Distribution);
        _extendedWindow = window;
        window.Closed += (_, _) => { if (ReferenceEquals(_extendedWindow, window)) _extendedWindow = null; };
        window.Show();
    }

    /// <summary>
    /// The remote displays as a menu at the pointer; choosing one asks the host to switch, with
    /// the input sent so far as its fence (input is held back while the switch is pending).
    /// </summary>
    private void ShowRemoteDisplays()
    {
        // Needs a selection that isn't pending and has at least two displays; otherwise no menu is
        // shown.
        if (_displaySelection is not { Pending: false } selection || selection.Displays.Length < 2) return;
        var menu = new ContextMenuStrip();
        foreach (var display in selection.Displays)
        {
            // Labels are one-based: index 0 at 1920 × 1080 reads "1: 1920 × 1080".
            var item = new ToolStripMenuItem($"{display.Index + 1}: {display.Width} × {display.Height}")
            {
                Checked = display.Index == selection.Selection,
            };
            item.Click += async (_, _) =>
            {
                var transmitter = _inputTransmitter;
                // Without a transmitter the fence is 0; the transmitter is always resumed in
                // finally, even when the switch fails.
                var fence = transmitter?.PauseForDisplaySwitch() ?? 0;
                try { await selection.SelectAsync(display.Index, fence); }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or OperationCanceledException)
                {
                    // Only the exception's type name is logged.
                    ClientDiagnostics.Warning("viewer", "display_switch_failed", ("type", exception.GetType().Name));
                }
                finally { transmitter?.ResumeAfterDisplaySwitch(); }
            };
            menu.Items.Add(item);
        }
        // Disposal is posted so the menu isn't disposed inside its own Closed event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    /// <summary>The broker the extended window's targets and account directory use: this client's.</summary>
    internal string ExtendedBroker => _brokerUrl;

    /// <summary>The saved connections as distribution targets on this client's broker.</summary>
    internal IEnumerable<DistributionTarget> ExtendedSavedTargets() =>
        _viewerConnectionProfileStore.List().Select(profile => new DistributionTarget
        {
            Name = profile.Name,
            Target = profile.Target,
            Broker = _brokerUrl,
        });

    /// <summary>The tunnel target the extended window starts with: the ID in the viewer field.</summary>
    internal string CreateExtendedTarget() => _operatorCode.Text;

    /// <summary>A tunnel from the extended window: the viewer's tunnel start with its target and ports.</summary>
    internal Task StartExtendedTunnel(string target, int localPort, int remotePort)
    {
        // The viewer's own fields are set first because StartOperatorAsync reads the target and
        // ports from them.
        _operatorCode.Text = target;
        _tunnelLocalPort.Value = localPort;
        _tunnelRemotePort.Value = remotePort;
        return StartOperatorAsync(true);
    }

    internal Task StopExtendedTunnel() => RequestOperatorStopAsync();

    /// <summary>
    /// The runtime diagnostics the extended window shows and exports: this process's recent log,
    /// and a split viewer's host process's after it.
    /// </summary>
    internal async Task<string> ExportRuntimeDiagnosticsAsync(CancellationToken ct)
    {
        // A plain viewer returns only its own log; a split viewer appends its host process's
        // diagnostics.
        var local = ClientDiagnostics.CompactExport();
        if (!_isSplitViewer) return local;
        var host = await HostProcessChannel.CallAsync(false,
            new HostProcessRequest(HostProcessCommand.Diagnostics, _screenPicker.SelectedIndex, _qualityPicker.SelectedIndex),
            ct, 30000);
        return local + Environment.NewLine + host.Diagnostics;
    }

    /// <summary>
    /// Marshals distribution changes onto the form's thread and skips them when the form is closing
    /// or has no handle.
    /// </summary>
    private void DistributionChanged()
    {
        if (_applicationClosing || IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                // Checked again inside the posted call because closing may begin between posting
                // and running.
                if (!_applicationClosing) UpdateTrayJobs();
            });
        }
        catch (InvalidOperationException) when (_applicationClosing || IsDisposed || !IsHandleCreated)
        { }
    }
    private void UpdateTrayJobs()
    {
        if (_trayJobs is null) return;
        var status = _distribution?.Status ?? SolvoVex.Localization.UiLanguage.Text("extended.noJobs");
        _trayJobs.Text = status;
        var text = "Link2View · " + status;
        // The tray text is cut to 63 characters: an 80-character text keeps its first 63.
        _trayIcon.Text = text[..Math.Min(63, text.Length)];
    }

    private void ShowWpfInformation(HostSystemInformation information)
    {
        // Only one information window is kept; the previous one is closed first.
        _wpfInformation?.Close();
        // The WinForms HostInformationWindow only builds the WPF window and is disposed when this
        // method returns.
        using var window = new HostInformationWindow(information);
        var wpf = window.CreateWpfWindow();
        _wpfInformation = wpf;
        wpf.Closed += (_, _) => { if (ReferenceEquals(_wpfInformation, wpf)) _wpfInformation = null; };
        wpf.Show();
    }

    private async Task SearchWpfNetworkAsync(DataSessionController data)
    {
        // A previous search window is closed, and the Closed handler clears the field only if it
        // still holds this window.
        _wpfNetwork?.Close();
        var window = new SolvoVex.Desktop.Wpf.NetworkSearchWindow();
        _wpfNetwork = window;
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_wpfNetwork, window)) _wpfNetwork = null;
        };
        window.Show();
        try
        {
            var result = await data.SearchSolvoVexNetworkAsync();
            // Results and failures are shown only while this data controller is still the
            // operator's, so a search from an ended session writes nothing.
            if (ReferenceEquals(data, _operatorDataController)) window.SetResult(result);
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(data, _operatorDataController))
                window.SetFailure(SolvoVex.Localization.UiLanguage.Text(
                    "hostTools.searchFailedDetail", ex.Message));
        }
        finally
        {
            // The running flag is reset whatever the outcome, so it doesn't stay set after a
            // failure.
            Interlocked.Exchange(ref _networkSearchRunning, 0);
        }
    }

    private void OpenWpfFiles()
    {
        // Only one file window; an open one is activated.
        if (_wpfFiles is not null) { _wpfFiles.Activate(); return; }
        _wpfFiles = new FileManagerWindow(_fileManager ??= new FileManagerPanel(), null);
        _wpfFiles.Closed += (_, _) =>
        {
            _wpfFiles = null;
            // Unless the close is internal or the application is closing, the viewer window comes
            // back to the front.
            if (!_closingWpfFiles && !_applicationClosing) { _wpfViewer?.Show(); _wpfViewer?.Activate(); }
        };
        _wpfFiles.Show();
        // The viewer keyboard is disarmed while the file window is in front.
        _viewerKeyboardArmed = false;
    }

    private void OpenWpfViewer(bool fullscreen)
    {
        // The viewer can't open without a frame to show.
        if (_viewer.Image is null)
        {
            _operatorStatus.Text = SolvoVex.Localization.UiLanguage.Text("desktop.viewerUnavailable");
            return;
        }
        if (_wpfViewer is not null) { _wpfViewer.Activate(); return; }
        var viewport = new FocusablePictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = System.Drawing.Color.Black,
            TabStop = true,
            Image = _viewer.Image,
            CanControlPointer = () => _inputTransmitter is not null
        };
        // Registered as the fullscreen viewer so transitions and NewViewerImage also swap and
        // check its image.
        _fullscreenViewer = viewport;
        // A completed paint of the viewport is what confirms a service session's presentation.
        viewport.FramePresentationCompleted += clip => _serviceViewerPresentation?.PaintCompleted(viewport, clip);
        AttachViewerInput(viewport);
        // The tooltip and the two recording buttons belong to this window and are disposed in its
        // close callback.
        var toolTip = new ToolTip();
        var recordingButton = new Button();
        var hostRecordingButton = new Button();
        // The shortcuts are sent as Windows virtual keys (Alt+Tab and Ctrl+Esc). Host-dependent
        // actions are disabled during a viewer transition.
        var actions = new[]
        {
            new ViewerAction("\uE7F4", SolvoVex.Localization.UiLanguage.Text("viewer.selectDisplay"), UiCommand.From(ShowRemoteDisplays, () => _displaySelection is { Pending: false, Displays.Length: > 1 })),
            Action("\uE8B7", "viewer.fileManagerTip", OpenFileManagerFromViewer, () => !_viewerTransition && _operatorDataController is not null),
            Action("\uE946", "viewer.hostInfoTip", ShowRemoteHostInformationAsync, () => !_viewerTransition && _operatorDataController?.RemoteHostToolsSupported == true),
            Action("\uE721", "viewer.networkSearchTip", ShowSolvoVexNetworkSearchAsync, () => !_viewerTransition && _operatorDataController?.RemoteHostToolsSupported == true),
            Action("\uE740", "viewer.fullscreenTip", ToggleFullscreen, null),
            Action("\uE7C9", "viewer.altTabTip", () => SendRemoteShortcut((int)Keys.Menu, (int)Keys.Tab), () => _inputTransmitter is not null),
            Action("\uE782", "viewer.ctrlEscTip", () => SendRemoteShortcut((int)Keys.ControlKey, (int)Keys.Escape), () => _inputTransmitter is not null),
            Action("\uE7BA", "viewer.sasTip", RequestSecureAttention, null),
            Action("\uE722", "viewer.screenshotViewerTip", SaveViewerScreenshot, null),
            Action("\uE8CE", "viewer.screenshotHostTip", SaveHostScreenshotAsync, () => !_viewerTransition && _operatorDataController is not null),
            Action("\uE714", "viewer.recordViewerTip", () => ToggleViewerRecordingAsync(recordingButton, toolTip), null),
            Action("\uE8B9", "viewer.recordHostTip", () => ToggleHostRecordingAsync(hostRecordingButton, toolTip), () => !_viewerTransition && _operatorDataController is not null),
            Action("\uE713", "viewer.settingsTip", OpenMediaSettingsAsync, null),
            Action("\uE790", "desktop.quality", ShowScreenSettingsAsync, () => !_viewerTransition && _viewerScreenSettings is { Pending: false }),
            Action("\uE8A3", "viewer.scaleTip", () => { viewport.SizeMode = viewport.SizeMode == PictureBoxSizeMode.Zoom ? PictureBoxSizeMode.CenterImage : PictureBoxSizeMode.Zoom; viewport.Invalidate(); viewport.Focus(); }, null),
            Action("\uE8BB", "viewer.exitTip", () => _wpfViewer?.Close(), null)
        };
        // The status text is rebuilt from current state: reconnecting or transport, then
        // clipboard, display switch and recording notes.
        _wpfViewer = new ViewerWindow(
            viewport,
            actions,
            () => (_viewerTransition ? QuickSupportRuntime.Text("Wiederverbinden · letztes Bild", "Reconnecting · last image") : _viewerTransportText) +
                (_clipboardPaused ? " · " + (SolvoVex.Localization.UiLanguage.CurrentCode == "de" ? "Zwischenablage aus" : "Clipboard off") : "") +
                (_displaySelection?.Pending == true ? " · " + (SolvoVex.Localization.UiLanguage.CurrentCode == "de" ? "Bildschirmwechsel …" : "Switching display …") : "") +
                (_viewerMediaCapture.IsRecording ? " · " + SolvoVex.Localization.UiLanguage.Text("viewer.stopViewerRecordingTip") : ""),
            () => _applicationClosing || SolvoVex.Desktop.Wpf.DesktopMessageBox.Show(
                this,
                SolvoVex.Localization.UiLanguage.Text("desktop.exitQuestion"),
                "Link2View",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes,
            () =>
            {
                // Internal closes and application closing don't count as the user closing the
                // viewer, so only a user close stops the operator session.
                var userClosed = !_viewerWindowInternalClose && !_applicationClosing;
                _wpfViewer = null;
                CloseFullscreenViewer(viewport);
                toolTip.Dispose();
                recordingButton.Dispose();
                hostRecordingButton.Dispose();
                if (userClosed) BeginInvoke(async () => await StopOperatorAsync(true,false));
            },
            _viewer.Image.Size);
        // Keyboard input is armed only while the viewer is active and a transmitter exists, and
        // disarmed on deactivation or toolbar focus.
        _wpfViewer.Activated += (_, _) =>
        {
            _viewerKeyboardArmed = _inputTransmitter is not null;
            viewport.Focus();
        };
        _wpfViewer.Deactivated += (_, _) => _viewerKeyboardArmed = false;
        _wpfViewer.FullscreenChanged += value => _viewerWindowIsFullscreen = value;
        _wpfViewer.ToolbarFocused += () => _viewerKeyboardArmed = false;
        _wpfViewer.Show();
        if (fullscreen) _wpfViewer.ToggleFullscreen();
        // Read back from the window because the toggle may not have taken effect.
        _viewerWindowIsFullscreen = _wpfViewer.Fullscreen;
        viewport.Focus();
        // The main window is minimized once the viewer is up.
        MinimizeMainForViewer();
    }
}
