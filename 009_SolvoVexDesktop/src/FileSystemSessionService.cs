/*
 * Performs local file-system work for remote file management: paged directory listings, rename,
 * delete and create-directory requests, free-space checks, and storing received transfers.
 * Incoming paths pass through ValidateLocalPath, and the disk work itself runs inside
 * MappedDriveAccess.Run. A received single file is copied into a uniquely named .part file with an
 * exact length check, then placed by ResolveTarget and CommitItem according to the conflict
 * policy. An archive goes to ExtractArchive. A multi-part archive is extracted part by part into a
 * per-batch staging directory, which is committed after the last part and deleted on any failure.
 */
using System.IO;
using System.IO.Compression;

using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// The Desktop owns privileged local file-system actions.
/// </summary>
internal static partial class FileSystemSessionService
{
    /// <summary>
    /// Listing page size; MaxPageSize is the same value.
    /// </summary>
    public const int DefaultPageSize = 500;
    public const int MaxPageSize = DefaultPageSize;
    /// <summary>
    /// Shared entry cap: it limits a directory listing and the number of entries a multi-part
    /// archive series may expand to.
    /// </summary>
    private const int MaxArchiveEntries = 250_000;
    /// <summary>
    /// 250 GiB, that is 268,435,456,000 bytes, the most a multi-part archive series may expand to
    /// on disk.
    /// </summary>
    private const long MaxExpandedBytes = 250L * 1024 * 1024 * 1024;

    /// <summary>
    /// Exposes the no-follow recursive delete to other code in the assembly.
    /// </summary>
    internal static void DeleteDirectoryNoFollowForJobs(string path) => DeleteDirectoryNoFollow(path);

    private static FileSystemListResponse ListDirectory(string path, int offset, int pageSize)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Verzeichnis wurde nicht gefunden.");

        // Taking one entry past the cap detects an oversized directory without materializing every
        // entry beyond it.
        var raw = Directory.EnumerateFileSystemEntries(path).Take(MaxArchiveEntries + 1).ToArray();
        if (raw.Length > MaxArchiveEntries)
            throw new InvalidDataException("Das Verzeichnis enthält mehr als 250.000 Einträge.");

        // Every entry is sorted before paging, so each page is a stable slice. Descending on
        // IsDirectory puts directories (true) before files, and each group is ordered by name,
        // ignoring case.
        var ordered = raw
            .Select(CreateEntry)
            .OrderByDescending(static entry => entry.IsDirectory)
            .ThenBy(static entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Asks for one extra entry to learn whether another page follows. Example: 1,203 entries,
        // pageSize 500, offset 1000 gives 203 entries, so hasMore is false. At offset 0 it takes
        // 501, so hasMore is true and 500 are returned. The flag after the offset is true whenever
        // offset > 0.
        var page = ordered.Skip(offset).Take(pageSize + 1).ToArray();
        var hasMore = page.Length > pageSize;
        var entries = page.Take(pageSize).ToArray();
        return new FileSystemListResponse(path, entries, null, offset, offset > 0, hasMore, false);
    }

    public static FileSystemOperationResult Execute(FileSystemOperationRequest request)
    {
        try
        {
            var source = ValidateLocalPath(request.SourcePath);
            // Only Rename needs a target, so the target path is validated only for Rename. For
            // every other operation the target stays null.
            var target = request.Operation == FileSystemOperationKind.Rename
                ? ValidateLocalPath(request.TargetPath ?? throw new InvalidDataException("Zielpfad fehlt."))
                : null;

            // Any exception of the four filtered types, including FileNotFoundException and
            // DirectoryNotFoundException (both IOExceptions), becomes a failed result carrying its
            // message. Other exception types propagate to the caller.
            MappedDriveAccess.Run(source, () => ExecuteOperation(request.Operation, source, target), target);
            return new FileSystemOperationResult(true);
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or InvalidDataException
                                              or ArgumentException)
        {
            return new FileSystemOperationResult(false, exception.Message);
        }
    }

    private static void ExecuteOperation(FileSystemOperationKind operation, string source, string? target)
    {
        switch (operation)
        {
            case FileSystemOperationKind.Rename:
                // Rename and Delete refuse a drive root. CreateDirectory skips this check because
                // creating an existing root is harmless.
                EnsureMutablePath(source);
                // overwrite: false and Directory.Move both throw if the target already exists, so
                // a rename never replaces an entry.
                if (File.Exists(source)) File.Move(source, target!, overwrite: false);
                else if (Directory.Exists(source)) Directory.Move(source, target!);
                else throw new FileNotFoundException("Quelle wurde nicht gefunden.");
                break;

            case FileSystemOperationKind.Delete:
                EnsureMutablePath(source);
                if (File.Exists(source)) File.Delete(source);
                else if (Directory.Exists(source)) DeleteDirectoryNoFollow(source);
                else throw new FileNotFoundException("Eintrag wurde nicht gefunden.");
                break;

            case FileSystemOperationKind.CreateDirectory:
                Directory.CreateDirectory(source);
                break;

            default:
                throw new InvalidDataException("Unbekannte Dateioperation.");
        }
    }

    /// <summary>
    /// Stores one fully received inner payload inside the selected base directory.
    /// </summary>
    public static string StoreReceived(
        string payloadPath,
        FileTransferMetadata metadata,
        CancellationToken ct = default)
    {
        // Metadata is validated before any path work. A missing destination directory is rejected
        // rather than defaulted.
        ValidateReceiveMetadata(metadata);
        var destination = ValidateLocalPath(metadata.DestinationDirectory
            ?? throw new InvalidDataException("Zielverzeichnis fehlt."));
        return MappedDriveAccess.Run(destination, () => StoreReceivedCore(payloadPath, metadata, destination, ct));
    }

    private static string StoreReceivedCore(
        string payloadPath,
        FileTransferMetadata metadata,
        string destination,
        CancellationToken ct)
    {
        // The ancestor check runs before CreateDirectory, so the existing parents are vetted
        // before new directories are created beneath them.
        FileReceiveCommit.CheckAncestors(destination);
        Directory.CreateDirectory(destination);

        if (metadata.IsArchive)
        {
            // The staging path is used only when there is a batch id and more than one part. A
            // single-part archive is extracted directly with the archive limits enforced.
            if (metadata.ArchiveBatchId is { } archiveBatch && metadata.ArchivePartCount > 1)
                return StoreArchivePart(payloadPath, destination, metadata, archiveBatch);

            return ExtractArchive(payloadPath, destination, metadata.ConflictPolicy, metadata.RootName,
                metadata.OriginalLength, enforceArchiveLimits: true,
                isArchivePart: false, metadata.SelectionNames, ct);
        }

        var target = FileReceiveCommit.Child(destination, metadata.FileName);
        target = ResolveTarget(target, metadata.ConflictPolicy);
        // With Skip and an existing target, the payload is discarded and the existing path is
        // returned as the result, with nothing written.
        if (metadata.ConflictPolicy == FileConflictPolicy.Skip && (File.Exists(target) || Directory.Exists(target)))
        {
            File.Delete(payloadPath);
            return target;
        }

        // The .part name holds a fresh GUID, so concurrent receives into one directory never share
        // a temporary file.
        var partial = FileReceiveCommit.Child(destination, ".solvovex-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using (var input = new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The exact-length copy rejects a payload that is shorter or longer than
                // metadata.Length. The flush pushes the data to disk before the commit makes it
                // visible under the final name.
                CopyExactly(input, output, metadata.Length);
                output.Flush(flushToDisk: true);
            }

            CommitItem(partial, target, metadata.ConflictPolicy);
            File.Delete(payloadPath);
        }
        finally
        {
            // Removes the temporary file when copying or committing failed. It also removes it
            // when CommitItem left it in place under Skip, because the target appeared in the
            // meantime.
            if (File.Exists(partial)) File.Delete(partial);
        }

        return target;
    }

    /// <summary>
    /// Validates a received directory-selection manifest. Names remain safe single components and may
    /// not duplicate one another even when their casing differs.
    /// </summary>
    internal static void ValidateSelectionNames(string[] names)
    {
        // Requires between 2 and FileSelection.MaxItems names. The distinct count is
        // case-insensitive, so "a.txt" and "A.TXT" count as duplicates and the set is rejected.
        if (names.Length is < 2 or > FileSelection.MaxItems ||
            names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new InvalidDataException("Invalid selection names.");

        foreach (var name in names)
            FileReceiveCommit.Name(name);
    }

    private static void CommitItem(string source, string target, FileConflictPolicy policy)
    {
        // Overwriting with a file: the ancestors of both paths are checked, a directory at the
        // target is refused, and an existing file is swapped in with File.Replace (no backup).
        // Otherwise the file is moved into place.
        if (policy == FileConflictPolicy.Overwrite && File.Exists(source))
        {
            FileReceiveCommit.CheckAncestors(source);
            FileReceiveCommit.CheckAncestors(target);
            if (Directory.Exists(target))
                throw new IOException("File cannot replace a directory.");
            if (File.Exists(target))
                File.Replace(source, target, null);
            else
                File.Move(source, target);
            return;
        }

        // Overwriting with a directory is handed entirely to FileReceiveCommit.Commit.
        if (policy == FileConflictPolicy.Overwrite)
        {
            FileReceiveCommit.Commit(source, target);
            return;
        }

        if (policy == FileConflictPolicy.Skip)
        {
            // Under Skip, a target that appeared after ResolveTarget leaves the source in place.
            // Callers remove it afterwards.
            if (File.Exists(target) || Directory.Exists(target)) return;
        }

        // Under Rename the target is already a free name, and under any other policy an existing
        // target makes Move throw.
        if (Directory.Exists(source))
            Directory.Move(source, target);
        else
            File.Move(source, target);
    }

    private static void CopyExactly(Stream input, Stream output, long length, CancellationToken ct = default)
    {
        var buffer = new byte[64 * 1024];
        var remaining = length;
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Never reads past the announced length. Example: 100,000 bytes takes one read of up
            // to 65,536, then one of up to 34,464.
            var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) throw new InvalidDataException("Datei ist kürzer als angekündigt.");
            output.Write(buffer, 0, read);
            remaining -= read;
        }

        // One extra byte after the announced length means the payload is too long. With a length
        // of 0 the loop is skipped, so any byte at all fails here.
        if (input.ReadByte() != -1)
            throw new InvalidDataException("Datei ist größer als angekündigt.");
    }

    public static string ValidateLocalPath(string path)
    {
        // Relative, drive-relative and blank paths are rejected before normalization. GetFullPath
        // then collapses ".." segments.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("Ein vollqualifizierter lokaler Pfad ist erforderlich.");

        var full = Path.GetFullPath(path);
        if (full.Length > 4096)
            throw new InvalidDataException("Der Pfad ist für die Remote-Dateiverwaltung zu lang.");
        // Any normalized path starting with two backslashes is rejected. That covers UNC shares
        // and the \\?\ and \\.\ forms.
        if (full.StartsWith("\\\\", StringComparison.Ordinal) ||
            full.StartsWith("\\\\?\\", StringComparison.Ordinal) ||
            full.StartsWith("\\\\.\\", StringComparison.Ordinal))
            throw new InvalidDataException("Netzwerk- und Gerätepfade sind nicht erlaubt.");

        return full;
    }

    private static FileSystemEntry CreateEntry(string path)
    {
        var attributes = File.GetAttributes(path);
        var isDirectory = attributes.HasFlag(FileAttributes.Directory);
        // Directories report length 0. Only files are sized.
        var length = isDirectory ? 0L : new FileInfo(path).Length;
        var modified = File.GetLastWriteTimeUtc(path);
        return new FileSystemEntry(Path.GetFileName(path), path, isDirectory, length, modified);
    }

    public static void EnsureFreeSpace(string path, long requiredBytes)
    {
        if (requiredBytes < 0) throw new InvalidDataException("Ungültiger Speicherbedarf.");
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? throw new InvalidDataException("Laufwerk konnte nicht bestimmt werden.");
        MappedDriveAccess.Run(root, () =>
        {
            var drive = new DriveInfo(root);
            if (!drive.IsReady) throw new IOException("Ziellaufwerk ist nicht bereit.");
            // The reserve is the larger of 2 GiB and a tenth of the drive. Example: a 16 GiB drive
            // keeps 2 GiB, so with 10 GiB free a 9 GiB request fails. A 1 TB drive keeps 100 GB.
            var reserve = Math.Max(2147483648L, drive.TotalSize / 10);
            if (requiredBytes > drive.AvailableFreeSpace || drive.AvailableFreeSpace - requiredBytes < reserve)
                throw new IOException("Nicht genügend freier Speicherplatz; mindestens 10 % beziehungsweise 2 GiB müssen frei bleiben.");
        });
    }

    public static void CleanupIncompleteBatch(FileTransferMetadata metadata)
    {
        // Without a batch id or destination, no staging directory can exist, so there is nothing
        // to remove. Errors during cleanup are swallowed.
        if (metadata.ArchiveBatchId is not { } batchId || string.IsNullOrWhiteSpace(metadata.DestinationDirectory))
            return;
        try
        {
            var destination = ValidateLocalPath(metadata.DestinationDirectory);
            MappedDriveAccess.Run(destination, () =>
            {
                var staging = GetBatchStagingPath(destination, batchId);
                if (Directory.Exists(staging))
                    DeleteDirectoryNoFollow(staging);
            });
        }
        catch
        {
            // Callers still observe the original transfer failure.
        }
    }

    private static string StoreArchivePart(
        string archivePath,
        string destination,
        FileTransferMetadata metadata,
        Guid batchId)
    {
        var staging = GetBatchStagingPath(destination, batchId);
        try
        {
            FileReceiveCommit.CheckAncestors(staging);
            // Each part must keep every entry under the announced root before anything is
            // extracted.
            ValidateArchiveRoot(archivePath, metadata.RootName
                ?? throw new InvalidDataException("Archivwurzel fehlt."));
            // Part 0 starts from an empty staging directory. Any later part requires the staging
            // left by earlier parts, so parts must arrive in index order.
            if (metadata.ArchivePartIndex == 0)
            {
                if (Directory.Exists(staging)) DeleteDirectoryNoFollow(staging);
                Directory.CreateDirectory(staging);
            }
            else if (!Directory.Exists(staging))
            {
                throw new InvalidDataException("Ein vorheriger Archivteil fehlt.");
            }

            // The bytes already staged are subtracted so this part may only expand into what
            // remains. Example: an OriginalLength of 10,000 with 4,000 bytes staged gives 6,000.
            var (_, bytesBeforePart) = metadata.ArchivePartIndex == 0
                ? (0, 0L)
                : ValidateDirectoryLimits(staging);
            var remainingOriginalBytes = checked(metadata.OriginalLength - bytesBeforePart);
            var extractedRoot = ExtractArchive(
                archivePath, staging, FileConflictPolicy.Fail, metadata.RootName, remainingOriginalBytes,
                enforceArchiveLimits: false, isArchivePart: true);
            // The whole staging tree is recounted after extraction, and the series fails once its
            // entries, its bytes, or its announced length are exceeded.
            var (entryCount, originalBytes) = ValidateDirectoryLimits(staging);
            if (entryCount > MaxArchiveEntries || originalBytes > MaxExpandedBytes
                  || originalBytes > metadata.OriginalLength)
                throw new InvalidDataException("Die Archivserie überschreitet ihre angekündigten Grenzen.");

            // Parts before the last return the extracted root and leave the staging directory for
            // the next part.
            if (metadata.ArchivePartIndex + 1 < metadata.ArchivePartCount)
                return extractedRoot;

            // The last part must bring the staged bytes exactly to OriginalLength, and the root
            // entry must exist before it is committed.
            if (originalBytes != metadata.OriginalLength)
                throw new InvalidDataException("Die Archivserie ist unvollständig.");
            var rootName = metadata.RootName;
            var sourceRoot = Path.Combine(staging, rootName);
            if (!Directory.Exists(sourceRoot) && !File.Exists(sourceRoot))
                throw new InvalidDataException("Archivwurzel wurde nicht vollständig aufgebaut.");

            var target = ResolveTarget(FileReceiveCommit.Child(destination, rootName), metadata.ConflictPolicy);
            if (metadata.ConflictPolicy == FileConflictPolicy.Skip && (File.Exists(target) || Directory.Exists(target)))
            {
                DeleteDirectoryNoFollow(staging);
                return target;
            }

            CommitItem(sourceRoot, target, metadata.ConflictPolicy);
            DeleteDirectoryNoFollow(staging);
            return target;
        }
        catch
        {
            // Incomplete archive state must not leak into a later attempt.
            try
            {
                // Any failure deletes the staging directory, so a retry must restart from part 0,
                // then the original exception is rethrown.
                if (Directory.Exists(staging)) DeleteDirectoryNoFollow(staging);
            }
            catch
            {
            }
            throw;
        }
    }

    private static string GetBatchStagingPath(string destination, Guid batchId)
    {
        // The staging name comes only from the batch id, so every part of a batch and
        // CleanupIncompleteBatch resolve the same directory.
        return Path.Combine(destination, ".solvovex-" + batchId.ToString("N") + ".batch");
    }

    private static void ValidateArchiveRoot(string archivePath, string rootName)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var prefix = rootName + "/";
        // Every entry must be the root itself or lie under "root/", ignoring case. With root
        // "docs", "docs/a.txt" passes, while "docs2/x" fails and so does an empty archive.
        if (archive.Entries.Count == 0 ||
            archive.Entries.Any(entry =>
                !entry.FullName.Equals(rootName, StringComparison.OrdinalIgnoreCase) &&
                !entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Ein Archivteil enthält Einträge außerhalb seiner Wurzel.");
        }
    }

    private static (int Entries, long Bytes) ValidateDirectoryLimits(string path)
    {
        var entries = 0;
        var bytes = 0L;
        // Reparse points are skipped, so a linked directory is neither entered nor counted.
        // Inaccessible entries throw instead of being silently dropped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        foreach (var _ in Directory.EnumerateDirectories(path, "*", options))
            if (++entries > MaxArchiveEntries) return (entries, bytes);
        foreach (var file in Directory.EnumerateFiles(path, "*", options))
        {
            if (++entries > MaxArchiveEntries) return (entries, bytes);
            // The checked addition throws OverflowException rather than wrapping to a small total.
            bytes = checked(bytes + new FileInfo(file).Length);
            if (bytes > MaxExpandedBytes) return (entries, bytes);
        }
        return (entries, bytes);
    }

    private static void MergeDirectoryNoOverwrite(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var targetFile = Path.Combine(target, Path.GetFileName(file));
            // Files are never replaced. An existing file or directory of the same name throws.
            if (File.Exists(targetFile) || Directory.Exists(targetFile))
                throw new IOException("Ein Archivteil enthält einen Eintrag mehrfach.");
            File.Move(file, targetFile);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            var targetDirectory = Path.Combine(target, Path.GetFileName(directory));
            if (File.Exists(targetDirectory))
                throw new IOException("Archivteile enthalten widersprüchliche Einträge.");
            // Existing directories are merged recursively, and new ones are moved whole. Once
            // everything has moved out, the source is empty, so the non-recursive delete succeeds.
            if (Directory.Exists(targetDirectory))
                MergeDirectoryNoOverwrite(directory, targetDirectory);
            else
                Directory.Move(directory, targetDirectory);
        }
        Directory.Delete(source);
    }

    private static string ResolveTarget(string target, FileConflictPolicy policy)
    {
        // A free target is returned unchanged under every policy.
        if (!File.Exists(target) && !Directory.Exists(target))
            return target;

        switch (policy)
        {
            case FileConflictPolicy.Skip:
                return target;
            case FileConflictPolicy.Overwrite:
                return target;
            // Numbers the stem before the extension. Example: "report.txt" tries "report (1).txt"
            // up to "report (10000).txt", and a folder "v1.2" tries "v1 (1).2".
            case FileConflictPolicy.Rename:
                var directory = Path.GetDirectoryName(target)!;
                var stem = Path.GetFileNameWithoutExtension(target);
                var extension = Path.GetExtension(target);
                for (var i = 1; i <= 10_000; i++)
                {
                    var candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
                    if (!File.Exists(candidate) && !Directory.Exists(candidate))
                        return candidate;
                }
                throw new IOException("Es konnte kein freier Zielname erzeugt werden.");
            default:
                // Any other policy, such as Fail, throws when the target is occupied.
                throw new IOException("Am Ziel existiert bereits ein Eintrag mit demselben Namen.");
        }
    }

    private static void DeleteDirectoryNoFollow(string path)
    {
        var directory = new DirectoryInfo(path);
        // A reparse point is deleted as a link and never enumerated, so a delete never reaches the
        // tree it points to.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            directory.Delete();
            return;
        }

        foreach (var file in directory.EnumerateFiles())
            file.Delete();
        foreach (var child in directory.EnumerateDirectories())
            DeleteDirectoryNoFollow(child.FullName);
        directory.Delete();
    }

    private static void EnsureMutablePath(string path)
    {
        var root = Path.GetPathRoot(path) ?? throw new InvalidDataException("Pfadwurzel fehlt.");
        // Trailing separators are trimmed on both sides, so "C:\" equals the root "C:\" and is
        // refused, while "C:\data\" becomes "C:\data" and passes.
        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar);
        var normalizedPath = path.TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(normalizedPath, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ein Laufwerksstamm darf nicht verschoben oder gelöscht werden.");
    }
}
