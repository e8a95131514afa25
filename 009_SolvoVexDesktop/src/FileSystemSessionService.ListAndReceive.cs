using System.IO.Compression;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal static partial class FileSystemSessionService
{
    /// <summary>
    /// One page of a directory, folders first. An empty path lists the drives that are ready. A
    /// failure is reported in Error, never thrown.
    /// </summary>
    public static FileSystemListResponse List(string path, int offset, int pageSize)
    {
        offset = Math.Max(0, offset);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                var drives = DriveInfo.GetDrives().Where(static drive => drive.IsReady)
                    .Select(static drive => new FileSystemEntry(drive.Name, drive.Name, true, 0, DateTimeOffset.MinValue)).ToArray();
                var page = drives.Skip(offset).Take(pageSize).ToArray();
                return new FileSystemListResponse("", page, null, offset, offset > 0, drives.Length > offset + page.Length);
            }
            var full = ValidateLocalPath(path);
            return MappedDriveAccess.Run(full, () => ListDirectory(full, offset, pageSize));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return new FileSystemListResponse(path ?? "", [], exception.Message, offset);
        }
    }

    /// <summary>
    /// Checks received metadata before a byte is stored: a safe file name, a length within the
    /// data channel's limit, a local destination, a known policy, a consistent archive series, and
    /// for a selection its root and 2 to 64 safe names.
    /// </summary>
    public static void ValidateReceiveMetadata(FileTransferMetadata metadata)
    {
        FileReceiveCommit.Name(metadata.FileName);
        if (metadata.Length is <= 0 or > DataPacket.MaxFileBytes || !Enum.IsDefined(metadata.ConflictPolicy) ||
            metadata.OriginalLength < 0 || metadata.OriginalLength > MaxExpandedBytes ||
            metadata.ArchivePartCount < 1 || metadata.ArchivePartIndex < 0 || metadata.ArchivePartIndex >= metadata.ArchivePartCount ||
            metadata.ArchivePartCount > 1 && (metadata.ArchiveBatchId is null || !metadata.IsArchive) ||
            metadata.ArchiveBatchId is not null && metadata.ArchivePartCount == 1)
            throw new InvalidDataException("Ungültige Dateimetadaten.");
        if (metadata.DestinationDirectory is not null) ValidateLocalPath(metadata.DestinationDirectory);
        if (metadata.IsArchive) FileReceiveCommit.Name(metadata.RootName ?? throw new InvalidDataException("Archivwurzel fehlt."));
        if (metadata.SelectionNames is { } names)
        {
            if (!metadata.IsArchive || metadata.RootName != FileSelection.ArchiveRoot || metadata.ArchiveBatchId is not null)
                throw new InvalidDataException("Ungültige Auswahl.");
            ValidateSelectionNames(names);
        }
    }

    /// <summary>
    /// Extracts an archive whose entries all lie under rootName and commits the root into the
    /// destination under the conflict policy; a selection commits each named item directly into the
    /// destination instead. The expanded bytes may not pass originalLength, and with
    /// enforceArchiveLimits also not 250,000 entries or 250 GiB. Nothing reaches the destination
    /// before every entry has been written to a staging folder beside it. A part of a series is
    /// merged into what earlier parts staged, never overwriting an entry. The archive is deleted once
    /// its content is committed. Returns the committed path.
    /// </summary>
    public static string ExtractArchive(string archivePath, string destination, FileConflictPolicy policy, string? rootName,
        long originalLength, bool enforceArchiveLimits, bool isArchivePart, string[]? selectionNames = null, CancellationToken ct = default)
    {
        rootName = FileReceiveCommit.Name(rootName ?? throw new InvalidDataException("Archivwurzel fehlt."));
        if (selectionNames is not null && rootName != FileSelection.ArchiveRoot) throw new InvalidDataException("Ungültige Auswahl.");
        ValidateArchiveRoot(archivePath, rootName);
        var staging = FileReceiveCommit.Child(destination, ".solvovex-" + Guid.NewGuid().ToString("N") + ".extract");
        var stagingRoot = staging + Path.DirectorySeparatorChar;
        try
        {
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                if (enforceArchiveLimits && archive.Entries.Count > MaxArchiveEntries)
                    throw new InvalidDataException("Das Archiv überschreitet 250.000 Einträge.");
                var limit = enforceArchiveLimits ? Math.Min(originalLength, MaxExpandedBytes) : originalLength;
                var written = 0L;
                Directory.CreateDirectory(staging);
                var buffer = new byte[64 * 1024];
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Ein Archiveintrag liegt außerhalb des Ziels.");
                    foreach (var part in Path.GetRelativePath(staging, target).TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar))
                        FileReceiveCommit.Name(part);
                    if (entry.FullName.EndsWith('/'))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The declared sizes are not trusted: bytes are counted as they are inflated.
                    using var input = entry.Open();
                    using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        written += read;
                        if (written > limit) throw new InvalidDataException("Das Archiv überschreitet seine angekündigte Größe.");
                        output.Write(buffer, 0, read);
                    }
                }
            }
            var sourceRoot = Path.Combine(staging, rootName);
            if (!Directory.Exists(sourceRoot) && !File.Exists(sourceRoot))
                throw new InvalidDataException("Archivwurzel fehlt.");

            if (isArchivePart)
            {
                var stagedRoot = Path.Combine(destination, rootName);
                if (Directory.Exists(sourceRoot)) MergeDirectoryNoOverwrite(sourceRoot, stagedRoot);
                else if (File.Exists(stagedRoot) || Directory.Exists(stagedRoot)) throw new IOException("Ein Archivteil enthält einen Eintrag mehrfach.");
                else File.Move(sourceRoot, stagedRoot);
                File.Delete(archivePath);
                return stagedRoot;
            }

            if (selectionNames is not null)
            {
                var items = Directory.EnumerateFileSystemEntries(sourceRoot).Select(Path.GetFileName).ToArray();
                if (!items.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(selectionNames) || items.Length != selectionNames.Length)
                    throw new InvalidDataException("Die Auswahl weicht von ihrer Ankündigung ab.");
                // Every name is resolved before anything moves, so a conflict leaves the
                // destination untouched.
                var targets = selectionNames.Select(name => (Source: Path.Combine(sourceRoot, name), Target: ResolveTarget(FileReceiveCommit.Child(destination, name), policy))).ToArray();
                foreach (var (source, target) in targets)
                    if (policy != FileConflictPolicy.Skip || !File.Exists(target) && !Directory.Exists(target))
                        CommitItem(source, target, policy);
                File.Delete(archivePath);
                return destination;
            }

            var committed = ResolveTarget(FileReceiveCommit.Child(destination, rootName), policy);
            if (policy != FileConflictPolicy.Skip || !File.Exists(committed) && !Directory.Exists(committed))
                CommitItem(sourceRoot, committed, policy);
            File.Delete(archivePath);
            return committed;
        }
        finally
        {
            if (Directory.Exists(staging)) DeleteDirectoryNoFollow(staging);
        }
    }
}
