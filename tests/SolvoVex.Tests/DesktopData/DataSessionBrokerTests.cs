/*
 * These tests drive two DataSessionController instances over a real session: a host lease, an
 * operator request, an approval, and then both data sockets of the approved session. ConnectAsync
 * must run first in each test, because it sets _host and _operator. Those are the fields that
 * RemoteAsync and OperatorRequestAsync reach into by reflection. The host's callbacks complete
 * _hostMedia and _hostClipboard, so a test awaits those tasks to see what arrived on the host
 * side. Every host path the tests use lies under _root, so both controllers work on one machine's
 * file system.
 */
using System.Reflection;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

/// <summary>
/// An operator's and a host's DataSessionController joined over the stand-in broker's data socket,
/// each with a BackgroundDataPanel and no file manager panel, as Form1 joins them. The controller
/// names FileManagerPanel, a WinForms UserControl: the WinForms stand-in takes its place
/// (DesktopPlatformSetup); no WinForms code runs on these paths.
/// </summary>
public sealed class DataSessionBrokerTests() : StandInBrokerTest(60)
{
    /// <summary>
    /// The operator requests this set and the host grants the same set. Both ConnectAsync calls are
    /// then given it again, so the session carries both clipboard and file traffic.
    /// </summary>
    const RemoteCapability Data = RemoteCapability.Clipboard | RemoteCapability.FileTransfer;
    /// <summary>
    /// A fresh temp folder for each test instance holds the host, operator, download and checkpoint
    /// folders. DisposeAsync deletes it recursively, and only after both controllers and the base
    /// are disposed.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("solvovex-session-").FullName;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline inside the
    /// host controller's callback. TrySetResult keeps only the first value that arrives.
    /// </summary>
    readonly TaskCompletionSource<string> _hostClipboard = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource<SessionMediaCommand> _hostMedia = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Both stay null until ConnectAsync runs, which is why DisposeAsync checks each one before
    /// disposing it.
    /// </summary>
    DataSessionController? _host, _operator;

    public override async Task DisposeAsync()
    {
        // The operator is disposed first, then the host, then the broker base. The temp folder is
        // deleted last.
        if (_operator is not null) await _operator.DisposeAsync();
        if (_host is not null) await _host.DisposeAsync();
        await base.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>Host lease, operator request, approval, and both data sockets of the session.</summary>
    async Task ConnectAsync(string? trustedHostFingerprint = null)
    {
        var ct = _timeout.Token;
        var created = await _client.CreateHostLeaseAsync("host-fingerprint", new DirectTransportAdvertisement([]), ct);
        var hostLease = new LeaseCredentials(created.LeaseId, created.LeaseToken);
        var request = await _client.CreateOperatorRequestAsync(created.HostLocator, "operator-fingerprint", Data, null!, ct);
        // The host approves with the full requested set. The returned SessionId forms both socket
        // paths used further down.
        var sessionId = (await _client.DecideAsync(hostLease, request.RequestId, true, Data, ct)).SessionId!;
        // Only the host controller is built with serveHostTools set and with the media and
        // clipboard callbacks. The operator's listing, transfer and host-information requests in
        // the tests are answered by this side.
        _host = new DataSessionController(new BackgroundDataPanel(), new DataSocketClient(false),
            onMediaCommand: command => { _hostMedia.TrySetResult(command); return Task.CompletedTask; },
            onClipboardText: text => { _hostClipboard.TrySetResult(text); return Task.CompletedTask; }, serveHostTools: true);
        // The operator's download checkpoints go under _root, so they are deleted together with
        // the rest of the test's files.
        _operator = new DataSessionController(new BackgroundDataPanel(), new DataSocketClient(false),
            downloadCheckpointDirectory: Path.Combine(_root, "checkpoints"));
        // Only the snapshot test passes a fingerprint. The trusted peer is keyed by the broker's
        // address with its scheme switched to https.
        if (trustedHostFingerprint is not null)
            _operator.SetTrustedDownloadPeer(new UriBuilder(_broker.BaseAddress) { Scheme = "https" }.Uri.ToString(), trustedHostFingerprint);
        // The host announces file ranges, then host tools, as it connects.
        var announced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before either side connects, so an announcement sent during the
        // connect is not missed.
        _operator.RemoteHostToolsAvailable += () => announced.TrySetResult();
        // Both connects are started before either one is awaited.
        await Task.WhenAll(
            _host.ConnectAsync(Socket($"ws/data/host/{sessionId}"), hostLease, Data, ct),
            _operator.ConnectAsync(Socket($"ws/data/operator/{sessionId}"), new(request.OperatorLeaseId, request.OperatorLeaseToken), Data, ct));
        // ConnectAsync returns only after the host tools are announced, so each test can use them
        // right away.
        await announced.Task.WaitAsync(ct);
    }

    /// <summary>
    /// Only the scheme is swapped to ws; host and port are kept. The path is resolved relative to
    /// the base URI under the usual Uri rules.
    /// </summary>
    Uri Socket(string path) => new(new UriBuilder(_broker.BaseAddress) { Scheme = "ws" }.Uri, path);

    /// <summary>
    /// CreateDirectory also succeeds when the folder already exists, and the full path is returned
    /// for building file paths.
    /// </summary>
    string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// The names are sorted so that assertions do not depend on the order in which the file system
    /// enumerates entries.
    /// </summary>
    static string[] Names(string folder) => [.. Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).Order()!];

    /// <summary>The file manager panel's rename and delete, which it hands the controller as an event.</summary>
    Task RemoteAsync(FileSystemOperationRequest request) => (Task)typeof(DataSessionController)
        .GetMethod("ExecuteRemoteAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_operator, [request])!;

    /// <summary>
    /// Calls a non-public instance method by its name, passing the request and the shared timeout
    /// token, and casts the result to Task&lt;T&gt;. A misspelled name makes GetMethod return null,
    /// and the Invoke call then throws.
    /// </summary>
    Task<T> OperatorRequestAsync<T>(string method, object request) => (Task<T>)typeof(DataSessionController)
        .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_operator, [request, _timeout.Token])!;

    [Fact]
    public async Task ClipboardTextAndAMediaCommandCrossAndTheHostFolderIsUploadedToListedDownloadedRenamedAndDeleted()
    {
        var ct = _timeout.Token;
        await ConnectAsync();
        // A media command travels as clipboard text but never reaches the host's clipboard.
        await _operator!.SendSessionMediaCommandAsync(SessionMediaCommand.Screenshot, ct);
        // The media command and the text are awaited on separate completion sources. This shows
        // that each lands in its own callback.
        await _operator.SendClipboardTextAsync("über den Broker", ct);
        Assert.Equal(SessionMediaCommand.Screenshot, await _hostMedia.Task.WaitAsync(ct));
        Assert.Equal("über den Broker", await _hostClipboard.Task.WaitAsync(ct));
        // Host and operator run on the same machine, so the host's reported computer name must
        // equal the local one.
        Assert.Equal(Environment.MachineName, (await _operator.RequestHostInformationAsync(ct)).ComputerName);

        var host = Folder("host");
        File.WriteAllText(Path.Combine(host, "old.txt"), "old");
        var source = Path.Combine(Folder("operator"), "report.txt");
        File.WriteAllText(source, "quarterly");
        await _operator.UploadAsync(source, host, FileConflictPolicy.Fail);
        Assert.Equal("quarterly", File.ReadAllText(Path.Combine(host, "report.txt")));
        // A second upload of report.txt under the Fail policy meets the existing file and must
        // throw IOException.
        await Assert.ThrowsAsync<IOException>(() => _operator.UploadAsync(source, host, FileConflictPolicy.Fail));
        // An offered clipboard file reaches the host (pulling it reads the source's final path, on Windows only).
        var offered = new TaskCompletionSource<ClipboardFileOffer?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is subscribed before PublishAsync, so the offer cannot arrive unobserved.
        _host!.ClipboardFiles.RemoteChanged += offer => offered.TrySetResult(offer);
        await _operator.ClipboardFiles.PublishAsync([source]);
        // The expected entry carries the name, false, a length of 9 (the byte length of
        // "quarterly" in ASCII) and the source's UTC last-write ticks.
        Assert.Equal(new ClipboardFileEntry("report.txt", false, 9, File.GetLastWriteTimeUtc(source).Ticks),
            Assert.Single((await offered.Task.WaitAsync(ct))!.Entries));

        // Only names that exist come back. absent.txt is dropped, leaving the single report.txt
        // entry with its 9-byte length.
        var listed = await _operator.RemoteConflictsAsync(host, ["report.txt", "absent.txt"], ct);
        Assert.Equal(9, Assert.Single(listed).Value.Length);
        var downloads = Folder("downloads");
        // The download returns null here, and the file arrives with its content unchanged.
        Assert.Null(await _operator.DownloadFileAsync(Path.Combine(host, "report.txt"), downloads, FileConflictPolicy.Fail, ct));
        Assert.Equal("quarterly", File.ReadAllText(Path.Combine(downloads, "report.txt")));

        await RemoteAsync(new(FileSystemOperationKind.Rename, Path.Combine(host, "report.txt"), Path.Combine(host, "final.txt")));
        await RemoteAsync(new(FileSystemOperationKind.Delete, Path.Combine(host, "old.txt")));
        // After the rename and the delete, final.txt is the only entry left in the host folder.
        Assert.Equal(["final.txt"], Names(host));
        // Relative paths are refused, and the session goes on.
        await RemoteAsync(new(FileSystemOperationKind.Rename, Path.Combine(host, "final.txt"), "moved.txt"));
        // A relative folder name is also refused when listing, and it surfaces as IOException.
        await Assert.ThrowsAsync<IOException>(() => _operator.RemoteConflictsAsync("host", ["final.txt"], ct));
        // The refused rename left the folder untouched, and a later listing still succeeds, so the
        // session survived both refusals.
        Assert.Equal(["final.txt"], Names(host));
        Assert.Single(await _operator.RemoteConflictsAsync(host, ["final.txt"], ct));
    }

    [Fact]
    public async Task ADownloadOfAMissingHostFileIsRefusedAndTheHostSessionGoesOn()
    {
        var ct = _timeout.Token;
        await ConnectAsync();
        // The file is never created, so the download targets a path that does not exist.
        var missing = Path.Combine(Folder("host"), "missing.txt");
        await Assert.ThrowsAsync<IOException>(() => _operator!.DownloadFileAsync(missing, Folder("downloads"), FileConflictPolicy.Fail, ct));
        // The failed download did not end the session: the host still answers a host-information
        // request.
        Assert.Equal(Environment.MachineName, (await _operator!.RequestHostInformationAsync(ct)).ComputerName);
    }

    [Fact]
    public async Task ASelectionRoundTripsAndAFolderFallsBackFromASnapshotToTheFullDownload()
    {
        var ct = _timeout.Token;
        // A 64-character fingerprint is trusted for the host's https address before connecting.
        await ConnectAsync(new string('A', 64));
        var local = Folder("local");
        File.WriteAllText(Path.Combine(local, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(local, "docs")).FullName, "b.txt"), "beta");
        var host = Folder("host");
        // A listing tells the operator the host takes selections.
        Assert.Empty(await _operator!.RemoteConflictsAsync(host, ["a.txt"], ct));
        // Uploads one file and one folder in a single selection. A true result means the selection
        // transfer completed.
        Assert.True(await _operator.TransferSelectionAsync([Path.Combine(local, "a.txt"), Path.Combine(local, "docs")], host, upload: true));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(host, "docs", "b.txt")));

        var back = Folder("back");
        // The same selection is brought back from the host into a new folder. Both the file and
        // the folder must appear there.
        Assert.True(await _operator.TransferSelectionAsync([Path.Combine(host, "a.txt"), Path.Combine(host, "docs")], back, upload: false));
        Assert.Equal(["a.txt", "docs"], Names(back));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(back, "a.txt")));

        // This flag was set by the host's file-range announcement during ConnectAsync.
        Assert.True(_operator.RemoteFileRangesSupported);
        var whole = Folder("whole");
        // Downloading a folder takes the full-download route, and the nested file arrives under
        // whole/docs.
        Assert.Null(await _operator.DownloadFileAsync(Path.Combine(host, "docs"), whole, FileConflictPolicy.Fail, ct));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(whole, "docs", "b.txt")));
        // The host refuses a snapshot of a relative path, and the download ends before it begins.
        await Assert.ThrowsAsync<InvalidDataException>(() => _operator.DownloadFileAsync("a.txt", whole, FileConflictPolicy.Fail, ct));

        // A file goes through ResumableFileDownload, whose checkpoints need Windows (WindowsIdentity,
        // DPAPI); the snapshot and the ranges it reads with the controller's requests cross here.
        var snapshot = await OperatorRequestAsync<FileSnapshotResponse>("RequestSnapshotAsync", Path.Combine(host, "a.txt"));
        // Length 5 is the byte length of "alpha". Error stays null for an absolute path to an
        // existing file.
        Assert.Equal((5L, "a.txt", null), (snapshot.Length, snapshot.FileName, snapshot.Error));
        // Asks for offset 1 and length 3 of "alpha". That yields bytes 1 to 3, "lph".
        var range = await OperatorRequestAsync<FileRangeResponse>("RequestRangeAsync", new FileRangeRequest(snapshot.SnapshotId, 1, 3));
        Assert.Equal("lph"u8.ToArray(), range.Bytes);
        // Offset 3 with length 3 would need bytes 3 to 5, but the file ends after byte 4, so the
        // host answers range_invalid.
        Assert.Equal("range_invalid", (await OperatorRequestAsync<FileRangeResponse>("RequestRangeAsync", new FileRangeRequest(snapshot.SnapshotId, 3, 3))).Error);
    }
}
