/*
 * Runs the data channel of a remote session. ConnectAsync opens the socket and starts one receive
 * loop, and ReceiveAsync dispatches each incoming packet by kind. Requests from the peer
 * (listings, file operations, downloads, snapshots, ranges, host tools) are answered; responses to
 * this side's requests complete a TaskCompletionSource stored under the packet's transfer id. Each
 * outgoing request follows one pattern: register a completion under a fresh Guid, send, await it
 * with a timeout, and remove the entry in finally. Incoming files are written to a temp file and
 * SHA-256 hashed across FileStart, FileChunk and FileEnd, and are stored only after the hash
 * matches. UI actions and long handlers are counted through TryEnterHandler and ExitHandler, so
 * DisposeAsync can wait for them to drain before cleanup deletes temp files.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Desktop.Wpf;

namespace SolvoVex.Desktop;

/// <summary>
/// Owns asynchronous data-channel handling without making the WinForms startup object a network worker.
/// </summary>
internal sealed partial class DataSessionController : IAsyncDisposable
{
    /// <summary>
    /// Path placed in an empty listing response to announce that this side answers host-tools
    /// requests. HandleListResponse treats the same path arriving from the peer as the peer's
    /// announcement, not as a reply to a listing.
    /// </summary>
    private const string HostToolsCapabilityPath = "solvovex://capabilities/host-tools-v1";
    /// <summary>
    /// Cancelled only by DisposeAsync. Most tokens in this class are linked to it, so cancelling it
    /// stops sends, waits and receive work together.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IDataSessionPanel _panel;
    private readonly DataSocketClient _client;
    /// <summary>
    /// Open receives keyed by the transfer id from FileStart, kept until FileEnd or a cancel. This
    /// is a plain Dictionary with no lock: only the receive handlers and CancelFile touch it, plus
    /// cleanup, and cleanup runs only after the receiver task has ended.
    /// </summary>
    private readonly Dictionary<Guid, IncomingTransfer> _incoming = new();
    /// <summary>
    /// Downloads this side is serving, keyed by the peer's request id. Holding the cancellation
    /// source lets FileCancel or FileDownloadCancel stop the send. HandleDownloadRequestAsync
    /// refuses a new one while this is not empty.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _rawDownloads = new();
    private readonly HashSet<Guid> _rejectedQuickUploads = [];
    /// <summary>
    /// Files received with no destination directory. Their temp files stay on disk so
    /// SaveSelectedAsync can copy them, and cleanup deletes them after disposal.
    /// </summary>
    private readonly List<ReceivedFile> _completed = [];
    /// <summary>
    /// Completed once disposal has begun and the handler count is zero. This happens in
    /// DisposeAsync when no handler is running, or otherwise in the last ExitHandler call.
    /// </summary>
    private readonly TaskCompletionSource _handlersDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _managerTransfer, _legacyDownload, _connectCommit, _receiver and _subscribed against
    /// the UI thread, the receive loop and DisposeAsync running at once.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Each pending map holds the completion its sender awaits, keyed by request id. The matching
    /// response handler looks up packet.TransferId and calls TrySetResult, so a response with an
    /// unknown or already removed id is dropped silently.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileSystemListResponse>> _pendingLists = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileSystemOperationResult>> _pendingOperations = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<HostInformationResponse>> _pendingHostInformation = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<SolvoVexNetworkSearchResult>> _pendingNetworkSearches = new();
    /// <summary>
    /// For each transfer id, the metadata of the last stored part of a multi-part archive series.
    /// StartFileAsync checks the next part against it. Failures and cancels remove the entry and
    /// clean up the partial batch.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileTransferMetadata> _incompleteArchiveBatches = new();
    private readonly FileRangeSnapshotSession _fileSnapshots = new(null);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileSnapshotResponse>> _pendingSnapshots = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<FileRangeResponse>> _pendingRanges = new();
    /// <summary>
    /// Single-permit gate for downloads. Callers wait with a zero timeout, so a second download
    /// fails at once instead of queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    /// <summary>
    /// The single file-manager transfer, linked to _lifetime so disposal also cancels it.
    /// BeginManagerTransfer sets it and EndManagerTransfer clears it.
    /// </summary>
    private CancellationTokenSource _managerTransfer;
    private LegacyDownload _legacyDownload; // guarded by _stateGate
    private Task _receiver, _cleanup;
    private TaskCompletionSource _connectCommit; // completes after the coherent UI snapshot has been restored
    /// <summary>
    /// All four are 0/1 flags read with Volatile.Read. _disposed is switched once through
    /// Interlocked.Exchange. The two Supported flags are switched on by peer announcements or
    /// responses and are never switched back.
    /// </summary>
    private int _activeHandlers, _disposed, _remoteSelectionSupported, _remoteHostToolsSupported;
    private bool _subscribed;
    private RemoteCapability _capabilities;
    private string _receivedClipboard;
    private readonly Action<string, long> _ensureFreeSpace;
    private readonly string _downloadCheckpointDirectory;
    /// <summary>
    /// Digest set by SetTrustedDownloadPeer. DownloadFileAsync tries a resumable range download
    /// only while this is non-null.
    /// </summary>
    private string _trustedDownloadScope;
    private int _remoteRangesSupported;
    private readonly bool _serveHostTools;
    /// <summary>
    /// Throws while another file-manager transfer is active, so a cancel from the UI always reaches
    /// exactly one transfer. The caller owns the returned source: it must pass it to
    /// EndManagerTransfer and then dispose it.
    /// </summary>
    private CancellationTokenSource BeginManagerTransfer()
    {
        lock (_stateGate)
        {
            if (_managerTransfer is not null)
                throw new IOException("A transfer is already active.");
            return _managerTransfer = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        }
    }

    /// <summary>
    /// Clears the slot only if it still holds this source, so a late call from an older transfer
    /// cannot clear a newer one.
    /// </summary>
    private void EndManagerTransfer(CancellationTokenSource source)
    {
        lock (_stateGate)
            if (ReferenceEquals(_managerTransfer, source))
                _managerTransfer = null;
    }

    private void CancelManagerTransfer()
    {
        lock (_stateGate)
        {
            // Cancelling under the lock keeps the source from being swapped out meanwhile. An
            // already disposed source is ignored rather than failing the UI's cancel request.
            try { _managerTransfer?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Reports which of the given names already exist in the remote directory, matching names
    /// case-insensitively. It requests pages until every name has been found or the listing ends.
    /// Example: for names a.txt and b.txt, if the first page holds a.txt and HasMore is true, the
    /// next request starts at that page's entry count; finding b.txt there returns both entries.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, FileSystemEntry>> RemoteConflictsAsync(string directory, IReadOnlyCollection<string> names, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, ct);
        ct = linked.Token;
        var wanted = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var matches = new Dictionary<string, FileSystemEntry>(StringComparer.OrdinalIgnoreCase);
        int offset = 0;
        // The offset cap bounds the loop. Once 250,000 entries have been listed without every name
        // being found and the listing still has more, this ends in the IOException below.
        while (offset < 250_000)
        {
            var id = Guid.NewGuid();
            var completion = new TaskCompletionSource<FileSystemListResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A fresh Guid should never already be pending, so a failed TryAdd is treated as a
            // broken state, not retried.
            if (!_pendingLists.TryAdd(id, completion)) { throw new InvalidOperationException(); }
            try
            {
                await _client.SendJsonAsync(DataMessageKind.FileSystemListRequest, id, new FileSystemListRequest(directory, offset, FileSystemSessionService.DefaultPageSize), ct).ConfigureAwait(false);
                var page = await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                if (page.Error is not null) { throw new IOException(page.Error); }
                // Rejects a page that answers a different directory. Paths are compared
                // case-insensitively after trailing separators are trimmed, so "C:\a\" and "c:\A"
                // match.
                if (!string.Equals(directory.TrimEnd('\\', '/'), page.Path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Directory response differs from its request.");
                foreach (var entry in page.Entries)
                    if (wanted.Contains(entry.Name)) { matches.TryAdd(entry.Name, entry); }
                if (!page.HasMore || matches.Count == wanted.Count) { return matches; }
                // An empty page that still claims HasMore would leave the offset unchanged and
                // request the same page forever.
                if (page.Entries.Count == 0) { throw new IOException("Directory page did not advance."); }
                offset += page.Entries.Count;
            }
            finally { _pendingLists.TryRemove(id, out _); }
        }
        throw new IOException("Directory is too large to verify the target safely.");
    }

    /// <summary>
    /// Moves two or more items, up to FileSelection.MaxItems, as one archive in either direction.
    /// It returns false without throwing when quick support is on, the capability or the peer's
    /// selection support is missing, the count is out of range, or disposal has begun. It also
    /// returns false when the selection is too large to describe, so the caller can fall back.
    /// Failures reported by the peer are thrown as IOException.
    /// </summary>
    internal async Task<bool> TransferSelectionAsync(string[] paths, string directory, bool upload)
    {
        if (QuickSupportRuntime.Enabled ||
            !_capabilities.HasFlag(RemoteCapability.FileTransfer) ||
            Volatile.Read(ref _remoteSelectionSupported) == 0 ||
            paths.Length is < 2 or > FileSelection.MaxItems ||
            !TryEnterHandler()) { return false; }
        try
        {
            // Validates the leaf names before any request is sent, so a bad name throws here
            // rather than on the peer.
            FileSystemSessionService.ValidateSelectionNames(paths.Select(Path.GetFileName).ToArray()!);
            using var cancel = BeginManagerTransfer();
            try
            {
                // A download sends a FileDownloadRequest carrying the paths and waits for the
                // FileStart bound to that request. The Cancel policy is the only one the serving
                // side's HandleDownloadRequestAsync accepts for selections.
                if (!upload)
                {
                    _fileManager?.SetStatus(UiLanguage.Text("data.downloadRequesting"));
                    if (!await _downloadGate.WaitAsync(0, cancel.Token).ConfigureAwait(false))
                        throw new IOException("A download is already active.");
                    try { return await RequestDownloadAsync("", directory, FileConflictPolicy.Cancel, cancel.Token, paths).ConfigureAwait(false); }
                    finally { _downloadGate.Release(); }
                }
                // In an upload, the peer reports the stored result under the same id as the
                // stream, and HandleOperationResult completes this entry.
                var id = Guid.NewGuid();
                var completion = new TaskCompletionSource<FileSystemOperationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_pendingOperations.TryAdd(id, completion)) { throw new InvalidOperationException(); }
                try
                {
                    _fileManager?.SetStatus(UiLanguage.Text("data.uploadPreparing"));
                    if (!await SendSelectionAsync(paths, directory, id, cancel.Token).ConfigureAwait(false))
                        return false;
                    // The two-minute wait starts only after the whole archive has been sent, so it
                    // covers only the peer's verification and storing.
                    var result = await completion.Task.WaitAsync(TimeSpan.FromMinutes(2), cancel.Token).ConfigureAwait(false);
                    if (!result.Success) { throw new IOException(result.Error); }
                    return true;
                }
                finally { _pendingOperations.TryRemove(id, out _); }
            }
            finally { EndManagerTransfer(cancel); }
        }
        finally { ExitHandler(); }
    }

    /// <summary>
    /// Builds the archive on the thread pool, then streams it with metadata that lists the
    /// selection's leaf names. It returns false when preparation gives null or the serialized
    /// metadata exceeds 32768 bytes; callers turn that into a too-large report. The using
    /// declaration disposes the prepared archive after the send.
    /// </summary>
    private async Task<bool> SendSelectionAsync(string[] paths, string directory, Guid id, CancellationToken ct)
    {
        using PreparedTransfer? archive = await Task.Run(() => TransferArchivePreparer.PrepareSelectionAsync(paths, ct), ct).ConfigureAwait(false);
        if (archive is null) { return false; }
        await using var stream = File.OpenRead(archive.PayloadPath);
        var names = paths.Select(Path.GetFileName).ToArray()!;
        var metadata = new FileTransferMetadata(archive.DisplayName, stream.Length, directory, IsArchive: true, archive.RootName, archive.OriginalLength, SelectionNames: names);
        if (JsonSerializer.SerializeToUtf8Bytes(metadata).Length > 32768) { return false; }
        await _client.SendStreamAsync(stream, metadata, id,
            (sent, total) => _fileManager?.SetStatus(UiLanguage.Text("data.uploadPercent", sent * 100 / total)), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs on the thread pool for a selection download the peer requested.
    /// HandleDownloadRequestAsync has already entered the handler count and registered cancel, and
    /// this method releases both in finally. Every failure becomes a failed
    /// FileSystemOperationResult under the request id. FileSelection.TooLarge is the exact text
    /// that the requester's RequestDownloadAsync turns into a false return.
    /// </summary>
    private async Task ServeSelectionAsync(FileDownloadRequest request, Guid id, CancellationTokenSource cancel)
    {
        try
        {
            if (await SendSelectionAsync(request.SelectionPaths!, request.DestinationDirectory!, id, cancel.Token).ConfigureAwait(false))
                return;
            await SendSelectionErrorAsync(id, FileSelection.TooLarge).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { await SendSelectionErrorAsync(id, "Transfer cancelled.").ConfigureAwait(false); }
        catch (Exception ex) { ClientDiagnostics.Exception("file_selection", "download_failed", ex); await SendSelectionErrorAsync(id, "Selection could not be prepared or sent.").ConfigureAwait(false); }
        finally { _rawDownloads.TryRemove(id, out _); cancel.Dispose(); ExitHandler(); }
    }

    /// <summary>
    /// Send errors are only logged: every caller is already on an error path, and a throw here
    /// would replace the original outcome.
    /// </summary>
    private async Task SendSelectionErrorAsync(Guid id, string error)
    {
        try { await _client.SendJsonAsync(DataMessageKind.FileSystemOperationResult, id, new FileSystemOperationResult(false, error), _lifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) { ClientDiagnostics.Exception("file_selection", "result_failed", ex); }
    }

    /// <summary>
    /// Always returns null because the full-transfer path does not report where the file was
    /// stored; only the resumable path in DownloadFileAsync returns a path. Failures still surface
    /// as exceptions from RequestDownloadAsync.
    /// </summary>
    private async Task<string?> DownloadLegacyAsync(string source, string directory, FileConflictPolicy policy, CancellationToken ct)
    {
        await RequestDownloadAsync(source, directory, policy, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Registers one LegacyDownload in the shared slot, asks the peer to send, and waits for
    /// CompleteLegacyDownload. That can come from the stored FileEnd, a failed result or a cancel.
    /// Only one may be pending, and a leftover one makes this throw. For selections it returns
    /// false when the request is too large or the peer answers FileSelection.TooLarge; every other
    /// failure throws IOException.
    /// </summary>
    private async Task<bool> RequestDownloadAsync(string source, string directory, FileConflictPolicy policy, CancellationToken ct, string[]? selection = null)
    {
        var request = new FileDownloadRequest(source, directory, DeleteSourceAfterTransfer: false, policy, RawFile: false, selection);
        // Uses the same 32768-byte cap as SendSelectionAsync, so a selection too large to describe
        // gets the same false return in both directions.
        if (selection is not null && JsonSerializer.SerializeToUtf8Bytes(request).Length > 32768)
            return false;
        var pending = new LegacyDownload(source, directory, ct, selection is null ? null : [.. selection.Select(Path.GetFileName)!]);
        lock (_stateGate)
        {
            if (_legacyDownload is not null) { throw new IOException("The previous download is still finishing."); }
            _legacyDownload = pending;
        }
        bool sent = false;
        try
        {
            // Sent under pending.Request rather than a fresh id. The peer's failure results and a
            // selection's FileStart come back under this id, and CompleteLegacyDownload and
            // BindLegacyDownload match on it.
            await _client.SendJsonAsync(DataMessageKind.FileDownloadRequest, pending.Request, request, ct).ConfigureAwait(false);
            sent = true;
            var result = await pending.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
            if (selection is not null && !result.Success && result.Error == FileSelection.TooLarge) { return false; }
            if (!result.Success) { throw new IOException(result.Error); }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // ct is already cancelled here, so the cancel notice to the peer gets its own
            // two-second budget. A failed notice is only logged, and the original cancellation is
            // rethrown.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _client.SendPacketAsync(DataMessageKind.FileDownloadCancel, pending.Request, [], budget.Token).ConfigureAwait(false); }
            catch (Exception ex) { ClientDiagnostics.Exception("file_batch", "cancel_send_failed", ex); }
            throw;
        }
        finally
        {
            // The slot is freed here only if nothing was sent or the result already arrived. A
            // download cancelled after sending stays registered until CompleteLegacyDownload
            // clears it, and until then a new RequestDownloadAsync throws.
            lock (_stateGate)
                if ((!sent || pending.Completion.Task.IsCompleted) && ReferenceEquals(_legacyDownload, pending)) { _legacyDownload = null; }
        }
    }

    /// <summary>
    /// Ties an incoming FileStart to the pending download. A selection download must arrive under
    /// the request id itself and name exactly the requested files in the requested directory;
    /// otherwise it is rejected. A single-item download binds the first transfer whose file name
    /// (or archive root name) and directory match. Once bound, other transfer ids are ignored.
    /// </summary>
    private void BindLegacyDownload(Guid transfer, FileTransferMetadata metadata)
    {
        lock (_stateGate)
        {
            var pending = _legacyDownload;
            // With no pending download, or for a transfer without a destination (a plain file
            // shown in the panel), nothing is bound.
            if (pending is null || string.IsNullOrWhiteSpace(metadata.DestinationDirectory)) { return; }
            if (pending.Selection is not null)
            {
                // A selection binds only to a FileStart under its own request id. Other transfers
                // pass through unbound and without error.
                if (transfer != pending.Request) { return; }
                if (metadata.SelectionNames is null
                    || !pending.Selection.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(metadata.SelectionNames)
                    || !string.Equals(Path.GetFullPath(metadata.DestinationDirectory).TrimEnd('\\', '/'), pending.Directory, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Selection download differs from its request.");
                pending.Transfer = transfer;
                return;
            }
            if (pending.Transfer is not null && pending.Transfer != transfer) { return; }
            // For an archived folder the compared name is RootName. That matches Name, which
            // LegacyDownload takes from a source such as "C:\data\reports\" as "reports". An
            // archive with no RootName compares "" and never binds to a named source.
            string expected = metadata.IsArchive ? metadata.RootName ?? "" : metadata.FileName;
            if (string.Equals(expected, pending.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFullPath(metadata.DestinationDirectory).TrimEnd('\\', '/'), pending.Directory, StringComparison.OrdinalIgnoreCase))
                pending.Transfer = transfer;
        }
    }

    /// <summary>
    /// A stored file bound to the pending download uses that download's token, so a cancel from the
    /// file manager aborts StoreReceived. Every other transfer uses the session lifetime.
    /// </summary>
    private CancellationToken ReceiveCancellation(Guid transfer)
    {
        lock (_stateGate)
            return _legacyDownload is { Transfer: var bound } && bound == transfer ? _legacyDownload.Token : _lifetime.Token;
    }

    /// <summary>
    /// Accepts the request id as well as the bound transfer id, because failures the serving side
    /// sends before any FileStart (SendSelectionErrorAsync) arrive under the request id. The slot
    /// is freed once the result is set.
    /// </summary>
    private void CompleteLegacyDownload(Guid transfer, FileSystemOperationResult result)
    {
        lock (_stateGate)
        {
            var pending = _legacyDownload;
            if (pending is null || (pending.Transfer != transfer && pending.Request != transfer)) { return; }
            pending.Completion.TrySetResult(result);
            _legacyDownload = null;
        }
    }

    internal bool RemoteFileRangesSupported => Volatile.Read(ref _remoteRangesSupported) != 0;
    /// <summary>
    /// Allowed only before ConnectAsync, since _connectCommit is set from then on. The fingerprint
    /// must be exactly 64 characters of 0-9 or uppercase A-F, and the broker must be an absolute
    /// https URI without user info. The scope digests the broker's scheme, host and explicit port
    /// (path and query are dropped), then a newline, then the fingerprint.
    /// </summary>
    internal void SetTrustedDownloadPeer(string broker, string fingerprint)
    {
        if (_connectCommit is not null || fingerprint.Length != 64 || !fingerprint.All(static c =>
                c is >= '0' and <= '9' or >= 'A' and <= 'F') || !Uri.TryCreate(broker, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.UserInfo.Length != 0)
            throw new InvalidDataException("Trusted download identity is invalid.");
        _trustedDownloadScope = ResumableFileDownload.Digest(uri.GetLeftPart(UriPartial.Authority) + "\n" + fingerprint);
    }

    /// <summary>
    /// Raised at most once per controller: only the first host-tools announcement from the peer
    /// switches the flag from 0 to 1.
    /// </summary>
    public event Action? RemoteHostToolsAvailable;
    public bool RemoteHostToolsSupported => Volatile.Read(ref _remoteHostToolsSupported) != 0;
    public ClipboardFileSession ClipboardFiles { get; }
    internal Func<bool>? PresentationReady { get; set; }
    /// <summary>
    /// With no callback set, presentation counts as ready.
    /// </summary>
    private bool IsPresentationReady => PresentationReady?.Invoke() ?? true;
    /// <summary>
    /// Clipboard text is allowed only while presentation is ready, the controller is not disposed
    /// and the connected capabilities include Clipboard. Before ConnectAsync, _capabilities holds
    /// its default value.
    /// </summary>
    public bool ClipboardAllowed => IsPresentationReady && Volatile.Read(ref _disposed) == 0
        && _capabilities.HasFlag(RemoteCapability.Clipboard);

    public DataSessionController(SessionToolsPanel panel, bool allowUntrustedLanCertificate, Func<SessionMediaCommand, Task>? sessionMediaCommandReceived = null, Func<string, Task>? clipboardTextReceived = null, bool serveHostTools = false)
        : this(panel, null, allowUntrustedLanCertificate, sessionMediaCommandReceived, clipboardTextReceived, serveHostTools)
    {
    }

    public DataSessionController(
        SessionToolsPanel panel,
        FileManagerPanel? fileManager,
        bool allowUntrustedLanCertificate,
        Func<SessionMediaCommand, Task>? sessionMediaCommandReceived = null,
        Func<string, Task>? clipboardTextReceived = null,
        bool serveHostTools = false)
        : this(new WinFormsDataSessionPanel(panel), new DataSocketClient(allowUntrustedLanCertificate), fileManager, sessionMediaCommandReceived, clipboardTextReceived, serveHostTools)
    {
    }

    internal DataSessionController(
        SessionToolsPanel panel,
        FileManagerPanel? fileManager,
        DataSocketClient client,
        Func<SessionMediaCommand, Task>? sessionMediaCommandReceived = null,
        Func<string, Task>? clipboardTextReceived = null,
        bool serveHostTools = false)
        : this(new WinFormsDataSessionPanel(panel), client, fileManager, sessionMediaCommandReceived, clipboardTextReceived, serveHostTools)
    {
    }

    /// <summary>
    /// Main constructor; the public and internal overloads wrap a SessionToolsPanel and either
    /// build a DataSocketClient or pass one in. Host tools are never served in quick-support mode.
    /// transferSpaceCheck defaults to FileSystemSessionService.EnsureFreeSpace; StartFileAsync
    /// calls it with a directory and a byte count before creating the temp file.
    /// </summary>
    internal DataSessionController(
        IDataSessionPanel panel,
        DataSocketClient client,
        FileManagerPanel? fileManager = null,
        Func<SessionMediaCommand, Task>? onMediaCommand = null,
        Func<string, Task>? onClipboardText = null,
        bool serveHostTools = false,
        Action<string, long>? transferSpaceCheck = null,
        string? downloadCheckpointDirectory = null)
    {
        _panel = panel;
        _client = client;
        _fileManager = fileManager;
        _sessionMediaCommandReceived = onMediaCommand;
        _clipboardTextReceived = onClipboardText;
        _serveHostTools = serveHostTools && !QuickSupportRuntime.Enabled;
        _ensureFreeSpace = transferSpaceCheck ?? FileSystemSessionService.EnsureFreeSpace;
        _downloadCheckpointDirectory = downloadCheckpointDirectory;
        // Clipboard file replies go out through this gate. Throwing OperationCanceledException
        // refuses a send while presentation is not ready, the capability is missing or disposal
        // has begun; ReceiveAsync swallows that while the session is still alive. A revoke carries
        // an empty payload, and the other kinds serialize value as JSON.
        ClipboardFiles = new ClipboardFileSession(async (kind, id, value, token) =>
        {
            if (!IsPresentationReady || !_capabilities.HasFlag(RemoteCapability.ClipboardFileTransfer) ||
                Volatile.Read(ref _disposed) != 0)
                throw new OperationCanceledException();
            if (kind == DataMessageKind.ClipboardFileRevoke)
                await _client.SendPacketAsync(kind, id, Array.Empty<byte>(), token).ConfigureAwait(false);
            else
                await _client.SendJsonAsync(kind, id, value, token).ConfigureAwait(false);
        });
    }

    private readonly Func<SessionMediaCommand, Task>? _sessionMediaCommandReceived;
    private readonly Func<string, Task>? _clipboardTextReceived;
    private readonly FileManagerPanel? _fileManager;

    /// <summary>
    /// Connects the socket, then claims the single connection slot under the lock. It applies the
    /// capabilities to both panels, subscribes the UI events, starts the receive loop and announces
    /// capabilities to the peer. commit is completed on every path, so the cleanup that
    /// DisposeAsync schedules never waits on a half-finished connect. A failure before the receiver
    /// starts rolls back the subscriptions and the panel. A failure afterwards, such as a failed
    /// announcement, leaves the session running and is thrown to the caller.
    /// </summary>
    public async Task ConnectAsync(Uri endpoint, LeaseCredentials lease, RemoteCapability capabilities, CancellationToken ct)
    {
        var sessionToken = _lifetime.Token;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, sessionToken);
        await _client.ConnectAsync(endpoint, lease, linked.Token).ConfigureAwait(false);
        TaskCompletionSource commit;
        lock (_stateGate)
        {
            // Disposal may have run while the socket was connecting. It is checked under the same
            // lock that DisposeAsync uses to read _connectCommit.
            if (Volatile.Read(ref _disposed) != 0) { throw new OperationCanceledException(sessionToken); }
            if (_connectCommit is not null) { throw new InvalidOperationException("Data session is already connected."); }
            commit = _connectCommit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        bool panelTouched = false, handlersAdded = false, committed = false;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            _capabilities = capabilities;
            _panel.SetCapabilities(capabilities);
            _fileManager?.SetCapabilities(capabilities);
            panelTouched = true;
            // The flag is set before SubscribePanel, so a subscription that fails partway is still
            // undone by UnsubscribePanel in the rollback.
            handlersAdded = true;
            SubscribePanel();
            lock (_stateGate)
            {
                // Rechecked under the lock, so DisposeAsync either sees _subscribed false with no
                // receiver yet, or sees both the receiver and _subscribed set.
                linked.Token.ThrowIfCancellationRequested();
                if (Volatile.Read(ref _disposed) != 0) { throw new OperationCanceledException(sessionToken); }

                // No await is allowed between this point and _subscribed=true.
                _receiver = Task.Run(() => _client.ReceiveAsync(ReceiveAsync, _lifetime.Token));
                _subscribed = true;
                committed = true;
            }

            // Each announcement is an empty listing response under a fresh id whose Path is a
            // capability marker. The peer's HandleListResponse recognizes the marker and sets its
            // flag instead of looking for a pending listing.
            if (capabilities.HasFlag(RemoteCapability.ClipboardFileTransfer))
                await _client.SendJsonAsync(DataMessageKind.FileSystemListResponse, Guid.NewGuid(), new FileSystemListResponse(ClipboardFileOffer.CapabilityPath, [], null, 0, false, false, false), linked.Token).ConfigureAwait(false);

            if (capabilities.HasFlag(RemoteCapability.FileTransfer))
                await _client.SendJsonAsync(DataMessageKind.FileSystemListResponse, Guid.NewGuid(), new FileSystemListResponse(FileRanges.CapabilityPath, [], null, 0, false, false, false), linked.Token).ConfigureAwait(false);
            if (_serveHostTools && capabilities.HasFlag(RemoteCapability.FileTransfer))
                await _client.SendJsonAsync(DataMessageKind.FileSystemListResponse, Guid.NewGuid(), new FileSystemListResponse(HostToolsCapabilityPath, [], null, 0, false, false, false), linked.Token).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                if (!committed)
                {
                    if (handlersAdded) { try { UnsubscribePanel(); } catch { } }
                    if (panelTouched) { try { _panel.ResetPanel(); } catch { } }
                }
            }
            finally { commit.TrySetResult(); }
        }
    }

    /// <summary>
    /// Waits for the receive loop to end. It returns at once before ConnectAsync has started a
    /// receiver. Cancellation, whether from ct or from the loop, is swallowed, so callers cannot
    /// tell the two apart; any other fault of the receiver is thrown.
    /// </summary>
    public async Task WaitAsync(CancellationToken ct)
    {
        Task? receiver;
        lock (_stateGate)
        {
            receiver = _receiver;
        }

        if (receiver is null)
        {
            return;
        }

        try
        {
            await receiver.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Sends an empty string when the local clipboard has no text. Errors are shown only while not
    /// disposed, because disposal resets the panel.
    /// </summary>
    private async Task SendClipboardAsync()
    {
        if (!TryEnterHandler()) { return; }
        try
        {
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            await _client.SendClipboardAsync(text, _lifetime.Token).ConfigureAwait(false);
            _panel.SetStatus(UiLanguage.Text("data.clipboardSent"));
        }
        catch (Exception ex)
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                _panel.SetStatus(UiLanguage.Text("data.clipboardError", ex.Message));
            }
        }
        finally
        {
            ExitHandler();
        }
    }

    /// <summary>
    /// Puts the last received text on the local clipboard; an empty or missing text only shows a
    /// hint. The body completes synchronously, and the awaited completed task only keeps the
    /// handler's async shape.
    /// </summary>
    private async Task ApplyClipboardAsync()
    {
        if (!TryEnterHandler()) { return; }
        try
        {
            if (string.IsNullOrEmpty(_receivedClipboard))
            {
                _panel.SetStatus(UiLanguage.Text("data.noReceivedText"));
                return;
            }

            try
            {
                Clipboard.SetText(_receivedClipboard);
                _panel.SetStatus(UiLanguage.Text("data.clipboardApplied"));
            }
            catch (Exception ex)
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    _panel.SetStatus(UiLanguage.Text("data.clipboardError", ex.Message));
                }
            }
            await Task.CompletedTask.ConfigureAwait(false);
        }
        finally
        {
            ExitHandler();
        }
    }

    /// <summary>
    /// Lets the user pick a single file and streams it with percent progress. Cancelling the dialog
    /// ends quietly. Errors appear as status text only while not disposed.
    /// </summary>
    private async Task SendFileAsync()
    {
        if (!TryEnterHandler()) { return; }
        try
        {
            using var dialog = new OpenFileDialog { Title = UiLanguage.Text("data.sendFileTitle"), CheckFileExists = true, Multiselect = false };
            if (dialog.ShowDialog(DialogWindows.NativeOwner(_panel.DialogOwner)) != DialogResult.OK)
            {
                return;
            }

            _panel.SetStatus(UiLanguage.Text("data.filePreparing"));
            await WindowsFileTransfer.SendFileAsync(_client, dialog.FileName, (sent, total) => _panel.SetStatus(UiLanguage.Text("data.sendingPercent", sent * 100 / total)), _lifetime.Token).ConfigureAwait(false);
            _panel.SetStatus(UiLanguage.Text("data.fileSent"));
        }
        catch (Exception ex)
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                _panel.SetStatus(UiLanguage.Text("data.fileError", ex.Message));
            }
        }
        finally
        {
            ExitHandler();
        }
    }

    /// <summary>
    /// Media commands travel as clipboard text encoded by SessionMediaCommandCodec, and unlike
    /// clipboard text they are not gated by ClipboardAllowed. The peer's ReceiveAsync decodes them
    /// first, so they never reach its clipboard. A default ct means the session lifetime.
    /// </summary>
    public Task SendSessionMediaCommandAsync(SessionMediaCommand command, CancellationToken ct = default)
        => _client.SendClipboardAsync(SessionMediaCommandCodec.Encode(command), ct == default ? _lifetime.Token : ct);
    /// <summary>
    /// Does nothing, without error, when the clipboard is not allowed.
    /// </summary>
    public Task SendClipboardTextAsync(string text, CancellationToken ct = default)
    {
        if (!ClipboardAllowed) { return Task.CompletedTask; }
        return _client.SendClipboardAsync(text, ct == default ? _lifetime.Token : ct);
    }

    /// <summary>
    /// Sends a contract-1 request and waits up to 20 seconds. A reply whose Information is null,
    /// which is how the peer answers a failed collection or an unknown contract, becomes an
    /// InvalidOperationException.
    /// </summary>
    public async Task<HostSystemInformation> RequestHostInformationAsync(CancellationToken ct = default)
    {
        if (!RemoteHostToolsSupported) { throw new NotSupportedException(UiLanguage.Text("hostTools.notSupported")); }
        var requestId = Guid.NewGuid();
        var completion = new TaskCompletionSource<HostInformationResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingHostInformation.TryAdd(requestId, completion)) { throw new InvalidOperationException("Host information request could not be created."); }
        try
        {
            var token = ct == default ? _lifetime.Token : ct;
            await _client.SendJsonAsync(DataMessageKind.HostInformationRequest, requestId, new HostToolsRequest(1), token).ConfigureAwait(false);
            var response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
            return response.Information ?? throw new InvalidOperationException(UiLanguage.Text("hostTools.requestFailed"));
        }
        finally { _pendingHostInformation.TryRemove(requestId, out _); }
    }

    /// <summary>
    /// Waits up to 45 seconds. Any Error in the reply, whatever its text, becomes the same
    /// localized failure.
    /// </summary>
    public async Task<SolvoVexNetworkSearchResult> SearchSolvoVexNetworkAsync(CancellationToken ct = default)
    {
        if (!RemoteHostToolsSupported) { throw new NotSupportedException(UiLanguage.Text("hostTools.notSupported")); }
        var requestId = Guid.NewGuid();
        var completion = new TaskCompletionSource<SolvoVexNetworkSearchResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingNetworkSearches.TryAdd(requestId, completion)) { throw new InvalidOperationException("Network search request could not be created."); }
        try
        {
            var token = ct == default ? _lifetime.Token : ct;
            await _client.SendJsonAsync(DataMessageKind.SolvoVexNetworkSearchRequest, requestId, new HostToolsRequest(1), token).ConfigureAwait(false);
            var response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(45), token).ConfigureAwait(false);
            if (response.Error is not null) { throw new InvalidOperationException(UiLanguage.Text("hostTools.searchFailed")); }
            return response;
        }
        finally { _pendingNetworkSearches.TryRemove(requestId, out _); }
    }

    /// <summary>
    /// Fills the file manager's remote pane. Every failure, including the 15-second timeout and
    /// disposal, becomes a status message instead of an exception.
    /// </summary>
    private async Task ListRemoteAsync(string path, int offset, int pageSize)
    {
        var requestId = Guid.NewGuid();
        var completion = new TaskCompletionSource<FileSystemListResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingLists.TryAdd(requestId, completion)) { throw new InvalidOperationException("Dateimanager-Anfrage konnte nicht erstellt werden."); }
        try
        {
            await _client.SendJsonAsync(DataMessageKind.FileSystemListRequest, requestId, new FileSystemListRequest(path, offset, pageSize), _lifetime.Token).ConfigureAwait(false);
            var response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), _lifetime.Token).ConfigureAwait(false);
            _fileManager?.SetRemoteListing(response);
        }
        catch (Exception ex)
        {
            _fileManager?.SetStatus(UiLanguage.Text("data.remoteListFailed", ex.Message));
        }
        finally
        {
            _pendingLists.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Streams one file with its conflict policy under a fresh id, then waits up to two minutes for
    /// the peer's stored result, which HandleOperationResult delivers. A timeout gets its own
    /// status text. Both error paths set a status and rethrow, and the transfer slot is freed in
    /// finally before the using block disposes the source.
    /// </summary>
    internal async Task UploadAsync(string sourcePath, string remoteDirectory, FileConflictPolicy conflictPolicy)
    {
        using (var transferCancellation = BeginManagerTransfer())
        {
            var transferId = Guid.NewGuid();
            var completion = new TaskCompletionSource<FileSystemOperationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_pendingOperations.TryAdd(transferId, completion))
            {
                throw new InvalidOperationException("Dateitransfer konnte nicht erstellt werden.");
            }

            try
            {
                _fileManager?.SetStatus(UiLanguage.Text("data.uploadPreparing"));
                await WindowsFileTransfer.SendFileAsync(_client, sourcePath, remoteDirectory, transferId, conflictPolicy, (sent, total) => _fileManager?.SetStatus(UiLanguage.Text("data.uploadPercent", sent * 100 / total)), transferCancellation.Token).ConfigureAwait(false);
                _fileManager?.SetStatus(UiLanguage.Text("data.uploadWaiting"));
                var result = await completion.Task.WaitAsync(TimeSpan.FromMinutes(2), transferCancellation.Token).ConfigureAwait(false);
                _fileManager?.SetStatus(result.Success ? UiLanguage.Text("data.uploadComplete") : UiLanguage.Text("data.hostError", result.Error));
                if (!result.Success)
                {
                    throw new IOException(result.Error);
                }
            }
            catch (TimeoutException)
            {
                _fileManager?.SetStatus(UiLanguage.Text("data.uploadLegacyTimeout"));
                throw;
            }
            catch (Exception ex)
            {
                _fileManager?.SetStatus(UiLanguage.Text("data.transferFailed", ex.Message));
                throw;
            }
            finally
            {
                _pendingOperations.TryRemove(transferId, out _);
                EndManagerTransfer(transferCancellation);
            }
        }
    }

    /// <summary>
    /// Runs DownloadFileAsync inside a manager transfer, so the file manager's cancel button
    /// reaches it. A failure is shown as status and rethrown.
    /// </summary>
    private async Task DownloadAsync(string remotePath, string localDirectory, FileConflictPolicy conflictPolicy)
    {
        using var transferCancellation = BeginManagerTransfer();
        try
        {
            await DownloadFileAsync(remotePath, localDirectory, conflictPolicy, transferCancellation.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _fileManager?.SetStatus(UiLanguage.Text("data.downloadFailed", ex.Message));
            throw;
        }
        finally { EndManagerTransfer(transferCancellation); }
    }

    /// <summary>
    /// Chooses between a resumable range download and a full transfer. It throws
    /// OperationCanceledException when file transfer is off or disposal has begun. The resumable
    /// path needs the peer's range announcement and a trusted scope. Snapshot errors for a folder,
    /// a too-large or an empty source, and an error-free length of 0 or above
    /// FileRanges.MaximumFileBytes all fall back to the full transfer; other snapshot errors go to
    /// the engine. Example: a folder answers "snapshot_not_file" and is sent in full.
    /// </summary>
    internal async Task<string?> DownloadFileAsync(string remotePath, string localDirectory, FileConflictPolicy policy, CancellationToken ct)
    {
        if (!_capabilities.HasFlag(RemoteCapability.FileTransfer) || !TryEnterHandler()) { throw new OperationCanceledException(); }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        bool entered = false;
        try
        {
            entered = await _downloadGate.WaitAsync(0, linked.Token).ConfigureAwait(false);
            if (!entered) { throw new IOException("A download is already active."); }
            _fileManager?.SetStatus(UiLanguage.Text("data.downloadRequesting"));
            if (RemoteFileRangesSupported && _trustedDownloadScope is not null)
            {
                var snapshot = await RequestSnapshotAsync(remotePath, linked.Token).ConfigureAwait(false);
                // Example: a 10 MiB file answers with no error and length 10485760, so
                // fullTransfer stays false and the range engine takes over.
                bool fullTransfer = snapshot.Error is "snapshot_not_file" or "snapshot_too_large" or "snapshot_empty"
                    || snapshot.Error is null && (snapshot.Length is 0 or > FileRanges.MaximumFileBytes);
                if (!fullTransfer)
                {
                    // Checkpoints go to the configured directory or, by default, to
                    // "download-checkpoints" under the local profile directory.
                    var engine = new ResumableFileDownload(_downloadCheckpointDirectory ?? Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "download-checkpoints"), _ensureFreeSpace, null);
                    var result = await engine.DownloadAsync(_trustedDownloadScope,
                        remotePath, localDirectory, policy, snapshot, RequestRangeAsync,
                        (received, total) =>
                        {
                            // The text is German when the UI language code is "de". Example: 3 of
                            // 12 MiB received shows 25%.
                            var text = UiLanguage.CurrentCode == "de" ? $"Download: {received * 100 / total}% · geprüft und wiederaufnehmbar" : $"Download: {received * 100 / total}% · verified and resumable";
                            _fileManager?.SetStatus(text);
                            _panel.SetStatus(text);
                        }, linked.Token, token => RequestSnapshotAsync(remotePath, token)).ConfigureAwait(false);
                    _fileManager?.RefreshLocalListing();
                    _fileManager?.SetStatus(UiLanguage.Text("data.receivedItem", Path.GetFileName(result)));
                    return result;
                }
                _fileManager?.SetStatus(UiLanguage.CurrentCode == "de"
                    ? "Vollständiger Download ohne Wiederaufnahme (Ordner, leer oder über 2 GiB)."
                    : "Full download without resume (folder, empty or over 2 GiB).");
            }
            // Reached when ranges or trust are missing, or when the snapshot asked for a full
            // transfer.
            return await DownloadLegacyAsync(remotePath, localDirectory, policy, linked.Token).ConfigureAwait(false);
        }
        finally { if (entered) { _downloadGate.Release(); } ExitHandler(); }
    }

    /// <summary>
    /// Uses the shared pending-request pattern with a two-minute wait; HandleSnapshotResponse is
    /// expected to complete the entry. DisposeAsync cancels any entry still open.
    /// </summary>
    private async Task<FileSnapshotResponse> RequestSnapshotAsync(string source, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var pending = new TaskCompletionSource<FileSnapshotResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingSnapshots.TryAdd(id, pending)) { throw new InvalidOperationException(); }
        try
        {
            await _client.SendJsonAsync(DataMessageKind.FileSnapshotRequest, id, new FileSnapshotRequest(source), ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
        }
        finally { _pendingSnapshots.TryRemove(id, out _); }
    }

    /// <summary>
    /// Passed to the resumable engine as its range source. Each range gets its own 30-second wait
    /// and its own id, so late replies to abandoned ranges find no entry and are dropped.
    /// </summary>
    private async Task<FileRangeResponse> RequestRangeAsync(FileRangeRequest request, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var pending = new TaskCompletionSource<FileRangeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingRanges.TryAdd(id, pending)) { throw new InvalidOperationException(); }
        try
        {
            await _client.SendJsonAsync(DataMessageKind.FileRangeRequest, id, request, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        }
        finally { _pendingRanges.TryRemove(id, out _); }
    }

    /// <summary>
    /// Runs a remote rename, delete or similar request with a 30-second wait. Both the result and
    /// any failure become file-manager status; nothing is thrown to the UI.
    /// </summary>
    private async Task ExecuteRemoteAsync(FileSystemOperationRequest request)
    {
        var requestId = Guid.NewGuid();
        var completion = new TaskCompletionSource<FileSystemOperationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingOperations.TryAdd(requestId, completion))
        {
            throw new InvalidOperationException("Dateioperation konnte nicht erstellt werden.");
        }

        try
        {
            await _client.SendJsonAsync(DataMessageKind.FileSystemOperationRequest, requestId, request, _lifetime.Token).ConfigureAwait(false);
            var result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(30), _lifetime.Token).ConfigureAwait(false);
            _fileManager?.SetStatus(result.Success ? UiLanguage.Text("data.remoteOperationComplete") : UiLanguage.Text("data.hostError", result.Error));
        }
        catch (Exception ex)
        {
            _fileManager?.SetStatus(UiLanguage.Text("data.remoteOperationFailed", ex.Message));
        }
        finally
        {
            _pendingOperations.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Copies the selected received file from its temp path to the chosen target and overwrites any
    /// existing file there. The temp file is kept, so the same file can be saved again; cleanup
    /// deletes it after disposal.
    /// </summary>
    private async Task SaveSelectedAsync()
    {
        if (!TryEnterHandler()) { return; }
        try
        {
            var file = _panel.SelectedFile as ReceivedFile;
            if (file is null)
            {
                _panel.SetStatus(UiLanguage.Text("data.selectReceivedFile"));
                return;
            }

            using var dialog = new SaveFileDialog { FileName = file.FileName, Title = UiLanguage.Text("data.saveReceivedTitle") };
            if (dialog.ShowDialog(DialogWindows.NativeOwner(_panel.DialogOwner)) != DialogResult.OK)
            {
                return;
            }

            try
            {
                File.Copy(file.TempPath, dialog.FileName, overwrite: true);
                _panel.SetStatus(UiLanguage.Text("data.fileSaved"));
            }
            catch (Exception ex)
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    _panel.SetStatus(UiLanguage.Text("data.saveFailed", ex.Message));
                }
            }
            await Task.CompletedTask.ConfigureAwait(false);
        }
        finally
        {
            ExitHandler();
        }
    }

    /// <summary>
    /// Dispatches one packet by kind. Handler exceptions are not caught here except in the
    /// clipboard-file case, so they leave this method to the receive loop in _client.
    /// </summary>
    private async Task ReceiveAsync(DataPacket packet)
    {
        switch (packet.Kind)
        {
            case DataMessageKind.ClipboardText:
                // Session media commands travel as clipboard text (SendSessionMediaCommandAsync);
                // they go to their handler and never reach the clipboard.
                if (SessionMediaCommandCodec.TryDecode(packet.Payload, out var mediaCommand))
                {
                    if (_sessionMediaCommandReceived is not null)
                        await _sessionMediaCommandReceived(mediaCommand).ConfigureAwait(false);
                    break;
                }
                // Validate checks the payload before it is kept for ApplyClipboardAsync and passed
                // to the callback.
                _receivedClipboard = SolvoVex.Contracts.ClipboardTextContract.Validate(packet.Payload);
                await (_clipboardTextReceived?.Invoke(_receivedClipboard) ?? Task.CompletedTask).ConfigureAwait(false);
                break;
            // Clipboard file offers, reads, data and revokes belong to the clipboard file session.
            // Kinds not listed in this switch are ignored.
            case DataMessageKind.ClipboardFileOffer:
            case DataMessageKind.ClipboardFileRead:
            case DataMessageKind.ClipboardFileData:
            case DataMessageKind.ClipboardFileRevoke:
                // A reply the send gate refuses (presentation not ready yet, capability withdrawn)
                // ends that message only, not the session.
                try { await ClipboardFiles.ReceiveAsync(packet).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested) { }
                break;
            // A sender whose file stream failed or was cancelled ends it with FileCancel.
            case DataMessageKind.FileCancel:
                // Cleans up whichever state the id names; see CancelFile.
                CancelFile(packet.TransferId);
                break;

            case DataMessageKind.FileSystemListRequest:
                await HandleListRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.FileSystemListResponse:
                HandleListResponse(packet);
                break;
            case DataMessageKind.FileSnapshotRequest:
                await HandleSnapshotRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.FileSnapshotResponse:
                HandleSnapshotResponse(packet);
                break;
            case DataMessageKind.FileRangeRequest:
                await HandleRangeRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.FileRangeResponse:
                HandleRangeResponse(packet);
                break;
            case DataMessageKind.HostInformationRequest:
                await HandleHostInformationRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.HostInformationResponse:
                HandleHostInformationResponse(packet);
                break;
            case DataMessageKind.SolvoVexNetworkSearchRequest:
                await HandleNetworkSearchRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.SolvoVexNetworkSearchResponse:
                HandleNetworkSearchResponse(packet);
                break;
            case DataMessageKind.FileSystemOperationRequest:
                await HandleOperationRequestAsync(packet).ConfigureAwait(false);
                break;
            case DataMessageKind.FileSystemOperationResult:
                HandleOperationResult(packet);
                break;
            case DataMessageKind.FileDownloadRequest:
                await HandleDownloadRequestAsync(packet).ConfigureAwait(false);
                break;

            case DataMessageKind.FileDownloadCancel:
                // A cancel for a download this side serves, or one it receives, shares
                // FileCancel's cleanup, because the id can name either.
                CancelFile(packet.TransferId);
                break;

            case DataMessageKind.FileStart:
                await StartFileAsync(packet).ConfigureAwait(false);
                break;

            case DataMessageKind.FileChunk:
                await AppendFileAsync(packet).ConfigureAwait(false);
                break;

            case DataMessageKind.FileEnd:
                await CompleteFileAsync(packet).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// A client that sends PageSize in its JSON gets the page size it asked for. One without
    /// PageSize gets 400 entries, trimmed to fit 1 MiB by FitLegacyListResponse. Outside quick
    /// support the reply marks SupportsSelection, which tells the requester it may send selection
    /// transfers.
    /// </summary>
    private async Task HandleListRequestAsync(DataPacket packet)
    {
        using var document = JsonDocument.Parse(packet.Payload);
        bool pagedClient = document.RootElement.TryGetProperty(nameof(FileSystemListRequest.PageSize), out _);
        var request = JsonSerializer.Deserialize<FileSystemListRequest>(packet.Payload)
            ?? throw new InvalidDataException("Verzeichnisanfrage fehlt.");
        var response = await Task.Run(() => FileSystemSessionService.List(request.Path, request.Offset, pagedClient ? request.PageSize : 400), _lifetime.Token).ConfigureAwait(false);
        if (!QuickSupportRuntime.Enabled) { response = response with { SupportsSelection = true }; }
        if (!pagedClient) { response = FitLegacyListResponse(response); }
        await _client.SendJsonAsync(DataMessageKind.FileSystemListResponse, packet.TransferId, response, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Halves the entry list until the serialized response is at most 1,048,576 bytes, and sets
    /// HasMore when entries were dropped so the client asks for the rest. Example: 400 entries at 3
    /// MiB become 200 at 1.5 MiB, then 100 at 0.75 MiB, returned with HasMore true. A single
    /// remaining entry is returned whatever its size.
    /// </summary>
    private static FileSystemListResponse FitLegacyListResponse(FileSystemListResponse response)
    {
        var entries = response.Entries;
        while (entries.Count > 1)
        {
            var attempt = response with { Entries = entries, HasMore = response.HasMore || entries.Count < response.Entries.Count };
            if (JsonSerializer.SerializeToUtf8Bytes(attempt).Length <= 1048576) { return attempt; }
            entries = [.. entries.Take(entries.Count / 2)];
        }
        return response with { Entries = entries, HasMore = response.HasMore || entries.Count < response.Entries.Count };
    }

    /// <summary>
    /// Capability markers are checked before pending listings because announcements arrive under
    /// fresh ids that are never in _pendingLists. The clipboard and range markers take effect only
    /// if the local capabilities include that feature. The host-tools marker is always accepted,
    /// and its event fires only on the first announcement.
    /// </summary>
    private void HandleListResponse(DataPacket packet)
    {
        var response = JsonSerializer.Deserialize<FileSystemListResponse>(packet.Payload)
            ?? throw new InvalidDataException("Verzeichnisantwort fehlt.");
        if (response.Path == ClipboardFileOffer.CapabilityPath)
        {
            if (_capabilities.HasFlag(RemoteCapability.ClipboardFileTransfer))
                ClipboardFiles.Negotiate();
            return;
        }
        if (response.Path == FileRanges.CapabilityPath)
        {
            if (_capabilities.HasFlag(RemoteCapability.FileTransfer))
                Interlocked.Exchange(ref _remoteRangesSupported, 1);
            return;
        }
        if (string.Equals(response.Path, HostToolsCapabilityPath, StringComparison.Ordinal))
        {
            if (Interlocked.Exchange(ref _remoteHostToolsSupported, 1) == 0)
                RemoteHostToolsAvailable?.Invoke();
            return;
        }
        if (_pendingLists.TryGetValue(packet.TransferId, out var pending))
        {
            // Selection support is learned from any error-free reply to a listing this side
            // requested; TransferSelectionAsync requires it.
            if (response.SupportsSelection && response.Error is null) { Volatile.Write(ref _remoteSelectionSupported, 1); }
            pending.TrySetResult(response);
        }
    }

    /// <summary>
    /// Ignored entirely unless this side serves host tools. A bad or unknown contract and
    /// collection errors all answer "collection_failed". Cancellation by disposal sends no reply.
    /// </summary>
    private async Task HandleHostInformationRequestAsync(DataPacket packet)
    {
        if (!_serveHostTools) { return; }
        HostInformationResponse response;
        try
        {
            var request = JsonSerializer.Deserialize<HostToolsRequest>(packet.Payload) ?? throw new InvalidDataException();
            if (request.Contract != 1) { throw new InvalidDataException(); }
            var information = await Task.Run(HostSystemInformationCollector.Collect, _lifetime.Token).ConfigureAwait(false);
            response = new HostInformationResponse(information, null);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch { response = new HostInformationResponse(null, "collection_failed"); }
        await _client.SendJsonAsync(DataMessageKind.HostInformationResponse, packet.TransferId, response, _lifetime.Token).ConfigureAwait(false);
    }

    private void HandleHostInformationResponse(DataPacket packet)
    {
        var response = JsonSerializer.Deserialize<HostInformationResponse>(packet.Payload)
            ?? throw new InvalidDataException("Host information response is missing.");
        if (_pendingHostInformation.TryGetValue(packet.TransferId, out var pending))
        {
            pending.TrySetResult(response);
        }
    }

    /// <summary>
    /// Ignored unless host tools are served. Malformed requests and failed searches answer with an
    /// empty result whose error is "search_failed". Cancellation by disposal sends no reply.
    /// </summary>
    private async Task HandleNetworkSearchRequestAsync(DataPacket packet)
    {
        if (!_serveHostTools) { return; }
        SolvoVexNetworkSearchResult response;
        try
        {
            var request = JsonSerializer.Deserialize<HostToolsRequest>(packet.Payload) ?? throw new InvalidDataException();
            if (request.Contract != 1) { throw new InvalidDataException(); }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The search is capped at 35 seconds, under the 45-second wait in
            // SearchSolvoVexNetworkAsync, so a failure reply can arrive before the requester gives
            // up.
            timeout.CancelAfter(TimeSpan.FromSeconds(35));
            response = await SolvoVexNetworkDiscoveryService.SearchAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch
        {
            response = new SolvoVexNetworkSearchResult(DateTimeOffset.UtcNow, 0, 0, Array.Empty<string>(), Array.Empty<SolvoVexDiscoveredHost>(), "search_failed");
        }
        await _client.SendJsonAsync(DataMessageKind.SolvoVexNetworkSearchResponse, packet.TransferId, response, _lifetime.Token).ConfigureAwait(false);
    }

    private void HandleNetworkSearchResponse(DataPacket packet)
    {
        var response = JsonSerializer.Deserialize<SolvoVexNetworkSearchResult>(packet.Payload)
            ?? throw new InvalidDataException("Network search response is missing.");
        if (_pendingNetworkSearches.TryGetValue(packet.TransferId, out var pending))
        {
            pending.TrySetResult(response);
        }
    }

    /// <summary>
    /// Executes the operation on the thread pool and returns its result under the request id. A
    /// missing payload throws out of ReceiveAsync.
    /// </summary>
    private async Task HandleOperationRequestAsync(DataPacket packet)
    {
        var request = JsonSerializer.Deserialize<FileSystemOperationRequest>(packet.Payload)
            ?? throw new InvalidDataException("Dateioperation fehlt.");
        var result = await Task.Run(() => FileSystemSessionService.Execute(request), _lifetime.Token).ConfigureAwait(false);
        await _client.SendJsonAsync(DataMessageKind.FileSystemOperationResult, packet.TransferId, result, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// A failed result also completes a pending download, because the serving side reports download
    /// failures under the request id with this message kind.
    /// </summary>
    private void HandleOperationResult(DataPacket packet)
    {
        var result = JsonSerializer.Deserialize<FileSystemOperationResult>(packet.Payload)
            ?? throw new InvalidDataException("Dateioperationsantwort fehlt.");
        if (_pendingOperations.TryGetValue(packet.TransferId, out var pending))
        {
            pending.TrySetResult(result);
        }
        if (!result.Success) { CompleteLegacyDownload(packet.TransferId, result); }
    }

    /// <summary>
    /// Takes one of three routes. A selection runs in the background through ServeSelectionAsync. A
    /// raw or quick-support download runs in the background through SendRawDownloadAsync. Any other
    /// download is sent here through WindowsFileTransfer. Selection refusals and path errors go
    /// back as failed results under the request id; raw conflicts throw out of ReceiveAsync.
    /// </summary>
    private async Task HandleDownloadRequestAsync(DataPacket packet)
    {
        var request = JsonSerializer.Deserialize<FileDownloadRequest>(packet.Payload)
            ?? throw new InvalidDataException("Downloadanforderung fehlt.");
        if (request.SelectionPaths is { } selection)
        {
            // Only one served download may run at a time. TryEnterHandler is checked last, so the
            // handler count is taken only when every other check has passed.
            if (QuickSupportRuntime.Enabled || request.RawFile || request.ConflictPolicy != FileConflictPolicy.Cancel || selection.Length is < 2 or > FileSelection.MaxItems || !_rawDownloads.IsEmpty || !TryEnterHandler())
            {
                await SendSelectionErrorAsync(packet.TransferId, "Selection download is unavailable.").ConfigureAwait(false);
                return;
            }
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            if (!_rawDownloads.TryAdd(packet.TransferId, cancel))
            {
                // Undoes the handler entry and the token before replying, since
                // ServeSelectionAsync will not run to release them.
                cancel.Dispose(); ExitHandler(); await SendSelectionErrorAsync(packet.TransferId, "Duplicate selection download.").ConfigureAwait(false); return;
            }
            // Not awaited, so the receive loop keeps reading packets, including a
            // FileDownloadCancel for this id. ServeSelectionAsync catches its own errors and frees
            // its state.
            _ = Task.Run(() => ServeSelectionAsync(request, packet.TransferId, cancel));
            return;
        }
        // A path refused here, or a file that cannot be read below, is answered under the request's
        // id, so the operator's wait ends and this session goes on.
        string source;
        try { source = FileSystemSessionService.ValidateLocalPath(request.SourcePath); }
        catch (Exception ex)
        {
            await SendSelectionErrorAsync(packet.TransferId, ex.Message).ConfigureAwait(false);
            return;
        }
        if (request.RawFile || QuickSupportRuntime.Enabled)
        {
            // Unlike selections, a busy raw download throws out of ReceiveAsync instead of sending
            // a failed result.
            if (!_rawDownloads.IsEmpty || !TryEnterHandler()) { throw new InvalidDataException("Es läuft bereits ein Download."); }
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            if (!_rawDownloads.TryAdd(packet.TransferId, cancellation))
            { cancellation.Dispose(); ExitHandler(); throw new InvalidDataException("Doppelter Download."); }
            _ = SendRawDownloadAsync(source, packet.TransferId, cancellation);
            return;
        }
        // The full transfer is awaited here. Errors are answered under the request id unless the
        // session is being disposed, in which case they propagate.
        try { await WindowsFileTransfer.SendFileAsync(_client, source, request.DestinationDirectory, request.ConflictPolicy, null, _lifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (!_lifetime.IsCancellationRequested)
        {
            await SendSelectionErrorAsync(packet.TransferId, ex.Message).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Sends files of 1 byte to 64 MiB (67,108,864 bytes) as one stream under the request id. A
    /// cancel from the peer ends it silently; every other failure sends a failed result. finally
    /// releases the registration, the token and the handler entry taken in
    /// HandleDownloadRequestAsync.
    /// </summary>
    private async Task SendRawDownloadAsync(string source, Guid id, CancellationTokenSource cancellation)
    {
        try
        {
            await using var file = MappedDriveAccess.Run(source, () => new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true), null);
            long total = file.Length;
            if (total <= 0 || total > 67108864L) { throw new InvalidDataException("Schnellhilfe unterstützt Dateien von 1 Byte bis 64 MiB."); }
            await _client.SendStreamAsync(file, new FileTransferMetadata(Path.GetFileName(source), file.Length, null, false, null, 0, null, 0, 1, FileConflictPolicy.Cancel, null), id, null, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            try { await _client.SendJsonAsync(DataMessageKind.FileSystemOperationResult, id, new FileSystemOperationResult(false, "Datei nicht lesbar, leer oder größer als 64 MiB."), _lifetime.Token).ConfigureAwait(false); } catch { }
        }
        finally { _rawDownloads.TryRemove(id, out _); cancellation.Dispose(); ExitHandler(); }
    }

    /// <summary>
    /// Validates the metadata and the part order, binds any pending download, checks free space,
    /// and opens "&lt;id&gt;.part" in a SolvoVex folder under the temp path. CreateNew makes an
    /// existing part file for the same id fail instead of being reused. Free space is checked for
    /// the declared length in temp, and for the destination using OriginalLength for archives (the
    /// unpacked size) or Length otherwise.
    /// </summary>
    private async Task StartFileAsync(DataPacket packet)
    {
        var metadata = JsonSerializer.Deserialize<FileTransferMetadata>(packet.Payload) ?? throw new InvalidDataException("Dateimetadaten fehlen.");
        if (QuickSupportRuntime.Enabled)
        {
            // Quick support accepts one plain file of at most 64 MiB at a time, with a
            // destination, and no archives or series.
            if (metadata.Length > 67108864L || metadata.IsArchive || metadata.ArchiveBatchId is not null
                || _incoming.Count != 0 || string.IsNullOrWhiteSpace(metadata.DestinationDirectory))
                throw new InvalidDataException("Schnellhilfe erwartet eine einzelne Datei bis 64 MiB mit Zielordner.");
        }
        FileSystemSessionService.ValidateReceiveMetadata(metadata);
        // Binding comes before any file is created, so a selection that differs from its request
        // throws before a byte is accepted.
        BindLegacyDownload(packet.TransferId, metadata);
        var name = metadata.FileName;
        if (_incoming.ContainsKey(packet.TransferId))
        {
            throw new InvalidDataException("Ungültige Dateimetadaten.");
        }
        // All parts of a series share one transfer id. Part 0 must not restart a series already in
        // progress. Part n must follow the stored part n-1 with the same batch id, count, original
        // length, root, destination and policy. Example: after part 0 of 3 is stored, the record
        // holds index 0, so only index 1 is accepted next.
        if (metadata.ArchiveBatchId is not null)
        {
            if (metadata.ArchivePartCount <= 1) { throw new InvalidDataException("Ungültige Archivserie."); }
            if (metadata.ArchivePartIndex == 0)
            {
                if (_incompleteArchiveBatches.ContainsKey(packet.TransferId)) { throw new InvalidDataException("Archivserie wurde doppelt begonnen."); }
            }
            else if (!_incompleteArchiveBatches.TryGetValue(packet.TransferId, out var expected)
                || expected.ArchiveBatchId != metadata.ArchiveBatchId || expected.ArchivePartIndex + 1 != metadata.ArchivePartIndex
                || expected.ArchivePartCount != metadata.ArchivePartCount || expected.OriginalLength != metadata.OriginalLength
                || expected.RootName != metadata.RootName || expected.DestinationDirectory != metadata.DestinationDirectory
                || expected.ConflictPolicy != metadata.ConflictPolicy)
            {
                throw new InvalidDataException("Archivteile fehlen oder sind nicht in der richtigen Reihenfolge.");
            }
        }
        if (!string.IsNullOrWhiteSpace(metadata.DestinationDirectory))
        {
            // Validate the target before accepting bytes; the received data is stored only after
            // full transport and archive verification.
            FileSystemSessionService.ValidateLocalPath(metadata.DestinationDirectory);
        }
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "SolvoVex");
        Directory.CreateDirectory(temporaryDirectory);
        _ensureFreeSpace(temporaryDirectory, metadata.Length);
        if (!string.IsNullOrWhiteSpace(metadata.DestinationDirectory))
            _ensureFreeSpace(metadata.DestinationDirectory, metadata.IsArchive ? metadata.OriginalLength : metadata.Length);
        var tempPath = Path.Combine(temporaryDirectory, $"{packet.TransferId:N}.part");
        _incoming.Add(packet.TransferId, new IncomingTransfer(metadata, tempPath, new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None), IncrementalHash.CreateHash(HashAlgorithmName.SHA256)));
        _panel.SetStatus(UiLanguage.Text("data.receivingFile", name));
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects chunks for unknown ids and chunks that would exceed the declared length. Each chunk
    /// is written and hashed in arrival order. Example: 768 of 1024 bytes received shows 75%.
    /// </summary>
    private async Task AppendFileAsync(DataPacket packet)
    {
        if (!_incoming.TryGetValue(packet.TransferId, out var transfer) || transfer.Received + packet.Payload.Length > transfer.Metadata.Length)
        {
            throw new InvalidDataException("Unerwarteter Dateiblock.");
        }

        await transfer.Stream.WriteAsync(packet.Payload, _lifetime.Token).ConfigureAwait(false);
        transfer.Hash.AppendData(packet.Payload);
        transfer.Received += packet.Payload.Length;
        _panel.SetStatus(UiLanguage.Text("data.receivingPercent", transfer.Metadata.FileName, transfer.Received * 100L / transfer.Metadata.Length));
    }

    /// <summary>
    /// The FileEnd payload is the sender's SHA-256 of the stream. It is compared in fixed time, and
    /// the byte count must equal the declared length. A file with a destination is stored and the
    /// result reported back; one without a destination is kept as a panel entry.
    /// </summary>
    private async Task CompleteFileAsync(DataPacket packet)
    {
        if (!_incoming.Remove(packet.TransferId, out var transfer))
        {
            throw new InvalidDataException("Unbekannter Dateitransfer.");
        }

        await transfer.Stream.DisposeAsync().ConfigureAwait(false);
        var actualHash = transfer.Hash.GetHashAndReset();
        transfer.Hash.Dispose();
        // A failed check deletes the temp file and any partial series and throws, with no result
        // sent to the peer.
        if (transfer.Received != transfer.Metadata.Length || !CryptographicOperations.FixedTimeEquals(actualHash, packet.Payload))
        {
            File.Delete(transfer.TempPath);
            FileSystemSessionService.CleanupIncompleteBatch(transfer.Metadata);
            _incompleteArchiveBatches.TryRemove(packet.TransferId, out _);
            throw new InvalidDataException("Datei-Integritätsprüfung fehlgeschlagen.");
        }

        if (!string.IsNullOrWhiteSpace(transfer.Metadata.DestinationDirectory))
        {
            // Example: for a series of 3, index 1 gives 2 ≥ 3, false, so the part is intermediate;
            // index 2 gives 3 ≥ 3 and completes it. A plain file has no batch id, so only the
            // final branch applies.
            bool incompleteArchive = transfer.Metadata.ArchiveBatchId is not null && transfer.Metadata.ArchivePartCount > 1;
            bool complete = transfer.Metadata.ArchivePartIndex + 1 >= transfer.Metadata.ArchivePartCount;
            FileSystemOperationResult result;
            try
            {
                var receive = ReceiveCancellation(packet.TransferId);
                receive.ThrowIfCancellationRequested();
                var storedPath = await Task.Run(() => FileSystemSessionService.StoreReceived(transfer.TempPath, transfer.Metadata, receive), receive).ConfigureAwait(false);
                // Intermediate parts report no result and do not complete a pending download; only
                // the last part does both.
                if (incompleteArchive && !complete)
                {
                    _incompleteArchiveBatches[packet.TransferId] = transfer.Metadata;
                    var partStatus = UiLanguage.Text("data.archivePartVerified", transfer.Metadata.ArchivePartIndex + 1, transfer.Metadata.ArchivePartCount);
                    _panel.SetStatus(partStatus);
                    _fileManager?.SetStatus(partStatus);
                    return;
                }
                if (transfer.Metadata.ArchiveBatchId is not null)
                    _incompleteArchiveBatches.TryRemove(packet.TransferId, out _);
                _panel.SetStatus(UiLanguage.Text("data.receivedStored"));
                _fileManager?.SetStatus(transfer.Metadata.SelectionNames is null
                    ? UiLanguage.Text("data.receivedItem", Path.GetFileName(storedPath))
                    : UiLanguage.Text("data.receivedStored"));
                _fileManager?.RefreshLocalListing();
                result = new FileSystemOperationResult(true);
            }
            catch (Exception ex)
            {
                try { File.Delete(transfer.TempPath); } catch { }
                FileSystemSessionService.CleanupIncompleteBatch(transfer.Metadata);
                _incompleteArchiveBatches.TryRemove(packet.TransferId, out _);
                _panel.SetStatus(UiLanguage.Text("data.receiveSaveFailed", ex.Message));
                _fileManager?.SetStatus(UiLanguage.Text("data.transferFailed", ex.Message));
                result = new FileSystemOperationResult(false, ex.Message);
            }
            // The result goes back under the transfer id so the sender's pending upload or
            // selection wait completes, after a bound local download has been completed here.
            CompleteLegacyDownload(packet.TransferId, result);
            await _client.SendJsonAsync(DataMessageKind.FileSystemOperationResult, packet.TransferId, result, _lifetime.Token).ConfigureAwait(false);
        }
        else
        {
            // With no destination the file stays in temp as a panel entry, to be saved by hand or
            // deleted at cleanup.
            var file = new ReceivedFile(transfer.Metadata.FileName, transfer.Metadata.Length, transfer.TempPath);
            _completed.Add(file);
            _panel.AddFile(file);
            _panel.SetStatus(UiLanguage.Text("data.fileReceivedVerified"));
        }
    }

    /// <summary>
    /// Handles every role an id can play: a pending download, a served download, an open receive,
    /// or a partly stored archive series. The status is shown even when nothing matched.
    /// </summary>
    private void CancelFile(Guid id)
    {
        CompleteLegacyDownload(id, new FileSystemOperationResult(false, "Transfer cancelled."));
        if (_rawDownloads.TryGetValue(id, out var rawCancellation)) { try { rawCancellation.Cancel(); } catch (ObjectDisposedException) { } }
        if (_incoming.Remove(id, out var transfer))
        {
            transfer.Dispose();
            File.Delete(transfer.TempPath);
            FileSystemSessionService.CleanupIncompleteBatch(transfer.Metadata);
        }
        if (_incompleteArchiveBatches.TryRemove(id, out var batch)) { FileSystemSessionService.CleanupIncompleteBatch(batch); }
        _panel.SetStatus(UiLanguage.Text("data.transferCancelled"));
    }

    /// <summary>
    /// Performs the fast part of disposal: marks the controller disposed, unsubscribes, resets the
    /// panels, cancels the lifetime, fails pending snapshot and range waits, and starts client
    /// disposal. The slower cleanup runs in CleanupAfterReceiverAsync, which this does not wait
    /// for. A second call returns at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task commit;
        Task? receiver;
        bool subscribed;
        lock (_stateGate)
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) { return ValueTask.CompletedTask; }
            subscribed = _subscribed;
            _subscribed = false;
            receiver = _receiver;
            commit = _connectCommit?.Task ?? Task.CompletedTask;
        }

        if (subscribed) { try { UnsubscribePanel(); } catch { } }
        try { _panel.ResetPanel(); } catch { }
        try { _fileManager?.SetCapabilities(RemoteCapability.None); } catch { }
        _lifetime.Cancel();
        _ = _fileSnapshots.DisposeAsync();
        foreach (var pending in _pendingSnapshots.Values) { pending.TrySetCanceled(); }
        foreach (var pending in _pendingRanges.Values) { pending.TrySetCanceled(); }
        ClipboardFiles.Dispose();
        _ = _client.DisposeAsync();
        // When no handler is running now, drain is signalled here. Otherwise the last ExitHandler
        // signals it.
        if (Volatile.Read(ref _activeHandlers) == 0) { _handlersDrained.TrySetResult(); }
        _cleanup = CleanupAfterReceiverAsync(commit, receiver);

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Waits in order for the connect commit, the receive loop and all handlers. Only then does it
    /// touch the lock-free collections and delete temp files, which the receive handlers would
    /// otherwise still be using.
    /// </summary>
    private async Task CleanupAfterReceiverAsync(Task commit, Task? receiver)
    {
        try { await commit.ConfigureAwait(false); } catch { }
        if (receiver is not null)
        { try { await receiver.ConfigureAwait(false); } catch (OperationCanceledException) { } catch { } }
        await _handlersDrained.Task.ConfigureAwait(false);
        await _fileSnapshots.DisposeAsync().ConfigureAwait(false);

        foreach (var transfer in _incoming.Values)
        {
            try { transfer.Dispose(); } catch { }
            try { File.Delete(transfer.TempPath); } catch { }
        }

        foreach (var batch in _incompleteArchiveBatches.Values) { FileSystemSessionService.CleanupIncompleteBatch(batch); }
        foreach (var file in _completed)
        {
            try { File.Delete(file.TempPath); } catch { }
        }
        foreach (var pending in _pendingHostInformation.Values) { pending.TrySetCanceled(); }
        foreach (var pending in _pendingNetworkSearches.Values) { pending.TrySetCanceled(); }
        _pendingHostInformation.Clear();
        _pendingNetworkSearches.Clear();
        _incoming.Clear();
        _incompleteArchiveBatches.Clear();
        _completed.Clear();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Wires the panel and file-manager events to this controller. UnsubscribePanel removes exactly
    /// these.
    /// </summary>
    private void SubscribePanel()
    {
        _panel.SendFileRequested += SendFileAsync;
        _panel.SaveFileRequested += SaveSelectedAsync;
        _panel.SendClipboardRequested += SendClipboardAsync;
        _panel.ApplyClipboardRequested += ApplyClipboardAsync;
        if (_fileManager is not null)
        {
            _fileManager.RemoteListRequested += ListRemoteAsync;
            _fileManager.CancelTransferRequested += CancelManagerTransfer;
            _fileManager.RemoteConflicts = RemoteConflictsAsync;
            _fileManager.TransferSelection = TransferSelectionAsync;
            _fileManager.UploadRequested += UploadAsync;
            _fileManager.DownloadRequested += DownloadAsync;
            _fileManager.RemoteOperationRequested += ExecuteRemoteAsync;
        }
    }

    /// <summary>
    /// Mirrors SubscribePanel. The delegate-valued properties are reset to null rather than
    /// removed.
    /// </summary>
    private void UnsubscribePanel()
    {
        _panel.SendFileRequested -= SendFileAsync;
        _panel.SaveFileRequested -= SaveSelectedAsync;
        _panel.SendClipboardRequested -= SendClipboardAsync;
        _panel.ApplyClipboardRequested -= ApplyClipboardAsync;
        if (_fileManager is not null)
        {
            _fileManager.RemoteListRequested -= ListRemoteAsync;
            _fileManager.CancelTransferRequested -= CancelManagerTransfer;
            _fileManager.RemoteConflicts = null;
            _fileManager.TransferSelection = null;
            _fileManager.UploadRequested -= UploadAsync;
            _fileManager.DownloadRequested -= DownloadAsync;
            _fileManager.RemoteOperationRequested -= ExecuteRemoteAsync;
        }
    }

    /// <summary>
    /// Refuses while presentation is not ready or disposal has begun. The count is incremented
    /// before disposal is checked again: if DisposeAsync ran in between, it may already have seen
    /// zero and signalled drain, so this call backs out through ExitHandler.
    /// </summary>
    private bool TryEnterHandler()
    {
        if (!IsPresentationReady) { return false; }
        if (Volatile.Read(ref _disposed) != 0) { return false; }
        Interlocked.Increment(ref _activeHandlers);
        if (Volatile.Read(ref _disposed) == 0)
        {
            return true;
        }

        ExitHandler();
        return false;
    }

    private void ExitHandler()
    {
        // The last handler to leave after disposal completes the drain that cleanup waits for.
        if (Interlocked.Decrement(ref _activeHandlers) == 0 && Volatile.Read(ref _disposed) != 0)
        {
            _handlersDrained.TrySetResult();
        }
    }

    private sealed record ReceivedFile(string FileName, long Length, string TempPath)
    {
        /// <summary>
        /// Example: 1536 bytes show as "1.5 KiB" next to the name; the decimal separator follows
        /// the current culture.
        /// </summary>
        public override string ToString() => $"{FileName}  ({Length / 1024.0:N1} KiB)";
    }

    /// <summary>
    /// Owns the temp stream and the running hash of one receive. Dispose releases both but leaves
    /// the file; callers delete TempPath themselves.
    /// </summary>
    private sealed class IncomingTransfer(FileTransferMetadata metadata, string tempPath, FileStream stream, IncrementalHash hash) : IDisposable
    {
        public FileTransferMetadata Metadata { get; } = metadata;
        public string TempPath { get; } = tempPath;
        public FileStream Stream { get; } = stream;
        public IncrementalHash Hash { get; } = hash;
        public long Received { get; set; }

        public void Dispose()
        {
            Stream.Dispose();
            Hash.Dispose();
        }
    }

    /// <summary>
    /// Request is a fresh id sent with the download request; Transfer is set once a FileStart binds
    /// to it. Name is the last path segment after trailing separators are trimmed, e.g.
    /// "C:\data\reports\" gives "reports". Directory is the full path without a trailing separator,
    /// matching how BindLegacyDownload normalizes incoming metadata.
    /// </summary>
    private sealed class LegacyDownload(string source, string directory, CancellationToken token, string[]? selection = null)
    {
        internal Guid Request { get; } = Guid.NewGuid();
        /// <summary>
        /// Set only under _stateGate by BindLegacyDownload; null until a FileStart binds.
        /// </summary>
        internal Guid? Transfer;
        internal string Name { get; } = Path.GetFileName(source.TrimEnd('\\', '/'));
        internal string Directory { get; } = Path.GetFullPath(directory).TrimEnd('\\', '/');
        internal CancellationToken Token { get; } = token;
        internal string[]? Selection { get; } = selection;
        internal TaskCompletionSource<FileSystemOperationResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
