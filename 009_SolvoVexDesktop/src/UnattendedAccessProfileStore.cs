using System.Security.Cryptography;
using System.Text.Json;
using JetUpdater;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed class UnattendedAccessProfileStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.Combine(SolvoVexLocalDirectory(), "unattended-access.bin");

    /// <summary>
    /// The profile's local folder: %LOCALAPPDATA%\SolvoVex.
    /// </summary>
    internal static string SolvoVexLocalDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoVex");

    /// <summary>
    /// The file holds either its old or its complete new bytes, never a part: the bytes go to a
    /// side file first, which then replaces it.
    /// </summary>
    internal static void WriteAtomically(string path, byte[] bytes) => ReleaseSecurity.AtomicWrite(path, bytes);

    /// <summary>A missing file is the disabled profile; an unreadable one throws.</summary>
    internal UnattendedAccessProfile Load()
    {
        using var gate = InterprocessFileLock.Acquire(_path);
        if (!File.Exists(_path)) return UnattendedAccessProfile.Disabled;
        var plaintext = WindowsDataProtection.Unprotect(File.ReadAllBytes(_path));
        try { return JsonSerializer.Deserialize<UnattendedAccessProfile>(plaintext, Json) ?? throw new InvalidDataException("Invalid unattended access profile."); }
        catch (JsonException) { throw new InvalidDataException("Invalid unattended access profile."); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Without a new password the current profile's verifier is kept.
    /// </summary>
    internal UnattendedAccessProfile SaveConfiguration(bool enabled, string? fixedHostLocator, string? newPassword,
        UnattendedAccessProfile current, string? deviceKeyFingerprint, string? deviceNote, string? directoryReadKeyHash)
    {
        var verifier = newPassword is null ? current.PasswordVerifier : UnattendedAccessCrypto.CreatePasswordVerifier(newPassword);
        var profile = new UnattendedAccessProfile(enabled, fixedHostLocator, verifier, deviceKeyFingerprint, deviceNote, directoryReadKeyHash);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(profile, Json);
        try
        {
            using var gate = InterprocessFileLock.Acquire(_path);
            WriteAtomically(_path, WindowsDataProtection.Protect(plaintext));
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
        return profile;
    }

    /// <summary>Only a configured profile accepts a password.</summary>
    internal static bool VerifyPassword(UnattendedAccessProfile profile, string? password) =>
        profile.IsConfigured && password is not null && UnattendedAccessCrypto.VerifyPassword(password, profile.PasswordVerifier!);
}
