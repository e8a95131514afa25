/*
 * Defines immutable record contracts for a video pipeline: raw frame surfaces, encoded access
 * units, recovery requests and transport feedback. Each record carries a stream epoch, and its
 * Validate method throws ArgumentException when a field is out of range or returns the same
 * instance, so it can be chained after construction. Constructors store their arguments without
 * checking, so callers must call Validate before relying on these rules. Deconstruct methods
 * unpack each record positionally.
 */
namespace SolvoVex.Video.Contracts;

public sealed record VideoFrameSurface {
    /// <summary>
    /// 256 * 1024 * 1024 = 268,435,456 bytes, which still fits in an int; Validate uses it as the
    /// upper bound for CpuPayload.Length.
    /// </summary>
    public const int MaxCpuPayloadBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Arguments are stored as given with no checks. Damage is not a parameter, so it stays null
    /// unless set with an object initializer.
    /// </summary>
    public VideoFrameSurface(
        VideoStreamEpoch Epoch,
        ulong Sequence,
        long PresentationTimestampMicroseconds,
        long DurationMicroseconds,
        VideoDimensions Dimensions,
        VideoPixelFormat PixelFormat,
        System.ReadOnlyMemory<byte> CpuPayload,
        IVideoFrameSurfaceLease? ProviderSurface = null) {
        this.Epoch = Epoch;
        this.Sequence = Sequence;
        this.PresentationTimestampMicroseconds = PresentationTimestampMicroseconds;
        this.DurationMicroseconds = DurationMicroseconds;
        this.Dimensions = Dimensions;
        this.PixelFormat = PixelFormat;
        this.CpuPayload = CpuPayload;
        this.ProviderSurface = ProviderSurface;
    }

    public VideoStreamEpoch Epoch { get; init; }
    public ulong Sequence { get; init; }
    public long PresentationTimestampMicroseconds { get; init; }
    public long DurationMicroseconds { get; init; }
    public VideoDimensions Dimensions { get; init; }
    public VideoPixelFormat PixelFormat { get; init; }
    public System.ReadOnlyMemory<byte> CpuPayload { get; init; }
    public IVideoFrameSurfaceLease? ProviderSurface { get; init; }
    /// <summary>
    /// Optional; when present, Validate checks it against Dimensions through its own Validate.
    /// </summary>
    public VideoFrameDamage? Damage { get; init; }

    public VideoFrameSurface Validate() {
        // Requires a nonzero epoch value, a sequence of at least 1, a non-negative timestamp, and
        // a duration above 0 and at most 1,000,000 microseconds. PixelFormat must be a defined
        // enum member. A frame must have exactly one backing: ProviderGpuSurface needs an empty
        // payload and a lease, and every other format needs a non-empty payload and no lease. For
        // example, ProviderGpuSurface with 10 payload bytes fails. Because && binds tighter than
        // ||, each format clause is grouped as one test.
        if (this.Epoch.Value == 0 || this.Sequence == 0 || this.PresentationTimestampMicroseconds < 0 || this.DurationMicroseconds is <= 0 or > 1_000_000 ||
            this.Dimensions is null || !System.Enum.IsDefined(this.PixelFormat) || this.CpuPayload.Length > MaxCpuPayloadBytes ||
            this.PixelFormat == VideoPixelFormat.ProviderGpuSurface && (!this.CpuPayload.IsEmpty || this.ProviderSurface is null) ||
            this.PixelFormat != VideoPixelFormat.ProviderGpuSurface && (this.CpuPayload.IsEmpty || this.ProviderSurface is not null)) {
            throw new System.ArgumentException("Invalid video frame surface.");
        }
        // Runs only after the checks above pass, so Dimensions is known to be non-null when it
        // reaches Damage.
        this.Damage?.Validate(this.Dimensions);

        return this;
    }

    /// <summary>
    /// Damage is not among the outputs, so positional unpacking drops it.
    /// </summary>
    public void Deconstruct(
        out VideoStreamEpoch Epoch,
        out ulong Sequence,
        out long PresentationTimestampMicroseconds,
        out long DurationMicroseconds,
        out VideoDimensions Dimensions,
        out VideoPixelFormat PixelFormat,
        out System.ReadOnlyMemory<byte> CpuPayload,
        out IVideoFrameSurfaceLease? ProviderSurface) {
        Epoch = this.Epoch;
        Sequence = this.Sequence;
        PresentationTimestampMicroseconds = this.PresentationTimestampMicroseconds;
        DurationMicroseconds = this.DurationMicroseconds;
        Dimensions = this.Dimensions;
        PixelFormat = this.PixelFormat;
        CpuPayload = this.CpuPayload;
        ProviderSurface = this.ProviderSurface;
    }
}

public sealed record EncodedVideoAccessUnit {
    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 bytes, the largest Payload that Validate accepts.
    /// </summary>
    public const int MaxPayloadBytes = 32 * 1024 * 1024;

    public EncodedVideoAccessUnit(
        VideoCodecId CodecId,
        VideoStreamEpoch Epoch,
        ulong Sequence,
        long PresentationTimestampMicroseconds,
        long DurationMicroseconds,
        bool IsRecoveryFrame,
        System.ReadOnlyMemory<byte> Payload) {
        this.CodecId = CodecId;
        this.Epoch = Epoch;
        this.Sequence = Sequence;
        this.PresentationTimestampMicroseconds = PresentationTimestampMicroseconds;
        this.DurationMicroseconds = DurationMicroseconds;
        this.IsRecoveryFrame = IsRecoveryFrame;
        this.Payload = Payload;
    }

    public VideoCodecId CodecId { get; init; }
    public VideoStreamEpoch Epoch { get; init; }
    public ulong Sequence { get; init; }
    public long PresentationTimestampMicroseconds { get; init; }
    public long DurationMicroseconds { get; init; }
    public bool IsRecoveryFrame { get; init; }
    public System.ReadOnlyMemory<byte> Payload { get; init; }

    public EncodedVideoAccessUnit Validate() {
        // The codec id value must contain non-whitespace text. Unlike a frame surface, an encoded
        // unit always needs a non-empty payload. Epoch, sequence, timestamp and duration follow
        // the same ranges as VideoFrameSurface. IsRecoveryFrame is not checked.
        if (string.IsNullOrWhiteSpace(this.CodecId.Value) || this.Epoch.Value == 0 || this.Sequence == 0 ||
            this.PresentationTimestampMicroseconds < 0 || this.DurationMicroseconds is <= 0 or > 1_000_000 ||
            this.Payload.IsEmpty || this.Payload.Length > MaxPayloadBytes) {
            throw new System.ArgumentException("Invalid encoded video access unit.");
        }

        return this;
    }

    public void Deconstruct(
        out VideoCodecId CodecId,
        out VideoStreamEpoch Epoch,
        out ulong Sequence,
        out long PresentationTimestampMicroseconds,
        out long DurationMicroseconds,
        out bool IsRecoveryFrame,
        out System.ReadOnlyMemory<byte> Payload) {
        CodecId = this.CodecId;
        Epoch = this.Epoch;
        Sequence = this.Sequence;
        PresentationTimestampMicroseconds = this.PresentationTimestampMicroseconds;
        DurationMicroseconds = this.DurationMicroseconds;
        IsRecoveryFrame = this.IsRecoveryFrame;
        Payload = this.Payload;
    }
}

/// <summary>
/// Carries the epoch, the last accepted sequence and a reason, with the same
/// construct-then-Validate pattern as the other records.
/// </summary>
public sealed record VideoRecoveryRequest {
    public VideoRecoveryRequest(VideoStreamEpoch Epoch, ulong LastAcceptedSequence, VideoRecoveryReason Reason) {
        this.Epoch = Epoch;
        this.LastAcceptedSequence = LastAcceptedSequence;
        this.Reason = Reason;
    }

    public VideoStreamEpoch Epoch { get; init; }
    public ulong LastAcceptedSequence { get; init; }
    public VideoRecoveryReason Reason { get; init; }

    public VideoRecoveryRequest Validate() {
        // Only the epoch and the reason are checked, so LastAcceptedSequence passes with any
        // value, zero included.
        if (this.Epoch.Value == 0 || !System.Enum.IsDefined(this.Reason)) {
            throw new System.ArgumentException("Invalid recovery request.");
        }

        return this;
    }

    public void Deconstruct(out VideoStreamEpoch Epoch, out ulong LastAcceptedSequence, out VideoRecoveryReason Reason) {
        Epoch = this.Epoch;
        LastAcceptedSequence = this.LastAcceptedSequence;
        Reason = this.Reason;
    }
}

/// <summary>
/// Holds round-trip time, loss ratio and available bitrate for an epoch; Validate bounds each
/// measurement.
/// </summary>
public sealed record VideoTransportFeedback {
    public VideoTransportFeedback(VideoStreamEpoch Epoch, ulong LastReceivedSequence, System.TimeSpan RoundTripTime, double PacketLossRatio, long EstimatedAvailableBitrateBitsPerSecond) {
        this.Epoch = Epoch;
        this.LastReceivedSequence = LastReceivedSequence;
        this.RoundTripTime = RoundTripTime;
        this.PacketLossRatio = PacketLossRatio;
        this.EstimatedAvailableBitrateBitsPerSecond = EstimatedAvailableBitrateBitsPerSecond;
    }

    public VideoStreamEpoch Epoch { get; init; }
    public ulong LastReceivedSequence { get; init; }
    public System.TimeSpan RoundTripTime { get; init; }
    public double PacketLossRatio { get; init; }
    public long EstimatedAvailableBitrateBitsPerSecond { get; init; }

    public VideoTransportFeedback Validate() {
        // NaN and infinities fail IsFinite before the range test, and the loss ratio must then lie
        // in [0, 1]. A zero round-trip time or a zero bitrate passes, and LastReceivedSequence is
        // not checked.
        if (this.Epoch.Value == 0 || this.RoundTripTime < System.TimeSpan.Zero ||
            !double.IsFinite(this.PacketLossRatio) || this.PacketLossRatio is < 0 or > 1 ||
            this.EstimatedAvailableBitrateBitsPerSecond < 0) {
            throw new System.ArgumentException("Invalid video transport feedback.");
        }

        return this;
    }

    /// <summary>
    /// Unpacks all five constructor values in constructor order.
    /// </summary>
    public void Deconstruct(out VideoStreamEpoch Epoch, out ulong LastReceivedSequence, out System.TimeSpan RoundTripTime, out double PacketLossRatio, out long EstimatedAvailableBitrateBitsPerSecond) {
        Epoch = this.Epoch;
        LastReceivedSequence = this.LastReceivedSequence;
        RoundTripTime = this.RoundTripTime;
        PacketLossRatio = this.PacketLossRatio;
        EstimatedAvailableBitrateBitsPerSecond = this.EstimatedAvailableBitrateBitsPerSecond;
    }
}
