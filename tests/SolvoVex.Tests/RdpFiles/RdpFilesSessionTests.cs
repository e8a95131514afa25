/*
 * Drives FilesAgentSession end to end through RdpFilesTestClient. The tests cover the handshake,
 * paged listing, and chunked download and upload with optional compression. They also cover rename
 * and delete, refusal of paths outside local folders, an upload finished short of its declared
 * size, and zip extraction that must stay inside its target. The handshake test expects the
 * session task itself to fail instead of answering.
 */
using System.IO.Compression;
using SolvoVex.RdpFiles;

namespace SolvoVex.Tests;

public sealed class RdpFilesSessionTests
{
    [Fact]
    public async Task RdpFilesSessionListsTransfersRenamesAndDeletes()
    {
        await using var client = await RdpFilesTestClient.StartAsync();
        // The hello reply carries the protocol version in its Size field.
        Assert.Equal(FilesProtocol.Version, (await client.SendAsync(new FilesRequest(0, "hello"))).Size);

        var folder = Path.Combine(client.Root, "many");
        Directory.CreateDirectory(Path.Combine(folder, "zz-folder"));
        // 501 files plus zz-folder make 502 entries against a page of 500: the directory sorts
        // first, so page one holds zz-folder and f000 to f498, and offset 500 returns f499 and
        // f500.
        for (var i = 0; i < 501; i++) File.WriteAllText(Path.Combine(folder, $"f{i:D3}.txt"), "x");
        var first = await client.SendAsync(new FilesRequest(0, "list", folder));
        var second = await client.SendAsync(new FilesRequest(0, "list", folder, Offset: 500));
        Assert.True(first.Success && first.HasMore && !second.HasMore);
        // Parent of the listed folder must be the client root.
        Assert.Equal(client.Root, first.Parent);
        Assert.Equal(500, first.Entries!.Length);
        Assert.True(first.Entries[0].IsDirectory);
        Assert.Equal(["f499.txt", "f500.txt"], second.Entries!.Select(static entry => entry.Name));

        // Half random, half zeros: chunks go both raw and compressed.
        var content = new byte[600_000];
        // Only the first 300,000 bytes are random; the other 300,000 stay zero.
        Random.Shared.NextBytes(content.AsSpan(0, 300_000));
        var source = Path.Combine(client.Root, "source.bin");
        File.WriteAllBytes(source, content);
        var download = await client.SendAsync(new FilesRequest(0, "download", source));
        var received = new MemoryStream();
        // Each read asks for at most MaximumChunk bytes starting at the current received length,
        // and the decoded chunk is appended until the total matches the size download reported.
        while (received.Length < download.Size)
        {
            var chunk = await client.SendAsync(new FilesRequest(0, "read", TransferId: download.TransferId,
                Position: received.Length, Count: FilesProtocol.MaximumChunk));
            received.Write(ChunkCompression.Decode(chunk.Data, chunk.Compressed, chunk.RawLength));
        }
        // Finish must succeed for the download id, and the decoded bytes must equal the file
        // exactly.
        Assert.True((await client.SendAsync(new FilesRequest(0, "finish", TransferId: download.TransferId))).Success);
        Assert.Equal(content, received.ToArray());

        var uploaded = Path.Combine(client.Root, "uploaded.bin");
        var upload = await client.SendAsync(new FilesRequest(0, "upload", uploaded, Size: content.Length));
        // The last chunk is cut to the remaining length by Math.Min, and each chunk's position is
        // its raw offset, not a compressed one.
        for (var position = 0; position < content.Length; position += FilesProtocol.MaximumChunk)
        {
            var chunk = ChunkCompression.Encode(content.AsSpan(position, Math.Min(FilesProtocol.MaximumChunk, content.Length - position)));
            Assert.True((await client.SendAsync(new FilesRequest(0, "write", TransferId: upload.TransferId, Position: position,
                Data: chunk.Data, Compressed: chunk.Compressed, RawLength: chunk.RawLength))).Success);
        }
        Assert.True((await client.SendAsync(new FilesRequest(0, "finish", TransferId: upload.TransferId))).Success);
        Assert.Equal(content, File.ReadAllBytes(uploaded));

        var renamed = Path.Combine(client.Root, "renamed.bin");
        Assert.True((await client.SendAsync(new FilesRequest(0, "rename", uploaded, renamed))).Success);
        // The folder still holds 501 files and a subfolder, so success here means delete removes a
        // non-empty folder.
        Assert.True((await client.SendAsync(new FilesRequest(0, "delete", folder))).Success);
        Assert.True(File.Exists(renamed) && !File.Exists(uploaded) && !Directory.Exists(folder));
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 1)]
    public async Task RdpFilesSessionEndsOnRequestBeforeHelloOrRepeatedId(bool hello, long id)
    {
        await using var client = await RdpFilesTestClient.StartAsync();
        if (hello) await client.SendAsync(new FilesRequest(0, "hello"));
        // SendRawAsync keeps the given id: without hello this is the first request, and after
        // hello, which SendAsync sent with id 1, id 1 is a repeat; both rows expect
        // HandshakeRequired.
        await client.SendRawAsync(new FilesRequest(id, "list", client.Root));
        // The failure shows on the session task, not as a response.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.Session);
        Assert.Equal("HandshakeRequired", error.Message);
    }

    [Theory]
    [InlineData("relative/folder")]
    [InlineData(@"\\server\share\folder")]
    public async Task RdpFilesSessionRefusesPathsOutsideLocalFolders(string path)
    {
        await using var client = await RdpFilesTestClient.StartAsync();
        await client.SendAsync(new FilesRequest(0, "hello"));
        var refused = await client.SendAsync(new FilesRequest(0, "list", path));
        Assert.False(refused.Success);
        Assert.Equal("PathNotAllowed", refused.Error);
        // A refused path is an error for that request only; the session keeps answering
        // afterwards.
        Assert.True((await client.SendAsync(new FilesRequest(0, "hello"))).Success);
    }

    [Fact]
    public async Task RdpFilesSessionDropsAnUploadFinishedShortOfItsSize()
    {
        await using var client = await RdpFilesTestClient.StartAsync();
        await client.SendAsync(new FilesRequest(0, "hello"));
        var target = Path.Combine(client.Root, "short.bin");
        var upload = await client.SendAsync(new FilesRequest(0, "upload", target, Size: 10));
        var chunk = ChunkCompression.Encode(new byte[] { 1, 2, 3 });
        // Three bytes are written against a declared size of 10.
        await client.SendAsync(new FilesRequest(0, "write", TransferId: upload.TransferId, Data: chunk.Data, RawLength: chunk.RawLength));
        var finished = await client.SendAsync(new FilesRequest(0, "finish", TransferId: upload.TransferId));
        Assert.Equal("TransferIncomplete", finished.Error);
        // The root must be empty afterwards: neither short.bin nor any partial file may remain.
        Assert.Empty(Directory.GetFileSystemEntries(client.Root));
    }

    [Theory]
    [InlineData("folder/inner.txt", null)]
    [InlineData("../outside.txt", "BundleEntryOutside")]
    public async Task RdpFilesSessionExtractsBundlesInsideTheirTarget(string entryName, string? error)
    {
        await using var client = await RdpFilesTestClient.StartAsync();
        await client.SendAsync(new FilesRequest(0, "hello"));
        var bundle = Path.Combine(client.Root, "bundle.zip");
        // The archive holds one entry named by the test data and is closed before the request, so
        // the zip is complete on disk.
        using (var archive = ZipFile.Open(bundle, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            writer.Write("inner");
        var destination = Path.Combine(client.Root, "target");
        var extracted = await client.SendAsync(new FilesRequest(0, "extract", bundle, destination));
        Assert.Equal(error, extracted.Error);
        // For the allowed entry the file lands under destination/folder; for the escaping entry
        // nothing is written anywhere and the error is BundleEntryOutside.
        Assert.Equal(error is null, File.Exists(Path.Combine(destination, "folder", "inner.txt")));
        Assert.False(File.Exists(Path.Combine(client.Root, "outside.txt")));
    }
}
