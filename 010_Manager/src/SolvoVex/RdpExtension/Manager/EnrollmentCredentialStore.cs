/*
 * Stores one set of enrollment sign-in credentials per broker origin, each in its own file under a
 * per-user directory. Save serializes a versioned record, protects it with WindowsDataProtection,
 * and writes it through a temporary file and a replacing move. Load reverses these steps and
 * rejects any record whose version, purpose or origin does not match. Every path is checked for
 * reparse points before it is read, written or deleted. Save is the only member that creates the
 * directory, and it applies an access list limited to the current user and LocalSystem.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using SolvoVex.Desktop;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Manager;

internal sealed class EnrollmentCredentialStore(string directory)
{
    /// <summary>
    /// Purpose and Origin are stored inside the protected payload so that Load can reject a record
    /// written for another use or copied under another broker's file name.
    /// </summary>
    private sealed record Record(int Version, string Purpose, string Origin, string Email, string Password);

    /// <summary>
    /// Upper limit of 65,536 bytes on the protected file, checked before the buffer is allocated.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    private const string Purpose = "SolvoVex.RdpExtension.Manager.Enrollment";

    internal static EnrollmentCredentialStore ForCurrentUser() => new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolvoVex",
            "RdpExtensionManager",
            "Credentials"));

    /// <summary>
    /// Reduces a broker address to the key used for the file name and for the record check. It
    /// returns only scheme, host and any non-default port, so addresses that differ only in path or
    /// query share one record.
    /// </summary>
    internal static string Origin(string broker)
    {
        if (string.IsNullOrWhiteSpace(broker)) throw new ArgumentException("HttpsBrokerRequired");
        // A throwaway settings object carries the trimmed broker with fixed filler values, so that
        // Validate applies its broker checks before the Uri is parsed.
        new ExtensionSettings(
            broker.Trim(),
            "",
            3389,
            false,
            "",
            false,
            true,
            "").Validate();
        return new Uri(broker.Trim()).GetLeftPart(UriPartial.Authority);
    }

    internal string FilePath(string broker)
    {
        var origin = Origin(broker);
        // SHA-256 of the origin, written as 64 uppercase hex characters, gives a fixed-length file
        // name whatever characters the broker contains.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin)));
        return Path.Combine(directory, hash + ".dpapi");
    }

    internal EnrollmentCredentials? Load(string broker)
    {
        var origin = Origin(broker);
        var path = FilePath(broker);
        // The path is checked before opening, so a linked file or ancestor directory raises
        // UnauthorizedAccessException instead of being followed.
        ValidatePath(path);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            // A missing file or directory means nothing has been saved, so the result is null
            // rather than an error.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        using (stream)
        {
            // An empty file or one over MaximumBytes is treated as corrupt. The check also keeps
            // the int cast on the next line in range.
            if (stream.Length <= 0 || stream.Length > MaximumBytes)
                throw new InvalidDataException("InvalidCredentialRecord");
            var protectedBytes = new byte[(int)stream.Length];
            stream.ReadExactly(protectedBytes);
            var plain = WindowsDataProtection.Unprotect(protectedBytes);
            try
            {
                var record = JsonSerializer.Deserialize<Record>(plain);
                // Version must be exactly 1. The stored origin must also equal the origin
                // recomputed from the broker argument.
                if (record is null ||
                    record.Version != 1 ||
                    record.Purpose != Purpose ||
                    record.Origin != origin)
                    throw new InvalidDataException("InvalidCredentialRecord");
                ValidateCredentials(record.Email, record.Password);
                return new EnrollmentCredentials(record.Email, record.Password);
            }
            finally
            {
                // The decrypted JSON is wiped whether deserialization succeeds or throws.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    internal void Save(string broker, EnrollmentCredentials credentials)
    {
        var origin = Origin(broker);
        var path = FilePath(broker);
        ValidateCredentials(credentials.Email, credentials.Password);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Record(
            1,
            Purpose,
            origin,
            credentials.Email,
            credentials.Password));
        byte[] protectedBytes;
        try
        {
            protectedBytes = WindowsDataProtection.Protect(plain);
        }
        finally
        {
            // The plaintext is wiped as soon as Protect returns or fails; only protectedBytes is
            // kept.
            CryptographicOperations.ZeroMemory(plain);
        }
        ValidatePath(path);
        using var owner = WindowsIdentity.GetCurrent();
        var security = new DirectorySecurity();
        // Inheritance is switched off and inherited rules are discarded, so the only entries are
        // the two added below, which pass to child files and folders.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(owner.User!);
        foreach (var sid in new[]
        {
            owner.User!,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
        })
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        var info = new DirectoryInfo(directory);
        // Create applies the access list only to a new directory. SetAccessControl then imposes it
        // on a directory that already existed.
        info.Create(security);
        info.SetAccessControl(security);
        // The random temporary name together with FileMode.CreateNew ensures a fresh file is
        // written. The move then replaces the target in one step, so readers never see a partial
        // record.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                file.Write(protectedBytes);
                file.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // This only finds the file if the write or the move failed, and it removes the
            // leftover.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal void Delete(string broker)
    {
        // FilePath still validates the broker, so an invalid broker throws here too.
        var path = FilePath(broker);
        ValidatePath(path);
        // File.Delete does not throw for a missing file, and a missing directory is caught, so
        // deleting something that was never saved is a no-op.
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
    }

    private static void ValidateCredentials(string email, string password)
    {
        // The email must not be blank and may hold at most 1,024 characters. The password must not
        // be empty and may hold at most 4,096 characters, and whitespace-only passwords are
        // allowed.
        if (string.IsNullOrWhiteSpace(email) || email.Length > 1024 ||
            string.IsNullOrEmpty(password) || password.Length > 4096)
            throw new InvalidDataException("InvalidCredentialRecord");
    }

    private static void ValidatePath(string path)
    {
        // Walks from the file up through every ancestor to the root, refreshing each entry before
        // testing its attributes.
        FileSystemInfo? current = new FileInfo(path);
        while (current is not null)
        {
            current.Refresh();
            // LinkTarget also catches a dangling link, which reports Exists as false.
            if ((current.Exists || current.LinkTarget is not null) &&
                (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("ReparseCredentialStorage");
            current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent;
        }
    }
}
