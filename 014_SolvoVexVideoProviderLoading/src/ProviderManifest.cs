using System.Text.Json;

namespace SolvoVex.Video.ProviderLoading;

/// <summary>
/// The signed package manifest, a JSON object:
/// { "providerId", "packageVersion", "factoryType", "assemblyFile", "assemblySha256",
///   "nativeAssets": [{ "fileName", "sha256", "architecture", "publisherCertificateSha256" }] }.
/// Parse applies the same rules as the allowlist, so hashes come back upper-cased.
/// </summary>
internal sealed record ProviderManifest(
    string ProviderId,
    string PackageVersion,
    string FactoryType,
    string AssemblyFile,
    string AssemblySha256,
    IReadOnlyList<ProviderNativeAsset> NativeAssets)
{
    private const int MaximumNativeAssets = 32;

    internal static ProviderManifest Parse(byte[] manifest)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            var assets = root.TryGetProperty("nativeAssets", out var list)
                ? list.EnumerateArray().Select(asset => new ProviderNativeAsset(
                    ProviderManifestRules.ValidateAssetFileName(Text(asset, "fileName")),
                    ProviderManifestRules.ValidateSha256(Text(asset, "sha256")),
                    ProviderManifestRules.ValidateArchitecture(Text(asset, "architecture")),
                    ProviderManifestRules.ValidateSha256(Text(asset, "publisherCertificateSha256")))).ToArray()
                : [];
            // Bounded and unique like the allowlist, so the count-based binding check names the
            // same files.
            if (assets.Length > MaximumNativeAssets ||
                assets.Select(asset => asset.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Length)
            {
                throw new ProviderLoadException("manifest_format");
            }

            var assemblyFile = Text(root, "assemblyFile");
            if (string.IsNullOrWhiteSpace(assemblyFile))
            {
                throw new ProviderLoadException("manifest_format");
            }

            return new ProviderManifest(
                ProviderManifestRules.ValidateProviderId(Text(root, "providerId")),
                ProviderManifestRules.ValidatePackageVersion(Text(root, "packageVersion")),
                ProviderManifestRules.ValidateFactoryType(Text(root, "factoryType")),
                assemblyFile,
                ProviderManifestRules.ValidateSha256(Text(root, "assemblySha256")),
                assets);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            throw new ProviderLoadException("manifest_format");
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? throw new ProviderLoadException("manifest_format");
}

/// <summary>
/// A native asset held open with writers denied from validation until the package is released.
/// </summary>
internal sealed record LockedNativeAsset(string FileName, string Path, FileStream LockStream);
