/*
 * Exposes the built-in screen codec through the video contracts: the factory returns a new
 * provider, and the provider advertises one validated codec descriptor and builds encoders,
 * decoders, packetizers, depacketizers and rate controllers for it. Every create method first
 * compares the requested codec id with CodecId and throws NotSupportedException on a mismatch.
 */
using SolvoVex.Video.Contracts;
namespace SolvoVex.Video.Jrs5Provider;

public sealed class Jrs5VideoCodecProviderFactory : IVideoCodecProviderFactory
{
    public const string Id = "solvovex.jrs5.builtin";
    public string ProviderId => Id;
    /// <summary>
    /// Completes synchronously and returns a new provider on each call.
    /// </summary>
    public ValueTask<IVideoCodecProvider> CreateAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult<IVideoCodecProvider>(new Jrs5VideoCodecProvider());
}

public sealed class Jrs5VideoCodecProvider : IVideoCodecProvider
{
    public static readonly VideoCodecId CodecId = new("jrs5.screen.v2");
    public const string SharpProfile = "sharp-lossless";
    public const string AdaptiveProfile = "adaptive-screen-v1";
    private static readonly VideoCodecDescriptor Descriptor = new VideoCodecDescriptor(CodecId, "MelteVo Screen Codec 5", VideoContractVersion.Current,
        new VideoCodecCapabilities([SharpProfile, AdaptiveProfile], new VideoDimensions(8192, 8192), 60, 200_000_000, true, true, true, true, VideoProviderAcceleration.Software)).Validate();
    public IReadOnlyList<VideoCodecDescriptor> Codecs { get; } = [Descriptor];
    /// <summary>
    /// A single shared instance is used, and it always reports Healthy without probing anything.
    /// </summary>
    private static readonly IVideoProviderHealthCheck Health = new ManagedHealthCheck();
    public IVideoProviderHealthCheck HealthCheck => Health;
    /// <summary>
    /// Checks the codec id and then validates the options before construction, so the encoder
    /// receives the result of Validate; both create methods complete synchronously.
    /// </summary>
    public ValueTask<IVideoEncoder> CreateEncoderAsync(VideoCodecId codecId, VideoEncodeOptions options, CancellationToken cancellationToken = default)
    { ValidateCodec(codecId); return ValueTask.FromResult<IVideoEncoder>(new Jrs5VideoEncoder(options.Validate())); }
    public ValueTask<IVideoDecoder> CreateDecoderAsync(VideoCodecId codecId, VideoDecodeOptions options, CancellationToken cancellationToken = default)
    { ValidateCodec(codecId); return ValueTask.FromResult<IVideoDecoder>(new Jrs5VideoDecoder(options.Validate())); }
    /// <summary>
    /// Each of these calls returns a new, independent instance.
    /// </summary>
    public IVideoPacketizer CreatePacketizer(VideoCodecId codecId) { ValidateCodec(codecId); return new Jrs5Packetizer(); }
    public IVideoDepacketizer CreateDepacketizer(VideoCodecId codecId) { ValidateCodec(codecId); return new Jrs5Depacketizer(); }
    public IVideoRateController CreateRateController(VideoCodecId codecId) { ValidateCodec(codecId); return new Jrs5RateController(); }
    /// <summary>
    /// The provider holds no resources of its own, so disposal completes at once.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    /// <summary>
    /// The check uses VideoCodecId equality against the single supported id.
    /// </summary>
    private static void ValidateCodec(VideoCodecId codecId) { if (codecId != CodecId) throw new NotSupportedException("The JRS5 provider only supports jrs5.screen.v2."); }
    private sealed class ManagedHealthCheck : IVideoProviderHealthCheck
    {
        public ValueTask<VideoProviderHealthReport> CheckAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(new VideoProviderHealthReport(VideoProviderHealth.Healthy, "builtin_managed_available").Validate());
    }
}
