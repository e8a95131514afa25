/*
 * Wraps a Jrs5Decoder so that validated access units become BGRA frame surfaces, with every
 * operation serialized on one lock. DecodeAsync checks each unit's payload against its metadata
 * and against the configured maximum size and profile. It then applies the unit to the inner
 * decoder and returns either a frame with its damaged regions, or null while the decoder waits for
 * a recovery frame. ResetAsync moves to a strictly larger epoch and, once an epoch is in use,
 * tells the inner decoder which epoch to expect next.
 */
using SolvoVex.Jrs5;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>
/// A JRS5 video software decoder.
/// </summary>
internal sealed class Jrs5VideoDecoder : IVideoDecoder, IJrs5RecoveryResize, IJrs5DiagnosticProvider
{
    private readonly VideoDecodeOptions _options;
    /// <summary>
    /// Guards both the inner decoder and the epoch field, so the setter, State and every async
    /// method run one at a time.
    /// </summary>
    private readonly object _sync = new();
    private readonly Jrs5Decoder _decoder = new();
    /// <summary>
    /// Zero until the first ResetAsync or the first decoded unit sets it.
    /// </summary>
    private VideoStreamEpoch _epoch;
    private bool _disposed;

    public bool AllowRecoveryResize
    {
        set { lock (_sync) { _decoder.AllowRecoveryResize = value; } }
    }

    public Jrs5DecoderDiagnosticState State
    {
        get { lock (_sync) { return _decoder.State; } }
    }

    internal Jrs5VideoDecoder(VideoDecodeOptions options)
    {
        _options = options.Validate();
        // Only the two named profiles are accepted; any other profile fails at construction,
        // before any unit is decoded.
        if (!string.Equals(options.Profile, Jrs5VideoCodecProvider.SharpProfile, StringComparison.Ordinal) &&
            !string.Equals(options.Profile, Jrs5VideoCodecProvider.AdaptiveProfile, StringComparison.Ordinal))
        {
            throw new NotSupportedException("JRS5 supports only sharp-lossless and adaptive-screen-v1.");
        }
    }

    /// <inheritdoc />
    public ValueTask<VideoFrameSurface?> DecodeAsync(
        EncodedVideoAccessUnit accessUnit,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            accessUnit.Validate();
            if (accessUnit.CodecId != Jrs5VideoCodecProvider.CodecId ||
                !Jrs5Packet.TryDecode(accessUnit.Payload.Span, out var packet) ||
                packet is null ||
                packet.Epoch != Jrs5EpochMap.ToGuid(accessUnit.Epoch) ||
                packet.Sequence != accessUnit.Sequence ||
                packet.Kind == Jrs5PacketKind.RecoveryFrame != accessUnit.IsRecoveryFrame ||
                packet.Width > _options.MaximumDimensions.Width ||
                packet.Height > _options.MaximumDimensions.Height)
            {
                throw new InvalidDataException("Invalid JRS5 access unit.");
            }
            // The adaptive profile accepts any quality mode, while the sharp profile requires
            // sharp packets.
            if (string.Equals(_options.Profile, Jrs5VideoCodecProvider.SharpProfile, StringComparison.Ordinal) &&
                packet.Quality != Jrs5QualityMode.Sharp)
            {
                throw new InvalidDataException("The sharp-lossless profile rejected a motion-adaptive packet.");
            }
            // Without a prior reset, the first unit's epoch is adopted; after that, only
            // ResetAsync can change it.
            if (_epoch.Value == 0)
            {
                _epoch = accessUnit.Epoch;
            }
            else if (accessUnit.Epoch != _epoch)
            {
                throw new InvalidDataException("ResetAsync must arm a JRS5 epoch transition before decoding.");
            }
            var result = _decoder.Apply(packet);
            if (result is Jrs5DecodeResult.RejectedStale or Jrs5DecodeResult.RejectedInvalid)
            {
                throw new InvalidDataException("JRS5 decoder rejected the access unit.");
            }
            // This is not an error: the inner decoder is waiting for a recovery frame, so no
            // surface is produced and the caller gets null.
            if (result == Jrs5DecodeResult.RejectedAwaitingRecovery)
            {
                return new((VideoFrameSurface?)null);
            }
            if (!_decoder.TryGetFrame(out var frame))
            {
                throw new InvalidDataException("JRS5 produced no complete framebuffer.");
            }
            // A recovery frame redraws the whole picture, so its damage covers the full frame;
            // other frames report only the rectangles of their updates.
            var surface = new VideoFrameSurface(
                accessUnit.Epoch,
                accessUnit.Sequence,
                accessUnit.PresentationTimestampMicroseconds,
                accessUnit.DurationMicroseconds,
                new VideoDimensions(packet.Width, packet.Height),
                VideoPixelFormat.Bgra8,
                frame) { Damage = new VideoFrameDamage(packet.Kind == Jrs5PacketKind.RecoveryFrame
                    ? [new VideoDamageRectangle(0, 0, packet.Width, packet.Height)]
                    : packet.Updates.Select(static update => new VideoDamageRectangle(update.X, update.Y, update.Width, update.Height)).ToArray(), []) }.Validate();
            return new(surface);
        }
    }

    /// <inheritdoc />
    public ValueTask ResetAsync(VideoStreamEpoch epoch, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (epoch.Value == 0 || (_epoch.Value != 0 && epoch.Value <= _epoch.Value))
            {
                throw new InvalidOperationException("A replacement JRS5 epoch must increase.");
            }
            // The first reset only records the epoch; later resets also make the inner decoder
            // expect the new epoch's Guid.
            if (_epoch.Value != 0)
            {
                _decoder.ExpectEpoch(Jrs5EpochMap.ToGuid(epoch));
            }
            _epoch = epoch;
            return ValueTask.CompletedTask;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // Disposing again does nothing; after disposal, decode and reset throw
            // ObjectDisposedException.
            if (_disposed) { return ValueTask.CompletedTask; }
            _disposed = true;
            _decoder.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
