/*
 * Defines the fixed allowlist that decides which video provider packages a host may load. Each
 * provider record pins paths for its manifest, manifest signature and managed assembly, SHA-256
 * values, a factory type name, a package version, a manifest key and up to 32 native assets. The
 * constructors run every value through ProviderManifestRules or
 * ProviderPathSecurity.RequireCanonicalAbsolute, so a built record only holds values that passed
 * those checks, with hashes stored in uppercase. VideoProviderLoadPolicy rejects duplicate IDs and
 * overlapping paths across all its providers, then finds a provider by manifest path.
 * FixedTimeHexEquals compares a computed digest with a stored hex value.
 */
using System.Runtime.InteropServices;

namespace SolvoVex.Video.ProviderLoading;

/// <summary>One immutable allowlisted native video asset.</summary>
public sealed record AllowedNativeVideoAsset
{
    private readonly string _path;
    private readonly string _sha256;
    private readonly string _architecture;
    private readonly string _publisherCertificateSha256;

    /// <summary>Creates one native asset record.</summary>
    public AllowedNativeVideoAsset(string path, string sha256, string architecture, string publisherCertificateSha256)
    {
        // The path is stored as RequireCanonicalAbsolute returns it. FileName and the policy's
        // duplicate checks therefore work on that returned form, not on the caller's string.
        _path = ProviderPathSecurity.RequireCanonicalAbsolute(path);
        // ValidateSha256 stores both hashes in uppercase, so "ab12…" is kept as "AB12…" and later
        // comparisons need no case folding.
        _sha256 = ProviderManifestRules.ValidateSha256(sha256);
        // Only the exact ordinal string windows-x64 is accepted; any other value throws before the
        // record exists.
        _architecture = ProviderManifestRules.ValidateArchitecture(architecture);
        _publisherCertificateSha256 = ProviderManifestRules.ValidateSha256(publisherCertificateSha256);
    }

    /// <summary>Returns the public field value.</summary>
    public string Path => _path;

    /// <summary>Returns the public field value.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Returns the public field value.</summary>
    public string Sha256 => _sha256;

    /// <summary>Returns the public field value.</summary>
    public string Architecture => _architecture;

    /// <summary>Returns the public field value.</summary>
    public string PublisherCertificateSha256 => _publisherCertificateSha256;
}

/// <summary>A complete statically configured manifest + managed DLL identity.</summary>
public sealed record AllowedVideoProvider
{
    /// <summary>
    /// Holds a private copy of the key bytes taken in the constructor, so later writes to the
    /// caller's buffer do not reach the record.
    /// </summary>
    private readonly byte[] _manifestSubjectPublicKeyInfo;
    private readonly string _providerId;
    private readonly string _manifestPath;
    private readonly string _manifestSignaturePath;
    private readonly string _assemblyPath;
    private readonly string _factoryType;
    private readonly string _packageVersion;
    private readonly string _manifestSha256;
    private readonly string _assemblySha256;
    private readonly string _publisherCertificateSha256;
    private readonly IReadOnlyList<AllowedNativeVideoAsset> _nativeAssets;

    /// <summary>Creates one statically allowed provider identity.</summary>
    public AllowedVideoProvider(
        string providerId,
        string manifestPath,
        string manifestSignaturePath,
        string assemblyPath,
        string factoryType,
        string packageVersion,
        string manifestSha256,
        string assemblySha256,
        ReadOnlySpan<byte> manifestSubjectPublicKeyInfo,
        string publisherCertificateSha256,
        IEnumerable<AllowedNativeVideoAsset>? nativeAssets = null)
    {
        _providerId = ProviderManifestRules.ValidateProviderId(providerId);
        _manifestPath = ProviderPathSecurity.RequireCanonicalAbsolute(manifestPath);
        _manifestSignaturePath = ProviderPathSecurity.RequireCanonicalAbsolute(manifestSignaturePath);
        _assemblyPath = ProviderPathSecurity.RequireCanonicalAbsolute(assemblyPath);
        _factoryType = ProviderManifestRules.ValidateFactoryType(factoryType);
        _packageVersion = ProviderManifestRules.ValidatePackageVersion(packageVersion);
        _manifestSha256 = ProviderManifestRules.ValidateSha256(manifestSha256);
        _assemblySha256 = ProviderManifestRules.ValidateSha256(assemblySha256);
        // An empty span throws here, so every constructed provider carries a non-empty key.
        if (manifestSubjectPublicKeyInfo.IsEmpty)
        {
            throw new ArgumentException(
                "A manifest verification key is required.",
                nameof(manifestSubjectPublicKeyInfo));
        }
        _manifestSubjectPublicKeyInfo = manifestSubjectPublicKeyInfo.ToArray();
        _publisherCertificateSha256 = ProviderManifestRules.ValidateSha256(publisherCertificateSha256);
        // A null argument becomes an empty allowlist. ToArray takes a snapshot, so the stored list
        // does not follow later changes to the caller's sequence.
        var assets = (nativeAssets ?? []).ToArray();
        // The null test must come before the two Select calls: || short-circuits, so a null entry
        // raises ArgumentException rather than a NullReferenceException from asset.FileName. File
        // names and full paths are each compared without regard to case, so C:\a\x.dll and
        // C:\b\X.DLL fail together because their file names collide.
        if (assets.Length > 32 ||
            assets.Any(asset => asset == null) ||
            assets.Select(asset => asset.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Length ||
            assets.Select(asset => asset.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Length)
        {
            throw new ArgumentException(
                "Native asset allowlist entries must be bounded and unique.",
                nameof(nativeAssets));
        }
        _nativeAssets = assets;
    }

    /// <summary>Returns the public field value.</summary>
    public string ProviderId => _providerId;

    /// <summary>Returns the public field value.</summary>
    public string ManifestPath => _manifestPath;

    /// <summary>Returns the public field value.</summary>
    public string ManifestSignaturePath => _manifestSignaturePath;

    /// <summary>Returns the public field value.</summary>
    public string AssemblyPath => _assemblyPath;

    /// <summary>Returns the public field value.</summary>
    public string FactoryType => _factoryType;

    /// <summary>Returns the public field value.</summary>
    public string PackageVersion => _packageVersion;

    /// <summary>Returns the public field value.</summary>
    public string ManifestSha256 => _manifestSha256;

    /// <summary>Returns the public field value.</summary>
    public string AssemblySha256 => _assemblySha256;

    /// <summary>
    /// Returns a read-only span over the private array, so internal callers can read the stored key
    /// but cannot write to it.
    /// </summary>
    internal ReadOnlySpan<byte> ManifestSubjectPublicKeyInfo => _manifestSubjectPublicKeyInfo;

    /// <summary>Returns the public field value.</summary>
    public string PublisherCertificateSha256 => _publisherCertificateSha256;

    /// <summary>Returns the public field value.</summary>
    public IReadOnlyList<AllowedNativeVideoAsset> NativeAssets => _nativeAssets;
}

/// <summary>Static video provider load policy.</summary>
public sealed class VideoProviderLoadPolicy
{
    /// <summary>Completely disabled provider policy.</summary>
    public static VideoProviderLoadPolicy Disabled { get; } = new(false, []);

    /// <summary>Whether the host may attempt any provider load.</summary>
    public bool Enabled { get; }

    /// <summary>
    /// Keys use ordinal comparison, so provider IDs that differ only in case count as distinct,
    /// while all paths are compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, AllowedVideoProvider> _providers;

    /// <summary>Creates an immutable policy from statically known manifest identities.</summary>
    public VideoProviderLoadPolicy(bool enabled, IEnumerable<AllowedVideoProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        Enabled = enabled;
        _providers = new Dictionary<string, AllowedVideoProvider>(StringComparer.Ordinal);
        // These sets cover all providers together. Two providers may not share a manifest,
        // signature, assembly or native asset path, even when only the letter case differs.
        var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var signaturePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assemblyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in providers)
        {
            // TryAdd runs first and already inserts the provider. If a later path check fails, the
            // constructor throws, so no half-filled policy is returned. The message speaks of IDs,
            // but a repeated manifest, signature or assembly path also ends here.
            if (!_providers.TryAdd(provider.ProviderId, provider) ||
                !manifestPaths.Add(provider.ManifestPath) ||
                !signaturePaths.Add(provider.ManifestSignaturePath) ||
                !assemblyPaths.Add(provider.AssemblyPath))
            {
                throw new ArgumentException("Provider allowlist IDs must be unique.", nameof(providers));
            }

            foreach (var nativeAsset in provider.NativeAssets)
            {
                // A native path is rejected when any asset of any provider already used it, or
                // when it equals this provider's own assembly path.
                if (!nativePaths.Add(nativeAsset.Path) ||
                    string.Equals(nativeAsset.Path, provider.AssemblyPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Native asset allowlist paths must be unique.", nameof(providers));
                }
            }
        }
    }

    /// <summary>
    /// Matching ignores case. The constructor keeps manifest paths unique under that same
    /// comparison, so SingleOrDefault sees at most one match and does not throw. An unknown path
    /// returns false with provider set to null.
    /// </summary>
    internal bool TryFindByManifestPath(string path, out AllowedVideoProvider? provider)
    {
        provider = _providers.Values.SingleOrDefault(p => string.Equals(p.ManifestPath, path, StringComparison.OrdinalIgnoreCase));
        return provider != null;
    }
}

/// <summary>Stable typed load failure. Errors deliberately avoid paths and exception details.</summary>
public sealed class ProviderLoadException : Exception
{
    /// <summary>Creates a stable redacted exception with the supplied code.</summary>
    public ProviderLoadException(string errorCode)
        : base($"Video provider load rejected: {errorCode}.") => ErrorCode = errorCode;

    /// <summary>Returns the public field value.</summary>
    public string ErrorCode { get; }
}

internal static class ProviderManifestRules
{
    internal static string ValidateProviderId(string value)
    {
        // Allows 1 to 64 ASCII letters, digits, '-', '.' and '_'. For example, vendor.codec_1
        // passes, while "a b" or a 65-character ID throws.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 ||
            value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("Invalid provider ID.", nameof(value));
        }

        return value;
    }

    internal static string ValidateFactoryType(string value)
    {
        // A comma marks an assembly-qualified name such as "Ns.Factory, Asm", which is rejected,
        // so the name carries no assembly part.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Contains(','))
        {
            throw new ArgumentException(
                "Factory type must be a non-assembly-qualified type name.",
                nameof(value));
        }

        return value;
    }

    internal static string ValidatePackageVersion(string value)
    {
        // Same shape as the ID rule, but '+' is also allowed, so 1.2.0+build5 passes.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 ||
            value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_' or '+')))
        {
            throw new ArgumentException("Invalid provider package version.", nameof(value));
        }

        return value;
    }

    internal static string ValidateSha256(string? value)
    {
        // Uri.IsHexDigit accepts both letter cases, and the uppercase result gives one stored form
        // for any spelling of the same hash.
        if (value == null || value.Length != 64 || !value.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("A SHA-256 value must contain exactly 64 hexadecimal characters.", nameof(value));
        }

        return value.ToUpperInvariant();
    }

    internal static string ValidateArchitecture(string value)
    {
        if (!string.Equals(value, "windows-x64", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only windows-x64 provider assets are supported.", nameof(value));
        }

        return value;
    }

    internal static string ValidateAssetFileName(string value)
    {
        // A name is rejected when GetFileName gives something other than the input, which catches
        // directory parts: "sub/x.dll" yields "x.dll" and throws. Names over 128 characters, or
        // not ending in .dll in any case, also throw.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            Path.IsPathFullyQualified(value) || Path.GetFileName(value) != value ||
            value is "." or ".." || !value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Native asset names must be simple DLL file names.", nameof(value));
        }

        return value;
    }

    /// <summary>
    /// Compares a normalized SHA-256 verification result against one lowercase or
    /// uppercase 64-hex expected value without leaking the expected value through a
    /// data-dependent early-exit.
    /// </summary>
    internal static bool FixedTimeHexEquals(ReadOnlySpan<byte> actual, string expectedHex)
    {
        try
        {
            // FromHexString throws FormatException on odd length or non-hex characters, which
            // turns into false. The 32-byte check limits a match to a full SHA-256 digest, and
            // FixedTimeEquals returns false when actual has a different length.
            var expected = Convert.FromHexString(expectedHex);
            return expected.Length == 32 &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
