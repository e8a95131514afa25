/*
 * Checks client-supplied local paths and carries out directory listing, rename and delete on them.
 * Paths must be fully qualified, are normalized, stay within 4096 characters and cannot point at
 * network shares. Drive roots can be listed but never renamed or deleted. Listing sorts folders
 * before files and then by name, and returns one page of the result.
 */
namespace SolvoVex.RdpFiles;

/// <summary>
/// The local file-system rules of the desktop's FileSystemSessionService (009), kept free of
/// WinForms and contracts so that the agent applies the same ones.
/// </summary>
internal static class LocalFileRules
{
    public const int MaxPageSize = 500;
    private const int MaxDirectoryEntries = 250_000;

    public static string ValidateLocalPath(string path)
    {
        // Relative paths such as "docs\a.txt" are refused before normalizing, so the result never
        // depends on the process's current directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("PathNotAllowed");

        // GetFullPath collapses "." and ".." segments, so the length and share checks below see
        // the final path.
        var full = Path.GetFullPath(path);
        if (full.Length > 4096)
            throw new InvalidDataException("PathTooLong");
        // A leading double backslash marks a network share or device path, which is refused.
        if (full.StartsWith("\\\\", StringComparison.Ordinal))
            throw new InvalidDataException("PathNotAllowed");

        return full;
    }

    public static (FileEntry[] Entries, bool HasMore) ListDirectory(string path, int offset, int pageSize)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists) throw new DirectoryNotFoundException("DirectoryNotFound");

        // Taking one past the limit reads at most 250,001 entries, enough to tell an oversized
        // directory from one that just fits without enumerating the rest.
        var raw = directory.EnumerateFileSystemInfos().Take(MaxDirectoryEntries + 1).ToArray();
        if (raw.Length > MaxDirectoryEntries) throw new InvalidDataException("DirectoryLimit");

        // One extra entry is fetched only to tell whether another page follows.
        var page = raw
            .Select(CreateEntry)
            .OrderByDescending(static entry => entry.IsDirectory)
            .ThenBy(static entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .Skip(offset)
            .Take(pageSize + 1)
            .ToArray();
        // Example: with 120 sorted entries, offset 0 and pageSize 50, page holds 51, so 50 are
        // returned and HasMore is true; with offset 100, page holds 20 and HasMore is false.
        return (page.Take(pageSize).ToArray(), page.Length > pageSize);
    }

    /// <summary>
    /// Files report their length; directories report 0.
    /// </summary>
    private static FileEntry CreateEntry(FileSystemInfo info) => new(
        info.Name, info.FullName, info is DirectoryInfo, info is FileInfo file ? file.Length : 0L, info.LastWriteTimeUtc);

    public static void Rename(string source, string target)
    {
        EnsureMutablePath(source);
        // With overwrite false, an existing target makes the move throw instead of replacing it.
        if (File.Exists(source)) File.Move(source, target, overwrite: false);
        else if (Directory.Exists(source)) Directory.Move(source, target);
        else throw new FileNotFoundException("NotFound");
    }

    public static void Delete(string path)
    {
        EnsureMutablePath(path);
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) DeleteDirectoryNoFollow(path);
        else throw new FileNotFoundException("NotFound");
    }

    private static void DeleteDirectoryNoFollow(string path)
    {
        var directory = new DirectoryInfo(path);
        // A directory that is a reparse point, such as a junction or symbolic link, is removed
        // itself without being entered, so the delete never reaches the tree it points to.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            directory.Delete();
            return;
        }

        // Files go first, then subdirectories recursively, so each directory is empty when its own
        // Delete runs.
        foreach (var file in directory.EnumerateFiles())
            file.Delete();
        foreach (var child in directory.EnumerateDirectories())
            DeleteDirectoryNoFollow(child.FullName);
        directory.Delete();
    }

    private static void EnsureMutablePath(string path)
    {
        var root = Path.GetPathRoot(path) ?? throw new InvalidDataException("PathNotAllowed");
        // Trailing separators are trimmed on both sides, so "C:\" and a root of "C:\" both become
        // "C:" and match.
        if (string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RootNotMutable");
    }
}
