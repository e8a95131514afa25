/*
 * Builds the WinForms viewer window that shows the remote image in its own form, along with the
 * toolbar actions started from it: the file manager, host information and network search. When the
 * WPF shell is active, the entry points hand off to their WPF counterparts. The viewer window, its
 * picture box and the keyboard-armed flag live in shared fields that the tool-window code reads
 * and updates, so the file manager hides the viewer and restores it later. Host information and
 * network search each use an Interlocked run flag, so only one request of each kind is in flight
 * and the matching buttons stay disabled meanwhile. Closing the viewer asks for confirmation, and
 * only a confirmed, user-initiated close stops the operator session.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Branding;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using SolvoVex.Video;
using SolvoVex.Video.Contracts;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SolvoVex.Desktop;

#nullable disable
public sealed partial class Form1 : Form
{
    /// <summary>
    /// Fullscreen mode makes a borderless, topmost window over the whole screen. Windowed mode
    /// starts from the working area and is resized to fit the image once the window has been shown.
    /// The new window and picture box are kept in _fullscreenWindow and _fullscreenViewer.
    /// </summary>
    private void OpenViewerWindowOnScreen(bool fullscreen, Screen targetScreen)
    {
        // The WPF shell path skips all WinForms setup, so targetScreen is not used there.
        if (_usesWpfShell)
        {
            OpenWpfViewer(fullscreen);
            return;
        }
        // Without a current frame there is nothing to size the window from, because InitialBounds
        // below reads _viewer.Image.Size. In that case only a status message is shown.
        if (_viewer.Image is null)
        {
            _operatorStatus.Text = UiLanguage.Text("desktop.viewerUnavailable");
            return;
        }
        // Bounds includes the taskbar area, which fullscreen needs; WorkingArea excludes it, which
        // keeps a windowed viewer clear of the taskbar.
        Rectangle windowBounds = fullscreen ? targetScreen.Bounds : targetScreen.WorkingArea;
        FocusablePictureBox fullscreenViewer = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.CenterImage,
            BackColor = Color.Black,
            TabStop = true
        };
        Image currentImage = _viewer.Image;
        if (currentImage is not null)
            fullscreenViewer.Image = currentImage;
        AttachViewerInput(fullscreenViewer);
        // F11 is deferred with BeginInvoke so the mode switch runs after key processing has
        // returned. F10 flips between CenterImage and Zoom only in windowed mode. The callback
        // returns true for every key, including ones it ignores.
        FullscreenViewerForm window = new(key =>
        {
            if (key == Keys.F11)
            {
                BeginInvoke(ToggleFullscreen);
            }
            else if (key == Keys.F10 && !fullscreen)
            {
                fullscreenViewer.SizeMode = fullscreenViewer.SizeMode == PictureBoxSizeMode.CenterImage
                    ? PictureBoxSizeMode.Zoom
                    : PictureBoxSizeMode.CenterImage;
                fullscreenViewer.Invalidate();
            }
            return true;
        })
        {
            Text = UiLanguage.Text(fullscreen ? "viewer.fullscreen" : "viewer.remoteImage"),
            Icon = ProductIcon.Shared,
            BackColor = Color.Black,
            FormBorderStyle = fullscreen ? FormBorderStyle.None : FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.Manual,
            WindowState = FormWindowState.Normal,
            KeyPreview = true,
            ShowInTaskbar = true,
            TopMost = fullscreen
        };
        // DPI autoscaling uses a 96 DPI baseline, so the layout scales with the monitor's DPI.
        window.AutoScaleDimensions = new SizeF(96F, 96F);
        window.AutoScaleMode = AutoScaleMode.Dpi;
        window.Bounds = windowBounds;
        // These fields are set before the window is shown so that handlers such as
        // UpdateViewerHostToolButtons and OpenFileManagerFromViewer can already find this window.
        _fullscreenWindow = window;
        _fullscreenViewer = fullscreenViewer;
        _viewerWindowIsFullscreen = fullscreen;

        // Two rows: a fixed 48-unit toolbar row on top, and the image filling the rest.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // Wrapping is off and AutoScroll is on, so in a narrow window the buttons stay reachable
        // by horizontal scrolling instead of moving to a second line.
        FlowLayoutPanel toolbar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(20, 29, 44),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(10, 7, 10, 5)
        };
        // The tooltip belongs to this window and is disposed in FormClosed.
        ToolTip toolTip = new()
        {
            ShowAlways = true,
            InitialDelay = 300,
            ReshowDelay = 100,
            AutoPopDelay = 8000
        };
        // The transport badge starts from the current _viewerTransportText, _viewerTransportColor
        // and _viewerTransportDetails values. It has a Name, like the host tool buttons, so it can
        // be found by name in the control tree.
        Label transportStatus = new()
        {
            Name = "ViewerTransportStatusLabel",
            AutoSize = true,
            Text = _viewerTransportText,
            ForeColor = Color.White,
            BackColor = _viewerTransportColor,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Padding = new Padding(10, 7, 10, 7),
            Margin = new Padding(0, 0, 12, 0),
            AccessibleName = _viewerTransportDetails
        };
        toolTip.SetToolTip(transportStatus, _viewerTransportDetails);
        Label evaluationStatus = null;
        // The evaluation badge exists only when evaluation is enabled. It is published through
        // _viewerEvaluationStatus so measurements can update it, and FormClosed clears that field
        // only if it still points to this badge.
        if (VideoEvaluationRuntime.Enabled)
        {
            evaluationStatus = new Label
            {
                AutoSize = true,
                Text = VideoEvaluationRuntime.Label + ": Messung startet …",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(86, 64, 14),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Padding = new Padding(10, 7, 10, 7),
                Margin = new Padding(0, 0, 12, 0)
            };
            _viewerEvaluationStatus = evaluationStatus;
            toolTip.SetToolTip(
                evaluationStatus,
                "Live-Messung: Bildrate, tatsächlich übertragene Bilddaten und p95-Verarbeitungszeit");
        }

        // Each icon button comes from the local ViewerToolbarButton helper. The Names on the host
        // information and network search buttons are what UpdateViewerHostToolButtons searches
        // for.
        Button fileManagerButton = ViewerToolbarButton("\uE8B7", UiLanguage.Text("viewer.fileManagerTip"), toolTip);
        fileManagerButton.Name = "ViewerFileManagerButton";
        fileManagerButton.Click += (_, _) => OpenFileManagerFromViewer();

        Button hostInformationButton = ViewerToolbarButton("\uE946", UiLanguage.Text("viewer.hostInfoTip"), toolTip);
        hostInformationButton.Name = "ViewerHostInformationButton";
        // Both host tool buttons start disabled when there is no data controller or it does not
        // support host tools. UpdateViewerHostToolButtons re-evaluates them later.
        hostInformationButton.Enabled = _operatorDataController?.RemoteHostToolsSupported ?? false;
        hostInformationButton.Click += async (_, _) => await ShowRemoteHostInformationAsync();

        Button networkSearchButton = ViewerToolbarButton("\uE721", UiLanguage.Text("viewer.networkSearchTip"), toolTip);
        networkSearchButton.Name = "ViewerNetworkSearchButton";
        networkSearchButton.Enabled = _operatorDataController?.RemoteHostToolsSupported ?? false;
        networkSearchButton.Click += async (_, _) => await ShowSolvoVexNetworkSearchAsync();

        Button altTabButton = ViewerToolbarButton("\uE7C9", UiLanguage.Text("viewer.altTabTip"), toolTip);
        // The shortcut is sent as an array of virtual key codes; Keys.Menu is the Alt key.
        altTabButton.Click += (_, _) => SendRemoteShortcut(new[] { (int)Keys.Menu, (int)Keys.Tab });

        Button ctrlEscButton = ViewerToolbarButton("\uE782", UiLanguage.Text("viewer.ctrlEscTip"), toolTip);
        ctrlEscButton.Click += (_, _) => SendRemoteShortcut(new[] { (int)Keys.ControlKey, (int)Keys.Escape });

        Button secureAttentionButton = ViewerToolbarButton("\uE7BA", UiLanguage.Text("viewer.sasTip"), toolTip);
        secureAttentionButton.Name = "ViewerSecureAttentionButton";
        secureAttentionButton.Click += (_, _) => RequestSecureAttention();

        // Glyph and tooltip depend on the mode the window was opened in, because toggling goes
        // through ToggleFullscreen rather than changing this window in place.
        Button fullscreenButton = ViewerToolbarButton(
            fullscreen ? "\uE73F" : "\uE740",
            UiLanguage.Text(fullscreen ? "viewer.windowTip" : "viewer.fullscreenTip"),
            toolTip);
        fullscreenButton.Name = "ViewerScaledFullscreenButton";
        fullscreenButton.Click += (_, _) => ToggleFullscreen();

        Button viewerScreenshotButton = ViewerToolbarButton("\uE722", UiLanguage.Text("viewer.screenshotViewerTip"), toolTip);
        viewerScreenshotButton.Name = "ViewerScreenshotButton";
        viewerScreenshotButton.Click += (_, _) => SaveViewerScreenshot();

        Button hostScreenshotButton = ViewerToolbarButton("\uE8CE", UiLanguage.Text("viewer.screenshotHostTip"), toolTip);
        hostScreenshotButton.Name = "HostScreenshotButton";
        hostScreenshotButton.Click += async (_, _) => await SaveHostScreenshotAsync();

        // The recording tooltips reflect the state at creation time. The toggle handlers receive
        // the button and tooltip so they can change them afterwards.
        Button viewerRecordingButton = ViewerToolbarButton(
            "\uE714",
            UiLanguage.Text(_viewerMediaCapture.IsRecording ? "viewer.stopViewerRecordingTip" : "viewer.recordViewerTip"),
            toolTip);
        viewerRecordingButton.Name = "ViewerRecordingButton";
        viewerRecordingButton.Click += async (_, _) => await ToggleViewerRecordingAsync(viewerRecordingButton, toolTip);

        Button hostRecordingButton = ViewerToolbarButton(
            "\uE8B9",
            UiLanguage.Text(_hostRecordingRequested ? "viewer.stopHostRecordingTip" : "viewer.recordHostTip"),
            toolTip);
        hostRecordingButton.Name = "HostRecordingButton";
        hostRecordingButton.Click += async (_, _) => await ToggleHostRecordingAsync(hostRecordingButton, toolTip);

        Button mediaSettingsButton = ViewerToolbarButton("\uE713", UiLanguage.Text("viewer.settingsTip"), toolTip);
        mediaSettingsButton.Name = "ViewerMediaSettingsButton";
        mediaSettingsButton.Click += async (_, _) => await OpenMediaSettingsAsync();

        Button qualityButton = ViewerToolbarButton("\uE790", UiLanguage.Text("desktop.quality"), toolTip);
        qualityButton.Click += async (_, _) => await ShowScreenSettingsAsync();

        Button scaleButton = ViewerToolbarButton(
            "\uE8A3",
            UiLanguage.Text(fullscreen ? "viewer.fitTip" : "viewer.scaleTip"),
            toolTip);
        scaleButton.Enabled = true;
        // Same CenterImage/Zoom flip as F10, but available in both modes. Clicking the button
        // takes focus from the picture box, so keyboard forwarding is re-armed and focus is handed
        // back.
        scaleButton.Click += (_, _) =>
        {
            fullscreenViewer.SizeMode = fullscreenViewer.SizeMode == PictureBoxSizeMode.CenterImage
                ? PictureBoxSizeMode.Zoom
                : PictureBoxSizeMode.CenterImage;
            fullscreenViewer.Invalidate();
            _viewerKeyboardArmed = _inputTransmitter is not null;
            fullscreenViewer.Focus();
        };

        Button exitButton = ViewerToolbarButton(
            "\uE8BB",
            UiLanguage.Text(fullscreen ? "viewer.exitFullscreenTip" : "viewer.exitTip"),
            toolTip);
        exitButton.Name = "ViewerWindowExitButton";
        exitButton.AccessibleName = UiLanguage.Text(fullscreen ? "viewer.exitFullscreenName" : "viewer.exitName");
        // In fullscreen, exit switches back to windowed mode instead of closing. A windowed close
        // goes through the FormClosing confirmation below.
        exitButton.Click += (_, _) =>
        {
            if (fullscreen)
            {
                ToggleFullscreen();
                return;
            }
            window.Close();
        };

        // Toolbar order: transport badge, the optional evaluation badge, then the buttons in fixed
        // order.
        toolbar.Controls.Add(transportStatus);
        if (evaluationStatus is not null)
            toolbar.Controls.Add(evaluationStatus);
        toolbar.Controls.AddRange(new Control[]
        {
            fileManagerButton,
            hostInformationButton,
            networkSearchButton,
            fullscreenButton,
            altTabButton,
            ctrlEscButton,
            secureAttentionButton,
            viewerScreenshotButton,
            hostScreenshotButton,
            viewerRecordingButton,
            hostRecordingButton,
            mediaSettingsButton,
            qualityButton,
            scaleButton,
            exitButton
        });
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(fullscreenViewer, 0, 1);
        window.Controls.Add(layout);

        // Internal closes and application shutdown pass without prompting. A visible file manager
        // cancels the close and is brought forward instead. Otherwise only a Yes answer lets the
        // close go ahead, and it marks the disconnect as confirmed.
        window.FormClosing += (_, eventArgs) =>
        {
            if (_viewerWindowInternalClose || _applicationClosing)
                return;
            Form fileManagerWindow = _fileManagerWindow;
            if (fileManagerWindow is not null && fileManagerWindow.Visible)
            {
                eventArgs.Cancel = true;
                fileManagerWindow.Activate();
                fileManagerWindow.BringToFront();
                return;
            }
            if (_confirmViewerExit(window) != DialogResult.Yes)
            {
                eventArgs.Cancel = true;
                return;
            }
            _viewerDisconnectConfirmed = true;
        };
        window.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_viewerEvaluationStatus, evaluationStatus))
                _viewerEvaluationStatus = null;
            toolTip.Dispose();
            // The disconnect decision is taken and the flag reset before cleanup, so a later
            // viewer window does not inherit a stale confirmation. StopOperatorAsync is deferred
            // with BeginInvoke so it runs after the closing event has finished.
            bool disconnect = _viewerDisconnectConfirmed && !_viewerWindowInternalClose && !_applicationClosing;
            _viewerDisconnectConfirmed = false;
            CloseFullscreenViewer(fullscreenViewer);
            if (disconnect)
                BeginInvoke(new Action(async () => await StopOperatorAsync(true, false)));
        };
        // Keyboard forwarding is armed only while this window is active and an input transmitter
        // exists; Deactivate disarms it.
        window.Activated += (_, _) =>
        {
            _viewerKeyboardArmed = _inputTransmitter is not null;
            fullscreenViewer.Focus();
        };
        window.Deactivate += (_, _) => _viewerKeyboardArmed = false;
        // The handler is deferred so it runs after the DPI-triggered move and resize. Fullscreen
        // snaps to the full bounds of the screen the window is now on, while windowed bounds are
        // clamped into that screen's working area.
        window.DpiChanged += (_, _) =>
        {
            window.BeginInvoke(() =>
            {
                if (window.IsDisposed)
                    return;
                Screen screen = Screen.FromControl(window);
                window.Bounds = fullscreen
                    ? screen.Bounds
                    : ViewerWindowGeometry.ClampBounds(window.Bounds, screen.WorkingArea);
                fullscreenViewer.Invalidate();
            });
        };

        // The main form's _fullscreen control switches to the exit-fullscreen label while a viewer
        // window is open.
        _fullscreen.Text = UiLanguage.Text("viewer.exitFullscreenName");
        UiLanguage.Apply(window);
        window.Show();
        // The frame size is only reliable after Show, so windowed sizing happens here. For
        // example, a window 816 wide with a client width of 800 gives a horizontal frame of 16,
        // which InitialBounds combines with the image size, toolbar height, working area and DPI.
        if (fullscreen)
        {
            window.Bounds = windowBounds;
        }
        else
        {
            window.Bounds = ViewerWindowGeometry.InitialBounds(
                _viewer.Image.Size,
                new Size(window.Width - window.ClientSize.Width, window.Height - window.ClientSize.Height),
                toolbar.Height,
                windowBounds,
                window.DeviceDpi);
        }
        // Activation, focus and keyboard arming come before minimizing the main form, so input
        // goes to the viewer.
        window.Activate();
        window.BringToFront();
        _viewerKeyboardArmed = _inputTransmitter is not null;
        fullscreenViewer.Focus();
        MinimizeMainForViewer();
        return;
        // Builds a fixed 40x34 flat button that uses an icon font. The description serves as both
        // tooltip and accessible name.
        static Button ViewerToolbarButton(string glyph, string description, ToolTip toolTip)
        {
            Button button = new()
            {
                Text = glyph,
                AutoSize = false,
                Size = new Size(40, 34),
                BackColor = Color.FromArgb(38, 52, 73),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe MDL2 Assets", 12F),
                Margin = new Padding(0, 0, 8, 0),
                AccessibleName = description
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(82, 101, 130);
            toolTip.SetToolTip(button, description);
            return button;
        }
    }
    /// <summary>
    /// With the WPF viewer, the WPF file view is opened instead. The WinForms path needs a live
    /// viewer window, because the file manager is placed on its screen and the viewer is hidden
    /// while it is open.
    /// </summary>
    private void OpenFileManagerFromViewer()
    {
        if (_wpfViewer is not null)
        {
            OpenWpfFiles();
            return;
        }
        Form viewerWindow = _fullscreenWindow;
        if (viewerWindow is null || viewerWindow.IsDisposed)
            return;
        try
        {
            ClientDiagnostics.Event("file_manager", "window_open_requested");
            Form fileManagerWindow = EnsureFileManagerWindow();
            Rectangle workingArea = Screen.FromControl(viewerWindow).WorkingArea;
            // The size is capped at 1420x860 and at the working area, then centered. On a
            // 1920x1080 area this gives left 250, top 110. On a 1280x720 area it gives 1280x720 at
            // the area's origin. Math.Max keeps the size at least 1.
            int width = Math.Min(1420, workingArea.Width);
            int height = Math.Min(860, workingArea.Height);
            ((RecoverableToolWindow)fileManagerWindow).OpenChecked(() =>
            {
                // The panel is created only once and re-parented only when it is not already
                // inside this window. That way repeated opens reuse the same panel.
                _fileManager ??= new FileManagerPanel();
                _fileManager.Dock = DockStyle.Fill;
                if (!ReferenceEquals(_fileManager.Parent, fileManagerWindow))
                    fileManagerWindow.Controls.Add(_fileManager);
                fileManagerWindow.Bounds = new Rectangle(
                    workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2),
                    workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2),
                    Math.Max(1, width),
                    Math.Max(1, height));
                // TopMost is copied from the viewer so the file manager is not hidden behind a
                // topmost fullscreen viewer.
                fileManagerWindow.TopMost = viewerWindow.TopMost;
            });
            // The viewer is disarmed and hidden only after the window opened without error, so
            // keystrokes are not forwarded to the host while the file manager is in use.
            _viewerKeyboardArmed = false;
            viewerWindow.Hide();
            ClientDiagnostics.Event("file_manager", "window_opened");
        }
        catch (Exception ex)
        {
            // On failure the file manager is hidden, the viewer restored, and an error shown,
            // owned by the viewer window.
            ClientDiagnostics.Exception("file_manager", "window_open_failed", ex);
            HideFileManagerWindow();
            RestoreViewerAfterFileManager();
            DesktopMessageBox.Show(
                viewerWindow,
                UiLanguage.Text("viewer.fileManagerFailed"),
                "Link2View",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// May be called from a non-UI thread. It re-posts itself to the UI thread, and a BeginInvoke
    /// failure, for example when the handle is already gone, is swallowed.
    /// </summary>
    private void HandleRemoteHostToolsAvailable()
    {
        if (IsDisposed || Disposing)
            return;
        if (InvokeRequired)
        {
            try { BeginInvoke(HandleRemoteHostToolsAvailable); } catch { }
            return;
        }
        UpdateViewerHostToolButtons();
    }
    private void UpdateViewerHostToolButtons()
    {
        if (_fullscreenWindow is null)
            return;
        // The buttons are enabled only outside a viewer transition, when the current controller
        // supports host tools, and while no request of that kind is running. Controls.Find
        // searches recursively, so it reaches buttons nested in the layout and toolbar.
        bool supported = !_viewerTransition && (_operatorDataController?.RemoteHostToolsSupported ?? false);
        foreach (Button button in _fullscreenWindow.Controls
            .Find("ViewerHostInformationButton", true)
            .OfType<Button>())
        {
            button.Enabled = supported && Volatile.Read(ref _hostInformationRequestRunning) == 0;
        }
        foreach (Button button in _fullscreenWindow.Controls
            .Find("ViewerNetworkSearchButton", true)
            .OfType<Button>())
        {
            button.Enabled = supported && Volatile.Read(ref _networkSearchRunning) == 0;
        }
    }
    private async Task ShowRemoteHostInformationAsync()
    {
        DataSessionController data = _operatorDataController;
        // Because of short-circuit evaluation, the CompareExchange only runs after the other
        // checks pass, so an early return for those reasons never sets the run flag. A second
        // click while a request is running returns silently.
        if (_viewerTransition || data?.RemoteHostToolsSupported != true ||
            Interlocked.CompareExchange(ref _hostInformationRequestRunning, 1, 0) != 0)
        {
            return;
        }
        UpdateViewerHostToolButtons();
        _operatorStatus.Text = UiLanguage.Text("hostTools.infoLoading");
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the window work
            // below needs.
            HostSystemInformation information = await data
                .RequestHostInformationAsync(CancellationToken.None)
                .ConfigureAwait(true);
            // If the session's data controller was replaced during the request, the result belongs
            // to an old session and is dropped.
            if (!ReferenceEquals(data, _operatorDataController))
                return;
            if (_usesWpfShell)
            {
                ShowWpfInformation(information);
                return;
            }
            // Any earlier information window is closed first. The FormClosed handler clears the
            // field only if it still refers to this window, so closing an old window cannot erase
            // a newer one.
            _hostInformationWindow?.Close();
            HostInformationWindow window = new(information);
            _hostInformationWindow = window;
            window.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_hostInformationWindow, window))
                    _hostInformationWindow = null;
            };
            window.Show(_fullscreenWindow ?? this);
            window.Activate();
            _operatorStatus.Text = UiLanguage.Text("desktop.connected", _viewerTransportText);
        }
        catch (Exception exception)
        {
            // Errors are shown only for the current session; failures from a replaced controller
            // are ignored.
            if (ReferenceEquals(data, _operatorDataController))
            {
                DesktopMessageBox.Show(
                    _fullscreenWindow ?? this,
                    UiLanguage.Text("hostTools.infoFailed", exception.Message),
                    "Link2View",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // The finally block always clears the run flag and refreshes the buttons, whether the
            // request succeeded, failed or was dropped.
            Interlocked.Exchange(ref _hostInformationRequestRunning, 0);
            UpdateViewerHostToolButtons();
        }
    }
    private async Task ShowSolvoVexNetworkSearchAsync()
    {
        DataSessionController data = _operatorDataController;
        if (data?.RemoteHostToolsSupported != true)
            return;
        // A second request while a search runs only brings the existing search window forward.
        if (Interlocked.CompareExchange(ref _networkSearchRunning, 1, 0) != 0)
        {
            _networkSearchWindow?.Activate();
            return;
        }
        if (_usesWpfShell)
        {
            await SearchWpfNetworkAsync(data).ConfigureAwait(true);
            return;
        }
        // The search window is shown before the search starts, so it is visible while the search
        // runs.
        UpdateViewerHostToolButtons();
        _networkSearchWindow?.Close();
        SolvoVexNetworkSearchWindow window = new();
        _networkSearchWindow = window;
        window.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_networkSearchWindow, window))
                _networkSearchWindow = null;
        };
        window.Show(_fullscreenWindow ?? this);
        window.Activate();
        try
        {
            SolvoVexNetworkSearchResult result = await data
                .SearchSolvoVexNetworkAsync(CancellationToken.None)
                .ConfigureAwait(true);
            // The window may be closed mid-search, so a result or failure is written only if it is
            // still open and the session is unchanged.
            if (ReferenceEquals(data, _operatorDataController) && !window.IsDisposed)
                window.SetResult(result);
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(data, _operatorDataController) && !window.IsDisposed)
                window.SetFailure(UiLanguage.Text("hostTools.searchFailedDetail", exception.Message));
        }
        finally
        {
            Interlocked.Exchange(ref _networkSearchRunning, 0);
            UpdateViewerHostToolButtons();
        }
    }
    /// <summary>
    /// Interlocked.Exchange takes each window and clears its field in one step, so the windows'
    /// FormClosed handlers find the field already null. Each Close is guarded separately so a
    /// failure on one does not skip the other.
    /// </summary>
    private void CloseHostToolWindows()
    {
        _wpfInformation?.Close();
        _wpfNetwork?.Close();
        HostInformationWindow information =
            Interlocked.Exchange(ref _hostInformationWindow, null);
        SolvoVexNetworkSearchWindow network =
            Interlocked.Exchange(ref _networkSearchWindow, null);
        try { information?.Close(); }
        catch { }
        try { network?.Close(); }
        catch { }
    }
    /// <summary>
    /// The host instance lease is released in finally, so it is disposed even if the shared cleanup
    /// throws. No UI work follows, so ConfigureAwait(false) is used.
    /// </summary>
    private static async Task FinishDetachedHostCleanupAsync(
        IReadOnlyCollection<Task> cleanup,
        CancellationTokenSource cancellation,
        IDisposable disposable,
        HostInstanceLease hostInstanceLease)
    {
        try
        {
            await FinishDetachedCleanupAsync(cleanup, cancellation, disposable)
                .ConfigureAwait(false);
        }
        finally
        {
            hostInstanceLease?.Dispose();
        }
    }
    /// <summary>
    /// An existing, undisposed window is reused. A new window turns user closes into
    /// hide-and-restore unless the application is shutting down, so the window and its panel
    /// survive for the next open. RecoveryRequested also restores the viewer.
    /// </summary>
    private Form EnsureFileManagerWindow()
    {
        if (_fileManagerWindow is not null && !_fileManagerWindow.IsDisposed)
            return _fileManagerWindow;
        RecoverableToolWindow window = new()
        {
            Text = UiLanguage.Text("viewer.fileManager"),
            BackColor = SolvoVexTheme.AppBackground,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(1420, 860),
            MinimumSize = new Size(900, 600),
            ShowInTaskbar = true
        };
        window.RecoveryRequested += RestoreViewerAfterFileManager;
        window.FormClosing += (_, eventArgs) =>
        {
            if (_applicationClosing)
                return;
            eventArgs.Cancel = true;
            window.Hide();
            RestoreViewerAfterFileManager();
        };
        _fileManagerWindow = window;
        return window;
    }
    /// <summary>
    /// _closingWpfFiles is true only for the duration of the WPF Close call and is reset in finally
    /// even if Close throws. The WinForms window is only hidden, which keeps it available for
    /// reuse.
    /// </summary>
    private void HideFileManagerWindow()
    {
        _closingWpfFiles = true;
        try { _wpfFiles?.Close(); }
        finally { _closingWpfFiles = false; }
        Form window = _fileManagerWindow;
        if (window is not null && !window.IsDisposed)
            window.Hide();
    }
}
