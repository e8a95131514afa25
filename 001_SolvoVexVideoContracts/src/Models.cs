/*
 * Defines validated descriptions of a video codec: its ID, frame dimensions, capabilities and
 * descriptor. It also defines two disposable holders that keep frame or encoded data usable after
 * the call that produced it. Constructors and Validate methods throw on out-of-range input. The
 * holders either copy CPU bytes into an array they own or take over a provider surface lease. On
 * disposal they zero that array or dispose that lease, and from then on reading the data throws
 * ObjectDisposedException.
 */
namespace SolvoVex.Video.Contracts;
public readonly record struct VideoCodecId
{
    public const int MaxLength = 64;
    private readonly string _value;
    /// <summary>
    /// Stored lowercased, so "H264" and "h264" produce equal IDs; a default instance skips this
    /// constructor and leaves Value null.
    /// </summary>
    public VideoCodecId(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > MaxLength || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')) throw new ArgumentException("Codec IDs must use 1-64 ASCII letters, digits, '.', '-' or '_'.", nameof(value)); _value = value.ToLowerInvariant(); }
    public string Value => _value;
    public override string ToString() => Value;
}
public sealed record VideoDimensions
{
    public const int MaxAxis = 16384; public const long MaxPixels = 64L * 1024L * 1024L;
    /// <summary>
    /// The pixel product is computed as a checked long: 16384 x 16384 = 268,435,456 exceeds
    /// MaxPixels (67,108,864) and is rejected even though each axis is allowed, while 8192 x 8192
    /// equals the limit exactly and passes.
    /// </summary>
    public VideoDimensions(int width, int height) { if (width <= 0 || height <= 0 || width > MaxAxis || height > MaxAxis || checked((long)width * height) > MaxPixels) throw new ArgumentOutOfRangeException(nameof(width), "Video dimensions exceed the contract limits."); Width = width; Height = height; }
    public int Width { get; }
    public int Height { get; }
}
public sealed record VideoCodecCapabilities(IReadOnlyList<string> Profiles, VideoDimensions MaximumDimensions, int MaximumFramesPerSecond, long MaximumBitrateBitsPerSecond, bool SupportsDynamicBitrate, bool SupportsDynamicFrameRate, bool SupportsDynamicResolution, bool SupportsRecoveryFrames, VideoProviderAcceleration Acceleration)
{
    /// <summary>
    /// Profiles must number 1 to 32, each pass IsProfile and be distinct ignoring case; frame rate
    /// must be 1 to 240 and bitrate 1 to 1,000,000,000. The returned copy snapshots Profiles into a
    /// new array, so later edits to the caller's list do not reach it.
    /// </summary>
    public VideoCodecCapabilities Validate() => Profiles is null || Profiles.Count == 0 || Profiles.Count > 32 || Profiles.Any(p => !VideoContractValidation.IsProfile(p)) || Profiles.Distinct(StringComparer.OrdinalIgnoreCase).Count() != Profiles.Count || MaximumDimensions is null || MaximumFramesPerSecond is <= 0 or > 240 || MaximumBitrateBitsPerSecond is <= 0 or > 1_000_000_000 || !Enum.IsDefined(Acceleration) ? throw new ArgumentException("Invalid video codec capabilities.") : this with { Profiles = Profiles.ToArray() };
}

public sealed record VideoCodecDescriptor(VideoCodecId CodecId, string DisplayName, int ContractVersion, VideoCodecCapabilities Capabilities)
{
    /// <summary>
    /// A default CodecId has a null Value and is caught by the whitespace check; the version must
    /// equal Current exactly, and the result carries the snapshotted capabilities.
    /// </summary>
    public VideoCodecDescriptor Validate() => string.IsNullOrWhiteSpace(CodecId.Value) || string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 128 || ContractVersion != VideoContractVersion.Current || Capabilities is null ? throw new ArgumentException("Invalid video codec descriptor.") : this with { Capabilities = Capabilities.Validate() };
}
public sealed class RetainedVideoFrameSurface : IAsyncDisposable
{
    private VideoFrameSurface? _surface;
    private byte[]? _payload;
    private IVideoFrameSurfaceLease? _providerSurface;
    /// <summary>
    /// 0 until disposal; Interlocked.Exchange sets it to 1 so only the first DisposeAsync does any
    /// cleanup.
    /// </summary>
    private int _disposed;
    private RetainedVideoFrameSurface(VideoFrameSurface surface, byte[]? payload, IVideoFrameSurfaceLease? providerSurface) { _surface = surface; _payload = payload; _providerSurface = providerSurface; }
    public VideoFrameSurface Surface => Volatile.Read(ref _surface) ?? throw new ObjectDisposedException(nameof(RetainedVideoFrameSurface));
    /// <summary>
    /// The record is copied with CpuPayload pointing at a fresh array owned here, so the source
    /// buffer can be reused without changing the retained frame.
    /// </summary>
    public static RetainedVideoFrameSurface CopyCpuPayload(VideoFrameSurface source) { ArgumentNullException.ThrowIfNull(source); source.Validate(); if (source.ProviderSurface is not null) throw new ArgumentException("Provider surfaces must transfer their lease instead of copying CPU payload.", nameof(source)); var payload = source.CpuPayload.ToArray(); return new RetainedVideoFrameSurface(source with { CpuPayload = payload }, payload, null); }
    /// <summary>
    /// Nothing is copied: the lease itself passes to this holder, which disposes it on
    /// DisposeAsync.
    /// </summary>
    public static RetainedVideoFrameSurface TakeProviderSurface(VideoFrameSurface source) { ArgumentNullException.ThrowIfNull(source); source.Validate(); return source.ProviderSurface is null ? throw new ArgumentException("The surface has no provider lease to transfer.", nameof(source)) : new RetainedVideoFrameSurface(source, null, source.ProviderSurface); }
    /// <summary>
    /// The surface is cleared first so readers fail fast, then the owned bytes are zeroed and the
    /// lease disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { if (Interlocked.Exchange(ref _disposed, 1) != 0) return; Volatile.Write(ref _surface, null); var payload = Interlocked.Exchange(ref _payload, null); if (payload is not null) Array.Clear(payload); var provider = Interlocked.Exchange(ref _providerSurface, null); if (provider is not null) await provider.DisposeAsync().ConfigureAwait(false); }
}
public sealed class RetainedEncodedVideoAccessUnit : IAsyncDisposable
{
    private EncodedVideoAccessUnit? _accessUnit;
    private byte[]? _payload;
    private int _disposed;
    private RetainedEncodedVideoAccessUnit(EncodedVideoAccessUnit accessUnit, byte[] payload) { _accessUnit = accessUnit; _payload = payload; }
    public EncodedVideoAccessUnit AccessUnit => Volatile.Read(ref _accessUnit) ?? throw new ObjectDisposedException(nameof(RetainedEncodedVideoAccessUnit));
    /// <summary>
    /// Same copy-on-retain rule as CopyCpuPayload, applied to the encoded payload.
    /// </summary>
    public static RetainedEncodedVideoAccessUnit CopyPayload(EncodedVideoAccessUnit source) { ArgumentNullException.ThrowIfNull(source); source.Validate(); var payload = source.Payload.ToArray(); return new RetainedEncodedVideoAccessUnit(source with { Payload = payload }, payload); }
    /// <summary>
    /// Completes synchronously because the only resource held is the owned array.
    /// </summary>
    public ValueTask DisposeAsync() { if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask; Volatile.Write(ref _accessUnit, null); var payload = Interlocked.Exchange(ref _payload, null); if (payload is not null) Array.Clear(payload); return ValueTask.CompletedTask; }
}
