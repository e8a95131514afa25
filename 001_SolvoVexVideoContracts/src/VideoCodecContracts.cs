/*
 * Defines the codec provider contracts and a receive-side gate that decides, for each access unit,
 * whether it may be decoded. A factory builds a provider, which exposes its codecs and a health
 * check and creates the encoders, decoders, packetizers, depacketizers and rate controllers for
 * each codec. The gate tracks one epoch and the last accepted sequence. A new epoch, a sequence
 * gap or an epoch's first frame makes it wait for a recovery frame.
 */
namespace SolvoVex.Video.Contracts;

public enum VideoProviderAcceleration { Software = 1, Hardware = 2 }
public enum VideoPixelFormat { Bgra8 = 1, Nv12 = 2, ProviderGpuSurface = 3 }
// Values stay in step with SolvoVex.Contracts.ViewVideoRecoveryReason, which the viewer casts to and from.
public enum VideoRecoveryReason
{
    InitialFrame = 1, SequenceGap = 2, DecoderFailure = 3, EpochChange = 4, ResolutionChange = 5,
    TransportLoss = 6, TransportCorruption = 7, UnsupportedRequest = 8, FragmentInvalid = 9, RenderFailed = 10,
    CapabilityChanged = 11, NetworkQualityDegraded = 12, Timeout = 13, DecoderReset = 14,
}
public enum VideoProviderHealth { Unavailable = 1, Degraded = 2, Healthy = 3 }
/// <summary>A provider-owned (GPU) surface handed out with a frame; disposing it returns the surface to its provider.</summary>
public interface IVideoFrameSurfaceLease : IAsyncDisposable
{
}
/// <summary>
/// Result of VideoReceiveEpochGate.Inspect: Reject for another epoch, a stale sequence or a
/// misnumbered first recovery frame; AwaitRecovery while a recovery frame is needed; Decode once
/// the unit has advanced the gate.
/// </summary>
public enum VideoEpochFrameDecision { Reject = 1, AwaitRecovery = 2, Decode = 3 }

public interface IVideoDecoder : IAsyncDisposable
{
    ValueTask<VideoFrameSurface> DecodeAsync(EncodedVideoAccessUnit accessUnit, CancellationToken cancellationToken = default);
    ValueTask ResetAsync(VideoStreamEpoch epoch, CancellationToken cancellationToken = default);
}
public interface IVideoCodecProviderFactory
    {
        string ProviderId { get; }
        ValueTask<IVideoCodecProvider> CreateAsync(CancellationToken cancellationToken = default);
    }
    public interface IVideoCodecProvider : IAsyncDisposable
    {
        IReadOnlyList<VideoCodecDescriptor> Codecs { get; }
        IVideoProviderHealthCheck HealthCheck { get; }
        ValueTask<IVideoEncoder> CreateEncoderAsync(VideoCodecId codecId, VideoEncodeOptions options, CancellationToken cancellationToken = default);
        ValueTask<IVideoDecoder> CreateDecoderAsync(VideoCodecId codecId, VideoDecodeOptions options, CancellationToken cancellationToken = default);
        IVideoPacketizer CreatePacketizer(VideoCodecId codecId);
        IVideoDepacketizer CreateDepacketizer(VideoCodecId codecId);
        IVideoRateController CreateRateController(VideoCodecId codecId);
    }
    public interface IVideoEncoder : IAsyncDisposable
    {
        ValueTask<EncodedVideoAccessUnit> EncodeAsync(VideoFrameSurface frame, CancellationToken cancellationToken = default);
        ValueTask RequestRecoveryFrameAsync(VideoRecoveryRequest request, CancellationToken cancellationToken = default);
        ValueTask ReconfigureAsync(VideoEncodeOptions options, CancellationToken cancellationToken = default);
    }
    public interface IVideoPacketizer { IReadOnlyList<ReadOnlyMemory<byte>> Packetize(EncodedVideoAccessUnit accessUnit, int maximumPacketBytes); }
    public interface IVideoDepacketizer { EncodedVideoAccessUnit? PushPacket(ReadOnlyMemory<byte> packet); void Reset(VideoStreamEpoch epoch); }
    public interface IVideoRateController { VideoEncodeOptions Update(VideoEncodeOptions current, VideoTransportFeedback feedback); }
    public interface IVideoProviderHealthCheck
    {
        ValueTask<VideoProviderHealthReport> CheckAsync(CancellationToken cancellationToken = default);
    }
    public interface IVideoCapabilityNegotiator
    {
        VideoCapabilitySelection? Select(VideoCapabilityOffer local, VideoCapabilityOffer remote, VideoStreamEpoch epoch);
    }

    public sealed class VideoReceiveEpochGate
    {
        private VideoStreamEpoch _epoch;
        /// <summary>
        /// Zero means no unit has been accepted in the current epoch; both the constructor and
        /// Reset leave it at zero.
        /// </summary>
        private ulong _lastSequence;
        /// <summary>
        /// Starts true, so nothing is decoded until a recovery frame arrives.
        /// </summary>
        private bool _awaitingRecovery = true;

        public VideoReceiveEpochGate(VideoStreamEpoch epoch)
        {
            if (epoch.Value == 0) throw new ArgumentException("The receive gate requires an armed video epoch.", nameof(epoch));
            _epoch = epoch;
        }

        public VideoStreamEpoch Epoch => _epoch;
        public ulong LastAcceptedSequence => _lastSequence;
        public bool AwaitingRecovery => _awaitingRecovery;

        /// <summary>
        /// Epochs only move forward: an equal or lower epoch throws, and a higher one clears the
        /// sequence and demands a new recovery frame.
        /// </summary>
        public void Reset(VideoStreamEpoch epoch)
        {
            if (epoch.Value <= _epoch.Value)
                throw new InvalidOperationException("A replacement video epoch must increase.");
            _epoch = epoch;
            _lastSequence = 0;
            _awaitingRecovery = true;
        }

        public VideoEpochFrameDecision Inspect(EncodedVideoAccessUnit accessUnit)
        {
            accessUnit.Validate();
            // Units from another epoch, or at or below the last accepted sequence, are rejected
            // without changing any state.
            if (accessUnit.Epoch != _epoch || accessUnit.Sequence <= _lastSequence)
                return VideoEpochFrameDecision.Reject;
            if (_lastSequence == 0)
            {
                // The first unit of an epoch must be a recovery frame numbered
                // VideoSequence.First; a non-recovery unit waits, and a recovery frame with any
                // other number is rejected.
                if (!accessUnit.IsRecoveryFrame) return VideoEpochFrameDecision.AwaitRecovery;
                if (accessUnit.Sequence != VideoSequence.First) return VideoEpochFrameDecision.Reject;
                _lastSequence = accessUnit.Sequence;
                _awaitingRecovery = false;
                return VideoEpochFrameDecision.Decode;
            }
            // A gap forces a wait: with 5 accepted last, unit 7 sets the flag and, if it is not a
            // recovery frame, returns AwaitRecovery without advancing, so unit 8 is still a gap.
            if (_lastSequence == ulong.MaxValue || accessUnit.Sequence != _lastSequence + VideoSequence.First)
                _awaitingRecovery = true;
            if (_awaitingRecovery && !accessUnit.IsRecoveryFrame)
                return VideoEpochFrameDecision.AwaitRecovery;
            // A recovery frame is accepted at any higher sequence, so the gate resynchronises to
            // it and clears the wait.
            _lastSequence = accessUnit.Sequence;
            _awaitingRecovery = false;
            return VideoEpochFrameDecision.Decode;
        }
    }
