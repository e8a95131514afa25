using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.RdpExtension.Setup;

/// <summary>
/// The extension's setup: it unpacks the package it carries (the service, Manager and agent, see
/// the project's PackPayload step) into a new folder only Administrators and SYSTEM can reach,
/// starts the Manager there with --admin settings, and removes the folder once the Manager ends.
/// Every refusal is an IOException.
/// </summary>
internal static class Program
{
    private const string PayloadResource = "SolvoVex.RdpExtension.Setup.Payload.tar.gz";
    private const string ListResource = "SolvoVex.RdpExtension.Setup.Payload.json";
    private const long MaximumBytes = 3L * 1024 * 1024 * 1024;

    private static int Main(string[] args)
    {
        if (args is ["--self-test"])
        {
            SelfTest.Run();
            return 0;
        }
        if (!OperatingSystem.IsWindows() || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            Console.Error.WriteLine("SolvoVex RDP Extension setup: run as administrator.");
            return 2;
        }
        var root = Path.Combine(Path.GetTempPath(), "SolvoVex-RdpExtension-Setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            var assembly = typeof(Program).Assembly;
            using var list = assembly.GetManifestResourceStream(ListResource) ?? throw new IOException("Setup package missing.");
            var files = JsonSerializer.Deserialize<ReleaseFile[]>(list) ?? throw new IOException("Setup package missing.");
            PrepareDestination(root, true);
            using (var payload = assembly.GetManifestResourceStream(PayloadResource) ?? throw new IOException("Setup package missing."))
                Extract(payload, files, root);
            using var manager = Process.Start(ManagerStartInfo(root)) ?? throw new IOException("Manager did not start.");
            manager.WaitForExit();
            return manager.ExitCode;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or JsonException)
        {
            Console.Error.WriteLine("SolvoVex RDP Extension setup failed: " + exception.Message);
            return 1;
        }
        finally
        {
            try { DeleteOwnedDirectory(root); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A package path of plain segments ("Manager/x.exe"), as ReleaseSecurity allows them, in this
    /// system's form.
    /// </summary>
    internal static string SafeRelativePath(string path)
    {
        try { ReleaseSecurity.ValidatePath(path); }
        catch (InvalidDataException exception) { throw new IOException("Invalid package path: " + path, exception); }
        return Path.Combine(path.Split('/'));
    }

    internal static ProcessStartInfo ManagerStartInfo(string root)
    {
        var start = new ProcessStartInfo(Path.Combine(root, "Manager", "SolvoVex.RdpExtension.Manager.exe"))
        {
            WorkingDirectory = Path.Combine(root, "Manager"),
            UseShellExecute = true
        };
        start.ArgumentList.Add("--admin");
        start.ArgumentList.Add("settings");
        return start;
    }

    /// <summary>Owned by Administrators; Administrators and SYSTEM only, nothing inherited.</summary>
    internal static DirectorySecurity AdministratorAcl()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>Creates a new folder, with the administrator ACL when asked; an existing one is refused.</summary>
    internal static void PrepareDestination(string path, bool administrative)
    {
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Destination exists: " + path);
        ReleaseSecurity.RejectLinks(path);
        if (administrative) new DirectoryInfo(path).Create(AdministratorAcl());
        else Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Unpacks a tar.gz into an empty destination. The archive must hold exactly the listed files,
    /// as regular files of the listed size and SHA-256; names are compared as Windows does, ignoring
    /// case. A damaged gzip or tar stream ends in InvalidDataException.
    /// </summary>
    internal static void Extract(Stream gz, IReadOnlyList<ReleaseFile> files, string destination)
    {
        var expected = new Dictionary<string, ReleaseFile>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in files)
        {
            SafeRelativePath(file.Path);
            if (!expected.TryAdd(file.Path, file)) throw new IOException("Duplicate package path: " + file.Path);
            if (file.Size < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit)) throw new IOException("Invalid package entry: " + file.Path);
            total += file.Size;
            if (total >= MaximumBytes) throw new IOException("Package too large.");
        }
        if (!Directory.Exists(destination) || Directory.EnumerateFileSystemEntries(destination).Any()) throw new IOException("Destination is not empty.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var gzip = new GZipStream(gz, CompressionMode.Decompress, true);
        using var reader = new TarReader(gzip);
        while (reader.GetNextEntry() is { } entry)
        {
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) throw new IOException("Not a regular file: " + entry.Name);
            if (!expected.TryGetValue(entry.Name, out var file) || file.Path != entry.Name || !seen.Add(entry.Name)) throw new IOException("Unexpected package file: " + entry.Name);
            if (entry.Length != file.Size) throw new IOException("Package file size mismatch: " + entry.Name);
            var target = Path.Combine(destination, SafeRelativePath(entry.Name));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            ReleaseSecurity.RejectLinks(target);
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                if (entry.DataStream is { } data)
                    for (int read; (read = data.Read(buffer)) > 0;)
                    {
                        hash.AppendData(buffer, 0, read);
                        output.Write(buffer, 0, read);
                    }
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Package file hash mismatch: " + entry.Name);
            }
        }
        if (seen.Count != expected.Count) throw new IOException("Package files missing.");
    }

    /// <summary>Removes a folder this setup created; a link anywhere inside stops it before anything is deleted.</summary>
    internal static void DeleteOwnedDirectory(string path) => DirectoryTransaction.DeleteTree(path);
}
