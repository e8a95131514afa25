/*
 * Turns a local file, a directory or a selection of paths into payloads ready to send, writing
 * temporary zip archives under SolvoVex/outgoing in the temp folder when compression or bundling
 * is needed. A single file is zipped only if a fast Deflate pass over its first 256 KiB shrinks it
 * enough; otherwise the file itself is sent and kept. A directory is first counted and
 * size-checked, then zipped whole or, on the batch path, split greedily into numbered part
 * archives that share one batch id. The single and batch entry points resolve the full path and
 * run their work through MappedDriveAccess.Run. Each archive step deletes its own partial file
 * when it fails, and the returned transfers mark finished archives for deletion after sending.
 */
using System.IO.Compression;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal static class TransferArchivePreparer
{
    private const int SampleBytes = 262_144;
    /// <summary>
    /// Caps the whole directory tree, with the root itself counted as the first entry.
    /// </summary>
    private const int MaxArchiveEntries = 250_000;
    /// <summary>
    /// 250 GiB of uncompressed file content for one directory.
    /// </summary>
    private const long MaxExpandedBytes = 268_435_456_000;
    /// <summary>
    /// 2 GiB: the batch path packs files into parts up to this size.
    /// </summary>
    private const long TargetPartBytes = 2_147_483_648L;
    /// <summary>
    /// 100 GiB: the limit for a single unarchived file, for any finished archive, and for the part
    /// size a caller may request.
    /// </summary>
    private const long MaxTransferBytes = 107_374_182_400L;
    private const int MaxSelectionEntries = FileSelection.MaxEntries;
    private const long MaxSelectionBytes = FileSelection.MaxExpandedBytes;
    /// <summary>
    /// Recursion skips reparse points, so links and junctions inside the tree are never entered.
    /// With IgnoreInaccessible false, an unreadable subfolder makes enumeration throw instead of
    /// silently dropping content.
    /// </summary>
    private static readonly EnumerationOptions SafeRecursion = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    /// <summary>
    /// Compared case-insensitively. The list decides both whether a lone file is sampled for
    /// compression and whether a zip entry is only stored.
    /// </summary>
    private static readonly HashSet<string> AlreadyCompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".gz", ".bz2", ".xz", ".jpg", ".jpeg", ".png", ".gif", ".webp",
        ".mp3", ".mp4", ".mkv", ".avi", ".mov", ".pdf", ".docx", ".xlsx", ".pptx", ".exe", ".dll"
    };

    public static async Task<PreparedTransfer> PrepareAsync(string sourcePath, CancellationToken ct)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        return await MappedDriveAccess.Run(fullPath, () => PrepareCoreAsync(fullPath, ct)).ConfigureAwait(false);
    }

    private static async Task<PreparedTransfer> PrepareCoreAsync(string fullPath, CancellationToken ct)
    {
        // A path that names a file takes the single-file branch. Directories are checked next, and
        // anything else throws FileNotFoundException.
        if (File.Exists(fullPath))
        {
            var info = new FileInfo(fullPath);
            if (info.Length > MaxTransferBytes)
                throw new InvalidDataException("Die Datei ist größer als 100 GiB.");
            // Empty files skip sampling and are sent as they are.
            if (info.Length > 0 && await IsCompressionWorthwhileAsync(fullPath, info.Length, ct).ConfigureAwait(false))
                return await CreateArchiveAsync(fullPath, isDirectory: false, info.Name, originalLength: info.Length, ct).ConfigureAwait(false);
            // The original file is the payload here, so it must not be deleted after sending.
            return new PreparedTransfer(fullPath, info.Name, IsArchive: false, null, info.Length, DeletePayloadAfterSend: false);
        }
        if (!Directory.Exists(fullPath))
            throw new FileNotFoundException("Datei oder Verzeichnis wurde nicht gefunden.", fullPath);

        var total = 0L;
        // Starts at 1 for the root directory. Subdirectories and files are then added to the same
        // count.
        var entries = 1;
        foreach (var _ in Directory.EnumerateDirectories(fullPath, "*", SafeRecursion))
        {
            ct.ThrowIfCancellationRequested();
            if (++entries > MaxArchiveEntries)
                throw new InvalidDataException("Das Verzeichnis überschreitet die sichere Archivgrenze von 250.000 Einträgen.");
        }
        foreach (var file in Directory.EnumerateFiles(fullPath, "*", SafeRecursion))
        {
            ct.ThrowIfCancellationRequested();
            // checked turns a long overflow into an OverflowException instead of letting the total
            // wrap below the limit.
            total = checked(total + new FileInfo(file).Length);
            if (total > MaxExpandedBytes || ++entries > MaxArchiveEntries)
                throw new InvalidDataException("Das Verzeichnis überschreitet 250 GiB oder 250.000 Einträge.");
        }
        return await CreateArchiveAsync(
            fullPath,
            isDirectory: true,
            new DirectoryInfo(fullPath).Name,
            originalLength: total,
            ct).ConfigureAwait(false);
    }

    public static Task<PreparedTransferBatch> PrepareBatchAsync(string sourcePath, CancellationToken ct)
        => PrepareBatchAsync(sourcePath, TargetPartBytes, ct);

    internal static async Task<PreparedTransfer?> PrepareSelectionAsync(string[] paths, CancellationToken ct)
    {
        // Each path goes through the session service's validation, and the file names become
        // top-level folder names under FileSelection.ArchiveRoot in the zip.
        var sources = paths.Select(FileSystemSessionService.ValidateLocalPath).ToArray();
        var roots = sources.Select(Path.GetFileName).ToArray();
        FileSystemSessionService.ValidateSelectionNames(roots!);
        var entries = new List<(string Path, string Name, long? Length)>();
        var total = 0L;
        for (var index = 0; index < sources.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            // Hitting a limit makes the method return null rather than throw; only links or
            // changed files raise exceptions.
            if (entries.Count >= MaxSelectionEntries)
                return null;
            var source = sources[index];
            var root = $"{FileSelection.ArchiveRoot}/{roots[index]}";
            // The callback reports false when AddEntry refuses an entry, and the whole preparation
            // then ends with null.
            if (!MappedDriveAccess.Run(source, () =>
            {
                FileReceiveCommit.CheckAncestors(source);
                if (Directory.Exists(source))
                {
                    // The selected directory gets its own folder entry, added without the
                    // per-entry limit check.
                    entries.Add((source, root + "/", null));
                    foreach (var path in Directory.EnumerateFileSystemEntries(source, "*", SafeRecursion))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Zip entry names use forward slashes regardless of the platform
                        // separator.
                        var relative = Path.GetRelativePath(source, path).Replace('\\', '/');
                        if (!AddEntry(path, root + "/" + relative)) return false;
                    }
                    return true;
                }
                return AddEntry(source, root);
            }))
                return null;

            // A local function that shares entries and total with the loop, so the entry cap and
            // the byte budget apply across all selected paths.
            bool AddEntry(string path, string name)
            {
                if (entries.Count >= MaxSelectionEntries)
                    return false;
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A selected path is a link.");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    entries.Add((path, name + "/", null));
                    return true;
                }
                var length = new FileInfo(path).Length;
                // Comparing with the remaining budget avoids computing total + length, which could
                // overflow. For example, with a budget of 100 and 70 already used, a 40-byte file
                // is refused because 40 > 30.
                if (length > MaxSelectionBytes - total)
                    return false;
                total += length;
                entries.Add((path, name, length));
                return true;
            }
        }
        var outgoing = Path.Combine(Path.GetTempPath(), "SolvoVex", "outgoing");
        Directory.CreateDirectory(outgoing);
        // A fresh GUID name with FileMode.CreateNew means a clash throws instead of overwriting an
        // existing file.
        var archivePath = Path.Combine(outgoing, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using var output = new FileStream(archivePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, useAsync: true);
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each entry is checked again at write time. Files must still have the length
                    // recorded earlier, and a directory that is no longer a directory throws.
                    await MappedDriveAccess.Run(entry.Path, async () =>
                    {
                        FileReceiveCommit.CheckAncestors(entry.Path);
                        if (entry.Length is { } expectedLength)
                            await AddFileAsync(archive, entry.Path, entry.Name, ct, expectedLength).ConfigureAwait(false);
                        else if (Directory.Exists(entry.Path))
                            archive.CreateEntry(entry.Name);
                        else throw new IOException("A selected directory changed during preparation.");
                    }).ConfigureAwait(false);
                }
            }
            // The ZipArchive has been disposed by now, so its central directory has already been
            // written to the still-open stream.
            await output.FlushAsync(ct).ConfigureAwait(false);
            // The declared length is the sum of the selected file sizes, not the size of the
            // archive.
            return new PreparedTransfer(archivePath, FileSelection.ArchiveRoot + ".zip", true, FileSelection.ArchiveRoot, total, true);
        }
        catch
        {
            // Delete failures are swallowed so that the original exception is the one rethrown.
            try { File.Delete(archivePath); } catch { }
            throw;
        }
    }

    internal static async Task<PreparedTransferBatch> PrepareBatchAsync(string sourcePath, long targetPartBytes, CancellationToken ct)
    {
        // The requested part size must lie between 1 byte and the 100 GiB transfer limit.
        if (targetPartBytes < 1 || targetPartBytes > MaxTransferBytes)
            throw new ArgumentOutOfRangeException(nameof(targetPartBytes));
        var fullPath = Path.GetFullPath(sourcePath);
        return await MappedDriveAccess.Run(fullPath, () => PrepareBatchCoreAsync(fullPath, targetPartBytes, ct)).ConfigureAwait(false);
    }

    private static async Task<PreparedTransferBatch> PrepareBatchCoreAsync(string fullPath, long targetPartBytes, CancellationToken ct)
    {
        if (!Directory.Exists(fullPath))
        {
            // A file or a missing path falls back to the single-transfer logic and yields a batch
            // with no id and one entry.
            var transfer = await PrepareCoreAsync(fullPath, ct).ConfigureAwait(false);
            return new PreparedTransferBatch(null, [transfer]);
        }

        var files = new List<(string Path, long Length)>();
        var total = 0L;
        var entries = 1;
        foreach (var _ in Directory.EnumerateDirectories(fullPath, "*", SafeRecursion))
        {
            ct.ThrowIfCancellationRequested();
            if (++entries > MaxArchiveEntries)
                throw new InvalidDataException("Das Verzeichnis überschreitet 250.000 Einträge.");
        }
        foreach (var file in Directory.EnumerateFiles(fullPath, "*", SafeRecursion))
        {
            ct.ThrowIfCancellationRequested();
            var length = new FileInfo(file).Length;
            // This per-file check is needed here because a file that is too large cannot fit into
            // any part.
            if (length > MaxTransferBytes)
                throw new InvalidDataException("Eine Datei im Verzeichnis ist größer als 100 GiB.");
            total = checked(total + length);
            if (total > MaxExpandedBytes || ++entries > MaxArchiveEntries)
                throw new InvalidDataException("Das Verzeichnis überschreitet 250 GiB oder 250.000 Einträge.");
            files.Add((file, length));
        }
        // A tree that fits into one part is archived whole, and the batch has no id.
        if (total <= targetPartBytes)
        {
            var transfer = await CreateArchiveAsync(fullPath, isDirectory: true, new DirectoryInfo(fullPath).Name, total, ct).ConfigureAwait(false);
            return new PreparedTransferBatch(null, [transfer]);
        }

        var groups = new List<List<string>>();
        var current = new List<string>();
        var currentBytes = 0L;
        foreach (var file in files)
        {
            // Greedy packing in enumeration order: a part is closed when the next file would push
            // it past the target. A file larger than the target still gets a part of its own. With
            // a 2 GiB target and files of 1.5, 1.0 and 0.3 GiB, the parts are [1.5] and [1.0,
            // 0.3].
            if (current.Count > 0 && currentBytes + file.Length > targetPartBytes) { groups.Add(current); current = []; currentBytes = 0; }
            current.Add(file.Path);
            currentBytes = checked(currentBytes + file.Length);
        }
        if (current.Count > 0) groups.Add(current);

        var rootName = new DirectoryInfo(fullPath).Name;
        var parts = new List<PreparedTransfer>(groups.Count);
        try
        {
            for (var index = 0; index < groups.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // Only the first part adds the subdirectory entries, so empty folders appear once.
                // Every part declares the whole directory's total as its original length and is
                // numbered from 1.
                parts.Add(await CreateDirectoryPartAsync(
                    fullPath,
                    rootName,
                    groups[index],
                    index == 0,
                    total,
                    index + 1,
                    ct).ConfigureAwait(false));
            }
            // One new GUID ties together all the parts of this batch.
            return new PreparedTransferBatch(Guid.NewGuid(), parts);
        }
        catch
        {
            // On failure, every part already written is disposed before the exception is rethrown.
            foreach (var part in parts) part.Dispose();
            throw;
        }
    }

    private static async Task<bool> IsCompressionWorthwhileAsync(string path, long length, CancellationToken ct)
    {
        // Files under 256 KiB and files with a known compressed extension are never zipped on the
        // single-file path.
        if (length < SampleBytes || AlreadyCompressedExtensions.Contains(Path.GetExtension(path)))
            return false;
        var take = (int)Math.Min(length, SampleBytes);
        var sample = new byte[take];
        await using (var input = File.OpenRead(path))
        {
            // Passing false means a shorter read does not throw. The sample is then trimmed to the
            // bytes actually read.
            var read = await input.ReadAtLeastAsync(sample, take, false, ct).ConfigureAwait(false);
            if (read != take)
                Array.Resize(ref sample, read);
        }
        using var output = new MemoryStream();
        // The DeflateStream must be disposed before output.Length is read, so the final compressed
        // block is counted.
        await using (var compressed = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            await compressed.WriteAsync(sample, ct).ConfigureAwait(false);
        // Compression pays off only below 90% of the sample size. For a full 262,144-byte sample,
        // the output must be under 235,929.6 bytes.
        return output.Length < sample.Length * 0.90;
    }

    private static async Task<PreparedTransfer> CreateArchiveAsync(
        string sourcePath,
        bool isDirectory,
        string rootName,
        long originalLength,
        CancellationToken ct)
    {
        var outputDirectory = Path.Combine(Path.GetTempPath(), "SolvoVex", "outgoing");
        Directory.CreateDirectory(outputDirectory);
        var archivePath = Path.Combine(outputDirectory, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using var output = new FileStream(
                archivePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true);
            // leaveOpen keeps the file stream usable after the archive is disposed, so it can be
            // flushed and measured.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                if (isDirectory)
                {
                    // The root folder entry comes first. Subdirectories follow as entries so that
                    // empty folders survive extraction.
                    archive.CreateEntry(rootName + "/");
                    foreach (var directory in Directory.EnumerateDirectories(sourcePath, "*", SafeRecursion))
                    {
                        ct.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(sourcePath, directory).Replace('\\', '/');
                        // Trimming the slash and appending one guarantees that each directory
                        // entry name ends in exactly one slash.
                        archive.CreateEntry(rootName + "/" + relative.TrimEnd('/') + "/");
                    }
                    foreach (var file in Directory.EnumerateFiles(sourcePath, "*", SafeRecursion))
                    {
                        ct.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(sourcePath, file).Replace('\\', '/');
                        await AddFileAsync(archive, file, rootName + "/" + relative, ct).ConfigureAwait(false);
                    }
                }
                else
                {
                    // A lone file becomes a single entry named after the file, with no folder.
                    await AddFileAsync(archive, sourcePath, rootName, ct).ConfigureAwait(false);
                }
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            var archiveLength = output.Length;
            // An empty or oversized archive throws inside the try block, so the catch below
            // deletes it.
            if (archiveLength <= 0 || archiveLength > MaxTransferBytes)
                throw new InvalidDataException("Das komprimierte Paket überschreitet 100 GiB.");
            return new PreparedTransfer(
                archivePath,
                rootName + ".zip",
                IsArchive: true,
                rootName,
                originalLength,
                DeletePayloadAfterSend: true);
        }
        catch
        {
            try { File.Delete(archivePath); } catch { /* Abbruch ist bereits die primäre Ursache. */ }
            throw;
        }
    }

    private static async Task<PreparedTransfer> CreateDirectoryPartAsync(
        string sourcePath,
        string rootName,
        IReadOnlyList<string> files,
        bool includeDirectories,
        long originalLength,
        int partNumber,
        CancellationToken ct)
    {
        var outputDirectory = Path.Combine(Path.GetTempPath(), "SolvoVex", "outgoing");
        Directory.CreateDirectory(outputDirectory);
        // Each part is written to its own GUID-named temp file, like a single archive.
        var archivePath = Path.Combine(outputDirectory, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using var output = new FileStream(
                archivePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                useAsync: true);
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Jeder Teil bleibt allein lauffähig, ohne leere Verzeichniseinträge zu duplizieren.
                archive.CreateEntry(rootName + "/");
                if (includeDirectories)
                {
                    foreach (var directory in Directory.EnumerateDirectories(sourcePath, "*", SafeRecursion))
                    {
                        ct.ThrowIfCancellationRequested();
                        var relative = Path.GetRelativePath(sourcePath, directory).Replace('\\', '/');
                        archive.CreateEntry(rootName + "/" + relative.TrimEnd('/') + "/");
                    }
                }
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(sourcePath, file).Replace('\\', '/');
                    await AddFileAsync(archive, file, rootName + "/" + relative, ct).ConfigureAwait(false);
                }
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            var archiveLength = output.Length;
            if (archiveLength <= 0 || archiveLength > MaxTransferBytes)
                throw new InvalidDataException("Ein Archivteil überschreitet 100 GiB.");
            return new PreparedTransfer(
                archivePath,
                $"{rootName}.part{partNumber:D4}.zip",
                IsArchive: true,
                rootName,
                originalLength,
                DeletePayloadAfterSend: true);
        }
        catch
        {
            try { File.Delete(archivePath); } catch { /* Abbruch ist bereits die primäre Ursache. */ }
            throw;
        }
    }

    private static async Task AddFileAsync(
        ZipArchive archive,
        string filePath,
        string entryName,
        CancellationToken ct,
        long? expectedLength = null)
    {
        // Stored entries avoid spending time recompressing data that is already compressed.
        var level = AlreadyCompressedExtensions.Contains(Path.GetExtension(filePath))
            ? CompressionLevel.NoCompression
            : CompressionLevel.Fastest;
        var entry = archive.CreateEntry(entryName, level);
        var modified = File.GetLastWriteTimeUtc(filePath);
        // Zip timestamps cannot hold dates before 1980, so older modification times are clamped to
        // 1 January 1980 UTC.
        entry.LastWriteTime = modified.Year < 1980
            ? new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero)
            : modified;
        // Disposing at method end closes the entry before the caller creates the next one, since a
        // zip being created allows only one open entry at a time.
        await using var target = entry.Open();
        await using var source = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            useAsync: true);
        // Only the selection path passes an expected length. A size change since enumeration
        // aborts the archive instead of packing different data.
        if (expectedLength is { } length && source.Length != length)
            throw new IOException("A selected file changed during preparation.");
        await source.CopyToAsync(target, 64 * 1024, ct).ConfigureAwait(false);
    }
}
