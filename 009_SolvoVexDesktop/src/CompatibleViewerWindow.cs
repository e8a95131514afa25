/*
 * Hosts a remote-desktop viewer: incoming frames are drawn on an owned canvas, and local keyboard
 * and mouse events become CompatibleInput records. Those records pass through a bounded
 * single-reader channel, which SendInputAsync drains to the CompatibleRemoteClient. The toolbar,
 * or a WPF viewer when Wpf.DialogWindows.Enabled, adds shortcuts, scaling, fullscreen,
 * screenshots, recording and a file manager. Tool work is tied to _toolsLifetime, and
 * StopToolsAsync tears it down once. Connected must run before input is accepted. AttachTools
 * supplies the client the tools use. CloseForDisconnect and the close handlers complete the
 * channel so the sender loop ends.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Pipes;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using System.Linq;
using System.Security.Principal;
using System.Threading.Channels;
namespace SolvoVex.Desktop;
internal sealed class CompatibleViewerWindow : Form
{
    /// <summary>
    /// Owns the current frame bitmap; it is also the control that takes keyboard focus and mouse
    /// capture for the remote session.
    /// </summary>
    private readonly RemoteCanvas _canvas = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(24, 28, 35),
        TabStop = true
    };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(8) };
    private readonly CheckBox _viewOnly = new()
    {
        Text = UiLanguage.Text("compatible.viewOnly"),
        AutoSize = true
    };
    private readonly Action _disconnect;
    private readonly CompatiblePerformance? _performance;
    /// <summary>
    /// Holds at most 256 pending inputs with one UI-thread writer and one sender-loop reader.
    /// Enqueue uses TryWrite, which fails at once when the channel is full rather than waiting.
    /// </summary>
    private readonly Channel<CompatibleInput> _input = Channel.CreateBounded<CompatibleInput>(
        new BoundedChannelOptions(256) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// Key codes sent as pressed but not yet released, so ReleaseInput and OnRemoteKeyUp can send
    /// matching releases.
    /// </summary>
    private readonly HashSet<uint> _pressed = [];
    private readonly ToolTip _toolsTip = new() { ShowAlways = true, InitialDelay = 300, AutoPopDelay = 8000 };
    private readonly CancellationTokenSource _toolsLifetime = new();
    private readonly SessionMediaCaptureController _media = new();
    private readonly System.Windows.Forms.Timer _recordTimer = new() { Interval = 100 };
    private readonly Label _transportBadge = new()
    {
        AutoSize = true,
        ForeColor = Color.White,
        Padding = new Padding(6, 7, 6, 7),
        Margin = new Padding(0, 0, 8, 0)
    };
    private bool _internalClose, _ready, _fullscreen;
    /// <summary>
    /// Bit mask of held mouse buttons as sent to the remote side: left 1, middle 2, right 4. Wheel
    /// bits 8 and 16 are only added per queued event, never stored.
    /// </summary>
    private byte _buttons;
    private Point _lastPointer;
    private Rectangle _restoreBounds;
    /// <summary>
    /// First half of a UTF-16 surrogate pair, kept until the matching low surrogate arrives in the
    /// next KeyPress.
    /// </summary>
    private char? _highSurrogate;
    private CompatibleRemoteClient? _client;
    private Button? _filesButton, _recordButton;
    private Form? _filesWindow;
    private Task? _stopTools;
    private bool _fileBusy;
    private Wpf.ViewerWindow? _wpfViewer;
    private Wpf.FileManagerWindow? _wpfFiles;

    /// <summary>
    /// The disconnect callback is called on user close, on queue overflow and on cancelling a busy
    /// file transfer. Performance, when given, receives queue and send timings.
    /// </summary>
    public CompatibleViewerWindow(Action disconnect, CompatiblePerformance? performance = null)
    {
        _disconnect = disconnect;
        _performance = performance;
        Text = UiLanguage.Text("compatible.title");
        Font = new Font("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 730);
        MinimumSize = new Size(640, 400);

        var toolbar = BuildToolbar();
        Controls.Add(_canvas);
        Controls.Add(toolbar);
        Controls.Add(_status);
        _status.Text = UiLanguage.Text("compatible.connecting");
        // Toggling view-only releases anything held, so the remote side is not left with stuck
        // keys or buttons.
        _viewOnly.CheckedChanged += (_, _) =>
        {
            ReleaseInput();
            _canvas.Focus();
        };
        _canvas.KeyDown += OnRemoteKeyDown;
        _canvas.KeyUp += OnRemoteKeyUp;
        _canvas.KeyPress += OnRemoteKeyPress;
        _canvas.MouseMove += (_, e) => SendPointer(e, null);
        _canvas.MouseDown += (_, e) =>
        {
            _canvas.Focus();
            // Capture keeps mouse events arriving while the pointer is dragged outside the canvas.
            // It is released only once all buttons are up.
            _canvas.Capture = true;
            SendPointer(e, true);
        };
        _canvas.MouseUp += (_, e) =>
        {
            SendPointer(e, false);
            if (_buttons == 0)
                _canvas.Capture = false;
        };
        _canvas.MouseWheel += (_, e) =>
        {
            if (!CanSend)
                return;
            SendPointer(e, null);
            // The wheel is sent as presses of button bit 8 for scrolling up or 16 for scrolling
            // down, each followed by a release restoring the held-button mask.
            var button = e.Delta > 0 ? (byte)8 : (byte)16;
            // One tick per 120 units of Delta, clamped to 1 to 8. For example, Delta 360 gives 3
            // ticks and 6 queued events, and Delta 60 still gives 1 tick.
            var ticks = Math.Clamp(Math.Abs(e.Delta / 120), 1, 8);
            for (var i = 0; i < ticks; i++)
            {
                Enqueue(new CompatibleInput(0, false, (byte)(_buttons | button), _lastPointer.X, _lastPointer.Y, true));
                Enqueue(new CompatibleInput(0, false, _buttons, _lastPointer.X, _lastPointer.Y, true));
            }
        };
        _canvas.LostFocus += (_, _) => ReleaseInput();
        Deactivate += (_, _) => ReleaseInput();
        // Completing the writer ends the SendInputAsync loop. The disconnect callback is skipped
        // when the close came from CloseForDisconnect.
        FormClosed += async (_, _) =>
        {
            _input.Writer.TryComplete();
            if (!_internalClose)
                _disconnect();
            await StopToolsAsync();
        };
    }

    /// <summary>
    /// Input is ignored until this sets _ready. The status text picks one of three messages from
    /// the encryption and LAN flags.
    /// </summary>
    internal void Connected(bool encrypted, bool unencryptedLan = false)
    {
        _ready = true;
        _status.Text = UiLanguage.Text(encrypted ? "compatible.connected" : unencryptedLan ? "compatible.lanConnected" : "compatible.tunnelConnected");
        _canvas.Focus();
    }

    /// <summary>
    /// The canvas takes ownership of the bitmap and disposes the previous frame.
    /// </summary>
    internal void Present(Bitmap bitmap)
    {
        _canvas.Present(bitmap);
        _wpfViewer?.FitInitialImage(bitmap.Size);
    }

    /// <summary>
    /// Marks the close as internal so FormClosed does not call the disconnect callback back, and
    /// stops further input before closing.
    /// </summary>
    internal void CloseForDisconnect()
    {
        _internalClose = true;
        _ready = false;
        _input.Writer.TryComplete();
        _wpfViewer?.CloseForDisconnect();
        if (!IsDisposed)
            Close();
    }

    /// <summary>
    /// Runs until the channel is completed or ct is cancelled, sending each input in queue order.
    /// The finally block reports timing even when a send throws, and the exception then ends the
    /// loop. Queue wait is the time from QueuedAt to dequeue, and send time is measured around the
    /// client call.
    /// </summary>
    internal async Task SendInputAsync(CompatibleRemoteClient client, CancellationToken ct)
    {
        await foreach (var input in _input.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            var started = Stopwatch.GetTimestamp();
            var sent = false;
            try
            {
                if (input.Pointer)
                    await client.SendPointerAsync(input.Buttons, input.X, input.Y, ct).ConfigureAwait(false);
                else
                    await client.SendKeyAsync(input.Key, input.Down, ct).ConfigureAwait(false);
                sent = true;
            }
            finally
            {
                _performance?.Input(started - input.QueuedAt, Stopwatch.GetTimestamp() - started, sent);
            }
        }
    }

    /// <summary>
    /// Input is forwarded only after Connected, outside view-only mode and before an internal
    /// close.
    /// </summary>
    private bool CanSend => _ready && !_viewOnly.Checked && !_internalClose;

    /// <summary>
    /// A failed TryWrite means the channel is full or completed, and it is treated as fatal: input
    /// stops and the session is disconnected rather than dropping events silently.
    /// </summary>
    private void Enqueue(CompatibleInput input)
    {
        // The timestamp is stamped at enqueue so SendInputAsync can measure queue latency.
        var queued = _input.Writer.TryWrite(input with { QueuedAt = Stopwatch.GetTimestamp() });
        _performance?.Queue(_input.Reader.Count, !queued);
        if (!queued)
        {
            _ready = false;
            _disconnect();
        }
    }

    /// <summary>
    /// When down is null this is a move; otherwise it is a press or release of e.Button. The
    /// position is always the last successfully mapped image point.
    /// </summary>
    private void SendPointer(MouseEventArgs e, bool? down)
    {
        if (!CanSend || _canvas.ImageSize.IsEmpty)
            return;
        // Normalized coordinates are scaled back to image pixels. For example, with a
        // 1920-pixel-wide image, x 65535 maps to 1919 and x 32768 maps to 959. If the point lies
        // outside the image, moves and presses are dropped, but a release still goes out at the
        // previous position so no button stays held.
        if (ViewerCoordinateMapper.TryNormalize(_canvas.ClientSize, _canvas.ImageSize, e.Location, _canvas.SizeMode, out var x, out var y))
            _lastPointer = new Point((int)(x * (_canvas.ImageSize.Width - 1) / 65535L), (int)(y * (_canvas.ImageSize.Height - 1) / 65535L));
        else if (down is not false)
            return;
        // Buttons other than left, middle and right contribute 0, so the event still sends the
        // position with the mask unchanged.
        var button = e.Button switch
        {
            MouseButtons.Left => (byte)1,
            MouseButtons.Middle => (byte)2,
            MouseButtons.Right => (byte)4,
            _ => (byte)0
        };
        if (down is true)
            _buttons |= button;
        else if (down is false)
            _buttons = (byte)(_buttons & ~button);
        Enqueue(new CompatibleInput(0, false, _buttons, _lastPointer.X, _lastPointer.Y, true));
    }

    /// <summary>
    /// F11 and F10 are handled locally and never forwarded. Keys with no special mapping are left
    /// for OnRemoteKeyPress, except Ctrl+letter without Alt.
    /// </summary>
    private void OnRemoteKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F11) { e.SuppressKeyPress = true; ToggleFullscreen(); return; }
        if (e.KeyCode == Keys.F10) { e.SuppressKeyPress = true; ToggleScale(); return; }
        if (!CanSend)
            return;
        var key = CompatibleKeyMap.Special(e.KeyCode);
        // With Ctrl held, KeyPress yields a control character that OnRemoteKeyPress drops, so the
        // letter is sent here as its lowercase code. For example, Ctrl+C becomes 0x63.
        if (key == 0 && e.Control && !e.Alt && e.KeyCode is >= Keys.A and <= Keys.Z)
            key = (uint)('a' + e.KeyCode - Keys.A);
        if (key == 0)
            return;
        _pressed.Add(key);
        Enqueue(new CompatibleInput(key, true, 0, 0, 0, false));
        e.SuppressKeyPress = true;
        e.Handled = true;
    }

    /// <summary>
    /// The release is mapped the same way as the press, but it is sent only if the code is in
    /// _pressed. Letters typed through KeyPress, which sends its own release, therefore produce no
    /// second release.
    /// </summary>
    private void OnRemoteKeyUp(object? sender, KeyEventArgs e)
    {
        var key = CompatibleKeyMap.Special(e.KeyCode);
        if (key == 0 && e.KeyCode is >= Keys.A and <= Keys.Z)
            key = (uint)('a' + e.KeyCode - Keys.A);
        if (_pressed.Remove(key))
            Enqueue(new CompatibleInput(key, false, 0, 0, 0, false));
    }

    /// <summary>
    /// Sends each printable character as an immediate press and release. Control characters are
    /// skipped because KeyDown covers keys that need mapping.
    /// </summary>
    private void OnRemoteKeyPress(object? sender, KeyPressEventArgs e)
    {
        e.Handled = true;
        if (!CanSend || char.IsControl(e.KeyChar)) return;
        // A lone low surrogate with no stored high half is dropped.
        if (char.IsHighSurrogate(e.KeyChar)) { _highSurrogate = e.KeyChar; return; }
        uint key;
        if (char.IsLowSurrogate(e.KeyChar))
        {
            if (_highSurrogate is not { } high) return;
            key = (uint)char.ConvertToUtf32(high, e.KeyChar);
        }
        else key = e.KeyChar;
        _highSurrogate = null;
        // Codes up to 255 are sent unchanged, and larger code points get bit 24 set. For example,
        // 0xE9 stays 0xE9, U+20AC becomes 0x010020AC and U+1F600 becomes 0x0101F600.
        key = key <= byte.MaxValue ? key : 0x01000000 | key;
        Enqueue(new CompatibleInput(key, true, 0, 0, 0, false));
        Enqueue(new CompatibleInput(key, false, 0, 0, 0, false));
    }

    /// <summary>
    /// Sends releases for every held key and, if any button is down, a pointer event with no
    /// buttons. This runs on focus loss, deactivation, view-only changes and before shortcuts.
    /// </summary>
    private void ReleaseInput()
    {
        // When input cannot be sent, the local state is only reset so that later input starts
        // clean.
        if (!_ready || _internalClose)
        {
            _pressed.Clear(); _buttons = 0; _highSurrogate = null; return;
        }
        // A copy is iterated because Enqueue may call the disconnect callback while the set is
        // being walked.
        foreach (var key in _pressed.ToArray())
            Enqueue(new CompatibleInput(key, false, 0, 0, 0, false));
        _pressed.Clear();
        _highSurrogate = null;
        if (_buttons != 0)
        {
            _buttons = 0;
            Enqueue(new CompatibleInput(0, false, 0, _lastPointer.X, _lastPointer.Y, true));
        }
    }

    /// <summary>
    /// The WPF viewer handles fullscreen itself when present, and _fullscreen mirrors its state.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (_wpfViewer is not null)
        {
            _wpfViewer.ToggleFullscreen();
            _fullscreen = _wpfViewer.Fullscreen;
            return;
        }
        // The windowed bounds are saved before going borderless so the second toggle can restore
        // them. Switching to Normal first lets the screen-sized Bounds apply to a non-maximized
        // window.
        if (!_fullscreen)
        {
            _restoreBounds = Bounds;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = _restoreBounds;
        }
        _fullscreen = !_fullscreen;
        _canvas.Focus();
    }

    /// <summary>
    /// Builds the toolbar in display order: transport badge, tool buttons, the view-only checkbox,
    /// then disconnect. The local Tool function adds each button to this toolbar as it is created.
    /// </summary>
    private FlowLayoutPanel BuildToolbar()
    {
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(10, 7, 10, 5),
            BackColor = Color.FromArgb(20, 29, 44),
            WrapContents = false,
            AutoScroll = true
        };
        toolbar.Controls.Add(_transportBadge);
        _filesButton = Tool("CompatibleFiles", "\uE8B7", "viewer.fileManagerTip", OpenFiles);
        // Stays disabled until OnCapabilities sees file access on the attached client.
        _filesButton.Enabled = false;
        Tool("CompatibleFullscreen", "\uE740", "viewer.fullscreenTip", ToggleFullscreen);
        Tool("CompatibleAltTab", "\uE7C9", "viewer.altTabTip",
            () => Shortcut(0xffe9, 0xff09));
        Tool("CompatibleStart", "\uE782", "viewer.ctrlEscTip",
            () => Shortcut(0xffe3, 0xff1b));
        Tool("CompatibleTaskManager", "\uE9D9", "compatible.taskManager",
            () => Shortcut(0xffe3, 0xffe1, 0xff1b));
        Tool("CompatibleSecurity", "\uE7BA", "compatible.securityDialog",
            () => Shortcut(0xffe3, 0xffe9, 0xffff));
        Tool("CompatibleScreenshot", "\uE722", "viewer.screenshotViewerTip",
            () => ToolAsync(ScreenshotAsync));
        _recordButton = Tool("CompatibleRecord", "\uE714", "viewer.recordViewerTip",
            () => ToolAsync(ToggleRecordingAsync));
        Tool("CompatibleScale", "\uE8A3", "compatible.scale", ToggleScale);
        Tool("CompatibleRefresh", "\uE72C", "compatible.refresh", () => ToolAsync(() => _client?.RefreshAsync(_toolsLifetime.Token) ?? Task.CompletedTask));
        _viewOnly.ForeColor = Color.White;
        _viewOnly.Margin = new Padding(4, 7, 12, 0);
        toolbar.Controls.Add(_viewOnly);
        Tool("CompatibleDisconnect", "\uE8BB", "viewer.exitTip", _disconnect);
        // While recording, the current frame is offered every 100 ms, independent of how often
        // frames arrive.
        _recordTimer.Tick += (_, _) =>
        {
            if (_ready && _media.IsRecording)
                _canvas.OfferTo(_media);
        };
        _status.BackColor = Color.FromArgb(235, 241, 249);
        _status.ForeColor = Color.FromArgb(25, 73, 145);
        return toolbar;

        // Creates an icon-font glyph button whose localized text serves as both tooltip and
        // accessible name.
        Button Tool(string name, string glyph, string key, Action action)
        {
            var text = UiLanguage.Text(key);
            var button = new Button
            {
                Name = name,
                Text = glyph,
                Size = new Size(40, 34),
                AutoSize = false,
                BackColor = Color.FromArgb(38, 52, 73),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe MDL2 Assets", 12),
                Margin = new Padding(0, 0, 8, 0),
                AccessibleName = text
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(82, 101, 130);
            _toolsTip.SetToolTip(button, text);
            button.Click += (_, _) => action();
            toolbar.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// Stores the client the tools use and shows a green badge for an encrypted transport or an
    /// amber one otherwise. It subscribes to capability changes and applies the current ones
    /// immediately.
    /// </summary>
    internal void AttachTools(CompatibleRemoteClient client)
    {
        _client = client;
        _transportBadge.Text = client.Encrypted ? "TLS" : client.UnencryptedLan ? UiLanguage.Text("compatible.lanBadge") : "Tunnel";
        _transportBadge.BackColor = client.Encrypted ? Color.FromArgb(30, 95, 62) : Color.FromArgb(122, 79, 18);
        _toolsTip.SetToolTip(_transportBadge, UiLanguage.Text(client.StatusTextKey));
        client.CapabilitiesChanged += OnCapabilities;
        OnCapabilities();
    }

    /// <summary>
    /// Marshals work onto the UI thread. It is checked once here and again when run, so nothing
    /// executes after disposal or after StopToolsAsync cancels _toolsLifetime. The
    /// InvalidOperationException that BeginInvoke raises when no handle exists is swallowed.
    /// </summary>
    private void Post(Action action)
    {
        if (IsDisposed || _toolsLifetime.IsCancellationRequested)
            return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && !_toolsLifetime.IsCancellationRequested)
                    action();
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// May be raised from the client off the UI thread, so the button update goes through Post.
    /// </summary>
    private void OnCapabilities()
    {
        Post(() =>
        {
            _filesButton!.Enabled = _client?.FileAccess == true;
            _toolsTip.SetToolTip(_filesButton, UiLanguage.Text(_filesButton.Enabled ? "viewer.fileManagerTip" : "compatible.filesUnavailable"));
        });
    }

    /// <summary>
    /// Runs a toolbar action and turns failures into status text: cancellation, unsupported, denied
    /// or generic failure. The optional feedback label receives the same message.
    /// </summary>
    private async Task ToolAsync(Func<Task> action, Label? feedback = null)
    {
        if (feedback is not null && !feedback.IsDisposed)
            feedback.Text = "";
        try { await action(); }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
                _status.Text = UiLanguage.Text("compatible.toolCancelled");
            if (feedback is not null && !feedback.IsDisposed)
                feedback.Text = UiLanguage.Text("compatible.toolCancelled");
        }
        catch (Exception ex)
        {
            var text = UiLanguage.Text(ex is NotSupportedException ? "compatible.toolUnsupported" :
                ex is UnauthorizedAccessException ? "compatible.toolDenied" : "compatible.toolFailed");
            if (!IsDisposed) _status.Text = text;
            if (feedback is not null && !feedback.IsDisposed)
                feedback.Text = text;
        }
    }

    /// <summary>
    /// Presses the keys in the given order and releases them in reverse, like a held chord.
    /// </summary>
    private void Shortcut(params uint[] keys)
    {
        if (!CanSend)
            return;
        // Held keys and buttons are released first so they do not merge into the chord.
        ReleaseInput();
        foreach (var key in keys)
            Enqueue(new CompatibleInput(key, true, 0, 0, 0, false));
        foreach (var key in Enumerable.Reverse(keys))
            Enqueue(new CompatibleInput(key, false, 0, 0, 0, false));
        _canvas.Focus();
    }

    /// <summary>
    /// Switches between fitting the image to the canvas and showing it unscaled in the center.
    /// Pointer mapping uses the same SizeMode, so clicks stay aligned.
    /// </summary>
    private void ToggleScale()
    {
        _canvas.SizeMode = _canvas.SizeMode == PictureBoxSizeMode.Zoom
            ? PictureBoxSizeMode.CenterImage
            : PictureBoxSizeMode.Zoom;
        _canvas.Invalidate();
        _canvas.Focus();
    }

    /// <summary>
    /// Works on a copy of the frame so later Present calls, which dispose the previous bitmap,
    /// cannot affect the save.
    /// </summary>
    private async Task ScreenshotAsync()
    {
        using var image = _canvas.CopyImage();
        if (image is null) return;
        using var dialog = new SaveFileDialog
        {
            Filter = "PNG|*.png",
            DefaultExt = "png",
            FileName = $"SolvoVex-{DateTime.Now:yyyyMMdd-HHmmss}.png"
        };
        if (dialog.ShowDialog(Wpf.DialogWindows.NativeOwner(this)) != DialogResult.OK)
            return;
        // Throws if the tools were stopped while the dialog was open, and ToolAsync reports it as
        // cancelled. The PNG is then encoded off the UI thread.
        _toolsLifetime.Token.ThrowIfCancellationRequested();
        await Task.Run(() => image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png));
        if (!IsDisposed) _status.Text = UiLanguage.Text("compatible.saved");
    }

    /// <summary>
    /// The button is disabled while this runs so repeated clicks cannot start or stop twice. It is
    /// re-enabled in finally unless the form is gone.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        _recordButton!.Enabled = false;
        try
        {
            if (_media.IsRecording)
            {
                _recordTimer.Stop();
                await _media.StopRecordingAsync();
                _recordButton.BackColor = Color.FromArgb(38, 52, 73);
                _status.Text = UiLanguage.Text("compatible.saved");
            }
            else if (!_canvas.ImageSize.IsEmpty)
            {
                using var dialog = new SaveFileDialog
                {
                    Filter = "AVI|*.avi",
                    DefaultExt = "avi",
                    FileName = $"SolvoVex-{DateTime.Now:yyyyMMdd-HHmmss}.avi"
                };
                if (dialog.ShowDialog(Wpf.DialogWindows.NativeOwner(this)) != DialogResult.OK)
                    return;
                _toolsLifetime.Token.ThrowIfCancellationRequested();
                _media.StartRecording(dialog.FileName);
                // The first frame is offered at once instead of waiting for the first timer tick.
                _canvas.OfferTo(_media);
                _recordTimer.Start();
                _recordButton.BackColor = Color.Firebrick;
                _status.Text = UiLanguage.Text("compatible.recording");
            }
            _toolsTip.SetToolTip(_recordButton, UiLanguage.Text(_media.IsRecording ? "viewer.stopViewerRecordingTip" : "viewer.recordViewerTip"));
        }
        finally
        {
            if (!IsDisposed)
                _recordButton.Enabled = true;
        }
    }

    /// <summary>
    /// Only one file manager exists at a time; an existing one is activated. It opens only when the
    /// client reports file access.
    /// </summary>
    private void OpenFiles()
    {
        if (_wpfFiles is not null)
        {
            _wpfFiles.Activate();
            return;
        }
        if (_filesWindow is { IsDisposed: false })
        {
            _filesWindow.Activate();
            return;
        }
        if (_client?.FileAccess != true)
            return;
        var client = _client;
        var panel = new FileManagerPanel();
        var cancel = new Button { Dock = DockStyle.Bottom, Height = 34, Text = UiLanguage.Text("compatible.cancelTransfer"), Enabled = false };
        var window = ToolWindow(UiLanguage.Text("viewer.fileManagerTip"));
        _filesWindow = window;
        window.Controls.Add(panel);
        window.Controls.Add(cancel);
        // A transfer is cancelled by disconnecting the whole session, and only while an operation
        // is running.
        cancel.Click += (_, _) =>
        {
            if (_fileBusy)
                _disconnect();
        };
        window.FormClosing += (_, _) =>
        {
            if (_fileBusy && !_toolsLifetime.IsCancellationRequested)
                _disconnect();
        };
        // The last error from a file operation. It survives listing runs so a refresh after a
        // failure keeps showing that failure.
        string? lastError = null;
        // Serializes file operations through _fileBusy, throwing if one is already running, and
        // disables the panel meanwhile. Listing runs set status only when an earlier error is
        // pending.
        async Task RunAsync(Func<Task> action, bool listing = false)
        {
            if (_fileBusy)
                throw new InvalidOperationException("File operation already in progress.");
            _fileBusy = true;
            panel.Enabled = false;
            cancel.Enabled = true;
            if (!listing)
                lastError = null;
            try
            {
                await action();
                if (!panel.IsDisposed && (!listing || lastError != null))
                    panel.SetStatus(lastError ?? UiLanguage.Text("compatible.done"));
            }
            catch (Exception exception)
            {
                lastError = UiLanguage.Text(exception is NotSupportedException ? "compatible.fileUnsupported" :
                    exception is UnauthorizedAccessException ? "compatible.toolDenied" : "compatible.fileFailed");
                if (!panel.IsDisposed)
                    panel.SetStatus(lastError);
                // During a copy the exception is rethrown after the status is set, so the panel's
                // copy logic also sees the failure.
                if (panel.Copying)
                    throw;
            }
            finally
            {
                _fileBusy = false;
                if (!panel.IsDisposed)
                {
                    panel.Enabled = true;
                    cancel.Enabled = false;
                }
            }
        }
        // Progress arrives in bytes, is throttled by FileProgress and is shown in MiB. For
        // example, 5,242,880 bytes shows as 5.0.
        var progress = new FileProgress(bytes => Post(() =>
        {
            if (!panel.IsDisposed)
                panel.SetStatus(UiLanguage.Text("compatible.fileProgress", bytes / 1048576.0));
        }));
        panel.RemoteListRequested += (path, offset, take) => RunAsync(async () =>
            panel.SetRemoteListing(await client.ListFilesAsync(path, offset, take, _toolsLifetime.Token)), true);
        // Finds which of the given names already exist in the remote directory, compared
        // case-insensitively. It reads pages of 500 and stops early once every name is found or
        // the listing ends. Listings beyond 100,000 entries, or a page that reports more entries
        // but returns none, are treated as errors.
        panel.RemoteConflicts = async (path, names, ct) =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_toolsLifetime.Token, ct);
            var wanted = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var conflicts = new Dictionary<string, FileSystemEntry>(StringComparer.OrdinalIgnoreCase);
            var offset = 0;
            const int maxEntries = 100_000;
            while (offset < maxEntries)
            {
                var response = await client.ListFilesAsync(path, offset, 500, linked.Token);
                if (response.Error != null) throw new IOException(response.Error);
                foreach (var entry in response.Entries)
                    if (wanted.Contains(entry.Name))
                        conflicts.TryAdd(entry.Name, entry);
                if (!response.HasMore || conflicts.Count == wanted.Count)
                    return conflicts;
                if (response.Entries.Count == 0) throw new IOException("Directory page did not advance.");
                offset += response.Entries.Count;
            }
            throw new IOException("Directory exceeds verification limit.");
        };
        // Both transfers report through the shared throttled progress. A download then refreshes
        // the local listing so the new file appears.
        panel.UploadRequested += (source, target, policy) => RunAsync(() => MappedDriveAccess.Run(source, () =>
            client.UploadFileAsync(source, target, policy, progress, _toolsLifetime.Token)));
        panel.DownloadRequested += (source, target, policy) => RunAsync(async () =>
        {
            await MappedDriveAccess.Run(target, () =>
                client.DownloadFileAsync(source, target, policy, progress, _toolsLifetime.Token));
            if (!panel.IsDisposed)
                panel.RefreshLocalListing();
        });
        panel.RemoteOperationRequested += request => RunAsync(() => client.OperateFileAsync(request, _toolsLifetime.Token));
        // In WPF mode the panel is hosted by a WPF window, and the WinForms window is never shown
        // but is disposed when the WPF window closes.
        if (Wpf.DialogWindows.Enabled)
        {
            var files = new Wpf.FileManagerWindow(panel, () =>
            {
                if (_fileBusy)
                    _disconnect();
            });
            _wpfFiles = files;
            files.Closing += (_, _) =>
            {
                if (_fileBusy && !_toolsLifetime.IsCancellationRequested)
                    _disconnect();
            };
            files.Closed += (_, _) =>
            {
                _wpfFiles = null;
                _filesWindow = null;
                window.Dispose();
            };
            files.Show();
        }
        else
            window.Show(this);
        panel.SetCapabilities(RemoteCapability.FileTransfer);
    }

    private Form ToolWindow(string title) => new()
    {
        Text = title,
        Font = Font,
        Size = new Size(1050, 680),
        MinimumSize = new Size(720, 440),
        StartPosition = FormStartPosition.CenterParent,
    };

    /// <summary>
    /// The stop task is created once and reused, so repeated calls from the close paths all await
    /// the same teardown.
    /// </summary>
    internal Task StopToolsAsync() => _stopTools ??= StopToolsCoreAsync();

    private async Task StopToolsCoreAsync()
    {
        // Yields first, so callers such as FormClosed regain control before teardown begins.
        await Task.Yield();
        // Cancelling first makes Post ignore further UI work and aborts in-flight file and client
        // operations.
        _toolsLifetime.Cancel();
        _recordTimer.Stop();
        _recordTimer.Dispose();
        if (_client is not null)
            _client.CapabilitiesChanged -= OnCapabilities;
        _filesWindow?.Close();
        _wpfFiles?.Close();
        try { await _media.DisposeAsync(); }
        catch
        {
            if (!IsDisposed) _status.Text = UiLanguage.Text("compatible.toolFailed");
        }
        _toolsTip.Dispose();
    }

    /// <summary>
    /// Without WPF dialogs this shows the WinForms window. Otherwise the form stays hidden and a
    /// WPF viewer hosts the canvas, with actions mirroring the toolbar.
    /// </summary>
    public new void Show(IWin32Window owner)
    {
        if (!Wpf.DialogWindows.Enabled)
        {
            base.Show(owner);
            return;
        }
        // Forces creation of the window handle even though the form is not shown, so BeginInvoke
        // in Post has a target.
        _ = Handle;
        Wpf.ViewerAction[] actions =
        [
            CreateViewerAction("\uE8B7", "viewer.fileManagerTip", OpenFiles, () => _filesButton!.Enabled),
            CreateViewerAction("\uE7C9", "viewer.altTabTip", () => Shortcut(0xffe9, 0xff09), () => CanSend),
            CreateViewerAction("\uE782", "viewer.ctrlEscTip", () => Shortcut(0xffe3, 0xff1b), () => CanSend),
            CreateViewerAction("\uE740", "viewer.fullscreenTip", ToggleFullscreen),
            CreateViewerAction("\uE8A3", "viewer.scaleTip", ToggleScale),
            CreateViewerAction("\uE722", "viewer.screenshotViewerTip", () => ToolAsync(ScreenshotAsync)),
            CreateViewerAction("\uE714", "viewer.recordViewerTip", () => ToolAsync(ToggleRecordingAsync), () => _recordButton!.Enabled),
            CreateViewerAction("\uE890", "compatible.viewOnly", () => _viewOnly.Checked = !_viewOnly.Checked),
            CreateViewerAction("\uE8BB", "viewer.exitTip", () => _wpfViewer?.Close())
        ];
        // The close callback repeats the FormClosed teardown: input is released and the channel
        // completed, disconnect runs unless the close was internal, and tools stop. The canvas is
        // disposed before the hidden form closes.
        _wpfViewer = new Wpf.ViewerWindow(
            _canvas,
            actions,
            () => _status.Text + (_viewOnly.Checked ? " · " + UiLanguage.Text("compatible.viewOnly") : ""),
            () => true,
            () =>
            {
                _wpfViewer = null;
                ReleaseInput();
                _input.Writer.TryComplete();
                if (!_internalClose)
                    _disconnect();
                _ = StopToolsAsync();
                _canvas.Dispose();
                if (!IsDisposed)
                    Close();
            },
            default(Size));
        _wpfViewer.Deactivated += (_, _) => ReleaseInput();
        _wpfViewer.FullscreenChanged += value => _fullscreen = value;
        _wpfViewer.Show();
        _canvas.Focus();
    }

    /// <summary>
    /// Wraps an action and an optional enabled check into a command with localized text for the WPF
    /// viewer.
    /// </summary>
    internal static Wpf.ViewerAction CreateViewerAction(string glyph, string text, Action action, Func<bool>? enabled = null) =>
        new(glyph, UiLanguage.Text(text), Wpf.UiCommand.From(action, enabled));

    /// <summary>
    /// Draws the latest frame using the same rectangle that ViewerCoordinateMapper uses for pointer
    /// mapping, so drawing and input agree.
    /// </summary>
    private sealed class RemoteCanvas : Control
    {
        private Bitmap? _image;

        /// <summary>
        /// Returns an independent copy that the caller must dispose.
        /// </summary>
        internal Bitmap? CopyImage() => _image is null ? null : new Bitmap(_image);

        internal void OfferTo(SessionMediaCaptureController media)
        {
            if (_image is not null)
                media.OfferFrame(_image);
        }

        public Size ImageSize => _image?.Size ?? Size.Empty;
        internal PictureBoxSizeMode SizeMode = PictureBoxSizeMode.CenterImage;

        public RemoteCanvas() => SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        /// <summary>
        /// Claims every key as an input key so arrows, Tab and similar keys reach KeyDown instead
        /// of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;

        /// <summary>
        /// Takes ownership of the new bitmap and disposes the old one after swapping, so painting
        /// never sees a disposed frame.
        /// </summary>
        public void Present(Bitmap bitmap)
        {
            var old = _image;
            _image = bitmap;
            old?.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image is null)
                return;
            var target = ViewerCoordinateMapper.ImageRectangle(ClientSize, _image.Size, SizeMode);
            ViewerImageRenderer.Draw(e.Graphics, _image, target);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _image?.Dispose();
                _image = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Forwards progress at most once per 150 ms. The first report always passes because _last
    /// starts at 0.
    /// </summary>
    private sealed class FileProgress(Action<long> report) : IProgress<long>
    {
        private long _last;
        public void Report(long value)
        {
            var now = Stopwatch.GetTimestamp();
            // Reports closer than 150 ms to the last forwarded one are dropped, including a final
            // one, so the status may lag the true total.
            if (_last != 0 && Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds < 150)
                return;
            _last = now;
            report(value);
        }
    }
}
