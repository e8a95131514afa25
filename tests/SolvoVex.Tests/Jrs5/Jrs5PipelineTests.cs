/*
 * Checks the Jrs5 codec end to end. Jrs5Link wires an encoder and decoder from one provider to the
 * fragmenter and reassembler, with one fixed epoch. Frames go encode → fragment → reassemble →
 * decode. A test can stop after any stage, drop a fragment, or feed the decoder hand-built units
 * to reach the recovery and rejection paths. Sharp frames, damage-rectangle updates and scroll
 * copies must arrive exactly. Motion-adaptive V2 frames only have to stay within each block's
 * channel range.
 */
using System.Buffers.Binary;
using SolvoVex.Jrs5;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Transport;

namespace SolvoVex.Tests;

public sealed class Jrs5PipelineTests
{
    /// <summary>
    /// 256x256 BGRA is 262144 bytes and PacketBytes caps each fragment at 8 KiB, so a large encoded
    /// unit spans several fragments; the loss test needs a fragment at index 1.
    /// </summary>
    const int Width = 256, Height = 256, PacketBytes = 8 * 1024;
    /// <summary>
    /// Encoder frames, the reassembler reset and the hand-built units all share this epoch, so none
    /// of them is rejected for a foreign epoch.
    /// </summary>
    static readonly VideoStreamEpoch Epoch = new(1);

    /// <summary>Host encoder, 007 transport and viewer decoder joined as the program joins them.</summary>
    sealed class Jrs5Link : IAsyncDisposable
    {
        readonly IVideoCodecProvider _provider = new Jrs5VideoCodecProvider();
        readonly VideoAccessUnitReassembler _reassembler = new(Jrs5VideoCodecProvider.CodecId);
        /// <summary>
        /// Counts encode calls, including ones that return null, so the first frame is sequence 1.
        /// </summary>
        ulong _inputSequence;
        public IVideoEncoder Encoder = null!;
        public IVideoDecoder Decoder = null!;

        /// <summary>
        /// The screen quality is set through IJrs5ScreenQuality before any frame is encoded, and
        /// the reassembler is reset to Epoch before the first push.
        /// </summary>
        public static async Task<Jrs5Link> OpenAsync(int screenQuality)
        {
            var link = new Jrs5Link();
            link.Encoder = await link._provider.CreateEncoderAsync(Jrs5VideoCodecProvider.CodecId,
                new VideoEncodeOptions(new VideoDimensions(Width, Height), 60, 200_000_000, Jrs5VideoCodecProvider.AdaptiveProfile, true, true));
            ((IJrs5ScreenQuality)link.Encoder).ScreenQuality = screenQuality;
            link.Decoder = await link._provider.CreateDecoderAsync(Jrs5VideoCodecProvider.CodecId,
                new VideoDecodeOptions(new VideoDimensions(Width, Height), Jrs5VideoCodecProvider.AdaptiveProfile));
            link._reassembler.Reset(Epoch);
            return link;
        }

        public async Task<EncodedVideoAccessUnit?> EncodeAsync(byte[] pixels, VideoFrameDamage? damage = null)
        {
            _inputSequence++;
            // Timing follows the sequence: the third frame gets timestamp 3 * 16_667 = 50_001 with
            // duration 16_667.
            return await Encoder.EncodeAsync(new VideoFrameSurface(Epoch, _inputSequence, (long)_inputSequence * 16_667, 16_667,
                new VideoDimensions(Width, Height), VideoPixelFormat.Bgra8, pixels) { Damage = damage });
        }

        /// <summary>
        /// Pushes every fragment except dropFragment and returns only the last push's result. That
        /// is the Completed status on success, or whatever status the push after a gap produced.
        /// </summary>
        public VideoTransportPushResult Transport(EncodedVideoAccessUnit unit, int? dropFragment = null)
        {
            VideoTransportPushResult result = null!;
            var fragments = VideoAccessUnitFragmenter.Fragment(unit, PacketBytes);
            for (var index = 0; index < fragments.Count; index++)
                if (index != dropFragment) result = _reassembler.Push(fragments[index]);
            return result;
        }

        /// <summary>
        /// Returns null when the encoder emits nothing, as it does for an unchanged frame.
        /// </summary>
        public async Task<VideoFrameSurface?> SendAsync(byte[] pixels, VideoFrameDamage? damage = null)
        {
            var unit = await EncodeAsync(pixels, damage);
            if (unit is null) return null;
            var result = Transport(unit);
            Assert.Equal(VideoTransportPushStatus.Completed, result.Status);
            return await Decoder.DecodeAsync(result.AccessUnit!);
        }

        /// <summary>
        /// Encoder and decoder are disposed before the provider that created them.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Encoder.DisposeAsync();
            await Decoder.DisposeAsync();
            await _provider.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes B, G, R and then alpha 255 per pixel; pixel (3, 2) starts at offset (2*256 + 3)*4 =
    /// 2060.
    /// </summary>
    static byte[] Screen(Func<int, int, (int B, int G, int R)> colour)
    {
        var pixels = new byte[Width * Height * 4];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var (b, g, r) = colour(x, y);
                var offset = (y * Width + x) * 4;
                pixels[offset] = (byte)b; pixels[offset + 1] = (byte)g; pixels[offset + 2] = (byte)r; pixels[offset + 3] = 255;
            }
        return pixels;
    }

    /// <summary>
    /// A desktop-like picture: a 40-pixel blue strip on the left, 12-row green bands and a red
    /// gradient; pixel (0, 0) is (90, 240, 0).
    /// </summary>
    static byte[] Desktop() => Screen((x, y) => (x < 40 ? 90 : 235, (y / 12) % 2 == 0 ? 240 : 200, (x * 31 + y * 17) % 251));

    [Fact]
    public async Task Jrs5Pipeline_SharpFramesArriveExactAndMotionFramesStayWithinTheFieldBound()
    {
        await using var link = await Jrs5Link.OpenAsync(screenQuality: 2);
        var still = Desktop();
        var shown = await link.SendAsync(still);
        Assert.Equal(still, shown!.CpuPayload.ToArray());
        // Encoding the same picture again yields no unit.
        Assert.Null(await link.EncodeAsync(still));

        var changed = (byte[])still.Clone();
        // Fills a 50x30 area at (100, 60) with 7 in every channel, alpha included, which is
        // exactly the damage rectangle passed below.
        for (var y = 60; y < 90; y++) changed.AsSpan((y * Width + 100) * 4, 50 * 4).Fill(7);
        shown = await link.SendAsync(changed, new VideoFrameDamage([new VideoDamageRectangle(100, 60, 50, 30)], []));
        Assert.Equal(changed, shown!.CpuPayload.ToArray());

        var scrolled = new byte[changed.Length];
        // Rows 16 and below move up 16 rows, matching the copy rectangle from (0, 16) to (0, 0);
        // only the bottom 16 rows are new and reported as damage.
        changed.AsSpan(16 * Width * 4).CopyTo(scrolled);
        Screen((x, y) => (x, y, 9)).AsSpan((Height - 16) * Width * 4).CopyTo(scrolled.AsSpan((Height - 16) * Width * 4));
        shown = await link.SendAsync(scrolled, new VideoFrameDamage(
            [new VideoDamageRectangle(0, Height - 16, Width, 16)], [new VideoCopyRectangle(0, 16, 0, 0, Width, Height - 16)]));
        Assert.Equal(scrolled, shown!.CpuPayload.ToArray());

        // Moving content under the adaptive selector: held candidates, then V2 motion fields.
        ((IJrs5ScreenQuality)link.Encoder).ScreenQuality = 1;
        byte[] moving = scrolled;
        var motionFrames = 0;
        // Every step shifts all three channels, so the whole picture changes on each frame and the
        // selector sees steady motion.
        for (var t = 1; t <= 24; t++)
        {
            moving = Screen((x, y) => ((x + 9 * t) * 3 % 256, (y * 5 + 11 * t) % 256, (x ^ y) + t * 13 & 255));
            var unit = await link.EncodeAsync(moving);
            // A null unit means the encoder emitted nothing for this step, so there is nothing to
            // check.
            if (unit is null) continue;
            var result = link.Transport(unit);
            var frame = (await link.Decoder.DecodeAsync(result.AccessUnit!))!.CpuPayload.ToArray();
            // The quality mode is read from the packet header to choose between the exact check
            // and the block-bound check.
            Assert.True(Jrs5Packet.TryDecode(unit.Payload.Span, out var packet));
            if (packet!.Quality == Jrs5QualityMode.MotionAdaptiveV2) { motionFrames++; AssertWithinMotionBlocks(moving, frame); }
            else Assert.Equal(moving, frame);
        }
        // At least one of the 24 frames must have gone out as a V2 motion frame.
        Assert.True(motionFrames > 0);
        // Once the picture holds still, the next Sharp frame restores it exactly.
        shown = await link.SendAsync(moving);
        // The closing Sharp frame must restore the last moving picture exactly.
        Assert.Equal(moving, shown!.CpuPayload.ToArray());
    }

    /// <summary>
    /// A V2 field gives each 16x16 block the rounded mean of four of its pixels, so every output
    /// channel lies within the range of its block's input channel.
    /// </summary>
    static void AssertWithinMotionBlocks(byte[] input, byte[] output)
    {
        // The loops assume Width and Height are multiples of the block size, as 256 is of 16.
        const int block = Jrs5Packet.MotionV2BlockSize;
        for (var by = 0; by < Height; by += block)
            for (var bx = 0; bx < Width; bx += block)
                for (var channel = 0; channel < 4; channel++)
                {
                    // min and max start inverted so the first pixel of the block sets both.
                    int min = 255, max = 0;
                    for (var y = by; y < by + block; y++)
                        for (var x = bx; x < bx + block; x++)
                        { var v = input[(y * Width + x) * 4 + channel]; min = Math.Min(min, v); max = Math.Max(max, v); }
                    for (var y = by; y < by + block; y++)
                        for (var x = bx; x < bx + block; x++)
                            Assert.InRange(output[(y * Width + x) * 4 + channel], min, max);
                }
    }

    [Fact]
    public async Task Jrs5Pipeline_LostFragmentRequestsRecoveryAndTheStreamResumes()
    {
        await using var link = await Jrs5Link.OpenAsync(screenQuality: 2);
        var screen = Desktop();
        await link.SendAsync(screen);
        // Noisy content keeps the encoded unit large enough to need more than one fragment.
        var noisy = Screen((x, y) => (x * y % 253, (x * 7 + y * 13) % 241, (x ^ y * 3) & 255));
        var lost = link.Transport((await link.EncodeAsync(noisy))!, dropFragment: 1);

        // The fragment after the dropped one exposes a gap; LastAcceptedSequence 1 is the first
        // frame, the only one fully delivered.
        Assert.Equal(VideoTransportPushStatus.RecoveryRequired, lost.Status);
        Assert.Equal(VideoRecoveryReason.SequenceGap, lost.RecoveryRequest!.Reason);
        Assert.Equal(1UL, lost.RecoveryRequest.LastAcceptedSequence);
        await link.Encoder.RequestRecoveryFrameAsync(lost.RecoveryRequest);
        var recovered = await link.EncodeAsync(noisy);
        // After the recovery request the encoder's next unit is marked as a recovery frame.
        Assert.True(recovered!.IsRecoveryFrame);
        var result = link.Transport(recovered);
        Assert.Equal(noisy, (await link.Decoder.DecodeAsync(result.AccessUnit!))!.CpuPayload.ToArray());
        // A normal frame after recovery decodes exactly again.
        Assert.Equal(screen, (await link.SendAsync(screen))!.CpuPayload.ToArray());
    }

    [Fact]
    public async Task Jrs5Decoder_SequenceGapWaitsForRecoveryThenResumes()
    {
        await using var link = await Jrs5Link.OpenAsync(screenQuality: 2);
        var screen = Desktop();
        await link.SendAsync(screen);
        var second = Screen((x, y) => (x, y, 1));
        // This unit never reaches the decoder, so the third frame arrives after a sequence gap.
        _ = await link.EncodeAsync(second);
        var third = Screen((x, y) => (y, x, 2));
        var afterGap = await link.EncodeAsync(third);

        // The decoder shows nothing for the frame after the gap and records a recovery request
        // with its reason.
        Assert.Null(await link.Decoder.DecodeAsync(afterGap!));
        var state = ((IJrs5DiagnosticProvider)link.Decoder).State;
        Assert.True(state.RecoveryRequested);
        Assert.Equal(VideoRecoveryReason.SequenceGap, state.RecoveryReason);

        // Requests recovery from sequence 1, the last frame the decoder accepted.
        await link.Encoder.RequestRecoveryFrameAsync(new VideoRecoveryRequest(Epoch, 1, state.RecoveryReason));
        var recovery = await link.EncodeAsync(third);
        Assert.Equal(third, (await link.Decoder.DecodeAsync(recovery!))!.CpuPayload.ToArray());
        // Decoding the recovery frame clears the decoder's pending request.
        Assert.False(((IJrs5DiagnosticProvider)link.Decoder).State.RecoveryRequested);
        var next = await link.EncodeAsync(screen);
        Assert.Equal(screen, (await link.Decoder.DecodeAsync(next!))!.CpuPayload.ToArray());
    }

    [Theory]
    [InlineData("wire")]
    [InlineData("runs")]
    [InlineData("deflate")]
    [InlineData("stale")]
    public async Task Jrs5Decoder_RejectsMalformedAndStalePackets(string fault)
    {
        await using var link = await Jrs5Link.OpenAsync(screenQuality: 2);
        var first = await link.EncodeAsync(Desktop());
        await link.Decoder.DecodeAsync(first!);
        Assert.True(Jrs5Packet.TryDecode(first!.Payload.Span, out var packet));
        var guid = packet!.Epoch;
        // Builds a 128x128 update at the origin; the "runs" and "deflate" cases give it a short
        // hand-built payload that the decoder must reject.
        Jrs5Update Tile(Jrs5UpdateKind kind, byte[] payload) => new(kind, 0, 0, 128, 128, -1, -1, payload);
        var payload = fault switch
        {
            "wire" => first.Payload.ToArray()[..^1],
            "runs" => Delta(Tile(Jrs5UpdateKind.Tile, [1, 0, 1, 9, 9, 9, 255])),
            "deflate" => Delta(Tile(Jrs5UpdateKind.DeflateTile, [0, 0, 1, 0, 0x78, 0x01, 0xFF, 0xFF])),
            _ => first.Payload.ToArray(),
        };
        // The bad-content cases use sequence 2, the next one after the decoded first frame, so
        // only their content is at fault; "stale" resends the already-decoded sequence 1.
        var sequence = fault == "stale" ? 1UL : 2UL;
        var unit = new EncodedVideoAccessUnit(Jrs5VideoCodecProvider.CodecId, Epoch, sequence, 2 * 16_667, 16_667, fault == "stale", payload);

        await Assert.ThrowsAsync<InvalidDataException>(async () => await link.Decoder.DecodeAsync(unit));

        // Reuses the first packet's epoch so the delta is rejected for its tile data, not for a
        // foreign epoch.
        byte[] Delta(Jrs5Update update) =>
            new Jrs5Packet(guid, 2, 2 * 16_667, 16_667, Jrs5PacketKind.DeltaFrame, Jrs5QualityMode.Sharp, Width, Height, 128, [update]).Encode();
    }

    [Theory]
    [InlineData(0, 0x00)]
    [InlineData(6, 0x00)]
    [InlineData(47, 0x01)]
    [InlineData(100, 0x20)]
    public async Task Jrs5Transport_RejectsMalformedFragments(int offset, byte value)
    {
        await using var link = await Jrs5Link.OpenAsync(screenQuality: 2);
        var fragment = VideoAccessUnitFragmenter.Fragment((await link.EncodeAsync(Desktop()))!, PacketBytes)[0].ToArray();
        // The fragment is valid before the single-byte change, so the rejection below comes from
        // that byte alone.
        Assert.True(VideoTransportFragment.TryDecode(fragment, out _));
        fragment[offset] = value;

        Assert.False(VideoTransportFragment.TryDecode(fragment, out var decoded));
        Assert.Null(decoded);
        var reassembler = new VideoAccessUnitReassembler(Jrs5VideoCodecProvider.CodecId);
        reassembler.Reset(Epoch);
        // The reassembler must reject the same bytes as well, not just the standalone decoder.
        Assert.Equal(VideoTransportPushStatus.Rejected, reassembler.Push(fragment).Status);
    }
}
