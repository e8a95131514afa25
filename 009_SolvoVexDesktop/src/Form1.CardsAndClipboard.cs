/*
 * Builds the host and operator cards of the main window, keeps the window inside the screen's work
 * area, manages the list of saved viewer connections, and moves clipboard text and files between
 * the local clipboard and a remote session. Window messages drive the clipboard side: each local
 * clipboard change is sent either to the viewer's session or to the hosted session, depending on
 * whether this process holds the viewer clipboard lease. Other instances give up that lease when
 * they receive the broadcast claim message. The recorded clipboard sequence numbers are shared
 * state that stops the process from sending its own writes back.
 */
using SolvoVex.Branding;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Pipes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using System.Linq;
using System.Windows.Automation;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Lays out the host card in eight rows, with the ID box, address, pickers, buttons, status and
    /// security note in fixed order; AutoScroll lets the card scroll when the window is smaller
    /// than these rows need.
    /// </summary>
    private Panel BuildHostCard()
    {
        var card = new SolvoVexCard();
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 8, Padding = new Padding(16, 12, 16, 12), Margin = Padding.Empty, AutoScroll = true };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(new SolvoVexSectionHeader("\uE72E", UiLanguage.Text("desktop.allowRemote"), UiLanguage.Text("desktop.allowRemoteSubtitle")) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) }, 0, 0);
        content.Controls.Add(new Label { Text = "IHRE SITZUNGS-ID", AutoSize = true, ForeColor = SolvoVexTheme.TextSecondary, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) }, 0, 1);
        _hostCode.ForeColor = SolvoVexTheme.TextPrimary;
        _hostCode.BackColor = SolvoVexTheme.SurfaceSubtle;
        _hostCode.Dock = DockStyle.Fill;
        _hostCode.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        _hostCode.Margin = new Padding(0, 8, 8, 0);
        var hostCodeShell = new SolvoVexSurface { Dock = DockStyle.Fill, FillColor = SolvoVexTheme.SurfaceSubtle, BorderColor = SolvoVexTheme.Border, CornerRadius = 12, Padding = new Padding(16, 7, 9, 7), Margin = Padding.Empty };
        // The ID label takes all remaining width and the copy button a fixed 48-pixel column
        // beside it.
        var hostIdActions = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        hostIdActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        hostIdActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
        hostIdActions.Controls.Add(_hostCode, 0, 0);
        hostIdActions.Controls.Add(_copyHostCode, 1, 0);
        hostCodeShell.Controls.Add(hostIdActions);
        content.Controls.Add(hostCodeShell, 0, 2);
        _hostLanAddress.Font = new Font("Segoe UI", 9F); _hostLanAddress.ForeColor = SolvoVexTheme.TextSecondary; _hostLanAddress.Margin = new Padding(2, 8, 0, 0);
        content.Controls.Add(_hostLanAddress, 0, 3);
        var options = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 14));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        options.Controls.Add(new SolvoVexLabeledField(UiLanguage.Text("desktop.screenShort"), _screenPicker, 46), 0, 0);
        options.Controls.Add(new SolvoVexLabeledField(UiLanguage.Text("desktop.quality"), _qualityPicker, 46), 2, 0);
        content.Controls.Add(options, 0, 4);
        var hostActions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 8) };
        hostActions.Controls.AddRange([_hostStart, _hostStop, _controlStop, _dataStop]);
        content.Controls.Add(hostActions, 0, 5);
        content.Controls.Add(new SolvoVexStatusPanel(_hostStatus, _hostPerformanceStatus) { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 8) }, 0, 6);
        content.Controls.Add(BuildHostSecurityPanel(), 0, 7);
        card.Controls.Add(content);
        return card;
    }
    /// <summary>
    /// Lays out the operator card: the locator field, request/stop buttons, tunnel row,
    /// saved-connection header, the saved-connection list and status.
    /// </summary>
    private Panel BuildOperatorCard()
    {
        var card = new SolvoVexCard();
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 7, Padding = new Padding(16, 12, 16, 12), Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
        content.Controls.Add(new SolvoVexSectionHeader("\uE8CE", UiLanguage.Text("desktop.controlRemote"), UiLanguage.Text("desktop.controlRemoteSubtitle")) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) }, 0, 0);
        var locator = new SolvoVexLabeledField(UiLanguage.Text("desktop.locator"), _operatorCode, 46) { Dock = DockStyle.Fill, Margin = Padding.Empty };
        content.Controls.Add(locator, 0, 1);
        var operatorActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, BackColor = Color.Transparent, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 8, 0, 8) };
        operatorActions.Controls.AddRange([_operatorRequest, _operatorStop]);
        content.Controls.Add(operatorActions, 0, 2);
        // Only six row styles were added before this point, so inserting at index 3 gives the
        // seven rows their final order: header, 76, actions, tunnel, saved header, Percent 100 and
        // 80. The saved-connection list in row 5 therefore takes whatever height the other rows
        // leave.
        content.RowStyles.Insert(3, new RowStyle(SizeType.AutoSize));
        content.Controls.Add(BuildTunnelRow(), 0, 3);
        var savedConnectionsPanel = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        savedConnectionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        savedConnectionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        savedConnectionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var savedHeader = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        savedHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        savedHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Text = UiLanguage.Text("savedConnections.heading"),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = SolvoVexTheme.TextPrimary,
            Margin = Padding.Empty
        }, 0, 0);
        savedHeader.Controls.Add(new Label
        {
            AutoSize = true,
            Text = UiLanguage.Text("savedConnections.hint"),
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = SolvoVexTheme.TextSecondary,
            Margin = new Padding(0, 2, 0, 0)
        }, 0, 1);
        var savedActions = new FlowLayoutPanel
        {
            AutoSize = true,
            BackColor = Color.Transparent,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty
        };
        savedActions.Controls.AddRange([_deviceDirectory, _addSavedConnection, _editSavedConnection, _removeSavedConnection]);
        savedConnectionsPanel.Controls.Add(savedHeader, 0, 0);
        savedConnectionsPanel.Controls.Add(savedActions, 0, 1);
        content.Controls.Add(savedConnectionsPanel, 0, 4);
        // These starting widths hold only until ResizeSavedConnectionColumns recomputes them from
        // the list's client width.
        _savedConnections.Columns.Add(string.Empty, 185);
        _savedConnections.Columns.Add(string.Empty, 258);
        _savedConnections.Dock = DockStyle.Fill;
        _savedConnections.Margin = Padding.Empty;
        var savedConnectionsShell = new SolvoVexSurface
        {
            Dock = DockStyle.Fill,
            FillColor = SolvoVexTheme.Surface,
            BorderColor = SolvoVexTheme.BorderStrong,
            CornerRadius = 12,
            Padding = new Padding(2),
            Margin = new Padding(0, 0, 0, 10)
        };
        savedConnectionsShell.Controls.Add(_savedConnections);
        content.Controls.Add(savedConnectionsShell, 0, 5);
        content.Controls.Add(new SolvoVexStatusPanel(_operatorStatus, _performanceStatus) { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 0) }, 0, 6);
        card.Controls.Add(content);
        return card;
    }
    private Panel BuildHostSecurityPanel()
    {
        var panel = new SolvoVexSurface
        {
            Dock = DockStyle.Fill,
            FillColor = SolvoVexTheme.SuccessSoft,
            BorderColor = Color.FromArgb(190, 226, 208),
            CornerRadius = 12,
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 4, 0, 0)
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        // The heading row sizes to its text and the details row takes the rest, so AutoEllipsis
        // shortens the long text instead of letting it overflow.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "● Administratormodus aktiv", AutoSize = true, ForeColor = SolvoVexTheme.Success, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) }, 0, 0);
        var details = new Label { Name = "HostSecurityDetails", Text = "Die Weitergabe der kurzlebigen ID gilt als lokale Zustimmung. Nach der einmaligen lokalen UAC-Bestätigung kann Link2View Windows-UAC-Dialoge der laufenden Sitzung bedienen; Anmelde- und Sperrbildschirm bleiben gesperrt. Steuerung und Datenaustausch lassen sich jederzeit getrennt stoppen.", Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = SolvoVexTheme.TextSecondary, Font = new Font("Segoe UI", 8.5F), Margin = Padding.Empty };
        layout.Controls.Add(details, 0, 1);
        panel.Controls.Add(layout);
        return panel;
    }
    /// <summary>
    /// Splits the usable width 38/62 between name and target, with minimum widths. Example: client
    /// width 500 with a 17-pixel scrollbar gives width 481, column 0 = max(110, 182) = 182 and
    /// column 1 = max(120, 299) = 299. It returns early for widths up to 60 or when the columns
    /// have not been added yet.
    /// </summary>
    private void ResizeSavedConnectionColumns()
    {
        if (_savedConnections.Columns.Count != 2 || _savedConnections.ClientSize.Width <= 60)
        {
            return;
        }
        var width = Math.Max(120, _savedConnections.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
        _savedConnections.Columns[0].Width = Math.Max(110, (int)(width * 0.38));
        _savedConnections.Columns[1].Width = Math.Max(120, width - _savedConnections.Columns[0].Width);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Runs before base.OnLoad raises Load, so the window is already inside the work area when
        // Load handlers run.
        FitMainWindowToWorkArea();
        base.OnLoad(e);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // The refit is queued so it runs after the base handler has applied the new DPI bounds.
        // The IsDisposed check covers a window that closes before the queued call runs.
        BeginInvoke(() =>
        {
            if (!IsDisposed)
            {
                FitMainWindowToWorkArea();
            }
        });
    }

    private void FitMainWindowToWorkArea() => FitMainWindowToWorkArea(Screen.FromControl(this).WorkingArea);

    /// <summary>
    /// The minimum size is the scaled 640x480, capped at the work area. Size is capped before
    /// Location is clamped, which keeps workArea.Right - Width at or above workArea.Left so
    /// Math.Clamp gets ordered bounds. Example: work area 0..1366 with the window at Left 1000 and
    /// Width 960 moves it to Left 406.
    /// </summary>
    internal void FitMainWindowToWorkArea(Rectangle workArea)
    {
        MinimumSize = new Size(Math.Min((int)SolvoVexTheme.Scale(this, 640f), workArea.Width), Math.Min((int)SolvoVexTheme.Scale(this, 480f), workArea.Height));
        Size = new Size(Math.Min(Width, workArea.Width), Math.Min(Height, workArea.Height));
        Location = new Point(
            Math.Clamp(Left, workArea.Left, workArea.Right - Width),
            Math.Clamp(Top, workArea.Top, workArea.Bottom - Height));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Registration is tied to the handle because a recreated handle needs a new listener. The
        // flag records whether the call succeeded, so OnHandleDestroyed removes only what was
        // added.
        _clipboardListenerRegistered = AddClipboardFormatListener(Handle);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (_clipboardListenerRegistered)
        {
            _ = RemoveClipboardFormatListener(Handle);
            _clipboardListenerRegistered = false;
        }

        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        const int WmEndSession = 0x0016;
        const int ShowViewerMessage = 0x804A;

        // For WM_ENDSESSION a nonzero wParam means the session really is ending, not just being
        // queried.
        if (m.Msg == WmEndSession && m.WParam != IntPtr.Zero)
        {
            _hostSessionEnding = true;
            NotifyHostLogoff();
        }

        if (m.Msg == TrayTaskbarCreated && !_applicationClosing)
        {
            RestartTrayRecovery();
        }

        // This message is fully handled here and returns without reaching base.WndProc.
        if (m.Msg == ShowViewerMessage && !_applicationClosing)
        {
            RestoreFromTray();
            return;
        }
        // The claim is broadcast to all top-level windows, including this process's own. The
        // process-ID check in wParam ignores our own claim; any other claimant makes this instance
        // drop its viewer lease and pending remote text, and turn off clipboard files on the
        // operator session without awaiting it.
        if (m.Msg == ClipboardClaimMessage)
        {
            if (m.WParam.ToInt64() != Environment.ProcessId)
            {
                Interlocked.Exchange(ref _viewerClipboardLease, null)?.Dispose();
                _pendingViewerClipboardText = null;
                if (_operatorDataController is not null)
                {
                    _ = SetClipboardEnabledSafelyAsync(_operatorDataController, false);
                }
            }
        }
        base.WndProc(ref m);
        // Clipboard updates are handled after base.WndProc. PublishLocalClipboardAsync decides
        // whether the change is ours, held back, or sent.
        if (m.Msg == WmClipboardUpdate && !_applicationClosing)
        {
            _ = PublishLocalClipboardAsync();
        }
    }

    private void OperatorCodeTextChanged(object sender, EventArgs e)
    {
        // Input that contains '.' or ':' is left exactly as typed instead of being reformatted.
        if (_operatorCode.Text.Contains('.') || _operatorCode.Text.Contains(':'))
        {
            return;
        }

        var formatted = HostLocator.FormatPartial(_operatorCode.Text);
        if (string.Equals(formatted, _operatorCode.Text, StringComparison.Ordinal))
        {
            return;
        }

        // Assigning Text raises TextChanged again. On that pass the ordinal comparison returns
        // early once formatting leaves the text unchanged; the caret is moved to the end after
        // reformatting.
        _operatorCode.Text = formatted;
        _operatorCode.SelectionStart = formatted.Length;
    }

    /// <summary>
    /// The WPF shell tracks its own selection. Otherwise a profile is returned only when exactly
    /// one list item is selected, and none or several selected give null.
    /// </summary>
    private ViewerConnectionProfile? SelectedViewerConnectionProfile() =>
        _usesWpfShell ? _wpfSelectedConnection
            : _savedConnections.SelectedItems.Count == 1 ? _savedConnections.SelectedItems[0].Tag as ViewerConnectionProfile
            : null;

    /// <summary>
    /// Reloads every profile from the store and rebuilds the list, selecting the item whose
    /// ProfileId matches preferredProfileId. A null ID selects nothing.
    /// </summary>
    private void RefreshViewerConnectionProfiles(string? preferredProfileId = null)
    {
        try
        {
            // The store is read before BeginUpdate, so a read failure goes straight to the catch
            // block below and leaves the list's update state untouched.
            var profiles = _viewerConnectionProfileStore.List();
            _savedConnections.BeginUpdate();
            try
            {
                _savedConnections.Items.Clear();
                ListViewItem? selected = null;
                foreach (var profile in profiles)
                {
                    var item = new ListViewItem(profile.Name) { Tag = profile };
                    item.SubItems.Add(profile.DisplayTarget);
                    _savedConnections.Items.Add(item);
                    if (string.Equals(profile.ProfileId, preferredProfileId, StringComparison.Ordinal)) selected = item;
                }

                if (selected is not null)
                {
                    selected.Selected = true;
                    selected.Focused = true;
                    selected.EnsureVisible();
                }
            }
            finally
            {
                // EndUpdate is in finally so the list resumes painting even if adding items
                // throws.
                _savedConnections.EndUpdate();
            }

            if (_usesWpfShell)
            {
                _wpfSelectedConnection = profiles.FirstOrDefault(profile => profile.ProfileId == preferredProfileId);
            }
            // Updates the edit/remove buttons and copies the selected target into the locator box.
            SelectViewerConnectionProfile();
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            _savedConnections.Items.Clear();
            _editSavedConnection.Enabled = false;
            _removeSavedConnection.Enabled = false;
            // The load-failure text is written only when no operator connection is in progress, so
            // an active connection's status is not overwritten.
            if (_operatorCancellation is null)
            {
                _operatorStatus.Text = UiLanguage.Text("savedConnections.loadFailed");
            }
            ClientDiagnostics.Exception("viewer_connections", "load_failed", exception);
        }
    }

    private void SelectViewerConnectionProfile()
    {
        var profile = SelectedViewerConnectionProfile();
        _editSavedConnection.Enabled = profile is not null;
        _removeSavedConnection.Enabled = profile is not null;
        if (profile is not null)
        {
            _operatorCode.Text = profile.DisplayTarget;
            _operatorCode.SelectionStart = _operatorCode.TextLength;
        }
    }

    private void AddViewerConnectionProfile()
    {
        // A new profile starts from whatever is currently in the locator box.
        using var dialog = new ViewerConnectionProfileDialog(null, _operatorCode.Text);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A null ID makes Upsert create the profile. Its returned ID is used to select the new
            // entry after the refresh.
            var profile = _viewerConnectionProfileStore.Upsert(null, dialog.ProfileName, dialog.Target);
            RefreshViewerConnectionProfiles(profile.ProfileId);
            _operatorStatus.Text = UiLanguage.Text("savedConnections.saved", profile.Name);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            ShowViewerConnectionProfileError("save_failed", exception);
        }
    }

    private void EditViewerConnectionProfile()
    {
        var profile = SelectedViewerConnectionProfile();
        if (profile is null) return;
        using var dialog = new ViewerConnectionProfileDialog(profile, null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var updated = _viewerConnectionProfileStore.Upsert(profile.ProfileId, dialog.ProfileName, dialog.Target);
            RefreshViewerConnectionProfiles(updated.ProfileId);
            _operatorStatus.Text = UiLanguage.Text("savedConnections.saved", updated.Name);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            ShowViewerConnectionProfileError("save_failed", exception);
        }
    }

    private void RemoveViewerConnectionProfile()
    {
        var profile = SelectedViewerConnectionProfile();
        if (profile is null) return;
        // Button2 (No) is the default, so pressing Enter does not remove the profile.
        var confirmation = Wpf.DesktopMessageBox.Show(
            this,
            UiLanguage.Text("savedConnections.removeConfirm", profile.Name),
            UiLanguage.Text("savedConnections.removeTitle"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (confirmation != DialogResult.Yes) return;
        try
        {
            _viewerConnectionProfileStore.Remove(profile.ProfileId);
            // The refresh passes no preferred ID, so nothing stays selected and the edit and
            // remove buttons end up disabled.
            RefreshViewerConnectionProfiles();
            _operatorStatus.Text = UiLanguage.Text("savedConnections.removed", profile.Name);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            ShowViewerConnectionProfileError("remove_failed", exception);
        }
    }

    private async Task ConnectSelectedViewerConnectionProfileAsync()
    {
        var profile = SelectedViewerConnectionProfile();
        // Nothing happens while an operator connection is already in progress
        // (_operatorCancellation set).
        if (profile is null || _operatorCancellation is not null) return;
        _operatorCode.Text = profile.DisplayTarget;
        await StartOperatorAsync(false);
    }

    /// <summary>
    /// Handled and SuppressKeyPress are set before the await. This async void handler returns to
    /// the caller at its first await, so later assignments would come too late.
    /// </summary>
    private async void SavedConnectionsKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == Keys.Enter)
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            await ConnectSelectedViewerConnectionProfileAsync();
        }
        else if (eventArgs.KeyCode == Keys.Delete)
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            RemoveViewerConnectionProfile();
        }
    }

    // Clipboard exchange. A local change (WM_CLIPBOARDUPDATE or the send button) goes to the viewer's
    // session while this viewer owns the clipboard, otherwise to the hosted session. Remote text
    // for the viewer waits until the viewer owns the clipboard and is dropped when the local
    // clipboard changes first. Every apply records the clipboard sequence it produced, so the
    // resulting WM_CLIPBOARDUPDATE is not sent back.
    private const int WmClipboardUpdate = 0x031D;
    /// <summary>
    /// The well-known broadcast window handle, so PostMessage sends the claim to every top-level
    /// window.
    /// </summary>
    private static readonly IntPtr BroadcastWindow = new(0xffff);
    /// <summary>
    /// _clipboardPaused is set when the user turns the session clipboard off. It blocks viewer
    /// ownership and remote text for the viewer.
    /// </summary>
    private bool _clipboardListenerRegistered, _clipboardPaused;
    /// <summary>
    /// Holding a non-null lease means this process owns the viewer clipboard. The object is only
    /// disposed, never used otherwise.
    /// </summary>
    private IDisposable? _viewerClipboardLease;
    private string? _pendingViewerClipboardText;
    /// <summary>
    /// These are clipboard sequence numbers, and 0 means none. The first holds the sequence our own
    /// write produced or the last one sent. The second holds a change held back while no session
    /// could take it. The third holds the sequence current when remote viewer text arrived. The
    /// last holds the sequence produced by placing virtual files.
    /// </summary>
    private uint _lastLocalClipboardSequence, _unpublishedLocalClipboardSequence, _pendingViewerClipboardSequence, _pendingFileSequence;
    /// <summary>
    /// The attached controller and its exact handler delegate are kept so that DetachFileClipboard
    /// can unsubscribe the same instance.
    /// </summary>
    private DataSessionController? _fileClipboardController;
    private Action<ClipboardFileOffer?>? _fileClipboardHandler;

    /// <summary>
    /// Registers the window to receive WM_CLIPBOARDUPDATE after every clipboard change.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AddClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveClipboardFormatListener(IntPtr window);

    /// <summary>
    /// Returns the same message number to every process that registers the same name, so separate
    /// instances can exchange the claim message.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    /// <summary>
    /// Posts without waiting for the receiving windows to handle the message.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The viewer owns the clipboard while its window (or the full-screen viewer) is active and its
    /// session allows clipboard use. Taking ownership tells every other SolvoVex process, through
    /// the claim message carrying this process ID, to give up its own viewer ownership; a change
    /// left unpublished meanwhile is then sent.
    /// </summary>
    private void UpdateViewerClipboardOwnership()
    {
        // Ownership follows activation of either this window or the full-screen window. Any other
        // active form, or none, releases the lease.
        var active = ActiveForm is { } form && (ReferenceEquals(form, this) || ReferenceEquals(form, _fullscreenWindow));
        if (!active || _clipboardPaused || _operatorDataController?.ClipboardAllowed != true)
        {
            Interlocked.Exchange(ref _viewerClipboardLease, null)?.Dispose();
            return;
        }
        // The claim is posted only when the lease is first taken, not on every activation.
        if (_viewerClipboardLease is not null) return;
        _viewerClipboardLease = new CancellationTokenSource();
        PostMessage(BroadcastWindow, ClipboardClaimMessage, Environment.ProcessId, IntPtr.Zero);
        // A held-back change is sent only if the clipboard still holds exactly that change. A
        // later copy has its own update message.
        if (_unpublishedLocalClipboardSequence != 0 && _unpublishedLocalClipboardSequence == NativeFileClipboard.GetClipboardSequenceNumber())
            _ = PublishLocalClipboardAsync();
    }

    private void ApplyPendingViewerClipboardIfActive()
    {
        // Remote text is applied only once this process holds the lease; until then it stays
        // pending.
        if (_pendingViewerClipboardText is not { } text || _viewerClipboardLease is null) return;
        _pendingViewerClipboardText = null;
        // A local copy made after the remote text arrived wins over it.
        if (_pendingViewerClipboardSequence == NativeFileClipboard.GetClipboardSequenceNumber()) SetLocalClipboardText(text);
        _pendingViewerClipboardSequence = 0;
    }

    /// <summary>
    /// Records the current sequence with the text, then tries to take the lease and apply the text
    /// at once. The method completes synchronously.
    /// </summary>
    private Task ApplyRemoteViewerClipboardAsync(string text)
    {
        if (_clipboardPaused) return Task.CompletedTask;
        _pendingViewerClipboardText = text;
        _pendingViewerClipboardSequence = NativeFileClipboard.GetClipboardSequenceNumber();
        UpdateViewerClipboardOwnership();
        ApplyPendingViewerClipboardIfActive();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Host-side text is written without any ownership or pause check.
    /// </summary>
    private Task ApplyRemoteHostClipboardAsync(string text)
    {
        SetLocalClipboardText(text);
        return Task.CompletedTask;
    }

    private void SetLocalClipboardText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            // Recording the sequence our write produced makes the resulting WM_CLIPBOARDUPDATE
            // match _lastLocalClipboardSequence and get ignored. If SetText throws, the failure is
            // logged and the sequence is not updated.
            _lastLocalClipboardSequence = NativeFileClipboard.GetClipboardSequenceNumber();
        }
        catch (ExternalException exception) { ClientDiagnostics.Exception("clipboard", "apply_failed", exception); }
    }

    private async Task PublishLocalClipboardAsync()
    {
        var sequence = NativeFileClipboard.GetClipboardSequenceNumber();
        // Our own apply, or a change already sent.
        if (sequence == _lastLocalClipboardSequence || sequence == _pendingFileSequence) return;
        // The lease picks the direction: viewer session while owned, hosted session otherwise.
        var controller = _viewerClipboardLease is not null ? _operatorDataController : _hostDataController;
        // && binds tighter than ||, so the pause holds back changes only for the operator
        // controller. A held change is stored as unpublished and sent later by
        // UpdateViewerClipboardOwnership.
        if (controller?.ClipboardAllowed != true || _clipboardPaused && ReferenceEquals(controller, _operatorDataController))
        {
            _unpublishedLocalClipboardSequence = sequence;
            return;
        }
        // The sequence is recorded before the first await, so a repeated update message for the
        // same change returns early instead of sending it twice.
        _lastLocalClipboardSequence = sequence;
        _unpublishedLocalClipboardSequence = 0;
        try
        {
            // A file drop list takes precedence over text, and empty text is not sent. Any failure
            // other than OutOfMemoryException is logged, not rethrown.
            if (NativeFileClipboard.ReadFileDropList() is { Length: > 0 } files)
                await controller.ClipboardFiles.PublishAsync(files);
            else if (Clipboard.ContainsText() && Clipboard.GetText() is { Length: > 0 } text)
                await controller.SendClipboardTextAsync(text);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ClientDiagnostics.Exception("clipboard", "publish_failed", exception);
        }
    }

    /// <summary>
    /// Catches and logs every exception, so callers that discard the task leave no faulted task
    /// behind.
    /// </summary>
    private static async Task SetClipboardEnabledSafelyAsync(DataSessionController controller, bool enabled)
    {
        try { await controller.ClipboardFiles.SetEnabledAsync(enabled); }
        catch (Exception exception) { ClientDiagnostics.Exception("clipboard", "files_toggle_failed", exception); }
    }

    /// <summary>
    /// The pause flag and pending-text drop happen before the await. Recomputing ownership
    /// afterwards releases the lease when the clipboard is disabled, because _clipboardPaused is
    /// then true.
    /// </summary>
    private async Task SetSessionClipboardAsync(DataSessionController controller, bool enabled)
    {
        _clipboardPaused = !enabled;
        if (!enabled) _pendingViewerClipboardText = null;
        await SetClipboardEnabledSafelyAsync(controller, enabled);
        UpdateViewerClipboardOwnership();
    }

    /// <summary>
    /// Connects a session's clipboard files to the local clipboard. A trusted session's offers are
    /// placed on the local clipboard as virtual files, pulled only when pasted; an untrusted
    /// session (the operator of this host) can only pull what this side offers. setAvailability
    /// lets the viewer's clipboard ownership follow the session.
    /// </summary>
    private void AttachFileClipboard(DataSessionController controller, bool trusted = false, bool setAvailability = true)
    {
        // Detaching first means at most one controller's RemoteChanged event feeds the local
        // clipboard.
        DetachFileClipboard();
        var files = controller.ClipboardFiles;
        // Offers arrive off the UI thread, so the handler is marshalled with BeginInvoke. When it
        // runs, it does nothing unless the trusted argument is true, the offer is non-null, this
        // controller is still the attached one, and the session still allows the clipboard. That
        // last check discards events that arrive after a detach or reattach.
        Action<ClipboardFileOffer?> handler = offer => BeginInvoke(() =>
        {
            if (!trusted || offer is null || !ReferenceEquals(_fileClipboardController, controller) || !controller.ClipboardAllowed) return;
            try
            {
                // Each file index gets its own read stream over the session, created only when
                // that file is pasted.
                NativeFileClipboard.Place(offer, index => new ClipboardReadStream(files, offer, index));
                // Both sequence fields take the value produced by placing the files, so the
                // resulting update message is not published back to the session.
                _pendingFileSequence = _lastLocalClipboardSequence = NativeFileClipboard.GetClipboardSequenceNumber();
            }
            catch (ExternalException exception) { ClientDiagnostics.Exception("clipboard", "files_place_failed", exception); }
        });
        files.RemoteChanged += handler;
        _fileClipboardController = controller;
        _fileClipboardHandler = handler;
        if (setAvailability) UpdateViewerClipboardOwnership();
    }

    private void DetachFileClipboard()
    {
        // Interlocked.Exchange clears the controller before unsubscribing. Resetting
        // _pendingFileSequence lets a later change with that sequence be published again.
        if (Interlocked.Exchange(ref _fileClipboardController, null) is { } controller && _fileClipboardHandler is { } handler)
            controller.ClipboardFiles.RemoteChanged -= handler;
        _fileClipboardHandler = null;
        _pendingFileSequence = 0;
    }
}
