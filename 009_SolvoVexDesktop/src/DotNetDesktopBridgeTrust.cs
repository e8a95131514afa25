/*
 * Builds the bridge trust record from three inputs: an anchor embedded in the assembly, an
 * installation record in a ".update" directory beside the install root, and a signed release
 * manifest inside the install root. ValidateClaim checks that all three agree and returns the
 * SHA-256 of the desktop executable listed in the release. Authorize then matches a caller's image
 * path and digest against that record.
 */
using System.Security.Principal;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.Desktop;
internal sealed record DotNetDesktopBridgeTrust(string OwnerSid, string Image, byte[] Digest)
{
    /// <summary>
    /// The path is compared without regard to case after full-path normalization. The length check
    /// runs first, and the digest comparison takes the same time wherever the bytes differ.
    /// </summary>
    internal bool Authorize(string image, byte[] digest) =>
        string.Equals(Path.GetFullPath(image), Image, StringComparison.OrdinalIgnoreCase)
        && digest.Length == 32
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(digest, Digest);
    internal static DotNetDesktopBridgeTrust Load()
    {
        var image = DotNetDesktopBridgeWindows.Image;
        var root = Path.GetDirectoryName(image) ?? throw new InvalidDataException();
        using var resource = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("SolvoVex.UpdateTrust") ?? throw new InvalidDataException("Desktop bridge publisher anchor is missing.");
        if (resource.Length <= 0 || resource.Length > 16_384) throw new InvalidDataException("Invalid desktop trust resource.");
        var anchor = JsonSerializer.Deserialize<UpdateTrust>(resource, ReleaseSecurity.Json) ?? throw new InvalidDataException();
        // For an image in directory D, the record is read from D.update\installation.json.
        var recordPath = Path.Combine(root + ".update", "installation.json");
        var installation = JsonSerializer.Deserialize<MigrationInstallation>(ReadProtected(recordPath, 16_384), ReleaseSecurity.Json)
            ?? throw new InvalidDataException("Missing installation binding.");
        // The trailing separator is trimmed so that an install root stored with a final separator
        // still equals root.
        if (!Path.GetFullPath(installation.InstallRoot).TrimEnd(Path.DirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installation path mismatch.");
        var account = new SecurityIdentifier(installation.UserSid);
        // Rejects the LocalSystem account and requires the stored SID string to equal its parsed
        // form exactly, so only the canonical spelling passes.
        if (account.IsWellKnown(WellKnownSidType.LocalSystemSid) || !account.Value.Equals(installation.UserSid, StringComparison.Ordinal))
            throw new InvalidDataException("Invalid installation owner.");
        var release = ReleaseSecurity.Verify(ReadProtected(Path.Combine(root, ".jet-update-release.json"), 1_048_576),
            anchor, DateTimeOffset.UtcNow, 0, allowExpired: true);
        var digest = ValidateClaim(anchor, installation.Trust, release);
        return new(installation.UserSid, image, digest);
    }
    internal static byte[] ValidateClaim(UpdateTrust anchor, UpdateTrust installed, Release release)
    {
        ReleaseSecurity.ValidateTrust(anchor); ReleaseSecurity.ValidateTrust(installed);
        // Product, channel and platform are pinned to fixed values. The installed trust must carry
        // the anchor's public key, and its source may be either the anchor's source or the
        // release's next source.
        if (anchor.Product != "solvovex" || anchor.Channel != "stable" || anchor.Platform != "win-x64"
            || installed.Product != anchor.Product || installed.Channel != anchor.Channel || installed.Platform != anchor.Platform
            || installed.PublicKey != anchor.PublicKey || release.Product != anchor.Product || release.Channel != anchor.Channel
            || release.Platform != anchor.Platform || (installed.Source != anchor.Source && installed.Source != release.NextSource))
            throw new System.Security.Cryptography.CryptographicException("Desktop bridge installation trust mismatch.");
        var files = release.Files.Where(file => file.Path == "payload/client/SolvoVex.Desktop.exe").ToArray();
        // Exactly one matching file entry is required. Its size must be from 1 up to 1 << 29
        // (536,870,912) bytes, and its hash must be 64 hex characters that decode to 32 bytes.
        if (files is not [{ Size: > 0 and <= (1L << 29) } file] || file.Sha256.Length != 64)
            throw new InvalidDataException("Exact desktop missing from signed release.");
        var digest = Convert.FromHexString(file.Sha256);
        return digest.Length == 32 ? digest : throw new InvalidDataException();
    }
    private static byte[] ReadProtected(string path, int maximum)
    {
        ReleaseSecurity.RejectLinks(path);
        // Link rejection and the protection check both run before the file is opened. The size
        // bound is then checked against the opened stream's length.
        if (!SecureAttentionService.ProtectedImage(path)) throw new UnauthorizedAccessException("Unprotected bridge installation metadata.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > maximum) throw new InvalidDataException("Bridge metadata exceeds bounds.");
        var payload = new byte[checked((int)stream.Length)]; stream.ReadExactly(payload); return payload;
    }
}
