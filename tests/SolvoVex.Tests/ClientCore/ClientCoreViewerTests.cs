/*
 * Tests for the client core's ViewerProtocolSession. It is fed JRS4 screen packets directly, and
 * JRS5 traffic through a helper that wraps a RoyaltyFreeVideoViewerSession. The helper records
 * every control packet the video session sends, so each test can check what the host would be
 * told, usually the last entry. A helper is used in a fixed order: OpenAsync, then OfferAsync to
 * upgrade to JRS5, then SendAsync with access units stamped with the helper's Epoch.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.Transport;

namespace SolvoVex.Tests;

public sealed class ClientCoreViewerTests
{
    const int Size = 64;
    static readonly VideoDimensions Dimensions = new(Size, Size);

    /// <summary>
    /// One full-frame 64×64 PNG region with a one-byte payload, which is enough for the protocol to
    /// accept the packet; the sequence defaults to 1.
    /// </summary>
    static ScreenPacket Screen(ScreenPacketKind kind, long sequence = 1) =>
        new(sequence, 0, kind, Size, Size, [new ScreenRegion(0, 0, Size, Size, ScreenRegionCodec.Png, [1])]);

    /// <summary>
    /// The viewer's JRS5 session behind ViewerProtocolSession, with the control packets it sends
    /// collected, and the epoch the host arms for JRS5 (the host runs the same orchestration policy).
    /// </summary>
    sealed class ClientCoreVideoViewer : IAsyncDisposable
    {
        /// <summary>
        /// The send callback adds to this under a lock, and the tests read it by index after
        /// awaiting.
        /// </summary>
        public readonly List<ViewVideoControlPacket> Sent = [];
        public RoyaltyFreeVideoViewerSession Video = null!;
        public ViewerProtocolSession Protocol = null!;
        public VideoStreamEpoch Epoch;

        public static async Task<ClientCoreVideoViewer> OpenAsync()
        {
            var viewer = new ClientCoreVideoViewer();
            // The callback asserts that each outgoing packet decodes as a ViewVideoControlPacket,
            // so any other kind of send fails the test.
            viewer.Video = await RoyaltyFreeVideoViewerSession.CreateBuiltInAsync(Dimensions, (packet, _) =>
            {
                Assert.True(ViewVideoControlPacket.TryDecode(packet.Span, out var control));
                lock (viewer.Sent) viewer.Sent.Add(control!);
                return ValueTask.CompletedTask;
            }, CancellationToken.None, TimeSpan.FromSeconds(20));
            viewer.Protocol = new ViewerProtocolSession(viewer.Video);
            var host = new HybridVideoOrchestrator(VideoSessionPolicy.Options(true));
            host.Start();
            // Reporting the first pending provider as failed advances the orchestrator, and the
            // pending epoch read after this is the one the offer and the encoded units carry.
            host.ProviderFailed(host.Snapshot.PendingProvider!, host.Snapshot.PendingEpoch);
            viewer.Epoch = host.Snapshot.PendingEpoch;
            return viewer;
        }

        /// <summary>
        /// A CapabilityOffer for the JRS5 codec id and adaptive profile under Epoch; the upgrade
        /// test expects a CapabilityAccept as the first sent packet.
        /// </summary>
        public async Task<DecodedViewerPacket> OfferAsync() =>
            await Protocol.DecodeAsync(new ViewVideoControlPacket(ViewVideoControlKind.CapabilityOffer, Epoch.Value, 0,
                Jrs5VideoCodecProvider.CodecId.Value, Jrs5VideoCodecProvider.AdaptiveProfile).Encode(), CancellationToken.None);

        /// <summary>
        /// Every fragment is decoded, but only the last result is returned, because that is the one
        /// expected to carry the completed unit.
        /// </summary>
        public async Task<DecodedViewerPacket> SendAsync(EncodedVideoAccessUnit unit)
        {
            DecodedViewerPacket decoded = null!;
            foreach (var fragment in VideoAccessUnitFragmenter.Fragment(unit, 1200))
                decoded = await Protocol.DecodeAsync(fragment, CancellationToken.None);
            return decoded;
        }

        public ValueTask DisposeAsync() => Video.DisposeAsync();
    }

    [Fact]
    public async Task ViewerProtocolSession_DecodesJrs4AndRejectsUnknownBytes()
    {
        var protocol = new ViewerProtocolSession();
        var decoded = await protocol.DecodeAsync(Screen(ScreenPacketKind.KeyFrame, 7).Encode(), CancellationToken.None);

        Assert.Equal(ViewerPacketKind.Screen, decoded.Kind);
        Assert.Equal(7, decoded.Screen!.Sequence);
        Assert.True(protocol.ShouldPresent(decoded.Screen));
        // 64 zero bytes are not a valid packet of any kind the session knows, so decoding them
        // throws.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await protocol.DecodeAsync(new byte[64], CancellationToken.None));
    }

    [Fact]
    public void ViewerProtocolSession_RequestsRecoveryAtMostOncePerSecondUntilAKeyFrameIsApplied()
    {
        long now = 5_000;
        var protocol = new ViewerProtocolSession(clock: () => now);
        var delta = Screen(ScreenPacketKind.DeltaFrame);

        Assert.True(protocol.ShouldRequestRecovery(delta, applied: false, awaitingKeyFrame: true));
        // 999 ticks after the first request is still inside the window, and at 6000, exactly 1000
        // ticks later, a second request is allowed.
        now = 5_999;
        Assert.False(protocol.ShouldRequestRecovery(delta, applied: false, awaitingKeyFrame: true));
        now = 6_000;
        Assert.True(protocol.ShouldRequestRecovery(delta, applied: false, awaitingKeyFrame: true));
        Assert.False(protocol.ShouldRequestRecovery(delta, applied: false, awaitingKeyFrame: false));
        // An applied key frame clears the wait, so the next miss asks at once.
        Assert.False(protocol.ShouldRequestRecovery(Screen(ScreenPacketKind.KeyFrame), applied: true, awaitingKeyFrame: false));
        Assert.True(protocol.ShouldRequestRecovery(delta, applied: false, awaitingKeyFrame: true));
    }

    [Fact]
    public async Task RoyaltyFreeVideoViewerSession_UpgradesToJrs5OnACapabilityOffer()
    {
        await using var viewer = await ClientCoreVideoViewer.OpenAsync();
        Assert.Equal(ViewerPacketKind.Control, (await viewer.OfferAsync()).Kind);
        Assert.Equal(ViewVideoControlKind.CapabilityAccept, viewer.Sent[0].Kind);

        await using var provider = await new Jrs5VideoCodecProviderFactory().CreateAsync();
        await using var encoder = await provider.CreateEncoderAsync(Jrs5VideoCodecProvider.CodecId,
            new VideoEncodeOptions(Dimensions, 30, 10_000_000, Jrs5VideoCodecProvider.AdaptiveProfile, true, true));
        var pixels = new byte[Size * Size * 4];
        // BGRA pattern: every fourth byte (alpha) is 255 and the rest are index*7 truncated to a
        // byte, for example index 1 gives 7 and index 37 gives 259, which becomes 3.
        for (var index = 0; index < pixels.Length; index++) pixels[index] = (byte)(index % 4 == 3 ? 255 : index * 7);
        // The frame is stamped with the epoch from OpenAsync, the same epoch the offer carried.
        var unit = await encoder.EncodeAsync(new VideoFrameSurface(viewer.Epoch, 1, 0, 33_333, Dimensions, VideoPixelFormat.Bgra8, pixels));

        var decoded = await viewer.SendAsync(unit!);

        // A Video result with 64×64 dimensions shows that the last fragment completed the unit and
        // it decoded.
        Assert.Equal(ViewerPacketKind.Video, decoded.Kind);
        Assert.Equal(Dimensions, decoded.Surface!.Dimensions);
        Assert.True(viewer.Video.EvaluationSucceeded);
        // The host is told under the JRS5 codec id, not as a JRS4 recovery request.
        var shown = viewer.Sent[^1];
        Assert.Equal((ViewVideoControlKind.RecoveryRequest, Jrs5VideoCodecProvider.CodecId.Value, ViewVideoRecoveryReason.CapabilityChanged),
            (shown.Kind, shown.CodecId, shown.RecoveryReason));
        // JRS5 is now visible: JRS4 frames are no longer presented.
        Assert.False(viewer.Protocol.ShouldPresent(Screen(ScreenPacketKind.KeyFrame)));
    }

    [Fact]
    public async Task RoyaltyFreeVideoViewerSession_FallsBackToJrs4WhenTheDecoderFails()
    {
        await using var viewer = await ClientCoreVideoViewer.OpenAsync();
        await viewer.OfferAsync();
        // 500 zero bytes under the JRS5 codec id and the armed epoch, which the decoder cannot
        // turn into a frame.
        var garbage = new EncodedVideoAccessUnit(Jrs5VideoCodecProvider.CodecId, viewer.Epoch, 1, 0, 33_333, true, new byte[500]);

        var decoded = await viewer.SendAsync(garbage);

        // The failure comes back as a result with no surface, not as an exception from SendAsync.
        Assert.Null(decoded.Surface);
        var fallback = viewer.Sent[^1];
        Assert.Equal((ViewVideoControlKind.RecoveryRequest, "jrs4"), (fallback.Kind, fallback.CodecId));
        Assert.Equal(ViewVideoRecoveryReason.DecoderFailure, fallback.RecoveryReason);
        Assert.False(viewer.Video.EvaluationSucceeded);
        // Until a JRS4 key frame arrives, deltas stay hidden; the key frame ends the fallback.
        Assert.False(viewer.Protocol.ShouldPresent(Screen(ScreenPacketKind.DeltaFrame)));
        Assert.True(viewer.Protocol.ShouldPresent(Screen(ScreenPacketKind.KeyFrame)));
        // Once the key frame has been presented, deltas are shown again.
        Assert.True(viewer.Protocol.ShouldPresent(Screen(ScreenPacketKind.DeltaFrame)));
    }
}
