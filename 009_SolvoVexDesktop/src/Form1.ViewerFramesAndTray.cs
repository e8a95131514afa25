/*
 * Presents remote video in the operator viewer from two sources: BGRA surfaces, which are ordered
 * by epoch and sequence and applied as damage onto a retained bitmap, and JPEG frames, which are
 * decoded into a new bitmap each time. Both paths put the bitmap into `_viewer` and any open
 * fullscreen viewer. They record dirty regions in `_viewerDirtyBounds` and `_viewerFullRefresh`,
 * and `FlushViewerRefresh` later turns these into `Invalidate` calls. `StopOperatorAsync` ends a
 * session by swapping each shared resource out with `Interlocked.Exchange`, then hands the
 * awaitable disposals to a detached cleanup task. The rest wires up the tray menu, turns a user
 * close into hide-to-tray, and runs application teardown in order: viewer first, then host.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using SolvoVex.Contracts;
using SolvoVex.Branding;
using SolvoVex.Client.Core;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.ProviderLoading;
using Vortice.Direct3D11;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingGraphicsUnit = System.Drawing.GraphicsUnit;
using DrawingImage = System.Drawing.Image;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using DrawingStringFormat = System.Drawing.StringFormat;
using DrawingSystemFonts = System.Drawing.SystemFonts;
using DrawingSystemIcons = System.Drawing.SystemIcons;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Returns true when the frame left something to paint (a full frame or at least one damage
    /// rectangle) and false when it was dropped as stale; it throws for a non-BGRA format or a
    /// payload whose length does not match the dimensions.
    /// </summary>
    private bool DisplayVideoSurface(VideoFrameSurface surface)
    {
        surface.Validate();
        if (surface.PixelFormat != VideoPixelFormat.Bgra8)
        {
            throw new InvalidDataException("Unsupported RFV viewer surface.");
        }

        // Four bytes per BGRA pixel, checked so a huge width throws instead of wrapping; e.g.
        // 1920x1080 gives stride 7680 and requires a payload of exactly 8,294,400 bytes.
        var stride = checked(surface.Dimensions.Width * 4);
        if (surface.CpuPayload.Length != checked(stride * surface.Dimensions.Height))
        {
            throw new InvalidDataException("Invalid RFV viewer surface length.");
        }

        // An epoch of zero means nothing has been presented since the last reset, so the first
        // frame is always accepted. After epoch 3, sequence 10 has been shown, a frame at epoch 3
        // with sequence 9 or 10 is dropped, while epoch 4 with sequence 1 is accepted.
        if (_rfvPresentationEpoch != 0 && (
            surface.Epoch.Value < _rfvPresentationEpoch ||
            surface.Epoch.Value == _rfvPresentationEpoch && surface.Sequence <= _rfvPresentationSequence))
        {
            return false;
        }

        // Damage can only be trusted when the retained bitmap already holds the immediately
        // preceding frame at the same size and epoch. Sequence 10 followed by 11 is continuous; 10
        // followed by 12 is not, because the retained pixels lack frame 11's changes.
        var continuous = _jrs5PresentationBitmap is not null &&
            surface.Epoch.Value == _rfvPresentationEpoch &&
            _jrs5PresentationBitmap.Width == surface.Dimensions.Width &&
            _jrs5PresentationBitmap.Height == surface.Dimensions.Height &&
            surface.Sequence - _rfvPresentationSequence == 1;
        // A break in continuity starts a new local generation, so the descriptor below restarts at
        // local sequence 1.
        if (!continuous)
        {
            _rfvLocalGeneration++;
            _rfvLocalSequence = 0;
        }

        // The local sequence is pre-incremented, so the first frame of each generation carries 1.
        var descriptor = new ZenvaNix.Realtime.Video.BgraSurfaceDescriptor(
            surface.Dimensions.Width,
            surface.Dimensions.Height,
            stride,
            _rfvLocalGeneration,
            ++_rfvLocalSequence,
            16384);
        // Dirty and copy rectangles are merged into a single list, but only for continuous frames
        // that carry damage; otherwise no rectangle list is passed to `SurfaceDamage.Create`.
        var rectangles = continuous && surface.Damage is not null
            ? surface.Damage.DirtyRectangles
                .Select(r => new ZenvaNix.Realtime.Video.DamageRectangle(r.X, r.Y, r.Width, r.Height))
                .Concat(surface.Damage.CopyRectangles.Select(r =>
                    new ZenvaNix.Realtime.Video.DamageRectangle(r.X, r.Y, r.Width, r.Height)))
            : null;
        var damage = ZenvaNix.Realtime.Video.SurfaceDamage.Create(descriptor, rectangles, 256);
        var retained = _jrs5PresentationBitmap;
        // The retained bitmap is reused when the size matches, so partial damage is written over
        // the previous frame's pixels; a size change allocates a fresh 32bpp ARGB bitmap.
        var bitmap = retained is not null &&
            retained.Width == surface.Dimensions.Width &&
            retained.Height == surface.Dimensions.Height
            ? retained
            : new DrawingBitmap(
                surface.Dimensions.Width,
                surface.Dimensions.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var copyStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            var copied = RfvBitmapUpload.Apply(
                bitmap,
                surface.CpuPayload.Span,
                stride,
                damage);
            // The compose metric spans only the pixel upload, measured from `copyStarted`; bytes
            // are counted only when the upload copied any.
            _rfvPresentationMetrics.TryRecordElapsed(
                ZenvaNix.Realtime.Video.VideoMetricKind.Compose,
                copyStarted);
            if (copied > 0)
            {
                _rfvPresentationMetrics.TryIncrement(
                    ZenvaNix.Realtime.Video.VideoMetricKind.CopiedBytes,
                    copied);
            }
        }
        catch
        {
            // On failure only a freshly allocated bitmap is disposed; the retained one is still
            // the live presentation image and must survive.
            if (!ReferenceEquals(bitmap, _jrs5PresentationBitmap))
            {
                bitmap.Dispose();
            }

            throw;
        }

        // Ordering state advances only after a successful upload, so a frame whose upload threw
        // does not count as presented.
        _rfvPresentationEpoch = surface.Epoch.Value;
        _rfvPresentationSequence = surface.Sequence;
        // The old image is captured before replacement, for the disposal check below and to detect
        // the first frame of the session.
        var previous = _viewer.Image;
        var hadImage = previous is not null;
        _jrs5PresentationBitmap = bitmap;
        if (!ReferenceEquals(_viewer.Image, bitmap))
        {
            _viewer.Image = bitmap;
        }

        // Besides holding `Image`, the viewer also receives the raw payload and damage through its
        // own upload path.
        _viewer.UploadVideoSurface(descriptor, surface.CpuPayload.Span, damage);
        NewViewerImage();
        _viewerMediaCapture.OfferFrame(bitmap);

        // The retained bitmap is shared across fullscreen transitions. It must
        // never be disposed independently of that presentation lifecycle.
        if (previous is not null &&
            !ReferenceEquals(previous, bitmap) &&
            !ReferenceEquals(previous, _remoteFramebuffer.Bitmap))
        {
            // Disposes a replaced image only when it is neither the new bitmap nor the persistent
            // remote framebuffer, for example a JPEG-path bitmap superseded by the first surface
            // frame.
            previous.Dispose();
        }

        // Unlike the JPEG path, the fullscreen viewer shares the same bitmap instance and receives
        // the same surface upload.
        if (_fullscreenViewer is { IsDisposed: false } fullscreenViewer)
        {
            if (!ReferenceEquals(fullscreenViewer.Image, bitmap))
            {
                fullscreenViewer.Image = bitmap;
            }
            fullscreenViewer.UploadVideoSurface(
                descriptor,
                surface.CpuPayload.Span,
                damage);
        }

        // Only on the first image of a session: the status reflects whether an input transmitter
        // exists, fullscreen is enabled, and the viewer window is scheduled to open.
        if (!hadImage)
        {
            _operatorStatus.Text = _inputTransmitter is null
                ? UiLanguage.Text("desktop.viewerViewOnly")
                : UiLanguage.Text("desktop.viewerControlActive");
            _fullscreen.Enabled = true;
            _fullscreen.Visible = true;
            OpenViewerWindowOnFirstFrame();
        }

        // Continuous partial frames queue one refresh per rectangle, and these union into the
        // dirty bounds. Any other frame forces a full refresh.
        if (continuous && !damage.IsFullFrame)
        {
            foreach (var rectangle in damage.Rectangles)
            {
                RequestViewerRefresh(new DrawingRectangle(
                    rectangle.X,
                    rectangle.Y,
                    rectangle.Width,
                    rectangle.Height));
            }
        }
        else
        {
            RequestViewerRefresh();
        }

        return damage.IsFullFrame || damage.Rectangles.Count != 0;
    }

    private void DisplayFrame(FramePacket frame)
    {
        // The image is copied into a new `Bitmap` because both the stream and the decoded source
        // are disposed when the method returns.
        using var stream = new MemoryStream(frame.JpegBytes);
        using var source = DrawingImage.FromStream(stream);
        var bitmap = new DrawingBitmap(source);
        // Clears surface ordering so that a later surface frame counts as discontinuous and gets
        // its own bitmap instead of drawing over this JPEG image.
        ResetRfvPresentation();
        var previous = _viewer.Image;
        var hadImage = previous is not null;
        _viewer.Image = bitmap;
        _viewerMediaCapture.OfferFrame(bitmap);
        // The previous image, including a former retained surface bitmap that the reset just
        // released, is disposed unless it is the remote framebuffer's bitmap.
        if (!ReferenceEquals(previous, _remoteFramebuffer.Bitmap))
        {
            previous?.Dispose();
        }

        if (!hadImage)
        {
            _operatorStatus.Text = _inputTransmitter is null
                ? UiLanguage.Text("desktop.viewerViewOnly")
                : UiLanguage.Text("desktop.viewerControlActive");
            _fullscreen.Enabled = true;
            _fullscreen.Visible = true;
            OpenViewerWindowOnFirstFrame();
        }

        // The fullscreen viewer gets an independent copy, and its old copy is disposed, so neither
        // viewer disposes the other's image.
        if (_fullscreenViewer is { IsDisposed: false } fullscreenViewer)
        {
            var fullscreenPrevious = fullscreenViewer.Image;
            fullscreenViewer.Image = new DrawingBitmap(bitmap);
            fullscreenPrevious?.Dispose();
        }

        NewViewerImage();
        RequestViewerRefresh();
    }

    private void OpenViewerWindowOnFirstFrame()
    {
        // Checked once before posting and again inside the posted callback, because a window may
        // open, a stop may clear the image, or the form may start disposing in between.
        if (_wpfViewer is not null ||
            _fullscreenWindow is not null ||
            IsDisposed ||
            Disposing)
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            if (_wpfViewer is null &&
                _fullscreenWindow is null &&
                _viewer.Image is not null &&
                !IsDisposed &&
                !Disposing)
            {
                // The window opens in windowed mode on the screen that holds this form.
                OpenViewerWindow(false);
            }
        }));
    }

    private void RequestViewerRefresh()
    {
        // A full refresh supersedes any accumulated rectangle, so the bounds are cleared.
        _viewerRefreshPending = true;
        _viewerFullRefresh = true;
        _viewerDirtyBounds = DrawingRectangle.Empty;
    }

    private void ResetRfvPresentation()
    {
        // Only drops the reference; the bitmap may still be `_viewer.Image`, and callers decide
        // whether to dispose it.
        _jrs5PresentationBitmap = null;
        // Epoch zero switches off the stale-frame check in `DisplayVideoSurface` until a surface
        // is presented again.
        _rfvPresentationEpoch = 0;
        _rfvPresentationSequence = 0;
        _rfvPendingReceivedAt = 0;
        _viewer.ResetVideoSurface();
        _fullscreenViewer?.ResetVideoSurface();
    }

    private void RequestViewerRefresh(DrawingRectangle damage)
    {
        // Empty rectangles are ignored and do not mark a refresh as pending.
        if (damage.IsEmpty)
        {
            return;
        }

        _viewerRefreshPending = true;
        // While a full refresh is pending the rectangle is not stored, since the whole control
        // will be invalidated anyway. Union example: (0,0,10,10) and (50,50,10,10) give
        // (0,0,60,60).
        if (!_viewerFullRefresh)
        {
            _viewerDirtyBounds = _viewerDirtyBounds.IsEmpty
                ? damage
                : DrawingRectangle.Union(_viewerDirtyBounds, damage);
        }
    }

    /// <summary>
    /// Coalesces every request since the last flush into at most one invalidation per viewer, then
    /// clears the state, so the main and fullscreen viewers both use the same bounds.
    /// </summary>
    private void FlushViewerRefresh()
    {
        if (!_viewerRefreshPending)
        {
            return;
        }

        _viewerRefreshPending = false;
        void InvalidateViewer(PictureBox viewer)
        {
            // Without an image there is nothing to map rectangles against, so the whole control is
            // invalidated.
            if (_viewerFullRefresh || viewer.Image is null)
            {
                viewer.Invalidate();
                return;
            }

            // The dirty bounds are in image pixels and are mapped to client coordinates according
            // to the viewer's size mode; if the mapped region is empty, nothing is invalidated.
            var destination = RfvBitmapUpload.DestinationDamage(
                _viewerDirtyBounds,
                viewer.Image.Size,
                viewer.ClientSize,
                viewer.SizeMode);
            if (!destination.IsEmpty)
            {
                viewer.Invalidate(destination);
            }
        }

        InvalidateViewer(_viewer);
        if (_fullscreenViewer is { IsDisposed: false } fullscreen)
        {
            InvalidateViewer(fullscreen);
        }

        _viewerFullRefresh = false;
        _viewerDirtyBounds = DrawingRectangle.Empty;
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task. Exchanging each field to null
    /// means a repeated stop finds nothing left to release, and the awaitable disposals continue
    /// detached in `FinishDetachedCleanupAsync`.
    /// </summary>
    private Task StopOperatorAsync(
        bool waitForWorkflow = true,
        bool closeViewerWindow = true)
    {
        Interlocked.Exchange(ref _viewerRecovery, null)?.Dispose();
        var renewal = Interlocked.Exchange(ref _operatorAttemptRenewal, null);
        renewal?.Cancel();
        renewal?.Dispose();
        _viewerNewImageSeen = false;
        _viewerTransition = false;
        // The presentation summary is logged only if a surface frame was presented during this
        // session.
        if (_rfvPresentationEpoch != 0)
        {
            var metrics = _rfvPresentationMetrics.Snapshot().Metrics;
            var copiedBytes = metrics.First(m => m.Name == "copied_bytes");
            var compose = metrics.First(m => m.Name == "compose");
            var receiveToPresent = metrics.First(m => m.Name == "receive_to_present");
            var painted = metrics.First(m => m.Name == "presented_frames");
            var decode = metrics.First(m => m.Name == "decode");
            ClientDiagnostics.Event("viewer", "rfv_presentation_summary",
                ("copied_bytes", copiedBytes.Total),
                ("compose_p95_ms", compose.P95),
                ("receive_to_paint_p95_ms", receiveToPresent.P95),
                ("painted_frames", painted.Total),
                ("decode_p95_ms", decode.P95));
        }
        _clickDiagnostics.End(System.Diagnostics.Stopwatch.GetTimestamp());
        ClientDiagnostics.Event("viewer", "stop_requested", ("wait_workflow", waitForWorkflow));
        _viewerRefreshTimer.Stop();
        // Advanced atomically, so every stop produces a new generation value.
        Interlocked.Increment(ref _operatorWorkflowGeneration);

        _viewerKeyboardArmed = false;
        HideFileManagerWindow();
        CloseHostToolWindows();
        if (closeViewerWindow)
        {
            CloseViewerWindowInternal();
        }

        // The token is cancelled now, but the source is disposed only after the cleanup tasks
        // finish, since those tasks may still observe it.
        var cancellation = Interlocked.Exchange(ref _operatorCancellation, null);
        cancellation?.Cancel();
        Interlocked.Exchange(ref _operatorTunnelListener, null)?.Stop();
        Interlocked.Exchange(ref _compatibleClient, null)?.Dispose();
        Interlocked.Exchange(ref _compatibleWindow, null)?.CloseForDisconnect();
        var renewalTask = Interlocked.Exchange(ref _operatorLeaseRenewal, null);
        var workflow = Interlocked.Exchange(ref _operatorWorkflow, null);
        var transmitter = Interlocked.Exchange(ref _inputTransmitter, null);
        var dataController = Interlocked.Exchange(ref _operatorDataController, null);
        _clipboardPaused = false;
        Interlocked.Exchange(ref _pendingViewerClipboardText, null);
        _pendingViewerClipboardSequence = _pendingFileSequence = _unpublishedLocalClipboardSequence = 0;
        // The current system clipboard sequence becomes the new baseline after the pending
        // sequences are zeroed.
        _lastLocalClipboardSequence = NativeFileClipboard.GetClipboardSequenceNumber();
        Interlocked.Exchange(ref _viewerClipboardLease, null)?.Dispose();
        var broker = Interlocked.Exchange(ref _operatorBroker, null);
        _operatorStop.Enabled = _fullscreen.Enabled = false;
        _operatorStop.Visible = _fullscreen.Visible = false;
        _performanceStatus.Text = "";
        _operatorStatus.Text = UiLanguage.Text("desktop.disconnected");
        // The workflow task is awaited only when requested, while stopping the media recording is
        // always part of cleanup.
        var cleanup = new List<Task>();
        if (renewalTask is not null)
        {
            cleanup.Add(renewalTask);
        }
        if (waitForWorkflow && workflow is not null)
        {
            cleanup.Add(workflow);
        }
        if (transmitter is not null)
        {
            cleanup.Add(transmitter.DisposeAsync().AsTask());
        }
        if (dataController is not null)
        {
            cleanup.Add(dataController.DisposeAsync().AsTask());
        }
        cleanup.Add(_viewerMediaCapture.StopRecordingAsync());
        _hostRecordingRequested = false;
        // Not awaited; any failure is absorbed inside the cleanup task.
        _ = FinishDetachedCleanupAsync(cleanup, cancellation, broker);
        _operatorRequest.Enabled = true;
        _tunnelStart.Enabled = _tunnelLocalPort.Enabled = _tunnelRemotePort.Enabled = true;
        if (_hostCancellation is null)
        {
            _hostStart.Enabled = true;
        }

        // The viewer is detached from its image before the reset, so the control never paints a
        // bitmap that is being disposed.
        var previous = _viewer.Image;
        _viewer.Image = null;
        ResetRfvPresentation();
        _rfvLocalSequence = 0;
        _viewerDirtyBounds = DrawingRectangle.Empty;
        _viewerRefreshPending = _viewerFullRefresh = false;
        // Do not dispose the persistent remote framebuffer.
        if (!ReferenceEquals(previous, _remoteFramebuffer.Bitmap))
        {
            previous?.Dispose();
        }
        _remoteFramebuffer.Reset();
        // The retained viewer image is released here in addition to the viewer's own image.
        Interlocked.Exchange(ref _retainedViewerImage, null)?.Dispose();
        RestoreMainAfterViewer();
        return Task.CompletedTask;
    }

    private async Task RequestOperatorStopAsync()
    {
        // While a viewer window, visible file manager, or fullscreen window exists, a stop request
        // is routed through that window rather than stopping directly. A visible file manager is
        // only brought forward and nothing stops.
        if (_wpfViewer is not null)
        {
            _wpfViewer.Close();
            return;
        }

        if (_fileManagerWindow is { Visible: true } fileManager)
        {
            fileManager.Activate();
            fileManager.BringToFront();
            return;
        }

        if (_fullscreenWindow is { IsDisposed: false } fullscreen)
        {
            // The fullscreen window is shown and activated before `Close`, so its own close
            // handling runs with the window in front.
            fullscreen.Show();
            fullscreen.Activate();
            fullscreen.BringToFront();
            fullscreen.Close();
            return;
        }

        await StopOperatorAsync();
    }

    private void OpenDiagnosticsFolder()
    {
        try
        {
            // The folder is created first, so the shell always opens a path that exists.
            Directory.CreateDirectory(ClientDiagnostics.FolderPath);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = ClientDiagnostics.FolderPath,
                UseShellExecute = true
            });
            ClientDiagnostics.Event("ui", "diagnostics_folder_opened");
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("ui", "diagnostics_folder_open_failed", ex);
            // If the shell cannot be launched, the failure is logged and the folder path is shown
            // so the user can navigate there manually.
            DesktopMessageBox.Show(
                this,
                ClientDiagnostics.FolderPath,
                "Link2View-Diagnoseordner",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private void InitializeTray()
    {
        // No tray icon or menu is built in quick-support mode, so the tray items stay null and the
        // tray update methods return early.
        if (QuickSupportRuntime.Enabled)
        {
            return;
        }

        _trayIcon.Icon = Icon ?? SystemIcons.Application;
        var menu = new ContextMenuStrip();
        menu.Opening += (_, _) => UpdateTrayJobs();
        // The ID and LAN items start disabled and become clickable once `UpdateTrayHostCode` and
        // `UpdateDirectLanAddress` supply their values.
        _trayIdItem = new ToolStripMenuItem(UiLanguage.Text("tray.hostNotStarted")) { Enabled = false };
        _trayIdItem.Click += (_, _) => CopyHostCode();
        menu.Items.Add(_trayIdItem);
        _trayLanItem = new ToolStripMenuItem(UiLanguage.Text("tray.lanInactive")) { Enabled = false };
        // Copies the host address that `UpdateDirectLanAddress` stored in `Tag`; while `Tag` holds
        // no string, the click does nothing.
        _trayLanItem.Click += (_, _) =>
        {
            if (_trayLanItem?.Tag is string lan)
            {
                Clipboard.SetText(lan);
            }
        };
        menu.Items.Add(_trayLanItem);
        _trayJobs = new ToolStripMenuItem(
            UiLanguage.Text("extended.jobs"),
            null,
            (_, _) => OpenExtended());
        menu.Items.Add(_trayJobs);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiLanguage.Text("tray.open"), null, (_, _) => RestoreFromTray());
        // Stops the host, then brings the window back so the user sees the stopped state.
        menu.Items.Add(UiLanguage.Text("tray.stopHost"), null, async (_, _) =>
        {
            await StopHostAsync();
            RestoreFromTray();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiLanguage.Text("tray.exit"), null, (_, _) => ExitApplicationFromTray());
        _trayIcon.ContextMenuStrip = menu;
        // Only a left single click restores from `Click`, leaving right-click to open the context
        // menu; a double click restores with any button.
        _trayIcon.Click += (_, eventArgs) =>
        {
            if (eventArgs is MouseEventArgs { Button: MouseButtons.Left })
            {
                RestoreFromTray();
            }
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        InitializeTrayRecovery();
    }

    private void UpdateTrayHostCode(string locator)
    {
        // Does nothing before the tray is initialised; otherwise it enables the copy item and
        // makes the icon visible with the code in its tooltip.
        if (_trayIdItem is null)
        {
            return;
        }

        _trayIdItem.Text = UiLanguage.Text("tray.copyId", locator);
        _trayIdItem.Enabled = true;
        _trayIcon.Text = "Link2View – ID " + locator;
        _trayIcon.Visible = true;
    }

    private void UpdateDirectLanAddress()
    {
        var endpoint = _directHostListener?.Endpoints
            .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(endpoint => endpoint is not null && endpoint.Host != IPAddress.Loopback.ToString());
        if (endpoint is null)
        {
            // With no listener or no usable endpoint, only the label changes; the tray item keeps
            // its previous state.
            _hostLanAddress.Text = UiLanguage.Text("desktop.directUnavailable");
            return;
        }

        _hostLanAddress.Text = UiLanguage.Text("desktop.lanAlternative", endpoint.Host);
        if (_trayLanItem is not null)
        {
            _trayLanItem.Text = UiLanguage.Text("tray.copyLan", endpoint.Host);
            _trayLanItem.Tag = endpoint.Host;
            _trayLanItem.Enabled = true;
        }
    }

    private void HideHostToTray()
    {
        if (_usesWpfShell)
        {
            HideWpfToTray();
            return;
        }

        _trayIcon.Visible = true;
        ShowInTaskbar = false;
        Hide();
        ClientDiagnostics.Event("host", "window_hidden_to_tray");
    }

    private void RestoreFromTray()
    {
        // A host process asks its runtime to open the viewer and a WPF shell restores its own
        // window; only the WinForms window is shown here, unless it is already disposed.
        if (_isHostProcess)
        {
            HostProcessRuntime.OpenViewerAsync();
            return;
        }

        if (_usesWpfShell)
        {
            RestoreWpfWindow();
            return;
        }
        if (IsDisposed)
        {
            return;
        }

        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        ClientDiagnostics.Event("host", "window_restored_from_tray");
    }

    /// <summary>
    /// Only a user close that did not come from the tray's Exit item is turned into hide-to-tray;
    /// e.g. `CloseReason.WindowsShutDown` or `ApplicationExitCall` lets the close proceed.
    /// </summary>
    internal static bool ShouldHideMainWindowOnClose(
        bool exitRequestedFromTray,
        CloseReason closeReason) =>
        !exitRequestedFromTray && closeReason == CloseReason.UserClosing;

    /// <summary>
    /// Repeated closing events after the first real close return at once, so teardown runs only
    /// once.
    /// </summary>
    private async void MainFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        if (ShouldHideMainWindowOnClose(_exitRequestedFromTray, eventArgs.CloseReason))
        {
            eventArgs.Cancel = true;
            HideHostToTray();
            return;
        }

        if (_applicationClosing)
        {
            return;
        }

        _applicationClosing = true;
        ClientDiagnostics.Event("ui", "form_closing");
        // The tray is removed first so it cannot restore the window while teardown is running.
        _trayRecoveryTimer?.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Application.RemoveMessageFilter(_remoteKeyboardFilter);
        _viewerRefreshTimer.Stop();
        await StopAllAsync();
        // The framebuffer is disposed only after stopping, since `StopOperatorAsync` compares
        // images against `_remoteFramebuffer.Bitmap` to avoid disposing it.
        _remoteFramebuffer.Dispose();
    }

    private void ExitApplicationFromTray()
    {
        if (_isHostProcess)
        {
            HostProcessExit?.Invoke();
            return;
        }

        if (_usesWpfShell)
        {
            ExitWpfAsync();
            return;
        }

        // Set before `Close` so that `MainFormClosing` lets the close through instead of hiding to
        // the tray.
        _exitRequestedFromTray = true;
        Close();
    }

    /// <summary>
    /// Application teardown: the viewer first, then the host, without touching the pre-logon
    /// setting a deliberate host stop changes.
    /// </summary>
    private async Task StopAllAsync()
    {
        // Host recovery is cancelled before the operator session and the host are stopped.
        CancelHostRecovery();
        await StopOperatorAsync();
        await StopHostCoreAsync();
    }

    /// <summary>
    /// Renews the broker lease at half of its remaining time (at least once a second) until
    /// cancelled. A failed renewal ends the loop with its exception, which the caller observes.
    /// </summary>
    private static async Task RenewLeaseLoopAsync(BrokerApiClient broker, LeaseCredentials lease, DateTimeOffset expiresUtc, CancellationToken ct)
    {
        while (true)
        {
            // Half the remaining time, with a one-second floor: 60 s left waits 30 s, and 1.5 s
            // left gives 0.75 s, raised to 1 s. An already-expired lease gives a negative half,
            // which is also raised to 1 s before reaching `Task.Delay`.
            var wait = (expiresUtc - DateTimeOffset.UtcNow) / 2;
            await Task.Delay(wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait, ct).ConfigureAwait(false);
            // Each renewal's new expiry drives the next wait.
            expiresUtc = (await broker.RenewLeaseAsync(lease, ct).ConfigureAwait(false)).ExpiresUtc;
        }
    }

    /// <summary>
    /// Applies a change to the host information area in one layout pass.
    /// </summary>
    private void RunInfoChangedTransition(Action change)
    {
        SuspendLayout();
        try { change(); }
        finally { ResumeLayout(true); }
    }

    /// <summary>
    /// Whether the peer's close of the view revoked the session: a close without a remote error,
    /// or one the failure policy reads as an ended session or withdrawn access.
    /// </summary>
    private static bool ClientClosePeerRevoked(Exception? remote) =>
        remote is null || ConnectionFailurePolicy.Classify(remote) is ConnectionFailure.SessionEnded or ConnectionFailure.AccessDenied;

    private void CopyHostCode()
    {
        // A clipboard held by another process raises `ExternalException`; it is logged and not
        // shown to the user.
        try { Clipboard.SetText(_hostCode.Text); }
        catch (ExternalException exception) { ClientDiagnostics.Exception("host", "copy_id_failed", exception); }
    }

    private static string FriendlyCaptureError(Exception error) =>
        QuickSupportRuntime.Text("Bildschirmübertragung unterbrochen: ", "Screen transmission interrupted: ") + error.Message;

    private static async Task FinishDetachedCleanupAsync(
        IReadOnlyCollection<Task> cleanup,
        CancellationTokenSource? cancellation,
        IDisposable? disposable)
    {
        try
        {
            if (cleanup.Count > 0)
            {
                // `WhenAll` waits for every task even if some fail, so the disposals in `finally`
                // run only after all cleanup has settled.
                await Task.WhenAll(cleanup).ConfigureAwait(false);
            }
        }
        catch
        {
            // Cancellation and closed transports are the expected stop paths.
        }
        finally
        {
            // Runs on success and failure alike; the cancellation source and the broker are
            // disposed last.
            cancellation?.Dispose();
            disposable?.Dispose();
        }
    }

    private void ToggleFullscreen()
    {
        // The WPF viewer toggles in place and its resulting state is mirrored.
        if (_wpfViewer is not null)
        {
            _wpfViewer.ToggleFullscreen();
            _viewerWindowIsFullscreen = _wpfViewer.Fullscreen;
            return;
        }

        if (_fullscreenWindow is not null && !_fullscreenWindow.IsDisposed)
        {
            // The WinForms viewer window is closed and reopened on the same screen in the opposite
            // mode; the reopen is posted so that it runs after the close has been processed.
            var openFullscreen = !_viewerWindowIsFullscreen;
            var viewerScreen = Screen.FromControl(_fullscreenWindow);
            CloseViewerWindowInternal();
            BeginInvoke(new Action(() => OpenViewerWindowOnScreen(openFullscreen, viewerScreen)));
            return;
        }

        // With no viewer window open, the viewer opens directly in fullscreen on the screen that
        // holds this form.
        OpenViewerWindow(true);
    }

    private void OpenViewerWindow(bool fullscreen) =>
        OpenViewerWindowOnScreen(fullscreen, Screen.FromControl(this));
}
