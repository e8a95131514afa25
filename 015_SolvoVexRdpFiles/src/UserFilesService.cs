/*
 * Serves file-agent requests: listing, chunked downloads and uploads tracked by transfer id,
 * mkdir, rename, delete and zip extraction, all on paths validated by LocalFileRules. ExecuteAsync
 * dispatches on the operation name and turns I/O, access and validation failures into failed
 * responses carrying the exception message. Open transfers live in a dictionary of at most eight
 * streams; download or upload opens one, read or write moves chunks, and finish or cancel removes
 * it. The dictionary has no locking. The session check runs before an upload is committed and
 * before each extracted entry.
 */
using System.IO.Compression;

namespace SolvoVex.RdpFiles;

/// <summary>
/// Carries out the jrfiles operations in the signed-in user's own context. Requests arrive one at
/// a time from FilesAgentSession.
/// </summary>
internal sealed class UserFilesService(Action validateSession) : IDisposable
{
    private const int MaximumTransfers = 8;
    /// <summary>
    /// Throws once the session has ended; it runs before an upload is committed and before each
    /// extracted entry, so that work stops.
    /// </summary>
    private readonly Action _validateSession = validateSession ?? throw new ArgumentNullException(nameof(validateSession));
    private readonly Dictionary<string, Transfer> _transfers = new(StringComparer.Ordinal);

    /// <summary>
    /// True while any download or upload has not yet been finished, cancelled or disposed.
    /// </summary>
    public bool HasActiveTransfer => _transfers.Count > 0;

    // No operation starts a shell.
    public bool HasActiveShell => false;

    public async Task<FilesResponse> ExecuteAsync(FilesRequest request, CancellationToken token)
    {
        try
        {
            // "hello" answers with the protocol version carried in Size.
            return request.Operation switch
            {
                "hello" => new FilesResponse(request.Id, true, Size: FilesProtocol.Version),
                "list" => List(request),
                "download" => OpenDownload(request),
                "read" => await ReadAsync(request, token).ConfigureAwait(false),
                "upload" => OpenUpload(request),
                "write" => await WriteAsync(request, token).ConfigureAwait(false),
                "finish" => await FinishAsync(request, token).ConfigureAwait(false),
                "cancel" => Cancel(request),
                "mkdir" => Done(request, () => Directory.CreateDirectory(LocalFileRules.ValidateLocalPath(request.Path))),
                "rename" => Done(request, () => LocalFileRules.Rename(LocalFileRules.ValidateLocalPath(request.Path), Target(request))),
                "delete" => Done(request, () => LocalFileRules.Delete(LocalFileRules.ValidateLocalPath(request.Path))),
                "extract" => Done(request, () => Extract(LocalFileRules.ValidateLocalPath(request.Path), Target(request), token)),
                _ => throw new InvalidDataException("UnknownOperation")
            };
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or InvalidDataException
                                              or ArgumentException)
        {
            // Only these exception kinds become a failed response; any other ends the session.
            return new FilesResponse(request.Id, false, exception.Message);
        }
    }

    private static FilesResponse Done(FilesRequest request, Action operation)
    {
        // Exceptions from the operation propagate to ExecuteAsync's filter, which decides between
        // a failed response and ending the session.
        operation();
        return new FilesResponse(request.Id, true);
    }

    /// <summary>
    /// A missing target is reported as TargetMissing before path validation runs.
    /// </summary>
    private static string Target(FilesRequest request) =>
        LocalFileRules.ValidateLocalPath(request.TargetPath ?? throw new InvalidDataException("TargetMissing"));

    private static FilesResponse List(FilesRequest request)
    {
        // Offset must be non-negative and the page size between 1 and MaxPageSize (500).
        if (request.Offset < 0 || request.PageSize is < 1 or > LocalFileRules.MaxPageSize)
            throw new InvalidDataException("InvalidPage");
        var path = LocalFileRules.ValidateLocalPath(request.Path);
        var (entries, hasMore) = LocalFileRules.ListDirectory(path, request.Offset, request.PageSize);
        // A root has no parent.
        return new FilesResponse(request.Id, true, Entries: entries,
            Parent: Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)), HasMore: hasMore);
    }

    private FilesResponse OpenDownload(FilesRequest request)
    {
        var path = LocalFileRules.ValidateLocalPath(request.Path);
        // FileShare.Read lets others read but not write while the download is open; the length
        // checked here becomes the transfer's fixed Size.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        if (stream.Length > FilesProtocol.MaximumFileSize)
        {
            stream.Dispose();
            throw new InvalidDataException("FileLimit");
        }
        return Add(request, new Transfer(stream, null, stream.Length));
    }

    private FilesResponse OpenUpload(FilesRequest request)
    {
        var target = LocalFileRules.ValidateLocalPath(request.Path);
        // Size is the announced length; 0 is accepted and gives an upload that finish commits
        // without any writes.
        if (request.Size is < 0 or > FilesProtocol.MaximumFileSize) throw new InvalidDataException("FileLimit");
        // Existing entries are never overwritten; the partial file beside the target makes the
        // final move one within the same volume.
        if (File.Exists(target) || Directory.Exists(target)) throw new IOException("TargetExists");
        // Example: target "C:\data\a.txt" gives a partial file such as "C:\data\.solvovex-<32 hex
        // digits>.part".
        var partial = Path.Combine(Path.GetDirectoryName(target) ?? throw new InvalidDataException("PathNotAllowed"),
            ".solvovex-" + Guid.NewGuid().ToString("N") + ".part");
        // CreateNew fails if the partial name already exists; FileShare.None keeps other processes
        // out until it is moved or deleted.
        var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
        return Add(request, new Transfer(stream, target, request.Size));
    }

    private FilesResponse Add(FilesRequest request, Transfer transfer)
    {
        // The stream already opened is discarded before throwing, so a refused ninth transfer
        // leaves no open handle or partial file.
        if (_transfers.Count >= MaximumTransfers)
        {
            transfer.Discard();
            throw new InvalidDataException("TransferLimit");
        }
        var id = Guid.NewGuid().ToString("N");
        _transfers.Add(id, transfer);
        return new FilesResponse(request.Id, true, TransferId: id, Size: transfer.Size);
    }

    private Transfer Find(FilesRequest request, bool upload)
    {
        // A set Target marks an upload, so a download id sent to write, or an upload id sent to
        // read, counts as unknown.
        if (request.TransferId is null || !_transfers.TryGetValue(request.TransferId, out var transfer) || (transfer.Target != null) != upload)
            throw new InvalidDataException("UnknownTransfer");
        return transfer;
    }

    private async Task<FilesResponse> ReadAsync(FilesRequest request, CancellationToken token)
    {
        var transfer = Find(request, upload: false);
        // Example: Size 10,000, Position 9,000 and Count 4,096 pass the checks and read 1,000
        // bytes; Position 10,000 is refused.
        if (request.Count is < 1 or > FilesProtocol.MaximumChunk || request.Position < 0 || request.Position >= transfer.Size)
            throw new InvalidDataException("InvalidRange");
        // The last chunk may be shorter than Count.
        var raw = new byte[(int)Math.Min(request.Count, transfer.Size - request.Position)];
        // Seeking before each read lets chunks be requested in any order or read again.
        transfer.Stream.Position = request.Position;
        await transfer.Stream.ReadExactlyAsync(raw, token).ConfigureAwait(false);
        // Compressed and RawLength in the reply tell the peer how to decode Data.
        var chunk = ChunkCompression.EncodeOwned(raw);
        return new FilesResponse(request.Id, true, TransferId: request.TransferId, Size: transfer.Size,
            Data: chunk.Data, Compressed: chunk.Compressed, RawLength: chunk.RawLength);
    }

    private async Task<FilesResponse> WriteAsync(FilesRequest request, CancellationToken token)
    {
        var transfer = Find(request, upload: true);
        // The data is decoded first, so the range check below uses its decoded length.
        var raw = ChunkCompression.Decode(request.Data, request.Compressed, request.RawLength);
        // Chunks arrive in order and never pass the announced size.
        if (request.Position != transfer.Stream.Position || raw.Length > transfer.Size - request.Position)
            throw new InvalidDataException("InvalidRange");
        await transfer.Stream.WriteAsync(raw, token).ConfigureAwait(false);
        // Size in this reply is the new stream position, the number of bytes received so far.
        return new FilesResponse(request.Id, true, TransferId: request.TransferId, Size: transfer.Stream.Position);
    }

    /// <summary>
    /// Ends a download, or commits an upload that received exactly its announced size. Either way
    /// the transfer is gone afterwards; a failed upload leaves no partial file.
    /// </summary>
    private async Task<FilesResponse> FinishAsync(FilesRequest request, CancellationToken token)
    {
        // The transfer leaves the dictionary before anything else, so even a failed finish forgets
        // it.
        var transfer = Take(request);
        try
        {
            if (transfer.Target is { } target)
            {
                // Example: announced 5,000 bytes with 4,096 written fails as TransferIncomplete,
                // and the finally block deletes the partial file.
                if (transfer.Stream.Position != transfer.Size) throw new InvalidDataException("TransferIncomplete");
                await transfer.Stream.FlushAsync(token).ConfigureAwait(false);
                // The data reaches the disk and the stream closes before the rename, since the
                // move needs the file no longer held open.
                transfer.Stream.Flush(flushToDisk: true);
                transfer.Stream.Dispose();
                _validateSession();
                // With overwrite false, a target that appeared after the upload opened makes the
                // move throw, and the partial file is then deleted.
                File.Move(transfer.Partial, target, overwrite: false);
            }
        }
        finally
        {
            // After a successful move the partial file no longer exists, so Discard only disposes
            // the already closed stream.
            transfer.Discard();
        }
        return new FilesResponse(request.Id, true, TransferId: request.TransferId);
    }

    private FilesResponse Cancel(FilesRequest request)
    {
        // Cancelling a download just closes the stream; cancelling an upload also deletes its
        // partial file.
        Take(request).Discard();
        return new FilesResponse(request.Id, true, TransferId: request.TransferId);
    }

    private Transfer Take(FilesRequest request) =>
        request.TransferId is not null && _transfers.Remove(request.TransferId, out var transfer)
            ? transfer
            : throw new InvalidDataException("UnknownTransfer");

    /// <summary>
    /// Extracts a zip bundle into a directory after BundleArchiveIndex has checked its directory.
    /// Entries may not leave the destination or replace anything already there.
    /// </summary>
    private void Extract(string archivePath, string destination, CancellationToken token)
    {
        BundleArchiveIndex.Validate(archivePath);
        using var archive = ZipFile.OpenRead(archivePath);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Comparing against the remaining allowance rather than adding first keeps the total
            // from overflowing; with total at MaximumFileSize minus 10, an 11-byte entry is
            // refused.
            if (entry.Length > FilesProtocol.MaximumFileSize - total) throw new InvalidDataException("BundleLimit");
            total += entry.Length;
        }

        // The trailing separator keeps a sibling such as "C:\outX" from passing the prefix check
        // for "C:\out".
        var root = Path.EndsInDirectorySeparator(destination) ? destination : destination + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            _validateSession();
            // GetFullPath resolves ".." inside entry names, so an entry like "../x.txt" lands
            // outside root and is refused.
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("BundleEntryOutside");
            // Names ending in a slash are directories.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            // Parent folders of a file entry are created even when the archive lists no directory
            // entries for them.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite false, an existing file makes extraction throw; entries already
            // written stay in place.
            entry.ExtractToFile(target, overwrite: false);
        }
    }

    public void Dispose()
    {
        // Closes every open stream and deletes every upload's partial file.
        foreach (var transfer in _transfers.Values) transfer.Discard();
        _transfers.Clear();
    }

    /// <summary>
    /// Target is null for a download; for an upload, Stream writes the partial file.
    /// </summary>
    private sealed class Transfer(FileStream stream, string? target, long size)
    {
        public FileStream Stream { get; } = stream;
        public string? Target { get; } = target;
        public long Size { get; } = size;
        /// <summary>
        /// For uploads this is the .part path; for downloads it is the source file itself.
        /// </summary>
        public string Partial { get; } = stream.Name;

        public void Discard()
        {
            Stream.Dispose();
            // Only uploads delete their file, since a download's Partial is the source file.
            if (Target != null) File.Delete(Partial);
        }
    }
}
