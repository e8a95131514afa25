/*
 * Validates, signs and verifies release manifests and guards the file paths they name. Verify caps
 * the envelope size, checks the RSA-PSS signature over the decoded payload bytes before parsing
 * them, then applies Validate and policy checks against the trust settings. Sign runs the same
 * Validate and builds the envelope Verify expects, using the same JSON options. Path helpers keep
 * package-relative paths under a root and refuse reparse points on any ancestor, and AtomicWrite
 * stages bytes in a sibling file before moving it into place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace JetUpdater;

public static partial class ReleaseSecurity
{
    /// <summary>
    /// Highest MinimumUpdater accepted, so Verify rejects a release that asks for 2.
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, checked before any parsing.
    /// </summary>
    public const int MaximumManifest = 1 << 20;
    /// <summary>
    /// Web defaults use camelCase and case-insensitive names; disallowing unmapped members makes an
    /// unknown property fail both envelope and payload deserialization.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public const string ServiceProfileFile = "payload/client/service-trust-profile.txt";

    /// <summary>
    /// With no installed release or no profile file in it, any candidate passes; otherwise the
    /// candidate must list that file with the same size and hash, compared case-insensitively.
    /// </summary>
    public static void RequireCompatibleServiceProfile(Release? installed, Release candidate)
    {
        var old = installed?.Files.SingleOrDefault(f => string.Equals(f.Path, ServiceProfileFile, StringComparison.OrdinalIgnoreCase));
        if (old == null) return;
        var current = candidate.Files.SingleOrDefault(f => string.Equals(f.Path, ServiceProfileFile, StringComparison.OrdinalIgnoreCase));
        if (current == null || old.Size != current.Size || !string.Equals(old.Sha256, current.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update requires the installed private server trust profile.");
    }

    /// <summary>
    /// One lowercase letter or digit, then up to 47 lowercase letters, digits or hyphens: "win-x64"
    /// matches, "-beta" and "Stable" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,47}$", RegexOptions.CultureInvariant)] private static partial Regex IdentifierPattern();
    public static bool Identifier(string? value) => value != null && IdentifierPattern().IsMatch(value);

    /// <summary>
    /// A Sequence below minimumSequence is rejected, blocking rollbacks; allowExpired skips only
    /// the expiry test.
    /// </summary>
    public static Release Verify(byte[] envelope, UpdateTrust trust, DateTimeOffset now, long minimumSequence = 0, bool allowExpired = false)
    {
        if (envelope.Length > MaximumManifest) throw new InvalidDataException("Release metadata too large.");
        ValidateTrust(trust);
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException("Missing release.");
        // Only these exact bytes are signed, so they are parsed as a Release only after
        // verification succeeds.
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using var rsa = RSA.Create();
        var key = Convert.FromBase64String(trust.PublicKey);
        rsa.ImportSubjectPublicKeyInfo(key, out var read);
        if (read != key.Length || rsa.KeySize < 3072 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Untrusted release signature.");
        var release = JsonSerializer.Deserialize<Release>(payload, Json) ?? throw new InvalidDataException("Missing release payload.");
        Validate(release);
        // NextSource must pass the same HTTPS rules as the current source.
        if (release.NextSource is not null) ValidateTrust(trust with { Source = release.NextSource });
        // Published may be up to 10 minutes ahead of now; an Expires equal to now already counts
        // as expired.
        if (release.Product != trust.Product || release.Channel != trust.Channel || release.Platform != trust.Platform ||
            release.Sequence < minimumSequence || release.MinimumUpdater > ProtocolVersion || release.Published > now.AddMinutes(10) || (!allowExpired && release.Expires <= now))
            throw new InvalidDataException("Release policy rejected.");
        return release;
    }

    public static byte[] Sign(Release release, RSA key)
    {
        Validate(release);
        if (key.KeySize < 3072) throw new CryptographicException("RSA key must be at least 3072 bits.");
        // The bytes signed are the same bytes embedded, so Verify checks exactly what was
        // serialized.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, Json);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))), Json);
    }

    public static void ValidateTrust(UpdateTrust trust)
    {
        if (!Identifier(trust.Product) || !Identifier(trust.Channel) || !Identifier(trust.Platform))
            throw new InvalidDataException("Invalid update identity.");
        // A relative or malformed source makes the Uri constructor throw.
        var uri = new Uri(trust.Source, UriKind.Absolute);
        if (uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("An absolute HTTPS update source ending in / is required.");
    }

    public static void Validate(Release release)
    {
        // Expires must be strictly after Published, notes at most 8192 characters, and files 1 to
        // 2048 entries.
        if (!Identifier(release.Product) || !Identifier(release.Channel) || !Identifier(release.Platform) || release.Sequence < 1 ||
            !Version.TryParse(release.Version, out _) || release.Expires <= release.Published || release.MinimumUpdater < 1 ||
            release.Notes == null || release.Notes.Length > 8192 || release.Files == null || release.Files.Length is < 1 or > 2048)
            throw new InvalidDataException("Invalid release.");
        // Case-insensitive set, so "A.txt" and "a.txt" count as duplicates.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var file in release.Files)
        {
            if (file == null) throw new InvalidDataException("Missing release file.");
            ValidatePath(file.Path);
            // These names are refused so a listed file cannot overwrite package metadata.
            if (file.Path == "payload/client/.jet-update-release.json" || file.Path == "payload/client/.jet-install.sha256" || file.Path == "package-manifest.sha256") throw new InvalidDataException("Reserved package metadata path.");
            if (!files.Add(file.Path) || file.Size < 0 || file.Size > 1L << 30 || file.Sha256 == null || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid release file.");
            // checked throws on overflow; the total may not exceed 1 << 32 bytes, each file 1 <<
            // 30.
            total = checked(total + file.Size);
            if (total > 1L << 32) throw new InvalidDataException("Release too large.");
        }
        // Every prefix ending before a '/' is looked up: files "a" and "a/b" collide because "a"
        // would be both file and directory.
        foreach (var path in files)
        {
            for (var separator = path.IndexOf('/'); separator >= 0; separator = path.IndexOf('/', separator + 1))
                if (files.Contains(path[..separator])) throw new InvalidDataException("File/directory collision.");
        }
    }

    public static void ValidatePath(string name)
    {
        // Only '/' separates segments, so backslashes are refused outright.
        if (string.IsNullOrEmpty(name) || name.Length > 240 || name.Contains('\\')) throw new InvalidDataException("Invalid package path.");
        foreach (var c in name.Split('/'))
        {
            // The text before the first dot is compared, so "con.txt" and "nul.tar.gz" are refused
            // like the bare device names.
            var bare = c.Split('.')[0].ToUpperInvariant();
            // Empty, "." and ".." segments, trailing dots or spaces, control characters and
            // Windows-reserved characters are all rejected.
            if (c.Length == 0 || c is "." or ".." || c.EndsWith('.') || c.EndsWith(' ') || c.Any(ch => ch < ' ' || "<>:\"|?*".Contains(ch))
                || bare is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
                || (bare.Length == 4 && (bare.StartsWith("COM") || bare.StartsWith("LPT")) && "123456789¹²³".Contains(bare[3])))
                throw new InvalidDataException("Invalid package path.");
        }
    }

    // Normalizing against the package root prevents prefix escapes (for example root-evil); linked paths are rejected.
    public static string SafePath(string root, string relative)
    {
        ValidatePath(relative);
        // Trimming then re-adding the separator gives the root exactly one trailing separator
        // before the prefix test.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path outside package.");
        RejectLinks(path); return path;
    }

    public static void RejectLinks(string path)
    {
        // Walks from the full path up through each ancestor until GetDirectoryName returns null at
        // the root; entries that do not exist are skipped.
        for (var item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
        {
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked package paths are forbidden.");
        }
    }

    public static bool Matches(string path, ReleaseFile file)
    {
        RejectLinks(path);
        // A missing file or size mismatch returns false without hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var stream = File.OpenRead(path);
        // ToHexString yields uppercase, hence the case-insensitive comparison.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static void AtomicWrite(string path, byte[] bytes)
    {
        RejectLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The staging file sits beside the target with a ".writing" suffix and is checked for
        // links too.
        var temporary = path + ".writing"; RejectLinks(temporary);
        // Flush(true) pushes data to disk before the move, so the target never appears with
        // partial contents.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        // Overwrite is true, replacing any existing target.
        File.Move(temporary, path, true);
    }
}
