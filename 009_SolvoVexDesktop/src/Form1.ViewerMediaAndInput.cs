/*
 * Viewer-side behaviour of the main form for a remote session: window juggling between the main
 * window, the viewer and the file manager; local and host-side screenshots and recordings;
 * choosing media folders; re-applying UI language; loading the unattended profile and storing
 * viewer credentials; and turning local mouse and keyboard activity into ControlEvents. Input
 * travels from WinForms handlers or raw window messages through QueueKeyInput or QueueRawKeyInput
 * into QueueInput, the single point that drops input during transitions and reports queue
 * failures. _viewerKeyboardArmed gates keyboard forwarding and is set by viewer clicks, remote
 * shortcuts and the file-manager restore. _mainMinimizedForViewer pairs MinimizeMainForViewer with
 * RestoreMainAfterViewer so the main window is restored only if the viewer minimized it.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using System.Windows.Threading;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Orchestration;
using MsgBox = SolvoVex.Desktop.Wpf.DesktopMessageBox;

namespace SolvoVex.Desktop;

public sealed partial class Form1
{
    /// <summary>
    /// Returns focus to the viewer window after the file manager closes, so keystrokes go to the
    /// remote host again.
    /// </summary>
    private void RestoreViewerAfterFileManager()
    {
        // With no viewer window, or a disposed one, nothing is restored.
        Form? viewerWindow = _fullscreenWindow;
        if (viewerWindow is null || viewerWindow.IsDisposed)
            return;

        // FileManagerWindow may be closed with SW_HIDE. A hidden native form is
        // still IsDisposed == false, but WinForms skips restoring focus for it.
        viewerWindow.Show();
        // The state is returned to Normal before Activate and BringToFront, so those calls act on
        // a visible, full-sized window.
        if (viewerWindow.WindowState == FormWindowState.Minimized)
            viewerWindow.WindowState = FormWindowState.Normal;
        viewerWindow.Activate();
        viewerWindow.BringToFront();
        // Keyboard forwarding is re-armed only when a transmitter exists; otherwise the flag is
        // cleared and the key handlers stay inactive.
        _viewerKeyboardArmed = _inputTransmitter is not null;
        _fullscreenViewer?.Focus();
    }

    /// <summary>
    /// Two shells are handled: the WPF branch only minimizes an existing window, and the WinForms
    /// branch does nothing while the application is closing.
    /// </summary>
    private void MinimizeMainForViewer()
    {
        if (_usesWpfShell)
        {
            if (_wpfWindow is not null)
            {
                _mainMinimizedForViewer = true;
                _wpfWindow.WindowState = System.Windows.WindowState.Minimized;
            }
            return;
        }
        if (_applicationClosing)
            return;
        _mainMinimizedForViewer = true;
        // The window is shown in the taskbar and made visible before minimizing, so it can still
        // be reached from the taskbar while the viewer is in front.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Minimized;
    }

    /// <summary>
    /// Undoes MinimizeMainForViewer. The WPF branch always clears the flag. The WinForms branch
    /// returns early, leaving the flag set, when the main window was not minimized for the viewer
    /// or the application is closing.
    /// </summary>
    private void RestoreMainAfterViewer()
    {
        if (_usesWpfShell)
        {
            if (_mainMinimizedForViewer && !_applicationClosing)
                _wpfWindow?.Restore();
            _mainMinimizedForViewer = false;
            return;
        }
        if (!_mainMinimizedForViewer || _applicationClosing)
            return;
        _mainMinimizedForViewer = false;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Sends a chord as raw key events: all keys go down in argument order, then go up in reverse
    /// order. For example, (Ctrl, Shift, Esc) gives Ctrl down, Shift down, Esc down, Esc up, Shift
    /// up, Ctrl up. Each event passes through QueueInput, so it can be dropped during a transition.
    /// </summary>
    private void SendRemoteShortcut(params int[] virtualKeys)
    {
        if (_inputTransmitter is null)
            return;
        foreach (int key in virtualKeys)
            QueueRawKeyInput(key, true, false);
        // Releasing in reverse order keeps the modifiers held until the main key is released, as a
        // physical chord would.
        for (int index = virtualKeys.Length - 1; index >= 0; index--)
            QueueRawKeyInput(virtualKeys[index], false, false);
        _viewerKeyboardArmed = true;
        _fullscreenViewer?.Focus();
    }

    // Ctrl+Alt+Del is reserved by Windows and cannot be sent as a normal input event.
    private void ExplainSecureAttentionBoundary()
    {
        // The message box is owned by the viewer window when one exists, otherwise by the main
        // form. The refusal is also logged as a warning.
        MsgBox.Show(_fullscreenWindow ?? this, UiLanguage.Text("viewer.sasBoundary"), UiLanguage.Text("viewer.sasTitle"), MessageBoxButtons.OK,
            MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        ClientDiagnostics.Warning("viewer_action", "secure_attention_blocked_portable");
    }

    /// <summary>
    /// Saves the frame currently shown in the viewer as a PNG. With no image, or when the folder
    /// prompt is cancelled, it returns without touching the status text.
    /// </summary>
    private void SaveViewerScreenshot()
    {
        Image? image = _viewer.Image;
        if (image is null)
            return;
        try
        {
            string? directory = ResolveMediaDirectory(false, _fullscreenWindow ?? this, UiLanguage.Text("media.viewerScreenshotTitle"));
            if (directory is null)
                return;
            string path = CreateMediaPath(directory, "Screenshot", ".png");
            using Bitmap copy = new(image);
            copy.Save(path, ImageFormat.Png);
            _operatorStatus.Text = UiLanguage.Text("media.viewerScreenshotSaved");
            ClientDiagnostics.Event("viewer_action", "viewer_screenshot_saved");
        }
        catch (Exception ex)
        {
            // Any failure, including folder creation inside ResolveMediaDirectory, ends up here
            // and is shown in the status line.
            ClientDiagnostics.Exception("viewer_action", "viewer_screenshot_failed", ex);
            _operatorStatus.Text = UiLanguage.Text("media.viewerScreenshotFailed", ex.Message);
        }
    }

    /// <summary>
    /// Asks the host to take a screenshot through the data session. Without a data controller it
    /// only explains that in the status line.
    /// </summary>
    private async Task SaveHostScreenshotAsync()
    {
        DataSessionController? data = _operatorDataController;
        if (data is null)
        {
            _operatorStatus.Text = UiLanguage.Text("media.hostScreenshotNeedsData");
            return;
        }
        try
        {
            await data.SendSessionMediaCommandAsync(SessionMediaCommand.Screenshot);
            _operatorStatus.Text = UiLanguage.Text("media.hostScreenshotDialog");
            ClientDiagnostics.Event("viewer_action", "host_screenshot_sent");
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("viewer_action", "host_screenshot_failed", ex);
            _operatorStatus.Text = UiLanguage.Text("media.hostScreenshotFailed", ex.Message);
        }
    }

    /// <summary>
    /// One button both starts and stops the local recording of viewer frames;
    /// _viewerMediaCapture.IsRecording decides which branch runs.
    /// </summary>
    private async Task ToggleViewerRecordingAsync(Button button, System.Windows.Forms.ToolTip toolTip)
    {
        try
        {
            if (_viewerMediaCapture.IsRecording)
            {
                // The button stays disabled while the stop is awaited, so a second click cannot
                // start another toggle in the meantime.
                button.Enabled = false;
                await StopViewerRecordingAsync();
                toolTip.SetToolTip(button, UiLanguage.Text("viewer.recordViewerTip"));
                button.AccessibleName = UiLanguage.Text("viewer.recordViewerTip");
                button.Enabled = true;
                return;
            }

            string? directory = ResolveMediaDirectory(true, _fullscreenWindow ?? this, UiLanguage.Text("media.viewerVideoTitle"));
            if (directory is null)
                return;
            string path = CreateMediaPath(directory, "Aufnahme", ".avi");
            _viewerMediaCapture.StartRecording(path);
            _viewerRecordingPath = path;
            // The frame already on screen is handed to the capture right away instead of waiting
            // for the next incoming frame.
            if (_viewer.Image is Bitmap current)
                _viewerMediaCapture.OfferFrame(current);
            toolTip.SetToolTip(button, UiLanguage.Text("viewer.stopViewerRecordingTip"));
            button.AccessibleName = UiLanguage.Text("viewer.stopViewerRecordingTip");
            _operatorStatus.Text = UiLanguage.Text("media.viewerRecordingRunning");
            ClientDiagnostics.Event("viewer_action", "viewer_recording_started");
        }
        catch (Exception ex)
        {
            // The tooltip is rebuilt from the capture's actual state, because the exception may
            // come from either the start branch or the stop branch.
            button.Enabled = true;
            toolTip.SetToolTip(button, UiLanguage.Text(_viewerMediaCapture.IsRecording
                ? "viewer.stopViewerRecordingTip"
                : "viewer.recordViewerTip"));
            ClientDiagnostics.Exception("viewer_action", "viewer_recording_failed", ex);
            _operatorStatus.Text = UiLanguage.Text("media.viewerRecordingFailed", ex.Message);
        }
    }

    /// <summary>
    /// The status is updated and the stored path cleared only after StopRecordingAsync completes;
    /// if it throws, the caller's catch reports the failure.
    /// </summary>
    private async Task StopViewerRecordingAsync()
    {
        await _viewerMediaCapture.StopRecordingAsync();
        _operatorStatus.Text = UiLanguage.Text("media.viewerRecordingSaved");
        _viewerRecordingPath = null;
        ClientDiagnostics.Event("viewer_action", "viewer_recording_stopped");
    }

    /// <summary>
    /// _hostRecordingRequested records only what this client has asked the host to do. It flips
    /// only after the command is sent successfully, so a failed send leaves the flag and tooltip
    /// unchanged.
    /// </summary>
    private async Task ToggleHostRecordingAsync(Button button, System.Windows.Forms.ToolTip toolTip)
    {
        DataSessionController? data = _operatorDataController;
        if (data is null)
        {
            _operatorStatus.Text = UiLanguage.Text("media.hostRecordingNeedsData");
            return;
        }
        try
        {
            if (_hostRecordingRequested)
            {
                await data.SendSessionMediaCommandAsync(SessionMediaCommand.RecordingStop);
                _hostRecordingRequested = false;
                toolTip.SetToolTip(button, UiLanguage.Text("viewer.recordHostTip"));
                button.AccessibleName = UiLanguage.Text("viewer.recordHostTip");
                _operatorStatus.Text = UiLanguage.Text("media.hostRecordingStopping");
                ClientDiagnostics.Event("viewer_action", "host_recording_stop_sent");
            }
            else
            {
                await data.SendSessionMediaCommandAsync(SessionMediaCommand.RecordingStart);
                _hostRecordingRequested = true;
                toolTip.SetToolTip(button, UiLanguage.Text("viewer.stopHostRecordingTip"));
                button.AccessibleName = UiLanguage.Text("viewer.stopHostRecordingTip");
                _operatorStatus.Text = UiLanguage.Text("media.hostRecordingDialog");
                ClientDiagnostics.Event("viewer_action", "host_recording_start_sent");
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("viewer_action", "host_recording_failed", ex);
            _operatorStatus.Text = UiLanguage.Text("media.hostRecordingFailed", ex.Message);
        }
    }

    /// <summary>
    /// Returns the folder for videos (video true) or screenshots, or null when the user cancels.
    /// The configured folder is created if needed and used directly. Otherwise the user is
    /// prompted, starting from a "SolvoVex" folder under My Videos or My Pictures.
    /// </summary>
    private string? ResolveMediaDirectory(bool video, IWin32Window owner, string title)
    {
        string configured = video ? _clientSettings.VideoDirectory : _clientSettings.ScreenshotDirectory;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            try
            {
                Directory.CreateDirectory(configured);
                return configured;
            }
            catch
            {
                // A removed or read-only synchronized folder must not block capture.
                // Re-prompt below rather than silently choosing a surprising location.
            }
        }

        string initial = Path.Combine(Environment.GetFolderPath(video
            ? Environment.SpecialFolder.MyVideos
            : Environment.SpecialFolder.MyPictures), "SolvoVex");
        MediaLocationChoice? choice = _chooseMediaLocation(owner, title, initial);
        if (choice is null)
            return null;
        // This creation is outside any try, so a failure here propagates to the caller's catch
        // block.
        Directory.CreateDirectory(choice.DirectoryPath);
        if (choice.Remember)
        {
            // With Remember ticked, only the matching folder in the settings record is replaced by
            // a with-expression, and the settings are saved.
            _clientSettings = video
                ? _clientSettings with { VideoDirectory = choice.DirectoryPath }
                : _clientSettings with { ScreenshotDirectory = choice.DirectoryPath };
            SaveClientSettings(false);
        }
        return choice.DirectoryPath;
    }

    /// <summary>
    /// Shows the folder dialog modally and on top. OK yields the chosen path and the remember
    /// choice; any other result yields null. The dialog is disposed on return.
    /// </summary>
    private static MediaLocationChoice? ShowMediaLocationDialog(IWin32Window owner, string title, string initial)
    {
        using MediaLocationDialog dialog = new(title, initial) { TopMost = true };
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? new MediaLocationChoice(dialog.DirectoryPath, dialog.Remember)
            : null;
    }

    /// <summary>
    /// Opens the general settings dialog with a null argument.
    /// </summary>
    private Task OpenMediaSettingsAsync() => ShowSettingsAsync(null);

    /// <summary>
    /// Re-translates every visible text after a language change. The status labels are passed to
    /// UiLanguage.Ignore before UiLanguage.Apply(this) and are set explicitly at the end, and only
    /// while the host or the operator side is idle.
    /// </summary>
    private void ApplyLanguage()
    {
        _viewerTransportText = UiLanguage.TranslateKnown(_viewerTransportText);
        _viewerTransportDetails = UiLanguage.TranslateKnown(_viewerTransportDetails);
        UiLanguage.Ignore(_hostStatus, _hostLanAddress, _hostPerformanceStatus, _operatorStatus, _performanceStatus);
        UiLanguage.Apply(this);
        _hostTools?.ApplyLanguage();
        _operatorTools?.ApplyLanguage();
        _fileManager?.ApplyLanguage();

        _mainToolTip.SetToolTip(_mediaSettings, UiLanguage.Text("desktop.settings"));
        _mediaSettings.AccessibleName = UiLanguage.Text("desktop.settings");
        _mainToolTip.SetToolTip(_copyHostCode, UiLanguage.Text("desktop.copyId"));
        _copyHostCode.AccessibleName = UiLanguage.Text("desktop.copyId");
        _mainToolTip.SetToolTip(_screenPicker, UiLanguage.Text("desktop.screen"));
        ApplySavedConnectionsLanguage();
        if (_trayIcon.ContextMenuStrip is { } tray)
            UiLanguage.Apply(tray.Items.Cast<ToolStripItem>().ToArray());

        // Preserve the currently selected quality while rebuilding their labels.
        QualityChoice? selected = _qualityPicker.SelectedItem as QualityChoice;
        // With nothing selected, the rebuilt list falls back to Automatic; for example, if Fast
        // was selected, Fast is selected again after the rebuild.
        ScreenQualityMode selectedMode = selected?.Mode ?? ScreenQualityMode.Automatic;
        _qualityPicker.Items.Clear();
        _qualityPicker.Items.AddRange(
        [
            new QualityChoice(UiLanguage.Text("desktop.qualityAuto"), ScreenQualityMode.Automatic),
            new QualityChoice(UiLanguage.Text("desktop.qualitySharp"), ScreenQualityMode.Sharp),
            new QualityChoice(UiLanguage.Text("desktop.qualityBalanced"), ScreenQualityMode.Balanced),
            new QualityChoice(UiLanguage.Text("desktop.qualityFast"), ScreenQualityMode.Fast),
        ]);
        // First throws if selectedMode is not one of the four modes just added.
        _qualityPicker.SelectedItem = _qualityPicker.Items.Cast<QualityChoice>().First(item => item.Mode == selectedMode);
        // While no host run is active, the host status is chosen in this order: a profile load
        // error, then a configured unattended profile, then running elevated, then plain inactive.
        if (_hostCancellation is null)
        {
            _hostCode.Text = UiLanguage.Text("desktop.notStarted");
            _hostStatus.Text = _unattendedProfileError is not null
                ? UiLanguage.Text("desktop.unattendedConfigBlocked")
                : _unattendedProfile.IsConfigured
                    ? UiLanguage.Text("desktop.hostInactiveConfigured")
                    : _isElevated
                        ? UiLanguage.Text("desktop.hostInactiveAdmin")
                        : UiLanguage.Text("desktop.hostInactive");
        }
        if (_operatorCancellation is null)
            _operatorStatus.Text = UiLanguage.Text("desktop.operatorReady");
    }

    /// <summary>
    /// Column headers are renamed only when the list has exactly two columns.
    /// </summary>
    private void ApplySavedConnectionsLanguage()
    {
        _mainToolTip.SetToolTip(_deviceDirectory, UiLanguage.Text("directory.title"));
        _deviceDirectory.AccessibleName = UiLanguage.Text("directory.title");
        if (_savedConnections.Columns.Count == 2)
        {
            _savedConnections.Columns[0].Text = UiLanguage.Text("savedConnections.nameColumn");
            _savedConnections.Columns[1].Text = UiLanguage.Text("savedConnections.targetColumn");
        }
        _savedConnections.AccessibleName = UiLanguage.Text("savedConnections.heading");
        _mainToolTip.SetToolTip(_addSavedConnection, UiLanguage.Text("savedConnections.add"));
        _mainToolTip.SetToolTip(_editSavedConnection, UiLanguage.Text("savedConnections.edit"));
        _mainToolTip.SetToolTip(_removeSavedConnection, UiLanguage.Text("savedConnections.remove"));
        _addSavedConnection.AccessibleName = UiLanguage.Text("savedConnections.add");
        _editSavedConnection.AccessibleName = UiLanguage.Text("savedConnections.edit");
        _removeSavedConnection.AccessibleName = UiLanguage.Text("savedConnections.remove");
    }

    /// <summary>
    /// Only the four listed exception types disable the profile. The error message kept here makes
    /// ApplyLanguage show the blocked-configuration status. Any other exception propagates.
    /// </summary>
    private void LoadUnattendedAccessProfile()
    {
        try
        {
            _unattendedProfile = _unattendedProfileStore.Load();
            _unattendedProfileError = null;
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            _unattendedProfile = UnattendedAccessProfile.Disabled;
            _unattendedProfileError = ex.Message;
            ClientDiagnostics.Warning("settings", "unattended_profile_rejected");
        }
    }

    /// <summary>
    /// Runs after the host has approved the viewer. Nothing is stored when there is no pending
    /// credential or a saved one was used. Remember stores the password under the host locator
    /// together with the host key fingerprint; otherwise any stored entry for that locator is
    /// removed. Store failures are only logged.
    /// </summary>
    private void PersistApprovedViewerCredential(PendingViewerCredential? pendingCredential)
    {
        if (pendingCredential is null || pendingCredential.UsedSavedCredential)
            return;
        try
        {
            if (pendingCredential.Remember)
            {
                _viewerCredentialStore.Put(pendingCredential.HostLocator, pendingCredential.HostKeyFingerprint, pendingCredential.Password);
                ClientDiagnostics.Event("viewer", "credential_saved");
            }
            else
            {
                _viewerCredentialStore.Remove(pendingCredential.HostLocator);
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("viewer", "credential_save_failed", ex);
        }
    }

    /// <summary>
    /// Builds "MelteVo-&lt;label&gt;-&lt;local time to milliseconds&gt;-&lt;process id&gt;-&lt;6
    /// hex digits&gt;&lt;extension&gt;". The 6 hex digits come from 3 random bytes and keep two
    /// saves made in the same millisecond by the same process from sharing a name.
    /// </summary>
    private static string CreateMediaPath(string directory, string label, string extension)
        => Path.Combine(directory,
            $"MelteVo-{label}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}{extension}");

    /// <summary>
    /// Forwards key events that reach the main window to the viewer handlers, with _viewer as
    /// sender, while the keyboard is armed and a transmitter exists.
    /// </summary>
    private void MainWindowKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (_viewerKeyboardArmed && _inputTransmitter is not null)
            ViewerKeyDown(_viewer, eventArgs);
    }

    private void MainWindowKeyUp(object? sender, KeyEventArgs eventArgs)
    {
        if (_viewerKeyboardArmed && _inputTransmitter is not null)
            ViewerKeyUp(_viewer, eventArgs);
    }

    /// <summary>
    /// Returns true when the window message has been consumed, either handled locally or forwarded
    /// to the host, and false to let normal processing continue.
    /// </summary>
    private bool HandleRemoteKeyboardMessage(Message message)
    {
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_SYSKEYUP = 0x0105;
        // The SYSKEY variants are included because Windows reports F10 and keys pressed with Alt
        // held through WM_SYSKEYDOWN and WM_SYSKEYUP.
        bool isKeyDown = message.Msg is WM_KEYDOWN or WM_SYSKEYDOWN;
        if (!isKeyDown && message.Msg is not (WM_KEYUP or WM_SYSKEYUP))
            return false;
        if (!_viewerKeyboardArmed || _inputTransmitter is null)
            return false;

        // Forward keyboard messages only while the viewer owns the focus.
        bool viewerHasFocus = _wpfViewer is null
            ? ContainsFocus || _fullscreenWindow?.ContainsFocus == true
            : _wpfViewer.IsActive && _fullscreenViewer?.ContainsFocus == true;
        if (!viewerHasFocus)
            return false;

        // Only the low byte of WParam is used as the virtual key; 0 and 255 are rejected, the same
        // range QueueKeyInput accepts.
        int virtualKey = (int)message.WParam & 0xFF;
        if (virtualKey is <= 0 or >= 255)
            return false;

        // F11 toggles fullscreen locally and is never sent to the host. Both down and
        // up return true, so the key-up cannot reach the host either. The toggle goes through
        // BeginInvoke so it runs after this message is handled.
        if (virtualKey == (int)Keys.F11 && _fullscreen.Enabled)
        {
            if (isKeyDown)
                BeginInvoke(new Action(ToggleFullscreen));
            return true;
        }
        // F10 is swallowed whenever a viewer window exists. The scaling toggle itself runs only on
        // key-down and only when the viewer is not fullscreen.
        if ((_wpfViewer is not null || _fullscreenWindow is { IsDisposed: false }) && virtualKey == (int)Keys.F10)
        {
            if (isKeyDown && !_viewerWindowIsFullscreen && _fullscreenViewer is { IsDisposed: false } viewer)
                BeginInvoke(() =>
                {
                    // F10 is a viewer affordance, not host input: it switches
                    // between fitted scaling and a centered 1:1 view.
                    viewer.SizeMode = viewer.SizeMode == PictureBoxSizeMode.CenterImage
                        ? PictureBoxSizeMode.Zoom
                        : PictureBoxSizeMode.CenterImage;
                    viewer.Invalidate();
                });
            return true;
        }

        // Bit 24 of lParam is the Windows extended-key flag; for example, right Ctrl or the arrow
        // keys outside the numeric pad set it. It is the only input path here that passes a real
        // extended flag.
        bool extended = ((long)message.LParam >> 24 & 1) != 0;
        QueueRawKeyInput(virtualKey, isKeyDown, extended);
        return true;
    }

    /// <summary>
    /// Closes whichever viewer exists: the WPF viewer first, then a live fullscreen window, then a
    /// bare viewer control. _viewerWindowInternalClose stays set for the duration of the close, and
    /// the finally block clears both flags even if closing throws.
    /// </summary>
    private void CloseViewerWindowInternal()
    {
        _viewerWindowInternalClose = true;
        try
        {
            if (_wpfViewer is not null)
            {
                _wpfViewer.CloseForDisconnect();
            }
            else if (_fullscreenWindow is { IsDisposed: false } window)
            {
                window.Close();
            }
            else if (_fullscreenViewer is { } viewer)
            {
                CloseFullscreenViewer(viewer);
            }
        }
        finally
        {
            _viewerWindowInternalClose = false;
            _viewerDisconnectConfirmed = false;
        }
    }

    /// <summary>
    /// Drops the fullscreen references and disposes the control. _fullscreenViewer is cleared only
    /// when it refers to this same control. Input handlers are detached and the image removed
    /// before Dispose.
    /// </summary>
    private void CloseFullscreenViewer(FocusablePictureBox viewer)
    {
        _fullscreenWindow = null;
        _viewerWindowIsFullscreen = false;
        if (ReferenceEquals(_fullscreenViewer, viewer))
            _fullscreenViewer = null;
        DetachViewerInput(viewer);
        viewer.Image = null;
        viewer.Dispose();
        _fullscreen.Text = UiLanguage.Text("desktop.viewerFullscreen");
    }

    /// <summary>
    /// The mapped position is stored on every move, even throttled ones, because the wheel handler
    /// reuses it.
    /// </summary>
    private void ViewerMouseMove(object? sender, MouseEventArgs e)
    {
        if (sender is not PictureBox viewer || !TryMap(viewer, e.Location, out int x, out int y) ||
            _inputTransmitter is null)
        {
            return;
        }

        _lastNormalizedX = x;
        _lastNormalizedY = y;
        long now = Environment.TickCount64;
        // Moves are sent at most once every 16 ms: if the last one was sent at tick 1000, a move
        // at 1010 is dropped and one at 1016 is sent.
        if (now - Interlocked.Read(ref _lastMouseMoveTicks) < 16)
            return;
        Interlocked.Exchange(ref _lastMouseMoveTicks, now);
        QueueInput(new ControlEvent(0, ControlEventKind.PointerMove, ControlEventFlags.None, x, y, 0));
    }

    /// <summary>
    /// A click arms the keyboard and takes focus even when the point lies outside the image or the
    /// button has no remote code. In that case no button event is sent.
    /// </summary>
    private void ViewerMouseDown(object? sender, MouseEventArgs e)
    {
        if (sender is not PictureBox viewer)
            return;
        _viewerKeyboardArmed = true;
        viewer.Select();
        viewer.Focus();
        if (TryMap(viewer, e.Location, out int x, out int y) && ToButton(e.Button) is { } button)
        {
            QueueInput(new ControlEvent(0, ControlEventKind.PointerButton,
                ControlEventFlags.Down, x, y, (int)button));
        }
    }

    /// <summary>The remote button for a local one; null for buttons the wire has no code for.</summary>
    private static ControlMouseButton? ToButton(MouseButtons button) => button switch
    {
        MouseButtons.Left => ControlMouseButton.Left,
        MouseButtons.Right => ControlMouseButton.Right,
        MouseButtons.Middle => ControlMouseButton.Middle,
        MouseButtons.XButton1 => ControlMouseButton.X1,
        MouseButtons.XButton2 => ControlMouseButton.X2,
        _ => null
    };

    /// <summary>
    /// The release is sent with flag None, the counterpart of the Down flag from ViewerMouseDown.
    /// The transmitter check is left to QueueInput.
    /// </summary>
    private void ViewerMouseUp(object? sender, MouseEventArgs e)
    {
        if (sender is PictureBox viewer && TryMap(viewer, e.Location, out int x, out int y) &&
            ToButton(e.Button) is { } button)
        {
            QueueInput(new ControlEvent(0, ControlEventKind.PointerButton,
                ControlEventFlags.None, x, y, (int)button));
        }
    }

    /// <summary>
    /// The wheel has no position of its own and uses the last mapped pointer position. The delta is
    /// clamped, so 2400 (twenty notches of 120) is sent as 1200.
    /// </summary>
    private void ViewerMouseWheel(object? sender, MouseEventArgs e)
    {
        if (_inputTransmitter is not null)
            QueueInput(new ControlEvent(0, ControlEventKind.MouseWheel, ControlEventFlags.None,
                _lastNormalizedX, _lastNormalizedY, Math.Clamp(e.Delta, -1200, 1200)));
    }

    private void ViewerKeyDown(object? sender, KeyEventArgs e) => QueueKeyInput(e, true);
    private void ViewerKeyUp(object? sender, KeyEventArgs e) => QueueKeyInput(e, false);

    private void QueueKeyInput(KeyEventArgs eventArgs, bool down)
    {
        if (_inputTransmitter is null)
            return;
        // Masking with 0xFFFF strips the modifier bits from KeyData and leaves the key code. The
        // extended flag is always false on this path.
        int virtualKey = (int)eventArgs.KeyData & 0xFFFF;
        if (virtualKey is <= 0 or >= 255)
            return;
        // Marking the event handled and suppressing the key press keeps the local control from
        // also acting on the key.
        eventArgs.SuppressKeyPress = eventArgs.Handled = true;
        QueueRawKeyInput(virtualKey, down, false);
    }

    private void QueueRawKeyInput(int virtualKey, bool down, bool extended)
        => QueueInput(RemoteInput.Key(virtualKey, down, extended));

    /// <summary>
    /// The single exit for all remote input. Input is dropped during a transition, and the
    /// transmitter is read once into a local so a concurrent reset cannot null it between the check
    /// and the call.
    /// </summary>
    private void QueueInput(ControlEvent input)
    {
        if (_viewerTransition || _displaySelection?.Pending == true)
            return; // All input is dropped during a display switch or connection migration.
        var transmitter = _inputTransmitter;
        if (transmitter is null)
            return;
        long started = Stopwatch.GetTimestamp();
        if (transmitter.TryQueue(input, out long queuedConnectionGeneration))
        {
            _clickDiagnostics.Click(queuedConnectionGeneration, started);
            // Interlocked.Exchange from 0 to 1 makes the first-input event log once only.
            if (Interlocked.Exchange(ref _inputQueuedReported, 1) == 0)
                ClientDiagnostics.Event("control_input", "first_queued", ("kind", input.Kind));
            // Pointer moves are excluded from the input performance mark; clicks, wheel and keys
            // count.
            if (input.Kind != ControlEventKind.PointerMove)
                _performance.MarkInput();
        }
        else
        {
            // A rejected event is not retried. The status uses fixed text and adds the
            // transmitter's failure message when it has one.
            _operatorStatus.Text = string.IsNullOrWhiteSpace(transmitter.FailureMessage)
                ? "Steuerung überlastet – wichtige Eingabe verworfen."
                : "Steuerkanal getrennt: " + transmitter.FailureMessage;
        }
    }

    /// <summary>
    /// Outputs are zeroed first, and the result is false when the viewer shows no image. Otherwise
    /// the mapper converts the point using the control size, the image size and the current size
    /// mode.
    /// </summary>
    private static bool TryMap(PictureBox viewer, Point point, out int x, out int y)
    {
        x = y = 0;
        return viewer.Image is { } image
               && ViewerCoordinateMapper.TryNormalize(viewer.ClientSize, image.Size,
                   point, viewer.SizeMode, out x, out y);
    }
}
