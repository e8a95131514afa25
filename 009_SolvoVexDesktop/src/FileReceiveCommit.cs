namespace SolvoVex.Desktop;

/// <summary>
/// The naming and commit rules for what a data session writes into a local folder.
/// </summary>
internal static class FileReceiveCommit
{
    private static readonly string[] ReservedNames = ["CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$"];

    /// <summary>
    /// A safe single path component: no separators, no invalid or control characters, not "." or
    /// "..", no trailing dot or space, no reserved device name (also before the first dot, as in
    /// "CON.txt"), at most 255 characters. Returns the name unchanged.
    /// </summary>
    internal static string Name(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 255 || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ') ||
            name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c)))
            throw new InvalidDataException("Ungültiger Dateiname.");
        var stem = name.Split('.')[0];
        if (ReservedNames.Contains(stem, StringComparer.OrdinalIgnoreCase) ||
            stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && "123456789¹²³".Contains(stem[3]))
            throw new InvalidDataException("Ungültiger Dateiname.");
        return name;
    }

    /// <summary>
    /// The path and every existing ancestor must not be a link or junction.
    /// </summary>
    internal static void CheckAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfungen im Zielpfad sind nicht erlaubt.");
        }
    }

    /// <summary>
    /// The entry named name directly inside directory.
    /// </summary>
    internal static string Child(string directory, string name)
    {
        var full = Path.GetFullPath(directory);
        var child = Path.GetFullPath(Path.Combine(full, Name(name)));
        if (!string.Equals(Path.GetDirectoryName(child)?.TrimEnd(Path.DirectorySeparatorChar), full.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ungültiger Dateiname.");
        return child;
    }

    /// <summary>
    /// Moves a received item to its target, replacing a directory of the same name. The old
    /// directory is moved aside first and removed only after the new one is in place, without
    /// following links. A file is never replaced by a directory or the other way round.
    /// </summary>
    internal static void Commit(string source, string target)
    {
        CheckAncestors(source);
        CheckAncestors(target);
        var sourceIsDirectory = Directory.Exists(source);
        if (File.Exists(target) && sourceIsDirectory || Directory.Exists(target) && !sourceIsDirectory)
            throw new IOException("Eine Datei und ein Verzeichnis können einander nicht ersetzen.");
        if (File.Exists(target))
        {
            File.Move(source, target, overwrite: true);
            return;
        }
        if (!Directory.Exists(target))
        {
            if (sourceIsDirectory) Directory.Move(source, target); else File.Move(source, target);
            return;
        }
        var aside = Child(Path.GetDirectoryName(target)!, ".solvovex-" + Guid.NewGuid().ToString("N") + ".old");
        Directory.Move(target, aside);
        try { Directory.Move(source, target); }
        catch { Directory.Move(aside, target); throw; }
        FileSystemSessionService.DeleteDirectoryNoFollowForJobs(aside);
    }
}
