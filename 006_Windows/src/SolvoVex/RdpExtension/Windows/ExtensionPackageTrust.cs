using System.Security.Cryptography;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// An update package is trusted when manifest.signature.json holds an RSA-PSS SHA-256 signature
/// over the exact bytes of manifest.json made with the publisher key the service ships, and every
/// file the manifest lists has its size and SHA-256.
/// </summary>
internal static class ExtensionPackageTrust
{
    internal const string Product = "SolvoVexRDPExtension";
    internal const string ManifestFile = "manifest.json";
    internal const string SignatureFile = "manifest.signature.json";
    internal const string ReceiptFile = "install-receipt.json";
    internal const string TrustResource = "SolvoVex.RdpExtension.PackageTrust";

    internal sealed record PackageManifest(string Product, string Version, ReleaseFile[] Files);
    internal sealed record PackageSignature(string Signature);
    internal sealed record PackageReceipt(string Product, string Version, string ManifestSha256, int Files, DateTimeOffset CommittedUtc);

    internal static PackageManifest VerifyFolder(string root) => VerifyFolder(root, TrustAnchor());

    /// <summary>
    /// Verifies the folder again, then records which manifest was accepted.
    /// </summary>
    internal static void CommitFolder(string root)
    {
        var manifest = VerifyFolder(root);
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ReleaseSecurity.SafePath(root, ManifestFile))));
        var receipt = new PackageReceipt(manifest.Product, manifest.Version, hash, manifest.Files.Length, DateTimeOffset.UtcNow);
        ReleaseSecurity.AtomicWrite(ReleaseSecurity.SafePath(root, ReceiptFile), JsonSerializer.SerializeToUtf8Bytes(receipt));
    }

    internal static PackageManifest VerifyFolder(string root, byte[] publisherKey)
    {
        root = Path.GetFullPath(root);
        var manifestPath = ReleaseSecurity.SafePath(root, ManifestFile);
        var signaturePath = ReleaseSecurity.SafePath(root, SignatureFile);
        // Size limits as in ManagerUpdate: 16 MiB manifest, 16 KiB signature.
        if (new FileInfo(manifestPath).Length > 16 * 1024 * 1024 || new FileInfo(signaturePath).Length > 16 * 1024)
            throw new InvalidDataException("Package metadata too large.");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        var signature = JsonSerializer.Deserialize<PackageSignature>(File.ReadAllBytes(signaturePath), ReleaseSecurity.Json)
            ?? throw new InvalidDataException("Missing package signature.");
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publisherKey, out var read);
        // Same key rules as release metadata: no trailing bytes and at least 3072 bits.
        if (read != publisherKey.Length || rsa.KeySize < 3072 ||
            !rsa.VerifyData(manifestBytes, Convert.FromBase64String(signature.Signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Untrusted package signature.");
        var manifest = JsonSerializer.Deserialize<PackageManifest>(manifestBytes, ReleaseSecurity.Json)
            ?? throw new InvalidDataException("Missing package manifest.");
        if (manifest.Product != Product || !Version.TryParse(manifest.Version, out _) || manifest.Files is not { Length: > 0 })
            throw new InvalidDataException("Invalid package manifest.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null || !names.Add(file.Path ?? "") || file.Size < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid package file entry.");
            if (!ReleaseSecurity.Matches(ReleaseSecurity.SafePath(root, file.Path!), file))
                throw new InvalidDataException("Package file mismatch: " + file.Path);
        }
        return manifest;
    }

    /// <summary>
    /// The publisher key ships inside the service as the Base64 SubjectPublicKeyInfo resource.
    /// </summary>
    internal static byte[] TrustAnchor()
    {
        using var stream = typeof(ExtensionPackageTrust).Assembly.GetManifestResourceStream(TrustResource)
            ?? throw new CryptographicException("Package trust anchor missing.");
        using var reader = new StreamReader(stream);
        return Convert.FromBase64String(reader.ReadToEnd().Trim());
    }
}
