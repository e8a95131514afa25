/*
 * Produces one process-wide RSA key with matching trust records, unique temp folders, and release
 * folders whose file entries are computed from the exact bytes written to disk, so sizes and
 * hashes agree with the files.
 */
using System.Security.Cryptography;
using JetUpdater;

namespace SolvoVex.Tests;

/// <summary>Keys, trusts, release folders and temporary directories shared by the updater tests.</summary>
internal static class UpdaterTestKit
{
    /// <summary>
    /// Lazy generates the 3072-bit key once on first use, and every caller signs with that same
    /// key; a Trust built without an explicit key therefore matches releases signed with Key.
    /// </summary>
    private static readonly Lazy<RSA> SharedKey = new(() => RSA.Create(3072));

    public static RSA Key => SharedKey.Value;

    public static UpdateTrust Trust(string source = "https://127.0.0.1/", RSA? key = null) =>
        new("solvovex", "stable", "win-x64", source, Convert.ToBase64String((key ?? Key).ExportSubjectPublicKeyInfo()));

    public static string TempDirectory()
    {
        // A GUID in N format is 32 hex digits without dashes; nothing here deletes these folders.
        var path = Path.Combine(Path.GetTempPath(), "jetupdater-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes the files into a new folder and returns it with the release that lists them.</summary>
    public static (string Folder, Release Release) ReleaseFolder(long sequence, IReadOnlyDictionary<string, string> files, DateTimeOffset? expires = null)
    {
        var folder = TempDirectory();
        var listed = new List<ReleaseFile>();
        foreach (var (path, text) in files)
        {
            var target = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(target, bytes);
            // Size is the UTF-8 byte count and the hash is uppercase hex SHA-256; for example,
            // "one" gives size 3.
            listed.Add(new ReleaseFile(path, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))));
        }
        // Published time is one minute in the past, and expiry defaults to 30 days after it; the
        // version is 1.0.{sequence}, so sequence 2 gives 1.0.2.
        var published = DateTimeOffset.UtcNow.AddMinutes(-1);
        return (folder, new Release("solvovex", "stable", "win-x64", sequence, $"1.0.{sequence}", published,
            expires ?? published.AddDays(30), 1, "test release", [.. listed]));
    }
}
