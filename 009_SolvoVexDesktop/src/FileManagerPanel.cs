/*
 * Shows a two-pane file manager. The left pane lists the viewer's own disk through
 * FileSystemSessionService. The right pane raises RemoteListRequested and fills only when
 * SetRemoteListing is called with the host's reply. Copy, move, delete and create act on the
 * selected items of one pane. Copies go through conflict detection, a replace or skip dialog, and
 * one transfer event call per item or per batch, and Copying blocks other actions while they run.
 * Every change raises StateChanged. The nested WpfState and WpfPane listen to it and mirror the
 * WinForms lists, buttons and listing versions into bindable rows and commands. Calls from other
 * threads reach the controls through RunUi.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

internal sealed class FileManagerPanel : UserControl
{
    /// <summary>
    /// Carries the path, page offset and page size. RefreshRemoteAsync awaits the handler but reads
    /// no result from it. Entries reach the right pane only when SetRemoteListing is called.
    /// </summary>
    public event Func<string, int, int, Task>? RemoteListRequested;
    /// <summary>
    /// Gets the full source path, the destination directory and a conflict policy.
    /// CopySelectedAsync calls it once per item that is not sent as a batch through
    /// TransferSelection.
    /// </summary>
    public event Func<string, string, FileConflictPolicy, Task>? UploadRequested;
    /// <summary>
    /// Same shape as UploadRequested, used when copying from the host pane into the current local
    /// directory.
    /// </summary>
    public event Func<string, string, FileConflictPolicy, Task>? DownloadRequested;
    /// <summary>
    /// Raised for Rename, Delete and CreateDirectory on the host pane. The same operations on the
    /// local pane run directly through FileSystemSessionService.Execute.
    /// </summary>
    public event Func<FileSystemOperationRequest, Task>? RemoteOperationRequested;
    /// <summary>
    /// Raised after every RunUi action, local refresh, Populate, MarkActive, selection change and
    /// copy start or end. WpfState.Update subscribes to it, so handlers must tolerate frequent
    /// calls.
    /// </summary>
    internal event Action? StateChanged;

    /// <summary>
    /// Given a destination and the names about to be uploaded, returns the entries already there,
    /// keyed by name. When unset, uploads look for conflicts only among the names on the remote
    /// page currently shown.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string, IReadOnlyCollection<string>, CancellationToken, Task<IReadOnlyDictionary<string, FileSystemEntry>?>>? RemoteConflicts { get; set; }
    /// <summary>
    /// Sends a group of full paths to a destination in one go, with the bool telling upload from
    /// download. Returning false makes CopySelectedAsync send that group item by item.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string[], string, bool, Task<bool>>? TransferSelection { get; set; }
    private readonly TextBox _localPath = PathBox();
    private readonly TextBox _remotePath = PathBox();
    private readonly ListView _local = FileList();
    private readonly ListView _remote = FileList();
    private readonly Button _copyRight;
    private readonly Button _copyLeft;
    private readonly Button _move;
    private readonly Button _delete;
    private readonly Button _create;
    /// <summary>
    /// Status line. The code writes it directly with errors, progress names and page ranges, so its
    /// text is not a fixed resource.
    /// </summary>
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom,
        Text = UiLanguage.Text("fileManager.waiting"),
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(25, 73, 145)
    };
    /// <summary>
    /// Set only by SetCapabilities. It enables the remote pane and every action button, and
    /// CanContinue re-reads it so a running copy stops when the host withdraws file access.
    /// </summary>
    private bool _fileCapability;
    private readonly ToolTip _toolTip = new() { ShowAlways = true };
    /// <summary>
    /// Page buttons are built disabled and enabled only when a listing reports HasPrevious or
    /// HasMore. The WPF pane reads their Enabled flags for its Previous and Next commands.
    /// </summary>
    private readonly Button _localPrevious = PageButton("\uE72B", UiLanguage.Text("fileManager.previous"));
    private readonly Button _localNext = PageButton("\uE72A", UiLanguage.Text("fileManager.next"));
    private readonly Button _remotePrevious = PageButton("\uE72B", UiLanguage.Text("fileManager.previous"));
    private readonly Button _remoteNext = PageButton("\uE72A", UiLanguage.Text("fileManager.next"));
    private readonly Button _localDrives;
    private readonly Button _remoteDrives;
    /// <summary>
    /// Chooses which pane Move, Delete and CreateDirectory act on. It starts false, so the local
    /// pane is the target until the remote list or path box gains focus.
    /// </summary>
    private bool _remoteActive;
    /// <summary>
    /// Index of the first entry on the current page. It is reset to 0 on every navigation and
    /// overwritten with the offset the listing returns.
    /// </summary>
    private int _localOffset;
    private int _remoteOffset;
    /// <summary>
    /// Bumped on every Populate and whenever the remote list is cleared. WpfPane compares it with
    /// the last value it saw and rebuilds Rows only when it differs.
    /// </summary>
    private long _localListingVersion;
    private long _remoteListingVersion;

    public FileManagerPanel()
    {
        _copyRight = ActionButton("\uE72A", UiLanguage.Text("fileManager.copyHost"), "FileManagerCopyRightButton");
        _copyLeft = ActionButton("\uE72B", UiLanguage.Text("fileManager.copyViewer"), "FileManagerCopyLeftButton");
        _move = ActionButton("\uE8AC", UiLanguage.Text("fileManager.move"), "FileManagerMoveButton");
        _delete = ActionButton("\uE74D", UiLanguage.Text("fileManager.delete"), "FileManagerDeleteButton");
        _create = ActionButton("\uE710", UiLanguage.Text("fileManager.create"), "FileManagerCreateButton");
        _localDrives = NavigationButton("\uEDA2", UiLanguage.Text("fileManager.localDrives"), "FileManagerLocalDrivesButton");
        _remoteDrives = NavigationButton("\uEDA2", UiLanguage.Text("fileManager.remoteDrives"), "FileManagerRemoteDrivesButton");
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        BuildLayout();
        // Both panes start at the same drive root. No remote request is sent from here, because
        // SetCapabilities(None) below leaves the remote pane disabled.
        _localPath.Text = @"C:\";
        _remotePath.Text = @"C:\";
        _local.DoubleClick += async (_, _) => await OpenSelectedAsync(true);
        _remote.DoubleClick += async (_, _) => await OpenSelectedAsync(false);
        // SuppressKeyPress keeps Enter from reaching the text box. The offset is reset so the
        // typed path opens at its first page instead of the previous folder's page.
        _localPath.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _localOffset = 0; await RefreshLocalAsync(); } };
        _remotePath.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _remoteOffset = 0; await RefreshRemoteAsync(); } };
        _copyRight.Click += async (_, _) => await CopyRightAsync();
        _copyLeft.Click += async (_, _) => await CopyLeftAsync();
        _move.Click += async (_, _) => await MoveAsync();
        _delete.Click += async (_, _) => await DeleteAsync();
        _create.Click += async (_, _) => await CreateDirectoryAsync();
        // Math.Max clamps at zero, so stepping back from an offset smaller than a page lands on
        // the first page, never a negative index. Next adds a page without an upper bound; the
        // listing's returned offset is written back afterwards.
        _localPrevious.Click += async (_, _) => { _localOffset = Math.Max(0, _localOffset - FileSystemSessionService.DefaultPageSize); await RefreshLocalAsync(); };
        _localNext.Click += async (_, _) => { _localOffset += FileSystemSessionService.DefaultPageSize; await RefreshLocalAsync(); };
        _remotePrevious.Click += async (_, _) => { _remoteOffset = Math.Max(0, _remoteOffset - FileSystemSessionService.DefaultPageSize); await RefreshRemoteAsync(); };
        _remoteNext.Click += async (_, _) => { _remoteOffset += FileSystemSessionService.DefaultPageSize; await RefreshRemoteAsync(); };
        _localDrives.Click += async (_, _) => await ShowDrivesAsync(true);
        _remoteDrives.Click += async (_, _) => await ShowDrivesAsync(false);
        // Focusing either the list or its path box marks that side active, so typing in the remote
        // path box makes Move and Delete target remote items.
        _local.Enter += (_, _) => MarkActive(_local);
        _remote.Enter += (_, _) => MarkActive(_remote);
        _localPath.Enter += (_, _) => MarkActive(_local);
        _remotePath.Enter += (_, _) => MarkActive(_remote);
        // Discarded task: the local listing runs synchronously here, and RefreshLocalAsync catches
        // its own errors into the status line.
        _ = RefreshLocalAsync();
        SetCapabilities(RemoteCapability.None);
        // Reading Handle creates the window handle now, so InvokeRequired and BeginInvoke in RunUi
        // work for calls that arrive before the panel is shown.
        _ = Handle;
        // _status is registered with UiLanguage.Ignore before Apply runs over the whole control
        // tree, and ApplyLanguage repeats the same pair in the same order.
        UiLanguage.Ignore(_status);
        UiLanguage.Apply(this);
        ApplyToolTips();
    }

    /// <summary>
    /// Three columns: local half, a fixed 58-pixel action column, remote half. Four rows: header,
    /// path bar, lists filling the rest, status.
    /// </summary>
    private void BuildLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 4,
            Padding = new Padding(12),
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.Controls.Add(Header(UiLanguage.Text("fileManager.local")), 0, 0);
        layout.Controls.Add(Header(UiLanguage.Text("fileManager.remote")), 2, 0);
        var localBar = PathBar(_localPath, _localDrives, _localPrevious, _localNext, async () => await GoUpAsync(true), async () => await RefreshLocalAsync());
        var remoteBar = PathBar(_remotePath, _remoteDrives, _remotePrevious, _remoteNext, async () => await GoUpAsync(false), async () => await RefreshRemoteAsync());
        localBar.Margin = new Padding(0, 0, 4, 4);
        remoteBar.Margin = new Padding(4, 0, 0, 4);
        layout.Controls.Add(localBar, 0, 1);
        layout.Controls.Add(remoteBar, 2, 1);
        _local.Margin = new Padding(0, 0, 4, 0);
        _remote.Margin = new Padding(4, 0, 0, 0);
        layout.Controls.Add(_local, 0, 2);
        layout.Controls.Add(_remote, 2, 2);
        // Two 50% rows around an auto-sized middle row centre the button stack vertically in the
        // action column.
        var actions = new TableLayoutPanel { Name = "FileManagerActionColumn", Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Margin = Padding.Empty };
        buttons.Controls.AddRange([_copyRight, _copyLeft, _move, _delete, _create]);
        actions.Controls.Add(buttons, 0, 1);
        // The action column starts at the header row and spans the header, path bar and list rows.
        // The status label spans all three columns of the last row.
        layout.Controls.Add(actions, 1, 0);
        layout.SetRowSpan(actions, 3);
        layout.Controls.Add(_status, 0, 3);
        layout.SetColumnSpan(_status, 3);
        Controls.Add(layout);
    }

    private void NotifyStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Can be called from any thread because RunUi marshals it. Gaining the Files flag immediately
    /// requests the remote listing for the current path and offset. Losing it disables the remote
    /// controls and empties the remote list.
    /// </summary>
    public void SetCapabilities(RemoteCapability capabilities)
        => RunUi(() =>
        {
            _fileCapability = capabilities.HasFlag(RemoteCapability.Files);
            foreach (var control in new Control[] { _remote, _remotePath, _remoteDrives, _copyRight, _copyLeft, _move, _delete, _create })
                control.Enabled = _fileCapability;
            _status.Text = UiLanguage.Text(_fileCapability ? "fileManager.ready" : "fileManager.waiting");
            if (_fileCapability)
                _ = RefreshRemoteAsync();
            else
            {
                _remote.Items.Clear();
                // Items.Clear here bypasses Populate, so the version is bumped by hand to make
                // WpfPane drop its stale rows.
                _remoteListingVersion++;
            }
        });

    /// <summary>
    /// Applies one page of host entries. If the response carries an error, only the status changes
    /// and the previous remote listing, path and offset stay as they were.
    /// </summary>
    public void SetRemoteListing(FileSystemListResponse response)
        => RunUi(() =>
        {
            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                _status.Text = "Host: " + response.Error;
                return;
            }
            // Path and offset come from the response, not from what was requested, so the box
            // shows the path the host actually listed.
            _remotePath.Text = response.Path;
            _remoteOffset = response.Offset;
            Populate(_remote, response.Entries);
            _remotePrevious.Enabled = response.HasPrevious;
            _remoteNext.Enabled = response.HasMore;
            // One-based range of the shown page. For example, offset 40 with 10 entries reports 41
            // and 50. An empty first page reports 1 and 0.
            _status.Text = UiLanguage.Text("fileManager.hostEntries", response.Offset + 1, response.Offset + response.Entries.Count);
        });

    public void SetStatus(string status) => RunUi(() => _status.Text = status);
    /// <summary>
    /// Marshals a local re-listing onto the UI thread, for callers such as a finished download into
    /// the current folder.
    /// </summary>
    public void RefreshLocalListing() => RunUi(() => _ = RefreshLocalAsync());

    /// <summary>
    /// Reapplies translations after a language switch. Column headers are renamed only on lists
    /// with at least three columns; FileList builds exactly three.
    /// </summary>
    public void ApplyLanguage()
        => RunUi(() =>
        {
            UiLanguage.Ignore(_status);
            UiLanguage.Apply(this);
            foreach (var list in new[] { _local, _remote })
            {
                if (list.Columns.Count < 3) continue;
                list.Columns[0].Text = UiLanguage.Text("fileManager.name");
                list.Columns[1].Text = UiLanguage.Text("fileManager.sizeType");
                list.Columns[2].Text = UiLanguage.Text("fileManager.modified");
            }
            ApplyToolTips();
        });

    /// <summary>
    /// Tooltips and accessible names are set from the current language. The constructor calls this
    /// again after Apply, and so does ApplyLanguage, so they follow language switches.
    /// </summary>
    private void ApplyToolTips()
    {
        _toolTip.SetToolTip(_copyRight, UiLanguage.Text("fileManager.copyHost"));
        _toolTip.SetToolTip(_copyLeft, UiLanguage.Text("fileManager.copyViewer"));
        _toolTip.SetToolTip(_move, UiLanguage.Text("fileManager.move"));
        _toolTip.SetToolTip(_delete, UiLanguage.Text("fileManager.delete"));
        _toolTip.SetToolTip(_create, UiLanguage.Text("fileManager.create"));
        _toolTip.SetToolTip(_localPrevious, UiLanguage.Text("fileManager.previous"));
        _toolTip.SetToolTip(_localNext, UiLanguage.Text("fileManager.next"));
        _toolTip.SetToolTip(_remotePrevious, UiLanguage.Text("fileManager.previous"));
        _toolTip.SetToolTip(_remoteNext, UiLanguage.Text("fileManager.next"));
        _toolTip.SetToolTip(_localDrives, UiLanguage.Text("fileManager.localDrives"));
        _toolTip.SetToolTip(_remoteDrives, UiLanguage.Text("fileManager.remoteDrives"));
        _copyRight.AccessibleName = UiLanguage.Text("fileManager.copyHost");
        _copyLeft.AccessibleName = UiLanguage.Text("fileManager.copyViewer");
        _move.AccessibleName = UiLanguage.Text("fileManager.move");
        _delete.AccessibleName = UiLanguage.Text("fileManager.delete");
        _create.AccessibleName = UiLanguage.Text("fileManager.create");
        _localPrevious.AccessibleName = _remotePrevious.AccessibleName = UiLanguage.Text("fileManager.previous");
        _localNext.AccessibleName = _remoteNext.AccessibleName = UiLanguage.Text("fileManager.next");
        _localDrives.AccessibleName = UiLanguage.Text("fileManager.localDrives");
        _remoteDrives.AccessibleName = UiLanguage.Text("fileManager.remoteDrives");
    }

    /// <summary>
    /// Contains no real await: the listing runs synchronously on the caller's thread and the task
    /// is already complete on return. On an error response or exception, the previous listing stays
    /// and only the status changes. The finally block notifies listeners in every outcome.
    /// </summary>
    private async Task RefreshLocalAsync()
    {
        try
        {
            var response = FileSystemSessionService.List(_localPath.Text, _localOffset, FileSystemSessionService.DefaultPageSize);
            // Only a null Error counts as success here, while the remote side treats a
            // whitespace-only error as success.
            if (response.Error is not null) { _status.Text = "Viewer: " + response.Error; return; }
            _localPath.Text = response.Path;
            _localOffset = response.Offset;
            Populate(_local, response.Entries);
            _localPrevious.Enabled = response.HasPrevious;
            _localNext.Enabled = response.HasMore;
        }
        catch (Exception ex)
        {
            _status.Text = "Viewer: " + ex.Message;
        }
        finally
        {
            NotifyStateChanged();
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing without file capability or a subscriber. Otherwise it shows a loading status
    /// and hands the current path and offset to the handler. The status is replaced when
    /// SetRemoteListing or SetStatus arrives.
    /// </summary>
    private async Task RefreshRemoteAsync()
    {
        if (!_fileCapability || RemoteListRequested is null) return;
        _status.Text = UiLanguage.Text("fileManager.loadingHost");
        await RemoteListRequested.Invoke(_remotePath.Text, _remoteOffset, FileSystemSessionService.DefaultPageSize);
    }

    /// <summary>
    /// Opens the folder on double-click or the Open command. It acts only when exactly one item is
    /// selected and that item is a directory, so files and multi-selections are ignored.
    /// </summary>
    private async Task OpenSelectedAsync(bool local)
    {
        var view = local ? _local : _remote;
        if (view.SelectedItems.Count != 1 || view.SelectedItems[0].Tag is not FileSystemEntry entry || !entry.IsDirectory) return;
        if (local)
        {
            _localOffset = 0;
            _localPath.Text = entry.FullPath;
            await RefreshLocalAsync();
        }
        else
        {
            _remoteOffset = 0;
            _remotePath.Text = entry.FullPath;
            await RefreshRemoteAsync();
        }
    }

    /// <summary>
    /// Moves one level up on either pane. Directory.GetParent parses the path text. For example,
    /// C:\Users\a becomes C:\Users, and at C:\ it returns null, giving the same empty path that
    /// ShowDrivesAsync sets.
    /// </summary>
    private async Task GoUpAsync(bool local)
    {
        MarkActive(local ? _local : _remote);
        var path = local ? _localPath : _remotePath;
        if (string.IsNullOrWhiteSpace(path.Text)) return;
        path.Text = Directory.GetParent(path.Text)?.FullName ?? "";
        if (local) { _localOffset = 0; await RefreshLocalAsync(); }
        else { _remoteOffset = 0; await RefreshRemoteAsync(); }
    }

    /// <summary>
    /// Clears the path and offset and re-lists, so the pane's listing service decides what an empty
    /// path shows.
    /// </summary>
    private async Task ShowDrivesAsync(bool local)
    {
        MarkActive(local ? _local : _remote);
        if (local)
        {
            _localOffset = 0;
            _localPath.Text = "";
            await RefreshLocalAsync();
        }
        else
        {
            _remoteOffset = 0;
            _remotePath.Text = "";
            await RefreshRemoteAsync();
        }
    }

    /// <summary>
    /// Non-null exactly while CopySelectedAsync runs. Copying derives from it and blocks new
    /// copies, moves, deletes, folder creation and the WPF commands.
    /// </summary>
    private CancellationTokenSource? _copyCancellation;
    internal bool Copying => _copyCancellation is not null;
    /// <summary>
    /// Cancels the token checked between copy steps, then raises CancelTransferRequested so
    /// whatever runs the current transfer can stop it too. Outside a copy, only the event is
    /// raised.
    /// </summary>
    internal void CancelCopy()
    {
        _copyCancellation?.Cancel();
        CancelTransferRequested?.Invoke();
    }
    internal event Action? CancelTransferRequested;

    private Task CopyRightAsync() => CopySelectedAsync(true);
    private Task CopyLeftAsync() => CopySelectedAsync(false);

    /// <summary>
    /// Copies the selection of the source pane into the other pane's current directory; upload
    /// means local to remote. The steps run in order: find name clashes, ask how to resolve them,
    /// send non-clashing items first in groups, then send the resolved clashes. After all items are
    /// sent, the destination pane is refreshed.
    /// </summary>
    private async Task CopySelectedAsync(bool upload)
    {
        if (Copying || !_fileCapability) return;
        var selected = (upload ? _local : _remote).SelectedItems.Cast<ListViewItem>().Select(item => item.Tag).OfType<FileSystemEntry>().ToArray();
        var transfer = upload ? UploadRequested : DownloadRequested;
        // Nothing happens for an empty selection, a selection of more than 512 items, or no
        // transfer subscriber.
        if (transfer is null || selected.Length is 0 or > 512) return;
        var destination = upload ? _remotePath.Text : _localPath.Text;
        if (string.IsNullOrWhiteSpace(destination)) return;
        // The token source lives for the whole method. The finally block clears the field before
        // the using declaration disposes the source.
        using var cancellation = new CancellationTokenSource();
        _copyCancellation = cancellation;
        NotifyStateChanged();
        try
        {
            // Conflict source by direction. An upload with no RemoteConflicts compares names,
            // ignoring case, against only the remote page currently listed. An upload with
            // RemoteConflicts asks the host. A download checks the local disk.
            var conflicts = upload
                ? (RemoteConflicts is null
                    ? _remote.Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<FileSystemEntry>().ToDictionary(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                    : await RemoteConflicts(destination, selected.Select(entry => entry.Name).ToArray(), cancellation.Token))
                : FindLocalConflicts(destination, selected);
            // CanContinue also fails when file capability is lost or the panel is disposed. In
            // that case the method leaves without a status message, unlike an explicit cancel.
            if (!CanContinue(cancellation)) return;
            var clashing = selected.Where(source => conflicts!.ContainsKey(source.Name)).ToArray();
            // Two or more clashes get one batch dialog. A single clash defaults to Review, so the
            // loop below shows it in a one-item dialog. With no clashes the loop never runs.
            var choice = clashing.Length > 1 ? AskConflict(destination, clashing, conflicts!) : ConflictChoice.Review;
            if (choice == ConflictChoice.Cancel) throw new OperationCanceledException();
            var replacements = new List<(FileSystemEntry Source, FileConflictPolicy Policy)>();
            foreach (var source in clashing)
            {
                if (!CanContinue(cancellation)) return;
                // Replace is honoured only when both sides are files. A Replace on a folder clash
                // is dropped, and that item is not sent. KeepBoth becomes a Rename policy for any
                // kind, and Skip adds nothing.
                var sameKind = !source.IsDirectory && !conflicts![source.Name].IsDirectory;
                // A batch answer of Replace or Skip applies to every clash. Review asks again per
                // item, and that dialog also offers KeepBoth, which the batch dialog does not.
                var action = choice == ConflictChoice.Review ? AskConflict(destination, [source], conflicts!) : choice;
                if (action == ConflictChoice.Cancel) throw new OperationCanceledException();
                if (action == ConflictChoice.Replace && sameKind) replacements.Add((source, FileConflictPolicy.Replace));
                if (action == ConflictChoice.KeepBoth) replacements.Add((source, FileConflictPolicy.Rename));
            }
            // Non-clashing items go in chunks of FileSelection.MaxItems. A chunk of two or more is
            // offered to TransferSelection first. When that handler is absent or returns false,
            // each item is sent separately with policy None. A one-item chunk is always sent
            // separately.
            foreach (var group in selected.Where(source => !conflicts!.ContainsKey(source.Name)).Chunk(FileSelection.MaxItems))
            {
                if (!CanContinue(cancellation)) return;
                if (group.Length > 1 && TransferSelection is not null &&
                    await TransferSelection(group.Select(entry => entry.FullPath).ToArray(), destination, upload)) continue;
                foreach (var source in group)
                {
                    if (!CanContinue(cancellation)) return;
                    // SetStatus goes through RunUi, so each item name also raises StateChanged.
                    SetStatus(source.Name);
                    await transfer(source.FullPath, destination, FileConflictPolicy.None);
                }
            }
            // Replacements and renames run only after every plain transfer has finished.
            foreach (var replacement in replacements)
            {
                if (!CanContinue(cancellation)) return;
                SetStatus(replacement.Source.Name);
                await transfer(replacement.Source.FullPath, destination, replacement.Policy);
            }
            if (!CanContinue(cancellation)) return;
            // Only the destination pane is refreshed; the source listing is unchanged by a copy.
            if (upload) await RefreshRemoteAsync(); else await RefreshLocalAsync();
        }
        catch (OperationCanceledException)
        {
            SetStatus(UiLanguage.Text("data.transferCancelled"));
        }
        catch (Exception error)
        {
            // Any other failure ends the whole batch. Items already sent stay sent, and the error
            // is logged and shown.
            ClientDiagnostics.Exception("file_batch", "failed", error);
            SetStatus(UiLanguage.Text("data.transferFailed", error.Message));
        }
        finally
        {
            // Clearing the field re-enables the other actions. Notification is skipped once
            // disposed, since listeners may already be detached.
            _copyCancellation = null;
            if (!IsDisposed) NotifyStateChanged();
        }
    }

    /// <summary>
    /// ValidateLocalPath can throw, and CopySelectedAsync reports that as a failed transfer. The
    /// lookup itself runs through MappedDriveAccess.Run for the validated directory.
    /// </summary>
    private static IReadOnlyDictionary<string, FileSystemEntry> FindLocalConflicts(string directory, FileSystemEntry[] sources)
    {
        directory = FileSystemSessionService.ValidateLocalPath(directory);
        return MappedDriveAccess.Run(directory, () => FindLocalConflictsCore(directory, sources));
    }

    /// <summary>
    /// Probes each target name in the destination and returns the ones that exist, keyed by the
    /// source's own name so CopySelectedAsync can look them up. Only FileNotFoundException counts
    /// as no clash; any other exception propagates and fails the batch.
    /// </summary>
    private static IReadOnlyDictionary<string, FileSystemEntry> FindLocalConflictsCore(string directory, FileSystemEntry[] sources)
    {
        FileReceiveCommit.CheckAncestors(directory);
        var result = new Dictionary<string, FileSystemEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // The target is built from the name FileReceiveCommit.Name derives from the source
            // name, so the probe checks the path a received file would get.
            var target = Path.Combine(directory, FileReceiveCommit.Name(source.Name));
            try
            {
                // A reparse point counts as a directory here. A clash with a linked file is
                // therefore never treated as file against file, and Replace skips it.
                var attributes = File.GetAttributes(target);
                result.Add(source.Name, new FileSystemEntry(
                    source.Name,
                    target,
                    (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) is not 0,
                    0,
                    DateTimeOffset.MinValue));
            }
            catch (FileNotFoundException)
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the choices for one or more clashes and shows them as a modal dialog, returning
    /// Cancel for any close without a choice. Replace is offered only if at least one clash is file
    /// against file. Several items add Review; a single item adds KeepBoth instead. Text picks
    /// German when the current language code is "de", otherwise English, without UiLanguage.Text
    /// lookups.
    /// </summary>
    private ConflictChoice AskConflict(string destination, FileSystemEntry[] sources, IReadOnlyDictionary<string, FileSystemEntry> conflicts)
    {
        var batch = sources.Length > 1;
        var replaceable = sources.Any(source => !source.IsDirectory && !conflicts[source.Name].IsDirectory);
        var german = UiLanguage.CurrentCode == "de";
        string Text(string valueGerman, string valueEnglish) => german ? valueGerman : valueEnglish;
        var caption = Text("Dateien ersetzen oder überspringen", "Replace or skip files");
        var heading = batch
            ? Text($"{sources.Length} Elemente sind am Ziel bereits vorhanden", $"{sources.Length} items already exist in the destination")
            : Text("Am Ziel ist bereits ein gleichnamiges Element vorhanden", "An item with the same name already exists");
        // Lists at most four names. For example, six clashes show four names followed by " and 2
        // more".
        var preview = string.Join(", ", sources.Take(4).Select(item => item.Name));
        if (sources.Length > 4) preview += Text($" und {sources.Length - 4} weitere", $" and {sources.Length - 4} more");
        var actions = new List<(ConflictChoice Value, string Title, string Details)>();
        if (replaceable)
            actions.Add((ConflictChoice.Replace,
                batch ? Text("Dateien am Ziel ersetzen", "Replace the files in the destination") : Text("Datei am Ziel ersetzen", "Replace the file in the destination"),
                batch ? Text("Gleichnamige Dateien ersetzen. Ordnerkonflikte überspringen.", "Replace matching files and skip folder conflicts.") : Text("Die vorhandene Datei wird durch die ausgewählte Datei ersetzt.", "The selected file replaces the existing file.")));
        actions.Add((ConflictChoice.Skip,
            batch ? Text("Konflikte überspringen", "Skip these items") : Text("Element überspringen", "Skip this item"),
            Text("Die vorhandenen Elemente bleiben erhalten.", "Keep the existing items.")));
        if (batch) actions.Add((ConflictChoice.Review, Text("Für jedes Element entscheiden", "Let me decide for each item"), Text("Die Konflikte einzeln prüfen, bevor die Übertragung startet.", "Review each conflict before the transfer begins.")));
        else actions.Add((ConflictChoice.KeepBoth, Text("Beide behalten", "Keep both"), Text("Die Kopie erhält einen freien Namen.", "Give the copy a different name.")));
        // When DialogWindows is not enabled, a WinForms TaskDialog with command links is used.
        // Otherwise a WPF window is built below.
        if (!DialogWindows.Enabled)
        {
            var taskDialog = new TaskDialogPage
            {
                Caption = caption,
                Heading = heading,
                Text = preview + "\n" + destination,
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
                DefaultButton = TaskDialogButton.Cancel
            };
            var choices = new Dictionary<TaskDialogButton, ConflictChoice>();
            foreach (var action in actions)
            {
                var command = new TaskDialogCommandLinkButton(action.Title, action.Details, true);
                taskDialog.Buttons.Add(command);
                choices.Add(command, action.Value);
            }
            taskDialog.Buttons.Add(TaskDialogButton.Cancel);
            // Only the command links are in the dictionary, so the Cancel button or closing the
            // dialog maps to Cancel through GetValueOrDefault.
            return choices.GetValueOrDefault(TaskDialog.ShowDialog(this, taskDialog), ConflictChoice.Cancel);
        }
        var page = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22, 18, 22, 14) };
        page.Children.Add(new System.Windows.Controls.TextBlock { Text = heading, FontSize = 19, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
        page.Children.Add(new System.Windows.Controls.TextBlock { Text = preview, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 2) });
        page.Children.Add(new System.Windows.Controls.TextBlock { Text = destination, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, ToolTip = destination, Opacity = 0.75, Margin = new System.Windows.Thickness(0, 0, 0, 12) });
        // Stays Cancel unless a choice button sets it. Closing the window from the title bar makes
        // ShowDialog return false, which also yields Cancel.
        var chosen = ConflictChoice.Cancel;
        var dialog = new System.Windows.Window
        {
            Title = caption,
            Width = 550,
            MaxWidth = System.Windows.SystemParameters.WorkArea.Width,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height,
            SizeToContent = System.Windows.SizeToContent.Height,
            ShowInTaskbar = false,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Content = new System.Windows.Controls.ScrollViewer
            {
                Content = page,
                Background = System.Windows.SystemColors.WindowBrush,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            }
        };
        // Owner and styling are left to DialogWindows.Prepare. CenterOwner depends on the owner it
        // sets.
        DialogWindows.Prepare(dialog);
        foreach (var action in actions)
        {
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = action.Title, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.SystemColors.HotTrackBrush, TextWrapping = System.Windows.TextWrapping.Wrap });
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = action.Details, TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.SystemColors.WindowTextBrush, Margin = new System.Windows.Thickness(0, 2, 0, 0) });
            var grid = new System.Windows.Controls.DockPanel();
            var icon = new System.Windows.Controls.TextBlock { Text = "\uE72A", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 15, Foreground = System.Windows.SystemColors.HotTrackBrush, Margin = new System.Windows.Thickness(0, 2, 12, 0) };
            System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            grid.Children.Add(icon);
            grid.Children.Add(content);
            var button = new System.Windows.Controls.Button
            {
                Name = "Conflict" + action.Value,
                Content = grid,
                ContentTemplate = null,
                Background = System.Windows.SystemColors.WindowBrush,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new System.Windows.Thickness(12, 8, 12, 8),
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
            System.Windows.Automation.AutomationProperties.SetName(button, action.Title);
            System.Windows.Automation.AutomationProperties.SetHelpText(button, action.Details);
            // Each foreach iteration has its own action variable, so every button records its own
            // choice before closing the dialog with a true result.
            button.Click += (_, _) => { chosen = action.Value; dialog.DialogResult = true; };
            page.Children.Add(button);
        }
        var cancel = new System.Windows.Controls.Button
        {
            Name = "ConflictCancel",
            Content = Text("Abbrechen", "Cancel"),
            IsCancel = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MinWidth = 90,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            Padding = new System.Windows.Thickness(10, 4, 10, 4)
        };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        page.Children.Add(cancel);
        // Keyboard focus starts on Cancel, matching the TaskDialog page whose DefaultButton is
        // Cancel.
        dialog.Loaded += (_, _) => cancel.Focus();
        return dialog.ShowDialog() == true ? chosen : ConflictChoice.Cancel;
    }

    /// <summary>
    /// Renames or moves the single selected item of the active pane to a path the user types,
    /// pre-filled with its current path. Relative or empty input is ignored. ValidateLocalPath runs
    /// on the target for both panes, and its exception message is shown as the status.
    /// </summary>
    private async Task MoveAsync()
    {
        if (Copying || !_fileCapability) return;
        var remote = _remoteActive;
        var view = remote ? _remote : _local;
        if (view.SelectedItems.Count != 1 || view.SelectedItems[0].Tag is not FileSystemEntry source) return;
        var target = Prompt(UiLanguage.Text("fileManager.newTargetPath"), source.FullPath);
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target)) return;
        try { target = FileSystemSessionService.ValidateLocalPath(target); }
        catch (Exception error) { _status.Text = error.Message; return; }
        if (remote)
        {
            // Without a subscriber the remote rename is not sent, but the refresh below still
            // runs.
            if (RemoteOperationRequested is not null)
                await RemoteOperationRequested(new FileSystemOperationRequest(FileSystemOperationKind.Rename, source.FullPath, target));
            await RefreshRemoteAsync();
        }
        else
        {
            // The local operation runs synchronously. The status shows the localized success text
            // or the operation's own error.
            var result = FileSystemSessionService.Execute(new FileSystemOperationRequest(FileSystemOperationKind.Rename, source.FullPath, target));
            _status.Text = result.Success ? UiLanguage.Text("fileManager.localMoved") : result.Error!;
            await RefreshLocalAsync();
        }
    }

    /// <summary>
    /// Deletes the single selected item of the active pane after a Yes answer. Any other answer,
    /// including closing the box, leaves it untouched.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (Copying || !_fileCapability) return;
        var remote = _remoteActive;
        var view = remote ? _remote : _local;
        if (view.SelectedItems.Count != 1 || view.SelectedItems[0].Tag is not FileSystemEntry source) return;
        if (DesktopMessageBox.Show(this, UiLanguage.Text("fileManager.deleteConfirm", source.Name), UiLanguage.Text("fileManager.deleteTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        if (remote)
        {
            if (RemoteOperationRequested is not null)
                await RemoteOperationRequested(new FileSystemOperationRequest(FileSystemOperationKind.Delete, source.FullPath));
            await RefreshRemoteAsync();
        }
        else
        {
            var result = FileSystemSessionService.Execute(new FileSystemOperationRequest(FileSystemOperationKind.Delete, source.FullPath));
            _status.Text = result.Success ? UiLanguage.Text("fileManager.localDeleted") : result.Error!;
            await RefreshLocalAsync();
        }
    }

    /// <summary>
    /// Creates a folder under the active pane's current path. Names containing invalid file-name
    /// characters, including separators, are rejected, so the new folder is always a direct child.
    /// With an empty path, Path.Combine returns the bare name.
    /// </summary>
    private async Task CreateDirectoryAsync()
    {
        if (Copying || !_fileCapability) return;
        var remote = _remoteActive;
        // The prompt is pre-filled with the same localized text as its title.
        var name = Prompt(UiLanguage.Text("fileManager.newFolder"), UiLanguage.Text("fileManager.newFolder"));
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
        var full = Path.Combine(remote ? _remotePath.Text : _localPath.Text, name);
        if (remote)
        {
            if (RemoteOperationRequested is not null)
                await RemoteOperationRequested(new FileSystemOperationRequest(FileSystemOperationKind.CreateDirectory, full));
            await RefreshRemoteAsync();
        }
        else
        {
            var result = FileSystemSessionService.Execute(new FileSystemOperationRequest(FileSystemOperationKind.CreateDirectory, full));
            _status.Text = result.Success ? UiLanguage.Text("fileManager.localCreated") : result.Error!;
            await RefreshLocalAsync();
        }
    }

    /// <summary>
    /// Rebuilds a list from entries inside BeginUpdate and EndUpdate so the list repaints once. The
    /// version bump sits in finally, so WpfPane notices even a fill that threw halfway.
    /// </summary>
    private void Populate(ListView list, IReadOnlyList<FileSystemEntry> entries)
    {
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (var entry in entries)
            {
                // Directories get a folder prefix in the item text, and WpfFileRow.Name shows that
                // same text. The entry itself is kept in Tag for every action.
                var item = new ListViewItem(entry.IsDirectory ? "📁 " + entry.Name : entry.Name) { Tag = entry };
                // Sizes are shown in KiB with one decimal. For example, 1536 bytes shows as 1.5
                // KiB, using the current culture's number format.
                item.SubItems.Add(entry.IsDirectory ? UiLanguage.Text("fileManager.folder") : $"{entry.Length / 1024.0:N1} KiB");
                // MinValue is treated as unknown and left blank. Other times are converted to
                // local time in the short general format.
                item.SubItems.Add(entry.LastWriteUtc == DateTimeOffset.MinValue ? "" : entry.LastWriteUtc.LocalDateTime.ToString("g"));
                list.Items.Add(item);
            }
        }
        finally
        {
            list.EndUpdate();
            if (list == _local) _localListingVersion++;
            else _remoteListingVersion++;
        }
    }

    /// <summary>
    /// Records which pane later actions target, tints that list and resets the other. The
    /// StateChanged raise makes the WPF commands re-check which selection they depend on.
    /// </summary>
    private void MarkActive(ListView list)
    {
        _remoteActive = list == _remote;
        _local.BackColor = list == _local ? Color.FromArgb(246, 250, 255) : Color.White;
        _remote.BackColor = list == _remote ? Color.FromArgb(246, 250, 255) : Color.White;
        NotifyStateChanged();
    }

    /// <summary>
    /// Asks for one line of text. Returns the trimmed value, or null when cancelled. The WPF
    /// InputDialog is used when DialogWindows is enabled, otherwise a small fixed WinForms form.
    /// </summary>
    private static string? Prompt(string title, string initial)
    {
        if (DialogWindows.Enabled)
        {
            var field = new InputField(title, initial, secret: false);
            return new InputDialog(title, "", "OK", new[] { field }, () => { })
                .ShowDialog() == true
                ? field.Value.Trim()
                : null;
        }
        using var form = new Form { Text = title, Width = 440, Height = 160, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var input = new TextBox { Left = 16, Top = 18, Width = 390, Text = initial };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 238, Top = 60, Width = 80 };
        var cancel = new Button { Text = UiLanguage.Text("common.cancel"), DialogResult = DialogResult.Cancel, Left = 326, Top = 60, Width = 80 };
        form.Controls.AddRange([input, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Selecting the pre-filled text means typing replaces it instead of appending.
        input.SelectAll();
        return form.ShowDialog() == DialogResult.OK ? input.Text.Trim() : null;
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Font = new("Segoe UI Semibold", 11),
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static TextBox PathBox() => new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };

    private static ListView FileList() => new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        Columns =
        {
            { UiLanguage.Text("fileManager.name"), 320 },
            { UiLanguage.Text("fileManager.sizeType"), 110 },
            { UiLanguage.Text("fileManager.modified"), 140 }
        }
    };

    /// <summary>
    /// Lays out one pane's toolbar as drives, up, path box, previous, next and refresh. The up and
    /// refresh buttons are created here unnamed and call the delegates passed in.
    /// </summary>
    private Control PathBar(TextBox path, Button drives, Button previous, Button next, Func<Task> up, Func<Task> refresh)
    {
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        var upButton = NavigationButton("\uE74A", UiLanguage.Text("fileManager.up"), null);
        var refreshButton = NavigationButton("\uE72C", UiLanguage.Text("fileManager.refresh"), null);
        upButton.Click += async (_, _) => await up();
        refreshButton.Click += async (_, _) => await refresh();
        bar.Controls.Add(drives, 0, 0);
        bar.Controls.Add(upButton, 1, 0);
        bar.Controls.Add(path, 2, 0);
        bar.Controls.Add(previous, 3, 0);
        bar.Controls.Add(next, 4, 0);
        bar.Controls.Add(refreshButton, 5, 0);
        return bar;
    }

    /// <summary>
    /// Static, so it cannot reach _toolTip. Page-button tooltips come only from ApplyToolTips.
    /// </summary>
    private static Button PageButton(string glyph, string description) => new()
    {
        Text = glyph,
        AccessibleName = description,
        Dock = DockStyle.Fill,
        Enabled = false,
        Font = new Font("Segoe MDL2 Assets", 10)
    };

    /// <summary>
    /// Fixed-size dark action button whose tooltip is registered at creation.
    /// </summary>
    private Button ActionButton(string glyph, string description, string name)
    {
        var button = new Button
        {
            Name = name,
            Text = glyph,
            AccessibleName = description,
            AutoSize = false,
            Size = new Size(42, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(48, 62, 84),
            ForeColor = Color.White,
            Font = new Font("Segoe MDL2 Assets", 12),
            Margin = new Padding(0, 0, 0, 8)
        };
        _toolTip.SetToolTip(button, description);
        return button;
    }

    private Button NavigationButton(string glyph, string description, string? name)
    {
        var button = new Button
        {
            Name = name ?? "",
            Text = glyph,
            AccessibleName = description,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe MDL2 Assets", 10)
        };
        _toolTip.SetToolTip(button, description);
        return button;
    }

    /// <summary>
    /// The shared tooltip is released only on explicit disposal, before the base control tears down
    /// its children.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs an action on the UI thread, then raises StateChanged. Off-thread calls are queued with
    /// BeginInvoke without waiting, and disposal is checked again when the queued action runs.
    /// Calls after disposal are dropped.
    /// </summary>
    private void RunUi(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;
                action();
                NotifyStateChanged();
            }));
            return;
        }
        action();
        NotifyStateChanged();
    }

    /// <summary>
    /// A copy step may run only if no cancel was requested, file capability still holds and the
    /// panel still exists.
    /// </summary>
    private bool CanContinue(CancellationTokenSource cancellation) =>
        !cancellation.IsCancellationRequested && _fileCapability && !IsDisposed;
    /// <summary>
    /// Review means asking item by item; the other values are final answers for the clashes they
    /// cover.
    /// </summary>
    private enum ConflictChoice { Cancel, Replace, Skip, KeepBoth, Review }

    /// <summary>
    /// Binding adapter for a WPF front end. It exposes both panes, the status and the five action
    /// commands, and re-evaluates them whenever the panel raises StateChanged or its Enabled
    /// changes.
    /// </summary>
    internal sealed class WpfState : INotifyPropertyChanged, IDisposable
    {
        private bool _updating;
        private bool _disposed;
        private readonly UiCommand[] _commands;
        private readonly FileManagerPanel _owner;

        public WpfState(FileManagerPanel owner)
        {
            _owner = owner;
            Local = new(owner, true);
            Remote = new(owner, false);
            Status = new(owner._status);
            // Each copy command requires a WPF-selected row in the source pane. The copy itself
            // then sends every item selected in the underlying ListView.
            CopyRight = new UiCommand(owner.CopyRightAsync, () => !owner.Copying && owner.Enabled && owner._fileCapability && Local.Selected is not null);
            CopyLeft = new UiCommand(owner.CopyLeftAsync, () => !owner.Copying && owner.Enabled && owner._fileCapability && Remote.Selected is not null);
            Move = new UiCommand(owner.MoveAsync, () => !owner.Copying && owner.Enabled && owner._fileCapability && (owner._remoteActive ? Remote.Selected : Local.Selected) is not null);
            Delete = new UiCommand(owner.DeleteAsync, () => !owner.Copying && owner.Enabled && owner._fileCapability && (owner._remoteActive ? Remote.Selected : Local.Selected) is not null);
            Create = new UiCommand(owner.CreateDirectoryAsync, () => !owner.Copying && owner.Enabled && owner._fileCapability);
            // Kept as UiCommand so Update can call Refresh on each one; the public properties
            // expose only ICommand.
            _commands = [(UiCommand)CopyRight, (UiCommand)CopyLeft, (UiCommand)Move, (UiCommand)Delete, (UiCommand)Create];
            owner.StateChanged += Update;
            owner.EnabledChanged += EnabledChanged;
            Update();
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Busy while a copy runs or the panel is disabled, but never after disposal.
        /// </summary>
        public bool IsBusy => (_owner.Copying || !_owner.Enabled) && !_owner.IsDisposed;
        /// <summary>
        /// Guarded against re-entry. Pane Update can set Selected, which raises StateChanged and
        /// would call this method again; the _updating flag turns that nested call into a no-op.
        /// </summary>
        internal void Update()
        {
            if (_updating || _disposed) return;
            _updating = true;
            try
            {
                Local.Update();
                Remote.Update();
                foreach (var command in _commands) command.Refresh();
                PropertyChanged?.Invoke(this, new(nameof(IsBusy)));
            }
            finally
            {
                _updating = false;
            }
        }
        private void EnabledChanged(object? sender, EventArgs args) => Update();
        public WpfPane Local { get; }
        public WpfPane Remote { get; }
        public WpfPane[] Panes => [Local, Remote];
        public ControlValue Status { get; }
        public ICommand CopyRight { get; }
        public ICommand CopyLeft { get; }
        public ICommand Move { get; }
        public ICommand Delete { get; }
        public ICommand Create { get; }
        /// <summary>
        /// Detaches from the panel first and sets _disposed, so late StateChanged calls do nothing,
        /// then disposes the panes and status wrapper.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _owner.StateChanged -= Update;
            _owner.EnabledChanged -= EnabledChanged;
            Local.Dispose();
            Remote.Dispose();
            Status.Dispose();
        }
    }

    /// <summary>
    /// Mirrors one ListView as bindable rows. Selection is written back into the ListViewItems, so
    /// owner methods that read SelectedItems act on what the WPF view selected.
    /// </summary>
    internal sealed class WpfPane : INotifyPropertyChanged, IDisposable
    {
        private readonly FileManagerPanel _owner;
        private readonly bool _local;
        private readonly ListView _list;
        private WpfFileRow? _selected;
        /// <summary>
        /// Starts at -1 so the first Update always builds the rows.
        /// </summary>
        private long _listingVersion = -1;
        public ObservableCollection<WpfFileRow> Rows { get; } = [];
        public WpfPane(FileManagerPanel owner, bool local)
        {
            _owner = owner;
            _local = local;
            _list = local ? owner._local : owner._remote;
            // Forces the list's window handle to exist before the pane starts mirroring and
            // selecting its items.
            _ = _list.Handle;
            Path = new(local ? owner._localPath : owner._remotePath);
            // The explicit Func<Task> gives the conditional operator a common type; two bare
            // method groups would not compile there.
            Refresh = new UiCommand(local ? new Func<Task>(owner.RefreshLocalAsync) : owner.RefreshRemoteAsync, () => Enabled);
            // Marks this pane active, then lists whatever path is bound in the path box from its
            // first page.
            Navigate = new UiCommand(async () => { MarkActive(); if (local) { owner._localOffset = 0; await owner.RefreshLocalAsync(); } else { owner._remoteOffset = 0; await owner.RefreshRemoteAsync(); } },
                () => Enabled);
            Up = new UiCommand(() => owner.GoUpAsync(local), () => Enabled);
            Drives = new UiCommand(() => owner.ShowDrivesAsync(local), () => Enabled);
            Open = new UiCommand(() => owner.OpenSelectedAsync(local), () => Enabled && Selected is not null);
            // Availability copies the Enabled flag of the WinForms page buttons, which each
            // listing sets from HasPrevious and HasMore.
            Previous = new UiCommand(async () => { if (local) owner._localOffset = Math.Max(0, owner._localOffset - FileSystemSessionService.DefaultPageSize); else owner._remoteOffset = Math.Max(0, owner._remoteOffset - FileSystemSessionService.DefaultPageSize); if (local) await owner.RefreshLocalAsync(); else await owner.RefreshRemoteAsync(); }, () => Enabled && (local ? owner._localPrevious.Enabled : owner._remotePrevious.Enabled));
            Next = new UiCommand(async () => { if (local) { owner._localOffset += FileSystemSessionService.DefaultPageSize; await owner.RefreshLocalAsync(); } else { owner._remoteOffset += FileSystemSessionService.DefaultPageSize; await owner.RefreshRemoteAsync(); } }, () => Enabled && (local ? owner._localNext.Enabled : owner._remoteNext.Enabled));
            Update();
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public ControlValue Path { get; }
        public string Title => UiLanguage.Text(_local ? "fileManager.local" : "fileManager.remote");
        public string DrivesLabel => UiLanguage.Text(_local ? "fileManager.localDrives" : "fileManager.remoteDrives");
        /// <summary>
        /// The local pane works without host file access. Both panes lock during a copy or while
        /// the panel is disabled.
        /// </summary>
        public bool Enabled => !_owner.Copying && _owner.Enabled && (_local || _owner._fileCapability);
        /// <summary>
        /// The local pane is active whenever _remoteActive is false, and the remote pane only when
        /// it is true.
        /// </summary>
        public bool IsActive => _owner._remoteActive != _local;
        /// <summary>
        /// Setting a row selects exactly its ListViewItem and deselects all others; null clears the
        /// selection.
        /// </summary>
        public WpfFileRow? Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                foreach (ListViewItem item in _list.Items) item.Selected = value is not null && ReferenceEquals(item, value.Item);
                PropertyChanged?.Invoke(this, new(nameof(Selected)));
                _owner.NotifyStateChanged();
            }
        }
        /// <summary>
        /// For multi-select, the first row becomes Selected and every given row's item is selected
        /// in the ListView. CopySelectedAsync sees the whole set.
        /// </summary>
        internal void SetSelection(IEnumerable<WpfFileRow> rows)
        {
            var selected = rows.ToArray();
            _selected = selected.FirstOrDefault();
            foreach (ListViewItem item in _list.Items) item.Selected = selected.Any(row => ReferenceEquals(row.Item, item));
            PropertyChanged?.Invoke(this, new(nameof(Selected)));
            _owner.NotifyStateChanged();
        }
        public ICommand Refresh { get; }
        public ICommand Navigate { get; }
        public ICommand Up { get; }
        public ICommand Drives { get; }
        public ICommand Open { get; }
        public ICommand Previous { get; }
        public ICommand Next { get; }
        internal void MarkActive() => _owner.MarkActive(_list);
        /// <summary>
        /// Rebuilds Rows only when the listing version has changed, then re-announces every
        /// property and command state.
        /// </summary>
        internal void Update()
        {
            var version = _local ? _owner._localListingVersion : _owner._remoteListingVersion;
            if (_listingVersion != version)
            {
                _listingVersion = version;
                // The full path is remembered before the rows are replaced. It restores the
                // selection on the new page, which becomes null if that entry is gone.
                var selected = (Selected?.Item.Tag as FileSystemEntry)?.FullPath;
                Rows.Clear();
                foreach (ListViewItem item in _list.Items) Rows.Add(new(item));
                // Setting Selected also raises StateChanged. When this runs from WpfState.Update,
                // the _updating guard absorbs it.
                Selected = Rows.FirstOrDefault(x => (x.Item.Tag as FileSystemEntry)?.FullPath == selected);
            }
            PropertyChanged?.Invoke(this, new(nameof(Enabled)));
            PropertyChanged?.Invoke(this, new(nameof(IsActive)));
            PropertyChanged?.Invoke(this, new(nameof(Title)));
            PropertyChanged?.Invoke(this, new(nameof(DrivesLabel)));
            foreach (var command in new ICommand[] { Refresh, Navigate, Up, Drives, Open, Previous, Next }) ((UiCommand)command).Refresh();
        }
        /// <summary>
        /// Only Path holds something to release; the commands and rows need no cleanup.
        /// </summary>
        public void Dispose() => Path.Dispose();
    }

    /// <summary>
    /// Read-only view of one ListViewItem. Name includes the folder prefix Populate added, and the
    /// Item reference links a row back to its list entry.
    /// </summary>
    internal sealed record WpfFileRow(ListViewItem Item)
    {
        public string Name => Item.Text;
        /// <summary>
        /// Guarded for items with fewer sub-items, though Populate always adds size and date,
        /// giving three columns.
        /// </summary>
        public string Size => Item.SubItems.Count > 1 ? Item.SubItems[1].Text : "";
        public string Modified => Item.SubItems.Count > 2 ? Item.SubItems[2].Text : "";
    }
}
