/*
 * Checks the validation rules of the video contract records by building one valid 64×32 Bgra8
 * frame and changing a single field per case with with-expressions. Validate returns the same
 * instance when a value passes and throws ArgumentException otherwise. The same pattern covers
 * encoded access units and recovery requests.
 */
using SolvoVex.Video.Contracts;

namespace SolvoVex.Tests;

public sealed class VideoContractTests
{
    private static readonly VideoDimensions Size = new(64, 32);

    /// <summary>
    /// 64·32·4 = 8192 bytes, at four bytes per Bgra8 pixel; the 16_667 µs duration is about one
    /// frame at 60 Hz.
    /// </summary>
    private static VideoFrameSurface Frame() =>
        new(new VideoStreamEpoch(1), 1, 0, 16_667, Size, VideoPixelFormat.Bgra8, new byte[64 * 32 * 4]);

    /// <summary>
    /// Disposing Lease does nothing; it only marks a frame as carrying a provider surface.
    /// </summary>
    private sealed class Lease : IVideoFrameSurfaceLease
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public void ValidFrameWithDamagePasses()
    {
        // The damage starts at column 60 and is 4 wide, so it ends at 64, exactly the frame edge,
        // and still counts as inside.
        var frame = Frame() with
        {
            Damage = new VideoFrameDamage([new VideoDamageRectangle(60, 0, 4, 32)], [new VideoCopyRectangle(0, 0, 8, 8, 8, 8)])
        };

        Assert.Same(frame, frame.Validate());
    }

    public static TheoryData<string> BadFrames => new()
    {
        "sequence", "duration", "empty-cpu", "cpu-with-lease", "gpu-with-payload", "undefined-format", "damage-outside", "copy-source-outside",
    };

    [Theory]
    [MemberData(nameof(BadFrames))]
    public void BadFrameIsRefused(string fault)
    {
        var frame = Frame();
        // Each label changes one thing in the valid frame: sequence 0, a duration one microsecond
        // past a second, an empty CPU payload, a lease next to a CPU payload, a GPU format still
        // carrying the payload, an undefined format, or damage ending at column 65 of 64. The
        // discard arm builds the copy-source case, so any unlisted label would land there too.
        frame = fault switch
        {
            "sequence" => frame with { Sequence = 0 },
            "duration" => frame with { DurationMicroseconds = 1_000_001 },
            "empty-cpu" => frame with { CpuPayload = ReadOnlyMemory<byte>.Empty },
            "cpu-with-lease" => frame with { ProviderSurface = new Lease() },
            "gpu-with-payload" => frame with { PixelFormat = VideoPixelFormat.ProviderGpuSurface, ProviderSurface = new Lease() },
            "undefined-format" => frame with { PixelFormat = (VideoPixelFormat)9 },
            "damage-outside" => frame with { Damage = new VideoFrameDamage([new VideoDamageRectangle(61, 0, 4, 1)], []) },
            _ => frame with { Damage = new VideoFrameDamage([], [new VideoCopyRectangle(0, 30, 0, 0, 8, 8)]) },
        };

        Assert.Throws<ArgumentException>(() => frame.Validate());
    }

    [Fact]
    public void ProviderSurfaceFrameNeedsLeaseAndNoPayload()
    {
        // A provider-surface frame passes only with a lease and a default payload; removing the
        // lease makes it fail.
        var frame = Frame() with { PixelFormat = VideoPixelFormat.ProviderGpuSurface, CpuPayload = default, ProviderSurface = new Lease() };

        Assert.Same(frame, frame.Validate());
        Assert.Throws<ArgumentException>(() => (frame with { ProviderSurface = null }).Validate());
    }

    [Theory]
    [InlineData(0UL, 1)]
    [InlineData(1UL, 0)]
    public void BadAccessUnitIsRefused(ulong sequence, int payloadBytes)
    {
        // Either sequence 0 or an empty payload is enough to fail; the codec id is stored in lower
        // case.
        var unit = new EncodedVideoAccessUnit(new VideoCodecId("JRS5"), new VideoStreamEpoch(2), sequence, 0, 1, true, new byte[payloadBytes]);

        Assert.Equal("jrs5", unit.CodecId.Value);
        Assert.Throws<ArgumentException>(() => unit.Validate());
    }

    [Fact]
    public void RecoveryRequestRefusesUndefinedReasonAndZeroEpoch()
    {
        // A defined reason with a nonzero epoch passes, while an undefined reason value or a
        // default epoch is refused.
        Assert.NotNull(new VideoRecoveryRequest(new VideoStreamEpoch(3), 0, VideoRecoveryReason.SequenceGap).Validate());
        Assert.Throws<ArgumentException>(() => new VideoRecoveryRequest(new VideoStreamEpoch(3), 0, (VideoRecoveryReason)99).Validate());
        Assert.Throws<ArgumentException>(() => new VideoRecoveryRequest(default, 0, VideoRecoveryReason.Timeout).Validate());
    }
}
