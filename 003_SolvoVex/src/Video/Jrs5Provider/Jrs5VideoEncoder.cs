/*
 * Adapts the JRS5 packet encoder to IVideoEncoder. EncodeAsync checks each BGRA8 surface and
 * creates the inner encoder on the first frame. On a newer epoch it moves that encoder to the new
 * epoch. It drops frames that arrive sooner than a pacing interval derived from frame rate and
 * last payload size. It then runs the adaptive or sharp path and wraps the packet as an access
 * unit. Recovery requests, quality changes, sequence gaps and epoch changes set _forceRecovery,
 * which the next encoded frame consumes. Public members take _sync before touching shared state.
 */
using SolvoVex.Jrs5;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>
/// Maps an epoch to a 16-byte GUID. The first eight bytes are a fixed ASCII tag and the last eight
/// are the epoch in big-endian order. Equal epochs give equal GUIDs and different epochs give
/// different ones.
/// </summary>
internal static class Jrs5EpochMap
{
    // Stable JRS5 provider identity for the lifetime of one logical epoch,
    // derived only from the epoch value.
    internal static Guid ToGuid(VideoStreamEpoch epoch)
    {
        // Epoch zero is rejected, so every GUID carries a nonzero epoch.
        if (epoch.Value == 0) throw new ArgumentException("A valid video epoch is required.", nameof(epoch));
        Span<byte> bytes = stackalloc byte[16];
        "JRS5EPCH"u8.CopyTo(bytes);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes[8..], epoch.Value);
        return new Guid(bytes);
    }
}

internal sealed class Jrs5VideoEncoder : IVideoEncoder, IJrs5EncoderDiagnostics, IJrs5ScreenQuality, IJrs5RecoveryResize
{
    private readonly object _sync = new();
    private VideoEncodeOptions _options;
    private Jrs5Encoder? _encoder;
    private VideoStreamEpoch _epoch;
    /// <summary>
    /// Zero means no input has been seen in the current epoch, which turns off gap detection for
    /// the next frame.
    /// </summary>
    private ulong _lastInputSequence;
    /// <summary>
    /// Stays zero until a packet has been emitted. While it is zero, pacing uses only the
    /// frame-rate interval.
    /// </summary>
    private int _lastEncodedPayloadBytes;
    /// <summary>
    /// -1 means nothing has been encoded yet in this epoch, which disables pacing for the next
    /// frame.
    /// </summary>
    private long _lastEncodedTimestampMicroseconds = -1;
    private long _pacingSuppressedFrames;
    /// <summary>
    /// Starts true, so the first encoded frame is a recovery frame.
    /// </summary>
    private bool _forceRecovery = true;
    private bool _allowResize;
    private bool _disposed;
    /// <summary>
    /// Valid values are 1 to 4. Value 2 selects the sharp path, and 4 passes divisor 8 to the
    /// adaptive path.
    /// </summary>
    private int _screenQuality = 1;

    public bool AllowRecoveryResize
    {
        set
        {
            lock (_sync)
            {
                _allowResize = value;
                if (_encoder is not null) _encoder.AllowRecoveryResize = value;
            }
        }
    }

    public int ScreenQuality
    {
        set
        {
            if (value is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(value));
            lock (_sync)
            {
                _screenQuality = value;
                // A quality change forces the next encoded frame to be a recovery frame.
                _forceRecovery = true;
            }
        }
    }

    internal Jrs5VideoEncoder(VideoEncodeOptions options)
    {
        _options = ValidateOptions(options);
    }

    public Jrs5EncoderDiagnosticSnapshot DiagnosticSnapshot
    {
        get
        {
            lock (_sync) return new Jrs5EncoderDiagnosticSnapshot(_encoder?.MotionSelectorSnapshot ?? default, _pacingSuppressedFrames);
        }
    }

    public ValueTask<EncodedVideoAccessUnit?> EncodeAsync(VideoFrameSurface frame, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            frame.Validate();
            if (frame.PixelFormat != VideoPixelFormat.Bgra8) throw new NotSupportedException("JRS5 v2 accepts only tightly packed BGRA8 CPU surfaces.");
            // Smaller surfaces are accepted; only ones exceeding the configured width or height
            // are rejected.
            if (frame.Dimensions.Width > _options.Dimensions.Width || frame.Dimensions.Height > _options.Dimensions.Height) throw new InvalidDataException("The JRS5 surface exceeds the configured dimensions.");
            // Requires a stride of exactly width*4 bytes. The checked arithmetic throws
            // OverflowException on very large dimensions.
            var expected = checked(frame.Dimensions.Width * frame.Dimensions.Height * 4);
            if (frame.CpuPayload.Length != expected) throw new InvalidDataException("The JRS5 BGRA8 surface is not tightly packed.");
            if (_encoder is null)
            {
                _epoch = frame.Epoch;
                _encoder = new Jrs5Encoder(Jrs5EpochMap.ToGuid(_epoch), 128) { AllowRecoveryResize = _allowResize };
            }
            else if (frame.Epoch != _epoch)
            {
                // Older epochs throw. A newer one resets the sequence and pacing state and forces
                // recovery.
                if (frame.Epoch.Value <= _epoch.Value) throw new InvalidDataException("JRS5 rejected a stale video epoch.");
                // The encoder instance is reused across epochs; only its
                // provider identity moves to the new epoch.
                _encoder.BeginEpoch(Jrs5EpochMap.ToGuid(frame.Epoch));
                _epoch = frame.Epoch;
                _lastInputSequence = 0;
                _lastEncodedTimestampMicroseconds = -1;
                _forceRecovery = true;
            }
            // The sequence must strictly increase; duplicates throw. Because the field is ulong, a
            // sequence of 0 is always rejected.
            if (frame.Sequence <= _lastInputSequence) throw new InvalidDataException("JRS5 rejected a stale or reordered input surface.");
            // A gap, such as 7 followed by 9, forces a recovery frame because the receiver may
            // have missed data.
            if (_lastInputSequence != 0 && frame.Sequence != _lastInputSequence + 1UL) _forceRecovery = true;

            // Match the fixed-latency Silent Pacing cadence instead of spending
            // CPU on late frames. A pending recovery frame bypasses pacing so
            // those critical frames are never dropped.
            var minimumIntervalMicroseconds = Math.Max(1L, 1_000_000L / _options.FramesPerSecond);
            if (_lastEncodedPayloadBytes > 0)
            {
                // Time needed to send the last payload: 5,000 bytes at 1,000,000 bps gives 40,000
                // µs. That exceeds 33,333, so 40,000 is used, with a cap of 100,000.
                var byteInterval = checked((long)Math.Ceiling(_lastEncodedPayloadBytes * 8_000_000.0 / _options.BitrateBitsPerSecond));
                // Keep the ordinary JetStream preview well inside its fixed
                // object envelope even when the radio bitrate is unusually low.
                minimumIntervalMicroseconds = Math.Max(minimumIntervalMicroseconds, Math.Min(100_000L, byteInterval));
            }
            if (!_forceRecovery && _lastEncodedTimestampMicroseconds >= 0 &&
                frame.PresentationTimestampMicroseconds - _lastEncodedTimestampMicroseconds < minimumIntervalMicroseconds)
            {
                // A skipped frame still advances the sequence, so the next consecutive frame is
                // not treated as a gap.
                _lastInputSequence = frame.Sequence;
                _pacingSuppressedFrames++;
                return ValueTask.FromResult<EncodedVideoAccessUnit?>(null);
            }

            // Null damage yields null arrays, which are passed through to the inner encoder.
            var dirty = frame.Damage?.DirtyRectangles.ToArray();
            var copyRectangles = frame.Damage?.CopyRectangles.ToArray();
            Jrs5Packet? packet;
            // Quality 2 keeps the explicit visually-lossless path. The other
            // modes adapt under the adaptive profile; mode 4 uses divisor 8,
            // the rest use the quarter-pixel threshold selector.
            if (_screenQuality != 2 && string.Equals(_options.Profile, Jrs5VideoCodecProvider.AdaptiveProfile, StringComparison.Ordinal))
            {
                packet = _encoder.EncodeAdaptive(frame.CpuPayload.Span, frame.Dimensions.Width, frame.Dimensions.Height,
                    checked(frame.Dimensions.Width * 4), frame.PresentationTimestampMicroseconds, _forceRecovery,
                    checked((int)frame.DurationMicroseconds), dirty, copyRectangles,
                    _screenQuality == 4 ? 8 : MotionThresholdDivisor(frame.Dimensions, _options.BitrateBitsPerSecond));
            }
            else packet = checked(_encoder.EncodeSharp(frame.CpuPayload.Span, frame.Dimensions.Width, frame.Dimensions.Height,
                frame.Dimensions.Width * 4, frame.PresentationTimestampMicroseconds, dirty, copyRectangles, _forceRecovery,
                (int)frame.DurationMicroseconds));
            // Cleared even when the inner encoder returns null, so a pending recovery is consumed
            // by this call.
            _forceRecovery = false;
            _lastInputSequence = frame.Sequence;
            // Returns without advancing the timestamp, so pacing keeps measuring from the last
            // emitted packet.
            if (packet is null) return ValueTask.FromResult<EncodedVideoAccessUnit?>(null);
            _lastEncodedTimestampMicroseconds = frame.PresentationTimestampMicroseconds;

            var payload = packet.Encode();
            // This size drives the byte-based pacing interval for the next frame.
            _lastEncodedPayloadBytes = payload.Length;
            // The keyframe flag follows the packet's kind rather than _forceRecovery.
            return ValueTask.FromResult<EncodedVideoAccessUnit?>(new EncodedVideoAccessUnit(
                Jrs5VideoCodecProvider.CodecId, frame.Epoch, packet.Sequence, frame.PresentationTimestampMicroseconds,
                frame.DurationMicroseconds, packet.Kind == Jrs5PacketKind.RecoveryFrame, payload).Validate());
        }
    }

    public ValueTask RequestRecoveryFrameAsync(VideoRecoveryRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            request.Validate();
            // Before the first frame there is no active epoch, so a request for any epoch is
            // accepted.
            if (_encoder is not null && request.Epoch != _epoch) throw new InvalidDataException("Recovery requests must target the active JRS5 epoch.");
            _forceRecovery = true;
            return ValueTask.CompletedTask;
        }
    }

    public ValueTask ReconfigureAsync(VideoEncodeOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only the options change. The inner encoder, epoch and recovery state are kept, and
            // the new limits apply from the next frame.
            _options = ValidateOptions(options);
            return ValueTask.CompletedTask;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // Repeated disposal is a no-op. Later calls to the other methods throw
            // ObjectDisposedException.
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            _encoder?.Dispose();
            _encoder = null;
            return ValueTask.CompletedTask;
        }
    }

    private static VideoEncodeOptions ValidateOptions(VideoEncodeOptions options)
    {
        options.Validate();
        // Rejects every profile except the sharp and adaptive ones. Both the constructor and
        // ReconfigureAsync rely on this check.
        if (!string.Equals(options.Profile, Jrs5VideoCodecProvider.SharpProfile, StringComparison.Ordinal) &&
            !string.Equals(options.Profile, Jrs5VideoCodecProvider.AdaptiveProfile, StringComparison.Ordinal))
            throw new NotSupportedException("JRS5 supports only sharp-lossless and adaptive-screen-v1.");
        return options;
    }

    private static int MotionThresholdDivisor(VideoDimensions dimensions, long bitrateBitsPerSecond)
    {
        // The quarter-pixel threshold is used at every tier.
        return 4;
    }
}
