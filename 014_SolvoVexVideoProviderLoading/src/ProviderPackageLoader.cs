/*
 * Loads a video codec provider from a package, but only after each part of the package matches a
 * preconfigured allowlist entry. The checks cover the manifest path, the manifest's SHA-256 and
 * RSA-PSS signature, and the fields bound between the manifest and the allowlist. They then cover
 * the process platform, the assembly's hash, PE headers and Authenticode publisher, and each
 * native asset's path, hash, PE image and publisher. Files are opened through
 * ProviderPathSecurity. The native asset streams stay open and pass, with the load context, to the
 * returned LoadedVideoProvider. Rejections are reported as ProviderLoadException with a short
 * reason code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolvoVex.Video.Contracts;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.Video.ProviderLoading;

/// <summary>
/// Holds the load policy and the binary trust check, and runs the full verification sequence in
/// Load.
/// </summary>
public sealed class VideoProviderPackageLoader
{
    /// <summary>
    /// Size cap passed to OpenLockedRead for the managed assembly and also for each native asset:
    /// 256 * 1024 * 1024 = 268,435,456 bytes.
    /// </summary>
    private const long MaximumAssemblyBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Cap for the detached manifest signature file; an RSA signature is as long as the key
    /// modulus, so 2048 bytes allows keys of up to 16384 bits.
    /// </summary>
    private const int MaximumSignatureBytes = 2048;
    private readonly VideoProviderLoadPolicy _policy;
    private readonly IProviderBinarySignatureVerifier _binarySignatureVerifier;

    public VideoProviderPackageLoader(
        VideoProviderLoadPolicy? policy = null)
    {
        // Falls back to VideoProviderLoadPolicy.Disabled when no policy is given, and always uses
        // the Windows Authenticode verifier.
        _policy = policy ?? VideoProviderLoadPolicy.Disabled;
        _binarySignatureVerifier = new WindowsAuthenticodeSignatureVerifier();
    }

    /// <summary>
    /// Lets internal callers substitute the binary trust check; unlike the public constructor, this
    /// one rejects a null policy instead of defaulting it.
    /// </summary>
    internal VideoProviderPackageLoader(
        VideoProviderLoadPolicy policy,
        IProviderBinarySignatureVerifier binarySignatureVerifier)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _binarySignatureVerifier = binarySignatureVerifier ?? throw new ArgumentNullException(nameof(binarySignatureVerifier));
    }

    /// <summary>
    /// Runs the checks in a fixed order, so each step relies only on data that earlier steps
    /// verified. The manifest is parsed only after its hash and signature match. Provider code runs
    /// only after the assembly and every native asset have passed their hash, PE and publisher
    /// checks. The caller must dispose the returned object.
    /// </summary>
    public LoadedVideoProvider Load(string manifestPath)
    {
        if (!_policy.Enabled)
        {
            throw new ProviderLoadException("feature_disabled");
        }

        string canonicalManifestPath;
        try
        {
            canonicalManifestPath = ProviderPathSecurity.RequireCanonicalAbsolute(manifestPath);
        }
        catch (ArgumentException)
        {
            throw new ProviderLoadException("manifest_path");
        }

        // From here on, every path comes from the allowlist entry rather than from the caller's
        // string.
        if (!_policy.TryFindByManifestPath(canonicalManifestPath, out var allowed))
        {
            throw new ProviderLoadException("not_allowlisted");
        }

        byte[] manifest;
        using (var manifestFile = ProviderPathSecurity.OpenLockedRead(
            allowed.ManifestPath,
            32 * 1024,
            "manifest_read"))
        {
            // OpenLockedRead already bounded the length to 1..32768, so the checked int cast
            // cannot overflow; ReadExactly throws if fewer bytes arrive.
            manifest = new byte[checked((int)manifestFile.Length)];
            manifestFile.ReadExactly(manifest);
        }

        // The raw bytes are hashed before parsing, so a modified manifest is rejected without
        // being interpreted.
        if (!ProviderManifestRules.FixedTimeHexEquals(
            SHA256.HashData(manifest),
            allowed.ManifestSha256))
        {
            throw new ProviderLoadException("manifest_hash");
        }

        byte[] signature;
        using (var signatureFile = ProviderPathSecurity.OpenLockedRead(
            allowed.ManifestSignaturePath,
            MaximumSignatureBytes,
            "manifest_signature_read"))
        {
            signature = new byte[checked((int)signatureFile.Length)];
            signatureFile.ReadExactly(signature);
        }

        // The manifest must carry both the pinned hash and a valid signature under the allowlisted
        // public key before ProviderManifest.Parse sees it.
        VerifyManifestSignature(manifest, signature, allowed.ManifestSubjectPublicKeyInfo);
        var parsedManifest = ProviderManifest.Parse(manifest);
        ValidateAllowlistBinding(parsedManifest, allowed);
        // Non-Windows or non-x64 processes stop here, before the assembly file is opened.
        ValidateRuntimeArchitecture();

        // Resolves the manifest's AssemblyFile against the manifest directory. For example, with
        // directory C:\p and AssemblyFile ..\x.dll the result is C:\x.dll, which fails unless the
        // allowlist names exactly that path.
        if (!string.Equals(
            Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(allowed.ManifestPath)!,
                parsedManifest.AssemblyFile)),
            allowed.AssemblyPath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ProviderLoadException("assembly_path");
        }

        // This one open stream is hashed, inspected and finally loaded, and it is disposed when
        // Load returns; FileShare.Read keeps other handles from opening the file for writing
        // meanwhile.
        using var assemblyStream = ProviderPathSecurity.OpenLockedRead(
            allowed.AssemblyPath,
            MaximumAssemblyBytes,
            "assembly_read");
        if (!ProviderManifestRules.FixedTimeHexEquals(
            SHA256.HashData(assemblyStream),
            allowed.AssemblySha256))
        {
            throw new ProviderLoadException("assembly_hash");
        }

        // HashData read the stream to its end, so it is rewound before PEReader inspects it.
        assemblyStream.Position = 0;
        ValidatePortableExecutable(assemblyStream);
        // The Authenticode check works on the path rather than the stream, while the stream opened
        // above stays held.
        if (!_binarySignatureVerifier.IsTrusted(
            allowed.AssemblyPath,
            allowed.PublisherCertificateSha256))
        {
            throw new ProviderLoadException("assembly_signature");
        }

        assemblyStream.Position = 0;
        // Native assets are opened and validated before the assembly is loaded, so the load
        // context is built from streams that are already held.
        var nativeAssets = LoadAndValidateNativeAssets(parsedManifest, allowed);
        var loadContext = new ProviderAssemblyLoadContext(nativeAssets);
        try
        {
            // From this point provider code may run, which is why the general catch below maps
            // unexpected exceptions.
            var assembly = loadContext.LoadFromStream(assemblyStream);

            var factoryType = assembly.GetType(parsedManifest.FactoryType, throwOnError: false, ignoreCase: false);
            // GetConstructor(Type.EmptyTypes) finds only a public parameterless constructor, so
            // the factory must be public, concrete, implement the contract and be constructible
            // without arguments.
            if (factoryType == null ||
                !factoryType.IsPublic ||
                factoryType.IsAbstract ||
                !typeof(IVideoCodecProviderFactory).IsAssignableFrom(factoryType) ||
                factoryType.GetConstructor(Type.EmptyTypes) == null)
            {
                throw new ProviderLoadException("factory_contract");
            }

            var factory = Activator.CreateInstance(factoryType) as IVideoCodecProviderFactory;
            // The created instance must report exactly the allowlisted ProviderId, compared
            // ordinally and case-sensitively.
            if (factory == null ||
                !string.Equals(factory.ProviderId, allowed.ProviderId, StringComparison.Ordinal))
            {
                throw new ProviderLoadException("factory_identity");
            }

            // Ownership of the native asset streams and the load context passes to the returned
            // object.
            return new LoadedVideoProvider(factory, loadContext, nativeAssets);
        }
        catch (ProviderLoadException)
        {
            // Reason codes from the checks above are rethrown unchanged after the native locks are
            // released and the context is unloaded.
            DisposeNativeAssets(nativeAssets);
            loadContext.Unload();
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // Provider code is free to throw an arbitrary exception while static
            // initializers or methods run. Core gets a fixed, secret-free reason;
            // cancellation and memory exhaustion remain process-critical signals.
            DisposeNativeAssets(nativeAssets);
            loadContext.Unload();
            throw new ProviderLoadException("assembly_load");
        }
    }

    /// <summary>
    /// Verifies the raw manifest bytes with SHA-256 and PSS padding. A key blob with trailing bytes
    /// (bytesRead shorter than the span) counts as failure. Malformed keys or signatures become
    /// manifest_signature rather than CryptographicException.
    /// </summary>
    private static void VerifyManifestSignature(
        byte[] manifest,
        byte[] signature,
        ReadOnlySpan<byte> publicKey)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKey, out var bytesRead);
            if (bytesRead != publicKey.Length ||
                !rsa.VerifyData(
                    manifest,
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pss))
            {
                throw new ProviderLoadException("manifest_signature");
            }
        }
        catch (CryptographicException)
        {
            throw new ProviderLoadException("manifest_signature");
        }
    }

    /// <summary>
    /// Requires the signed manifest to agree with the allowlist entry field by field, using ordinal
    /// case-sensitive comparisons. That includes the assembly file name against the last segment of
    /// the allowlisted path. Native assets must also match in count and, by case-insensitive file
    /// name, in hash, architecture and publisher hash.
    /// </summary>
    private static void ValidateAllowlistBinding(
        ProviderManifest manifest,
        AllowedVideoProvider allowed)
    {
        if (!string.Equals(manifest.ProviderId, allowed.ProviderId, StringComparison.Ordinal) ||
            !string.Equals(manifest.PackageVersion, allowed.PackageVersion, StringComparison.Ordinal) ||
            !string.Equals(manifest.AssemblySha256, allowed.AssemblySha256, StringComparison.Ordinal) ||
            !string.Equals(manifest.FactoryType, allowed.FactoryType, StringComparison.Ordinal) ||
            !string.Equals(manifest.AssemblyFile, Path.GetFileName(allowed.AssemblyPath), StringComparison.Ordinal) ||
            manifest.NativeAssets.Count != allowed.NativeAssets.Count)
        {
            throw new ProviderLoadException("allowlist_binding");
        }

        // ToDictionary throws ArgumentException if two allowlisted assets have file names that
        // differ only in case.
        var allowedAssets = allowed.NativeAssets.ToDictionary(
            asset => asset.FileName,
            StringComparer.OrdinalIgnoreCase);
        foreach (var asset in manifest.NativeAssets)
        {
            if (!allowedAssets.TryGetValue(asset.FileName, out var allowedAsset) ||
                !string.Equals(asset.Sha256, allowedAsset.Sha256, StringComparison.Ordinal) ||
                !string.Equals(asset.Architecture, allowedAsset.Architecture, StringComparison.Ordinal) ||
                !string.Equals(
                    asset.PublisherCertificateSha256,
                    allowedAsset.PublisherCertificateSha256,
                    StringComparison.Ordinal))
            {
                throw new ProviderLoadException("native_allowlist_binding");
            }
        }
    }

    /// <summary>
    /// Resolves each declared native asset against the manifest directory and requires it to equal
    /// the allowlisted path. It then checks the asset's hash, its PE image and its publisher. Each
    /// stream joins the list as soon as it is opened, so the catch can dispose all of them. On
    /// success the caller owns the open streams.
    /// </summary>
    private List<LockedNativeAsset> LoadAndValidateNativeAssets(
        ProviderManifest manifest,
        AllowedVideoProvider allowed)
    {
        var locked = new List<LockedNativeAsset>(manifest.NativeAssets.Count);
        // Case-insensitive set of every declared native file name, passed to each asset's PE
        // validation.
        var declaredFiles = manifest.NativeAssets
            .Select(asset => asset.FileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var asset in manifest.NativeAssets)
            {
                // Single throws InvalidOperationException if no allowlisted asset, or more than
                // one, matches the name case-insensitively; the catch below disposes the streams
                // and rethrows it unchanged.
                var allowedAsset = allowed.NativeAssets.Single(candidate =>
                    string.Equals(candidate.FileName, asset.FileName, StringComparison.OrdinalIgnoreCase));
                var canonicalPath = Path.GetFullPath(Path.Combine(
                    Path.GetDirectoryName(allowed.ManifestPath)!,
                    asset.FileName));
                if (!string.Equals(canonicalPath, allowedAsset.Path, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ProviderLoadException("native_asset_path");
                }

                var stream = ProviderPathSecurity.OpenLockedRead(
                    canonicalPath,
                    MaximumAssemblyBytes,
                    "native_asset_read");
                // Added before the hash check, so a mismatch still disposes this stream.
                locked.Add(new LockedNativeAsset(asset.FileName, canonicalPath, stream));
                if (!ProviderManifestRules.FixedTimeHexEquals(SHA256.HashData(stream), asset.Sha256))
                {
                    throw new ProviderLoadException("native_asset_hash");
                }

                stream.Position = 0;
                ProviderNativeAssetSecurity.ValidatePortableExecutable(stream, declaredFiles);
                if (!_binarySignatureVerifier.IsTrusted(
                    canonicalPath,
                    asset.PublisherCertificateSha256))
                {
                    throw new ProviderLoadException("native_asset_signature");
                }

                // Rewound so each stream is returned positioned at its start.
                stream.Position = 0;
            }

            return locked;
        }
        catch
        {
            DisposeNativeAssets(locked);
            throw;
        }
    }

    private static void DisposeNativeAssets(IEnumerable<LockedNativeAsset> assets)
    {
        foreach (var asset in assets)
        {
            asset.LockStream.Dispose();
        }
    }

    /// <summary>
    /// Only Windows x64 processes pass; the Authenticode verifier and the handle final-path check
    /// both use Windows APIs.
    /// </summary>
    private static void ValidateRuntimeArchitecture()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new ProviderLoadException("runtime_architecture");
        }
    }

    /// <summary>
    /// Requires a managed image with metadata and a CLI header whose machine type fits an x64
    /// process; malformed headers become binary_format.
    /// </summary>
    private static void ValidatePortableExecutable(Stream assemblyStream)
    {
        try
        {
            // LeaveOpen keeps assemblyStream usable for the later rewind and LoadFromStream.
            using var pe = new PEReader(assemblyStream, PEStreamOptions.LeaveOpen);
            // Validated before invoking provider code. An x86 image must be an
            // IL-only DLL that neither requires nor prefers 32-bit; AMD64 images
            // are accepted on x64.
            if (!pe.HasMetadata ||
                pe.PEHeaders.CorHeader == null ||
                !IsCompatibleManagedArchitecture(pe.PEHeaders))
            {
                throw new ProviderLoadException("binary_architecture");
            }
        }
        catch (BadImageFormatException)
        {
            throw new ProviderLoadException("binary_format");
        }
    }

    /// <summary>
    /// For example, an I386 PE32 DLL with ILOnly set and no 32-bit flags returns true, while the
    /// same file with Prefers32Bit set returns false.
    /// </summary>
    private static bool IsCompatibleManagedArchitecture(PEHeaders headers)
    {
        var machine = headers.CoffHeader.Machine;
        if (machine == Machine.Amd64)
        {
            return true;
        }

        // The caller has already rejected images without a CorHeader, so the null-forgiving
        // operator holds here.
        var corHeader = headers.CorHeader!;
        return machine == Machine.I386 &&
            headers.PEHeader is { Magic: PEMagic.PE32 } &&
            (headers.CoffHeader.Characteristics & Characteristics.Dll) != 0 &&
            (corHeader.Flags & CorFlags.ILOnly) != 0 &&
            (corHeader.Flags & (
                CorFlags.Requires32Bit |
                CorFlags.NativeEntryPoint |
                CorFlags.Prefers32Bit)) == 0 &&
            corHeader.ManagedNativeHeaderDirectory.RelativeVirtualAddress == 0 &&
            corHeader.ManagedNativeHeaderDirectory.Size == 0;
    }
}

/// <summary>
/// Owns a loaded provider by pairing the wrapped factory with a lifetime object that holds the load
/// context and the native asset streams. Factory throws ObjectDisposedException after disposal.
/// </summary>
public sealed class LoadedVideoProvider : IAsyncDisposable
{
    private LifetimeVideoProviderFactory? _factory;
    private ProviderPackageLifetime? _lifetime;

    internal LoadedVideoProvider(
        IVideoCodecProviderFactory factory,
        ProviderAssemblyLoadContext loadContext,
        IReadOnlyList<LockedNativeAsset> nativeAssets)
    {
        _lifetime = new ProviderPackageLifetime(loadContext, nativeAssets);
        _factory = new LifetimeVideoProviderFactory(factory, _lifetime);
    }

    public IVideoCodecProviderFactory Factory =>
        _factory ?? throw new ObjectDisposedException(nameof(LoadedVideoProvider));

    public ValueTask DisposeAsync()
    {
        // Interlocked.Exchange makes disposal idempotent across threads: only the first caller
        // sees non-null fields. Close and Release therefore run at most once, with the factory
        // closed before the lifetime is released.
        Interlocked.Exchange(ref _factory, null)?.Close();
        Interlocked.Exchange(ref _lifetime, null)?.Release();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Trusts a file only if WinVerifyTrust returns 0 for it and the SHA-256 hash of the certificate
/// read from the signed file equals the expected hex value.
/// </summary>
internal sealed class WindowsAuthenticodeSignatureVerifier : IProviderBinarySignatureVerifier
{
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(
        IntPtr window,
        ref Guid action,
        ref WinTrustData trustData);

    public bool IsTrusted(
        string canonicalAssemblyPath,
        string expectedPublisherCertificateSha256)
    {
        // Off Windows this returns false instead of throwing.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // WinVerifyTrust performs local Authenticode validation.
            var fileInfo = new WinTrustFileInfo(canonicalAssemblyPath);
            // The file info structure is passed to WinVerifyTrust by pointer, so it is marshaled
            // into CoTaskMem, and the finally frees it.
            var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(fileInfo));
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var trustData = new WinTrustData(fileInfoPtr);
                var action = WinTrustActionGenericVerifyV2;
                // Fail closed on any trust failure.
                var status = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                if (status != 0)
                {
                    return false;
                }

                // Reads the certificate from the same path and compares its SHA-256 hash rather
                // than any subject name.
                using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(
                        canonicalAssemblyPath));
                return ProviderManifestRules.FixedTimeHexEquals(
                    certificate.GetCertHash(HashAlgorithmName.SHA256),
                    expectedPublisherCertificateSha256);
            }
            finally
            {
                // DestroyStructure frees the marshaled copy of FilePath that StructureToPtr
                // allocated before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeCoTaskMem(fileInfoPtr);
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Certificate read failures count as untrusted, as do file errors in the next catch.
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sequential layout whose Size field is set to its own marshaled size; the handle and subject
    /// fields stay zero, so only the path identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;

        public WinTrustFileInfo(string path)
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = path;
        }
    }

    /// <summary>
    /// Fields are laid out in the native structure's order. The constructor fills them for a
    /// one-shot verification of the file named by the file info pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;

        public WinTrustData(IntPtr fileInfo)
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            UiChoice = 2; // Suppress UI.
            RevocationChecks = 1;
            UnionChoice = 1; // File path.
            FileInfo = fileInfo;
            StateAction = 0; // No persistent verification state.
            StateData = IntPtr.Zero;
            UrlReference = IntPtr.Zero;
            ProviderFlags = 0x00000040 | 0x00001000; // Chain revocation check | cache-only URL retrieval.
            UiContext = 0;
            SignatureSettings = IntPtr.Zero;
        }
    }
}

internal interface IProviderChildLifetime
{
    ValueTask DeactivateAsync();
}

/// <summary>
/// Abstraction over the binary trust check, which the internal constructor can replace.
/// </summary>
internal interface IProviderBinarySignatureVerifier
{
    bool IsTrusted(string canonicalAssemblyPath, string expectedPublisherCertificateSha256);
}
