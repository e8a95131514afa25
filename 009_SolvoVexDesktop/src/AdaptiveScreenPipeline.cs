namespace SolvoVex.Desktop;

using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using System.Drawing;

/// <summary>
/// Converts successive captured frames into adaptive JRS4 packets. Stable
/// frames are sent as lossless key frames at a relaxed cadence; only changed
/// rectangles are sent between key frames. When the screen changes heavily,
/// the frame falls back to a full key frame. The client never renders until
/// it has a coherent retained framebuffer, so delta loss cannot expose
/// half-updated stale pixels.
/// </summary>
internal sealed class AdaptiveScreenPipeline : IDisposable
{
    private readonly DirtyRegionDetector _detector = new(96);
    private readonly ScreenRegionEncoder _regionEncoder = new();
    private readonly WanTransitionClassifier _wanTransition = new();
    private readonly CaptureDecisionDiagnostics _decisions = new("jrs4");
    private long _sequence;
    private static readonly TimeSpan KeyFrameInterval = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan WanKeyFrameInterval = TimeSpan.FromSeconds(30);
    private DateTimeOffset _lastKeyFrame;
    private Size _size;
    private long _captureGeneration;
    private bool _requiresLosslessRefresh;
    private bool _explicitRecoveryRequired;
    private bool _wanLastPreviewPhotographic;
    private RemoteCursorState? _lastCursor;
    private long _acceptedContentRevision;

    public ScreenQualityMode QualityMode { get; set; } = ScreenQualityMode.Balanced;
    public bool VerifiedShadowDamageEnabled { get; set; }
    public bool WanAdaptiveEnabled { get; set; }
    public bool LastEncodeRequiredRecovery { get; private set; }

    /// <summary>Byte-exact resident size of the native-change shadow; exposed for tests and diagnostics.</summary>
    internal long ShadowStateBytes => _detector.RetainedBytes;
    internal WanTransitionSnapshot WanTransitionSnapshot => _wanTransition.Snapshot;
    public int WanJpegQuality { get; set; } = 86;
    /// <summary>
    /// Automatic and any unlisted mode use the 33 ms default.
    /// </summary>
    public int CaptureIntervalMilliseconds => QualityMode switch
    {
        ScreenQualityMode.Balanced => 33,
        ScreenQualityMode.Fast => 50,
        ScreenQualityMode.Sharp => 25,
        _ => 33
    };

    public IReadOnlyList<ScreenPacket> Encode(CapturedScreenFrame captured, DateTimeOffset now)
    {
        // Holds at most one frame packet plus one cursor packet.
        var packets = new List<ScreenPacket>(2);
        var bitmap = captured.Bitmap;
        // A captured desktop buffer can be mutated in place on the next
        // acquisition. Reset the generation portals before detecting
        // changes; otherwise an unchanged HWND can suppress the required
        // recovery frame and leave the viewer waiting for pixels.
        var generationChanged = captured.CaptureGeneration != _captureGeneration;
        if (generationChanged)
        {
            _captureGeneration = captured.CaptureGeneration;
            _lastKeyFrame = default;
            _size = Size.Empty;
            _requiresLosslessRefresh = false;
            _detector.Reset();
            _wanTransition.Reset();
            _wanLastPreviewPhotographic = false;
            _acceptedContentRevision = 0;
        }

        var sizeChanged = bitmap.Size != _size;
        // Read the one-shot explicit recovery flag before clearing it. A Hold cannot swallow it,
        // because the WAN observation below requires LastEncodeRequiredRecovery to be false.
        LastEncodeRequiredRecovery = generationChanged || sizeChanged || _explicitRecoveryRequired;
        _explicitRecoveryRequired = false;
        var keyFrameInterval = WanAdaptiveEnabled ? WanKeyFrameInterval : KeyFrameInterval;
        // A default timestamp means no key frame has gone out since construction, a generation
        // change or ForceKeyFrame, so the next encode always sends a full key frame.
        var cadenceDue = _lastKeyFrame == default || now - _lastKeyFrame >= keyFrameInterval;
        DirtyRegionAnalysis? changeAnalysis = null;
        IReadOnlyList<Rectangle> dirty;
        var candidateObservationActive = WanAdaptiveEnabled && _wanTransition.HasCandidate;
        var authenticatedReuseAllowed =
            WanAdaptiveEnabled ||
            VerifiedShadowDamageEnabled;
        var authoritativeNeutralIdle = captured.IsIdle
            && captured.ContentRevision > 0
            && captured.ContentRevision == _acceptedContentRevision
            && !sizeChanged
            && !generationChanged;
        // An idle frame yields no damage, but a due cadence, size change or forced full frame
        // below can still send a key frame.
        if (authoritativeNeutralIdle && !candidateObservationActive)
            // Source-provided neutral idle. Never compare the monitor image
            // to the shadow: asynchronous HDR tone mapping, deliberate
            // animation or desktop flattening can compare brighter/faster
            // than the real input target. Counters remain the authority.
            dirty = [];
        else if (authenticatedReuseAllowed)
        {
            // The new-generation path above has already dropped every
            // security/desktop reuse portal. A verified source or shadow
            // generation may then reuse the shadow. WAN also checks genuine
            // no-damage frames while we wait for a 30-second photo refresh.
            changeAnalysis = _detector.Analyze(bitmap, forceAll: sizeChanged || generationChanged);
            dirty = changeAnalysis.Changes;
        }
        else if (captured.HasNativeDamage)
        {
            // The native rectangles are copied into a new list rather than used in place.
            dirty = [.. captured.DirtyRectangles];
        }
        else
        {
            changeAnalysis = _detector.Analyze(bitmap,
                forceAll: sizeChanged || generationChanged);
            dirty = changeAnalysis.Changes;
        }
        // Move metadata is an optimization hint. WAN/verified shadow always
        // default to "no move", which prevents engine-settle artifact replay
        // and interference flicker. Exact dirty rectangles remain the
        // authority.
        var moves = (WanAdaptiveEnabled || VerifiedShadowDamageEnabled)
            ? Array.Empty<ScreenMoveRectangle>()
            : captured.MoveRectangles;

        var dirtyPixels = dirty.Sum(x => (long)x.Width * x.Height);
        var movePixels = moves.Sum(x => (long)x.Destination.Width * x.Destination.Height);
        // The long casts keep width * height from overflowing int, and Math.Max avoids dividing by
        // zero for an empty bitmap. Overlapping dirty and move areas are counted twice, so
        // coverage can exceed 1. For example, 800x400 changed on 1920x1080 is 320,000 / 2,073,600
        // ≈ 0.154, below the Balanced threshold.
        var updateCoverage = (dirtyPixels + movePixels) / (double)Math.Max(1,
            (long)bitmap.Width * bitmap.Height);

        // Coverage, not rectangle count, decides whether a sparse/noisy
        // patch-based comparison should become a full frame.
        double fullFrameCoverageThreshold;
        switch (QualityMode)
        {
            case ScreenQualityMode.Sharp: fullFrameCoverageThreshold = 0.18; break;
            case ScreenQualityMode.Automatic: fullFrameCoverageThreshold = 0.28; break;
            case ScreenQualityMode.Balanced: fullFrameCoverageThreshold = 0.35; break;
            // Fast and any unlisted mode never escalate to a full frame by coverage.
            default: fullFrameCoverageThreshold = double.PositiveInfinity; break;
        }

        // Needs an earlier key frame and the same size. Otherwise cadenceDue or sizeChanged
        // already forces a key frame.
        var massiveChangeRequiresFull = !sizeChanged && _lastKeyFrame != default
            && updateCoverage >= fullFrameCoverageThreshold;

        // Text/UI changes remain sharp; photographic motion uses compact
        // JPEG. Holding is essential: sending isolated pre-motion stills
        // makes WAN look like an artificial 1-2 fps video player.
        var decision = WanFrameDecision.Normal;
        if (WanAdaptiveEnabled
            && QualityMode != ScreenQualityMode.Fast
            && !sizeChanged
            && !cadenceDue
            && !LastEncodeRequiredRecovery
            && _lastKeyFrame != default
            && (massiveChangeRequiresFull || _wanTransition.HasCandidate))
        {
            decision = _wanTransition.Observe(bitmap, true, now);
        }
        else if (WanAdaptiveEnabled)
        {
            _wanTransition.Reset();
        }

        // Returning here skips Commit and leaves _acceptedContentRevision alone. Neither the
        // detector baseline nor the idle revision advances, so the held change is detected again
        // on a later frame. Cursor movement still goes out.
        if (decision == WanFrameDecision.Hold)
        {
            _decisions.Record(CaptureDecision.Held);
            AppendCursorPacket(packets, captured, now);
            return packets;
        }

        // Without WAN, heavy change still goes out as a JPEG key frame, but at the encoder's
        // default quality for the mode, since the override stays null.
        var wanPhotographicDelta = decision == WanFrameDecision.MotionPreview
            || (!WanAdaptiveEnabled && massiveChangeRequiresFull);
        var wanUiDelta = decision == WanFrameDecision.SharpUi;
        var wanSettledFrame = decision == WanFrameDecision.SharpPhoto;
        if (wanPhotographicDelta && WanAdaptiveEnabled)
            _wanLastPreviewPhotographic = !_wanTransition.CandidateUiLike;
        if (WanAdaptiveEnabled && decision == WanFrameDecision.Normal
            && _requiresLosslessRefresh)
        {
            // A coarse or motion preview can make a patch-difference
            // detector view some unchanged/low-contrast regions as
            // unchanged. The final frame must converge from the actual last
            // sent quality: photos finish as full JPEG, UI remains PNG.
            wanSettledFrame = _wanLastPreviewPhotographic;
            wanUiDelta = !_wanLastPreviewPhotographic;
        }

        // Only forces a full frame when something actually changed, so an unchanged frame under
        // this flag sends nothing but the cursor.
        var forceFullFrame = (captured.ForceFullFrameOnChange
            && !VerifiedShadowDamageEnabled)
            && dirty.Count > 0;
        if (sizeChanged || cadenceDue || forceFullFrame
            || (_requiresLosslessRefresh && !wanPhotographicDelta && !wanSettledFrame)
            || wanPhotographicDelta || wanSettledFrame)
        {
            var regionCodec = wanPhotographicDelta || wanSettledFrame ? ScreenRegionCodec.Jpeg : ScreenRegionCodec.Png;
            // A settled WAN frame uses JPEG at 96, and a WAN motion preview uses WanJpegQuality.
            // Everything else passes null so the encoder picks the quality.
            int? regionJpegQuality = wanSettledFrame
                ? 96
                : (wanPhotographicDelta && WanAdaptiveEnabled ? WanJpegQuality : null);
            // WAN wall-motion always provides an immediate preview. The final
            // convergence key frame after stillness deliberately stays full
            // screen: the client has seen only sampled preview regions, so a
            // partial key frame would violate its coherent-framebuffer rule
            // and trigger avoidable recovery.
            var frame = CreateFramePacket(ScreenPacketKind.KeyFrame, bitmap, [new Rectangle(Point.Empty, bitmap.Size)],
                regionCodec, now, regionJpegQuality);
            packets.Add(frame);
            _lastKeyFrame = now;
            _size = bitmap.Size;
            // Any JPEG in the frame leaves a lossless refresh pending. A settled frame clears it,
            // because it is the intended final state for photographic content.
            _requiresLosslessRefresh = wanPhotographicDelta
                || (!wanSettledFrame && frame.Regions.Any(region =>
                    region.Codec == ScreenRegionCodec.Jpeg));
            if (wanSettledFrame)
            {
                _requiresLosslessRefresh = false;
                _wanLastPreviewPhotographic = false;
            }
        }
        else if (dirty.Count > 0 || moves.Count > 0)
        {
            var pixelDamage = MergePixelDamage(bitmap.Size, dirty, moves);
            var pixelDamagePixels = pixelDamage.Sum(x => (long)x.Width * x.Height);
            var updateFullFrameCoverage = pixelDamagePixels / (double)Math.Max(1,
                (long)bitmap.Width * bitmap.Height);
            var jpegDelta = !wanUiDelta;
            // More than 512 merged rectangles always becomes a full frame. The coverage threshold
            // applies only to JPEG-eligible deltas, so a sharp UI delta stays partial however
            // large it is.
            var fullFrame = pixelDamage.Count > ScreenPacket.MaxRegions
                || (jpegDelta && updateFullFrameCoverage >= fullFrameCoverageThreshold);
            List<ScreenRegion>? regions = null;
            if (!fullFrame)
            {
                regions = new List<ScreenRegion>(pixelDamage.Count);
                foreach (var rect in pixelDamage)
                    regions.Add(EncodeRegion(bitmap, rect, ScreenRegionCodec.Png));
                // Some screens use visibly distinct gradient patches. Even
                // when only a few patch rectangles differ from the shadow,
                // an advanced PNG filter/compression result can be larger
                // than the dimensions-only threshold estimates. Keep the
                // receiver's immediate reliable delta below one command
                // without rendering a potentially torn framebuffer.
                fullFrame = ScreenPacket.HeaderLength + regions.Sum(x => ScreenPacket.RegionHeaderLength + x.Payload.Length) > ScreenPacket.MaxPacketBytes;
            }
            if (fullFrame)
            {
                var frame = CreateFramePacket(
                    ScreenPacketKind.KeyFrame,
                    bitmap,
                    [new Rectangle(Point.Empty, bitmap.Size)],
                    jpegDelta ? ScreenRegionCodec.Jpeg : ScreenRegionCodec.Png,
                    now,
                    jpegDelta && WanAdaptiveEnabled ? WanJpegQuality : null);
                packets.Add(frame);
                _lastKeyFrame = now;
                _requiresLosslessRefresh = frame.Regions.Any(region => region.Codec == ScreenRegionCodec.Jpeg);
            }
            else
            {
                // regions is non-null here because fullFrame was false, which means the loop above
                // filled it.
                packets.Add(new ScreenPacket(
                    NextSequence(), now.ToUnixTimeMilliseconds(), ScreenPacketKind.Delta,
                    bitmap.Width, bitmap.Height, regions!));
                _requiresLosslessRefresh = regions?.Any(region => region.Codec == ScreenRegionCodec.Jpeg) == true;
            }
            // A sharp UI delta with no pending lossless refresh ends the photographic preview
            // state.
            if (wanUiDelta && !_requiresLosslessRefresh)
                _wanLastPreviewPhotographic = false;
            _size = bitmap.Size;
        }
        AppendCursorPacket(packets, captured, now);
        // Publish the backend baseline only after every requested packet for
        // this exact generation has been constructed. Deliberate WAN holds are
        // handled before this point; their pending pixels remain accumulated
        // in the detector until a later sampled frame is genuinely ready.
        changeAnalysis?.Commit();
        // Recorded only after a non-held encode. Idle reuse needs a positive revision equal to
        // this one, so a source reporting revision 0 never takes the idle shortcut. Recovery
        // resets this to 0 to block it.
        _acceptedContentRevision = captured.ContentRevision;
        _decisions.Record(packets.Any(p => p.Kind != ScreenPacketKind.Cursor)
            ? CaptureDecision.Frame
            : (authoritativeNeutralIdle && !candidateObservationActive)
                ? CaptureDecision.IdleReuse
                : CaptureDecision.DamageReuse);
        return packets;
    }

    public IReadOnlyList<ScreenPacket> EncodeCursorOnly(CapturedScreenFrame captured,
        DateTimeOffset now)
    {
        // Shares _lastCursor with AppendCursorPacket, so a cursor state is sent once whichever
        // path sees it first.
        if (_lastCursor == captured.Cursor) return [];
        _lastCursor = captured.Cursor;
        return
        [
            new ScreenPacket(NextSequence(), now.ToUnixTimeMilliseconds(), ScreenPacketKind.Cursor,
                captured.Bitmap.Width, captured.Bitmap.Height,
                Array.Empty<ScreenRegion>(), captured.Cursor.X, captured.Cursor.Y,
                captured.Cursor.Visible)
        ];
    }

    public void ForceKeyFrame()
    {
        _lastKeyFrame = default;
        _size = Size.Empty;
        _detector.Reset();
        _wanTransition.Reset();
        _wanLastPreviewPhotographic = false;
        // An empty _size makes the next encode treat the size as changed. That forces a full
        // analysis and a key frame even when the capture generation is the same.
        _explicitRecoveryRequired = true;
        _acceptedContentRevision = 0;
    }

    private void AppendCursorPacket(List<ScreenPacket> packets, CapturedScreenFrame captured, DateTimeOffset now)
    {
        if (_lastCursor == captured.Cursor) return;
        _lastCursor = captured.Cursor;
        packets.Add(new ScreenPacket(NextSequence(), now.ToUnixTimeMilliseconds(), ScreenPacketKind.Cursor,
            captured.Bitmap.Width, captured.Bitmap.Height,
            Array.Empty<ScreenRegion>(), captured.Cursor.X, captured.Cursor.Y,
            captured.Cursor.Visible));
    }

    private ScreenPacket CreateFramePacket(ScreenPacketKind kind, Bitmap bitmap,
        IReadOnlyList<Rectangle> rectangles, ScreenRegionCodec codec, DateTimeOffset now,
        int? jpegQualityOverride = null)
    {
        var regions = rectangles.Select(x => EncodeRegion(bitmap, x, codec, jpegQualityOverride)).ToArray();
        return new ScreenPacket(NextSequence(), now.ToUnixTimeMilliseconds(), kind,
            bitmap.Width, bitmap.Height, regions);
    }

    private ScreenRegion EncodeRegion(Bitmap bitmap, Rectangle rectangle,
        ScreenRegionCodec codec, int? jpegQualityOverride = null)
        => _regionEncoder.Encode(bitmap, rectangle, codec, QualityMode, jpegQualityOverride);

    // One rectangle may be included in both sets when a move-only source
    // or destination overlaps dirty damage. Normalize every rectangle once;
    // this also keeps destination encoding uniform regardless of whether
    // the shadow diff saw new pixels at the source.
    private static IReadOnlyList<Rectangle> MergePixelDamage(Size desktop,
        IReadOnlyList<Rectangle> dirty, IReadOnlyList<ScreenMoveRectangle> moves)
    {
        var bounds = new Rectangle(Point.Empty, desktop);
        // Both the source and destination of every move count as damage. Everything is clipped to
        // the desktop, and empty results are dropped so they never become zero-size regions.
        var pending = dirty.Concat(moves.SelectMany(x => new[] { x.Source, x.Destination }))
            .Select(x => Rectangle.Intersect(x, bounds))
            .Where(x => x.Width > 0 && x.Height > 0)
            .ToList();
        var consolidated = new List<Rectangle>(pending.Count);
        while (pending.Count > 0)
        {
            // Taking from the end keeps each removal O(1). The merging is quadratic in the number
            // of rectangles.
            var current = pending[^1];
            pending.RemoveAt(pending.Count - 1);
            bool merged;
            do
            {
                merged = false;
                // Walk backwards so RemoveAt does not shift unvisited candidates. The outer loop
                // repeats because a grown union can now touch rectangles already passed over.
                for (var i = pending.Count - 1; i >= 0; i--)
                {
                    var candidate = pending[i];
                    // Inflating by one pixel merges edge-adjacent rectangles. For example,
                    // (0,0,10,10) and (10,0,5,10) become (0,0,15,10). The union can also cover
                    // unchanged pixels between diagonal neighbours.
                    if (Rectangle.Inflate(current, 1, 1).IntersectsWith(candidate))
                    {
                        // Include touching rectangles, not only strict
                        // intersections: both can be small sparse text
                        // patches, while the returned PNG is a single
                        // reliable delta command with a hard receiver limit.
                        current = Rectangle.Union(current, candidate);
                        pending.RemoveAt(i);
                        merged = true;
                    }
                }
            } while (merged);
            consolidated.Add(current);
        }
        return consolidated;
    }

    /// <summary>
    /// The counter is shared by frame, delta and cursor packets, and the first packet is numbered
    /// 1. Interlocked keeps numbers unique when encoding and cursor-only calls run on different
    /// threads.
    /// </summary>
    private long NextSequence() => Interlocked.Increment(ref _sequence);
    public void Dispose()
    {
        // Resets the detector first so its retained shadow state is released before the encoders
        // are disposed.
        _detector.Reset();
        _wanTransition.Reset();
        _decisions.Dispose();
        _regionEncoder.Dispose();
    }
}
