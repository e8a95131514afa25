using System.Reflection;
using System.Runtime.Loader;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.ProviderLoading;

/// <summary>
/// Collectible context for one provider package. The contracts assembly is the host's own, so the
/// factory type check and the casts see one IVideoCodecProviderFactory. Native libraries resolve to
/// the locked, validated asset paths only.
/// </summary>
internal sealed class ProviderAssemblyLoadContext : AssemblyLoadContext
{
    private static readonly Assembly Contracts = typeof(IVideoCodecProviderFactory).Assembly;
    private readonly IReadOnlyList<LockedNativeAsset> _nativeAssets;

    internal ProviderAssemblyLoadContext(IReadOnlyList<LockedNativeAsset> nativeAssets)
        : base("SolvoVex.Video.Provider", isCollectible: true)
    {
        _nativeAssets = nativeAssets;
    }

    protected override Assembly? Load(AssemblyName assemblyName) =>
        string.Equals(assemblyName.Name, Contracts.GetName().Name, StringComparison.OrdinalIgnoreCase) ? Contracts : null;

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var asset = _nativeAssets.FirstOrDefault(candidate =>
            string.Equals(candidate.FileName, unmanagedDllName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(System.IO.Path.GetFileNameWithoutExtension(candidate.FileName), unmanagedDllName, StringComparison.OrdinalIgnoreCase));
        return asset is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(asset.Path);
    }
}

/// <summary>
/// Ends a loaded package: the native file locks are released and the context unloads. Release runs
/// once.
/// </summary>
internal sealed class ProviderPackageLifetime
{
    private ProviderAssemblyLoadContext? _loadContext;
    private readonly IReadOnlyList<LockedNativeAsset> _nativeAssets;

    internal ProviderPackageLifetime(ProviderAssemblyLoadContext loadContext, IReadOnlyList<LockedNativeAsset> nativeAssets)
    {
        _loadContext = loadContext;
        _nativeAssets = nativeAssets;
    }

    internal bool Released => Volatile.Read(ref _loadContext) is null;

    internal void Release()
    {
        var loadContext = Interlocked.Exchange(ref _loadContext, null);
        if (loadContext is null)
        {
            return;
        }

        foreach (var asset in _nativeAssets)
        {
            asset.LockStream.Dispose();
        }

        loadContext.Unload();
    }
}

/// <summary>
/// The factory handed to the host. It forwards to the provider's factory until Close, after which
/// no new provider can be created from the package.
/// </summary>
internal sealed class LifetimeVideoProviderFactory : IVideoCodecProviderFactory
{
    private readonly IVideoCodecProviderFactory _factory;
    private readonly ProviderPackageLifetime _lifetime;
    private int _closed;

    internal LifetimeVideoProviderFactory(IVideoCodecProviderFactory factory, ProviderPackageLifetime lifetime)
    {
        _factory = factory;
        _lifetime = lifetime;
        ProviderId = factory.ProviderId;
    }

    public string ProviderId { get; }

    public ValueTask<IVideoCodecProvider> CreateAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _closed) != 0 || _lifetime.Released)
        {
            throw new ObjectDisposedException(nameof(LoadedVideoProvider));
        }

        return _factory.CreateAsync(cancellationToken);
    }

    internal void Close() => Interlocked.Exchange(ref _closed, 1);
}
