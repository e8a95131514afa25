/*
 * These tests call the desktop's file services directly, with no broker in between. Zip archives
 * and transfer payloads are built, checked and stored into folders under one temp root, and
 * Dispose deletes that root. Several tests follow the receive path a peer uses: a payload file
 * plus its FileTransferMetadata goes to StoreReceived, sometimes after ValidateReceiveMetadata.
 * The final test checks that the same path, fed packet by packet over a loopback socket, stores
 * what WindowsFileTransfer sends.
 */
using System.IO.Compression;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests;

public sealed class DesktopFileServiceTests : IDisposable
{
    /// <summary>
    /// Every folder, archive and payload of a test lives under this root, so Dispose's recursive
    /// delete removes them all.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("solvovex-data-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// Builds an archive whose entries hold only zero bytes of the given lengths. A name ending in
    /// a slash becomes a folder entry. The GUID name keeps the archives of one test apart.
    /// </summary>
    string Zip(params (string Name, int Length)[] entries)
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        // The archive is disposed when the method returns, which writes it out before a caller
        // opens the returned path.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, length) in entries)
            using (var stream = archive.CreateEntry(name).Open()) stream.Write(new byte[length]);
        return path;
    }

    [Fact]
    public void ExtractArchive_RefusesAnArchivePastItsLimitsOrAnEntryThatEscapes()
    {
        var destination = Folder("in");
        // A 100-byte entry is checked with 50 passed as the limit.
        var tooLarge = Zip(("root/", 0), ("root/a.bin", 100));
        Assert.Throws<InvalidDataException>(() => FileSystemSessionService.ExtractArchive(
            tooLarge, destination, FileConflictPolicy.Fail, "root", 50, enforceArchiveLimits: true, isArchivePart: false));
        // The ../../ segments would leave the destination, so the entry must be refused.
        var escaping = Zip(("root/", 0), ("root/../../evil.txt", 1));
        Assert.Throws<InvalidDataException>(() => FileSystemSessionService.ExtractArchive(
            escaping, destination, FileConflictPolicy.Fail, "root", 1, enforceArchiveLimits: true, isArchivePart: false));
        // other.txt lies outside the declared root "root", so this archive is refused as well.
        var outsideRoot = Zip(("root/", 0), ("other.txt", 1));
        Assert.Throws<InvalidDataException>(() => FileSystemSessionService.ExtractArchive(
            outsideRoot, destination, FileConflictPolicy.Fail, "root", 1, enforceArchiveLimits: true, isArchivePart: false));
        // None of the three refused archives left anything behind in the destination or above the
        // temp root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(destination));
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
    }

    [Fact]
    public async Task SelectionArchive_RoundTripsAndRefusesAConflict()
    {
        var source = Folder("source");
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(source, "docs", "deep"));
        File.WriteAllText(Path.Combine(source, "docs", "deep", "b.txt"), "beta");
        var destination = Folder("destination");
        string[] paths = [Path.Combine(source, "a.txt"), Path.Combine(source, "docs")];

        async Task StoreAsync()
        {
            // The prepared selection is disposed when StoreAsync ends. StoreReceived is given a
            // copy of its payload.
            using var prepared = await TransferArchivePreparer.PrepareSelectionAsync(paths, default);
            var payload = Path.Combine(_root, "payload.zip");
            File.Copy(prepared!.PayloadPath, payload, true);
            // The metadata carries the Cancel conflict policy and the selection's two top-level
            // names, a.txt and docs.
            FileSystemSessionService.StoreReceived(payload, new FileTransferMetadata(prepared.DisplayName, new FileInfo(payload).Length,
                destination, true, prepared.RootName, prepared.OriginalLength, ConflictPolicy: FileConflictPolicy.Cancel, SelectionNames: ["a.txt", "docs"]));
        }

        await StoreAsync();
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(destination, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(destination, "docs", "deep", "b.txt")));
        // A second store meets a.txt and docs already in place and must throw IOException under
        // Cancel.
        await Assert.ThrowsAsync<IOException>(StoreAsync);
        // After the refused store, the destination still holds only the two entries of the first
        // store.
        Assert.Equal(["a.txt", "docs"], Directory.EnumerateFileSystemEntries(destination).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DirectorySeries_IsStagedPartByPartAndCommittedWhole()
    {
        var source = Folder("tree");
        Directory.CreateDirectory(Path.Combine(source, "empty"));
        // Writes files of 1000, 1001 and 1002 bytes, so the test can tell which file is which by
        // its length.
        for (var i = 0; i < 3; i++) File.WriteAllBytes(Path.Combine(source, $"f{i}.bin"), new byte[1000 + i]);
        var destination = Folder("target");
        // With 1500 passed as the part limit, no two of these files fit together, and the test
        // expects three parts.
        using var batch = await TransferArchivePreparer.PrepareBatchAsync(source, 1500, default);
        Assert.Equal(3, batch.Parts.Count);
        for (var index = 0; index < batch.Parts.Count; index++)
        {
            var part = batch.Parts[index];
            var payload = Path.Combine(_root, $"part{index}.zip");
            File.Copy(part.PayloadPath, payload);
            // Each part names the batch, its index and the total part count, so the receiver can
            // tell when the series is complete.
            var metadata = new FileTransferMetadata(part.DisplayName, new FileInfo(payload).Length, destination, true, part.RootName,
                part.OriginalLength, batch.BatchId, index, batch.Parts.Count);
            FileSystemSessionService.ValidateReceiveMetadata(metadata);
            FileSystemSessionService.StoreReceived(payload, metadata);
            // The tree folder appears only once the last part, index 2, is stored. Until then the
            // parts stay staged.
            Assert.Equal(index == 2, Directory.Exists(Path.Combine(destination, "tree")));
        }
        // An empty folder survives the batched transfer, and the last file keeps its 1002 bytes.
        Assert.True(Directory.Exists(Path.Combine(destination, "tree", "empty")));
        Assert.Equal(1002, new FileInfo(Path.Combine(destination, "tree", "f2.bin")).Length);
        // Nothing but the committed tree is left in the destination.
        Assert.Equal(["tree"], Directory.EnumerateFileSystemEntries(destination).Select(Path.GetFileName));
    }

    [Fact]
    public void List_PagesFoldersFirstAndReportsARefusedPath()
    {
        var folder = Folder("list");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "x");
        Directory.CreateDirectory(Path.Combine(folder, "z"));
        // Offset 0 with a page size of 1 returns only the folder z, ahead of a.txt, because
        // folders are listed first.
        var first = FileSystemSessionService.List(folder, 0, 1);
        Assert.Equal(["z"], first.Entries.Select(entry => entry.Name));
        // HasMore is set because a.txt is still unread.
        Assert.True(first.HasMore && first.Error is null);
        Assert.NotNull(FileSystemSessionService.List("relative/path", 0, 500).Error);
        // An empty path is not reported as an error, unlike a relative one.
        Assert.Null(FileSystemSessionService.List("", 0, 500).Error);
    }

    [Fact]
    public async Task FileRangeSnapshot_ServesVerifiedRangesUntilDisposed()
    {
        var file = Path.Combine(_root, "data.bin");
        // 70,000 bytes is more than 65,536, so a read at offset 65,536 covers the remaining 4,464
        // bytes (70,000 minus 65,536).
        var content = new byte[70_000];
        Random.Shared.NextBytes(content);
        File.WriteAllBytes(file, content);
        // The snapshot session is built with a null argument, and it is disposed explicitly below
        // instead of by a using.
        var snapshots = new FileRangeSnapshotSession(null);
        var snapshot = await snapshots.CreateAsync(file, default);
        Assert.Null(snapshot.Error);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)), snapshot.Sha256);
        var range = await snapshots.ReadAsync(new FileRangeRequest(snapshot.SnapshotId, 65_536, 4_464), default);
        Assert.Equal(content[65_536..], range.Bytes);
        // Starting one byte later with the same length would run one byte past the end, so the
        // read is refused.
        Assert.Equal("range_invalid", (await snapshots.ReadAsync(new FileRangeRequest(snapshot.SnapshotId, 65_537, 4_464), default)).Error);
        Assert.Equal("snapshot_not_file", (await snapshots.CreateAsync(_root, default)).Error);
        await snapshots.DisposeAsync();
        // Once the session is disposed, an existing snapshot id no longer serves reads.
        Assert.Equal("snapshot_unavailable", (await snapshots.ReadAsync(new FileRangeRequest(snapshot.SnapshotId, 0, 10), default)).Error);
    }

    [Fact]
    public async Task WindowsFileTransfer_SendsACompressibleFileThePeerStores()
    {
        using var loopback = new ClientCoreLoopbackWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var operatorSide = new DataSocketClient(false);
        await operatorSide.ConnectAsync(loopback.Endpoint("ws/data/operator/s1"), new LeaseCredentials("lease", "token"), timeout.Token);
        // The host side is built on the loopback's peer end of the socket the operator side
        // connected to.
        await using var hostSide = new DataSocketClient(await loopback.PeerAsync());
        var destination = Folder("stored");
        var payload = Path.Combine(_root, "received.part");
        FileTransferMetadata? metadata = null;
        var stored = new TaskCompletionSource<string>();
        // This receive loop is not awaited. FileStart records the metadata, each FileChunk appends
        // to the payload file, and FileEnd stores the payload and completes the task with the
        // stored path.
        _ = hostSide.ReceiveAsync(packet =>
        {
            if (packet.Kind == DataMessageKind.FileStart) metadata = JsonSerializer.Deserialize<FileTransferMetadata>(packet.Payload);
            else if (packet.Kind == DataMessageKind.FileChunk) using (var file = new FileStream(payload, FileMode.Append)) file.Write(packet.Payload);
            else if (packet.Kind == DataMessageKind.FileEnd) stored.TrySetResult(FileSystemSessionService.StoreReceived(payload, metadata!));
            return Task.CompletedTask;
        }, timeout.Token);

        var source = Path.Combine(Folder("send"), "log.txt");
        File.WriteAllText(source, string.Concat(Enumerable.Repeat("compressible line\n", 40_000)));
        await WindowsFileTransfer.SendFileAsync(operatorSide, source, destination, FileConflictPolicy.Fail, null, timeout.Token);

        Assert.Equal(Path.Combine(destination, "log.txt"), await stored.Task.WaitAsync(timeout.Token));
        // The file is sent as an archive whose transferred length is smaller than the original
        // length.
        Assert.True(metadata!.IsArchive && metadata.Length < metadata.OriginalLength);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(destination, "log.txt")));
    }

    [Fact]
    public void HostInformation_IsCollectedEvenWhereSourcesFail()
    {
        var information = HostSystemInformationCollector.Collect();
        Assert.Equal(Environment.MachineName, information.ComputerName);
        Assert.Equal(Environment.ProcessorCount, information.LogicalProcessorCount);
        Assert.NotEmpty(information.Drives);
        // The test expects Bios to come back as an empty string while the other fields are still
        // filled.
        Assert.Equal("", information.Bios);
    }

    [Fact]
    public void Execute_RenamesWithoutOverwriteAndDeletesALinkedFolderWithoutFollowingIt()
    {
        var folder = Folder("ops");
        var outside = Folder("outside");
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        var rename = new FileSystemOperationRequest(FileSystemOperationKind.Rename, Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.txt"));
        // Renaming onto the existing b.txt fails instead of overwriting it.
        Assert.False(FileSystemSessionService.Execute(rename).Success);
        Assert.True(FileSystemSessionService.Execute(rename with { TargetPath = Path.Combine(folder, "c.txt") }).Success);
        var tree = Directory.CreateDirectory(Path.Combine(folder, "tree")).FullName;
        // The tree contains a symbolic link to a folder outside it, which holds keep.txt.
        Directory.CreateSymbolicLink(Path.Combine(tree, "link"), outside);
        Assert.True(FileSystemSessionService.Execute(new FileSystemOperationRequest(FileSystemOperationKind.Delete, tree)).Success);
        Assert.False(Directory.Exists(tree));
        // Deleting the tree removed the link without touching the linked folder's content.
        Assert.Equal("keep", File.ReadAllText(Path.Combine(outside, "keep.txt")));
        // a.txt now exists only as c.txt, and b.txt is unchanged.
        Assert.Equal(["b.txt", "c.txt"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).Order());
    }
}
