/*
 * Turns successive BGRA frames into numbered Jrs5Packet values, keeping a packed copy of the last
 * sent frame so later frames can be sent as tile deltas. EncodeSharp emits lossless recovery or
 * delta frames made of CopyRect, solid, run-length and zlib tile updates, while the two motion
 * encoders emit one coarse colour per block instead. EncodeAdaptive picks between them by sampling
 * one pixel per 16x16 block: it withholds frames while a motion candidate builds up and returns to
 * Sharp once change subsides. Each packet produced advances the sequence by one within the current
 * epoch, and timestamps may not go backwards. BeginEpoch restarts the sequence and drops all
 * stored pictures.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Jrs5;

/// <summary>
/// Stateful JRS5 encoder.
/// </summary>
public sealed class Jrs5Encoder : IDisposable
{
    /// <summary>
    /// When true, a frame at a new width or height given to EncodeSharp becomes a recovery frame at
    /// the new size and drops the old pictures and motion state; when false such a frame throws
    /// unless BeginEpoch ran first. EncodeAdaptive sends size changes to EncodeSharp with forced
    /// recovery, so it depends on this flag or on BeginEpoch too.
    /// </summary>
    public bool AllowRecoveryResize { get; set; }
    /// <summary>
    /// Once 30 seconds of presentation time have passed since the last recovery frame, EncodeSharp
    /// and both motion encoders produce a full recovery frame instead.
    /// </summary>
    private const long RecoveryIntervalMicroseconds = 30_000_000;
    /// <summary>
    /// A motion or low-activity window must span at least 250 ms and contain at least 5 frames
    /// before it may switch to motion mode; both conditions must hold.
    /// </summary>
    private const long MotionEntryMinimumDurationMicroseconds = 250_000;
    private const int MotionEntryMinimumFrames = 5;
    /// <summary>
    /// A comparison counts as continuing change when changed samples times 32 reach the total, at
    /// least 1/32 of sampled blocks; for 8160 samples that is 255.
    /// </summary>
    private const int MotionContinuityThresholdDivisor = 32;
    /// <summary>
    /// Over a window, the summed changes times 16 must reach total samples times comparisons, an
    /// average of at least 1/16 of blocks per comparison.
    /// </summary>
    private const int MotionAverageActivityThresholdDivisor = 16;
    /// <summary>
    /// TryDeflate keeps zlib output only when it, length prefix included, is at least 16 bytes
    /// smaller than the raw runs.
    /// </summary>
    private const int MinimumDeflateSavingsBytes = 16;
    /// <summary>
    /// Run kinds in tile payloads: a skip run carries no pixel and keeps the baseline pixels, a
    /// literal run carries one 4-byte pixel per counted pixel, and a repeated run carries one pixel
    /// applied count times.
    /// </summary>
    private const byte SkipRun = 0;
    private const byte LiteralRun = 1;
    private const byte RepeatedRun = 2;
    /// <summary>
    /// Each run starts with a kind byte and a big-endian 16-bit count, so one run covers at most
    /// 65,535 pixels.
    /// </summary>
    private const int RunHeaderBytes = 3;
    private readonly int _tileSize;
    /// <summary>
    /// -1 means no frame yet; the recovery timestamp stays -1 until the first recovery packet,
    /// which keeps the 30-second check off until then.
    /// </summary>
    private long _lastPresentationTimestampMicroseconds = -1;
    private long _lastRecoveryTimestampMicroseconds = -1;
    /// <summary>
    /// Start time and frame count of a pending motion candidate, whose latest withheld frame lives
    /// in _working while _motionCandidateSurfaceValid is set.
    /// </summary>
    private long _motionCandidateStartTimestampMicroseconds = -1;
    /// <summary>
    /// Low-activity window: frames whose change lies between the continuity threshold and the
    /// motion threshold, tracked so that small but steady change can still enter motion.
    /// </summary>
    private long _lowActivityStartTimestampMicroseconds = -1;
    /// <summary>
    /// The last frame sent, stored packed at width*4 bytes per row with no stride padding; after a
    /// motion packet it holds the source frame, not the coarse picture the receiver shows.
    /// </summary>
    private byte[]? _reference;
    /// <summary>
    /// Same size as _reference and used as scratch: the zeroed or copied baseline in EncodeSharp,
    /// the rebuilt motion picture, and the held candidate frame. Its contents only matter for the
    /// use in progress.
    /// </summary>
    private byte[]? _working;
    /// <summary>
    /// Copy of the last motion payload, with the mode that produced it, used to rebuild the
    /// receiver's picture when leaving motion; _motionSamples and _motionRow are scratch handed by
    /// reference to the V2 rebuild.
    /// </summary>
    private byte[]? _motionReferencePayload;
    private uint[]? _motionSamples;
    private uint[]? _motionRow;
    private Jrs5QualityMode _motionQuality;
    private int _width;
    private int _height;
    /// <summary>
    /// Sequence number of the last packet in this epoch; 0 means none yet, and each packet is built
    /// with _sequence + 1.
    /// </summary>
    private ulong _sequence;
    private int _motionCandidateFrames;
    private long _motionCandidateChangedSamples;
    private bool _motionCandidateSurfaceValid;
    private int _lowActivityFrames;
    private long _lowActivityChangedSamples;
    /// <summary>
    /// The counters from here through the peak value only feed MotionSelectorSnapshot and never
    /// steer encoding; BeginEpoch does not reset them.
    /// </summary>
    private long _adaptiveInputFrames;
    private long _motionCandidateStarts;
    private long _motionCandidateHeldFrames;
    private long _motionCandidateSettledSharp;
    private long _motionCandidateRejectedActivity;
    private long _motionEntries;
    private long _smallChangeSharpDecisions;
    private long _lowActivityStarts;
    private long _lowActivityObservedFrames;
    private long _lowActivityResets;
    private long _lowActivityMotionEntries;
    private long _motionCandidateObservedSamples;
    private long _motionCandidateObservedChanges;
    private int _motionCandidatePeakChangedPartsPerMillion;
    /// <summary>
    /// Set after a motion packet and cleared when EncodeSharp sends a packet or settles back
    /// without one; while set, the receiver shows the motion picture rather than _reference.
    /// </summary>
    private bool _motionActive;
    private bool _disposed;

    /// <summary>
    /// Requires a non-empty epoch and a power-of-two tile size inside the packet limits: 128 passes
    /// because 128 &amp; 127 is 0, while 96 fails because 96 &amp; 95 is 64. No buffers exist until
    /// the first frame.
    /// </summary>
    public Jrs5Encoder(Guid epoch, int tileSize = 128)
    {
        if (epoch == Guid.Empty) throw new ArgumentException("A JRS5 epoch must not be empty.", nameof(epoch));
        if (tileSize is < Jrs5Packet.MinimumTileSize or > Jrs5Packet.MaximumTileSize || (tileSize & (tileSize - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(tileSize));
        Epoch = epoch;
        _tileSize = tileSize;
    }

    public Guid Epoch { get; private set; }
    public ulong LastSequence => _sequence;

    /// <summary>
    /// Builds a new snapshot on every read, so the values in an earlier snapshot do not change as
    /// encoding continues.
    /// </summary>
    public Jrs5MotionSelectorSnapshot MotionSelectorSnapshot =>
        new(
            _adaptiveInputFrames,
            _motionCandidateStarts,
            _motionCandidateHeldFrames,
            _motionCandidateSettledSharp,
            _motionCandidateRejectedActivity,
            _motionEntries,
            _smallChangeSharpDecisions,
            _lowActivityStarts,
            _lowActivityObservedFrames,
            _lowActivityResets,
            _lowActivityMotionEntries,
            _motionCandidateObservedSamples,
            _motionCandidateObservedChanges,
            _motionCandidatePeakChangedPartsPerMillion);

    /// <summary>
    /// Sums the sizes of all retained buffers, counting the uint scratch arrays at four bytes per
    /// element; it is 0 after Dispose or BeginEpoch.
    /// </summary>
    public long RetainedBytes =>
        (_reference?.LongLength ?? 0) + (_working?.LongLength ?? 0) +
        (_motionReferencePayload?.LongLength ?? 0) +
        (_motionSamples?.LongLength ?? 0) * sizeof(uint) +
        (_motionRow?.LongLength ?? 0) * sizeof(uint);

    /// <summary>
    /// The new epoch must be non-empty and differ from the current one. The sequence restarts so
    /// the next packet is number 1, and all pictures and candidates are dropped, so the next
    /// EncodeSharp call is a recovery frame at any size.
    /// </summary>
    public void BeginEpoch(Guid epoch)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (epoch == Guid.Empty || epoch == Epoch) throw new ArgumentException("A new, non-empty JRS5 epoch is required.", nameof(epoch));
        Epoch = epoch;
        _sequence = 0;
        _lastPresentationTimestampMicroseconds = -1;
        _lastRecoveryTimestampMicroseconds = -1;
        ResetMotionCandidate();
        ResetLowActivityCandidate(false);
        _motionActive = false;
        _width = 0;
        _height = 0;
        _reference = null;
        _working = null;
        ClearMotionReference();
    }

    /// <summary>
    /// Encodes a lossless frame: decides whether it is a recovery frame, picks the baseline the
    /// tiles are compared with, adds CopyRect updates, then encodes each differing tile as a solid
    /// colour or as raw or deflated runs. Returns null when nothing changed. Otherwise it returns a
    /// packet whose updates, applied to the receiver's picture, reproduce the frame exactly, and
    /// the frame becomes _reference.
    /// </summary>
    public Jrs5Packet? EncodeSharp(
        ReadOnlySpan<byte> bgra, int width, int height, int stride, long presentationTimestampMicroseconds,
        IReadOnlyList<VideoDamageRectangle>? dirtyRectangles = null, IReadOnlyList<VideoCopyRectangle>? copyRectangles = null,
        bool forceRecovery = false, int durationMicroseconds = 16_667)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateSurface(bgra, width, height, stride, presentationTimestampMicroseconds);
        if (durationMicroseconds is <= 0 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(durationMicroseconds));
        if (_lastPresentationTimestampMicroseconds > presentationTimestampMicroseconds)
            throw new InvalidDataException("JRS5 presentation timestamps must not move backwards.");
        // Due when 30 s of presentation time have passed since the last recovery: a last recovery
        // at 1,000,000 and this frame at 31,000,000 differ by 30,000,000, which is due.
        var recoveryDue = _lastRecoveryTimestampMicroseconds >= 0 &&
            presentationTimestampMicroseconds - _lastRecoveryTimestampMicroseconds >= RecoveryIntervalMicroseconds;
        var recovery = forceRecovery || recoveryDue || _reference is null;
        // The old buffers are dropped here so EnsureBuffers allocates new ones and the check below
        // finds no stale reference.
        if (AllowRecoveryResize && (width != _width || height != _height))
        {
            recovery = true;
            _reference = null;
            _working = null;
            ClearMotionReference();
            ResetMotionCandidate();
            ResetLowActivityCandidate(false);
        }
        // A delta frame must match the stored size; a recovery at a new size needs the old
        // reference gone already, through BeginEpoch or AllowRecoveryResize.
        if (!recovery && (width != _width || height != _height)) throw new InvalidOperationException("Resolution changes require a new JRS5 epoch and recovery frame.");
        if (recovery && _reference is not null && (width != _width || height != _height)) throw new InvalidOperationException("Resolution changes require BeginEpoch before recovery.");
        // While in motion the receiver shows the coarse picture, not _reference, so a delta must
        // be taken against a rebuilt copy of that picture, and the call throws if none can be
        // rebuilt. A recovery frame replaces everything and needs no rebuild.
        var leavingMotion = _motionActive && !recovery;
        // Packed size in bytes: 1920x1080 gives 8,294,400, and checked arithmetic throws instead
        // of wrapping.
        var bytes = checked(width * height * 4);
        EnsureBuffers(bytes);
        var reference = _reference!;
        var working = _working!;
        if (leavingMotion && !ReconstructMotionReference(working, width, height)) throw new InvalidOperationException("The active JRS5 motion reference is unavailable.");
        // CopyRect sources are read from _reference, which differs from the picture shown during
        // motion, so when leaving motion both rectangle lists are dropped and every tile is
        // compared with the rebuilt picture.
        var shownPicture = leavingMotion ? working : reference;
        var usableDirtyRectangles = leavingMotion ? null : dirtyRectangles;
        var usableCopyRectangles = leavingMotion ? null : copyRectangles;
        // With no rectangle hints every tile is scanned against the shown picture directly, and
        // that picture is patched in place only after the packet is accepted. With rectangles or
        // recovery the baseline is the separate copy in _working, edited as updates are added.
        var withoutRectangles = !recovery && usableDirtyRectangles is null &&
            (usableCopyRectangles is null || usableCopyRectangles.Count == 0);
        // Recovery compares against an all-zero picture so the runs carry absolute pixels; a
        // rectangle delta starts _working as a copy of _reference.
        if (recovery) working.AsSpan().Clear();
        else if (!withoutRectangles) reference.CopyTo(working, 0);
        var baseline = withoutRectangles ? shownPicture : working;
        var updates = new List<Jrs5Update>();
        var estimatedWireBytes = Jrs5Packet.HeaderLength;
        // Each CopyRect must lie inside the surface, and its source area in the previous picture
        // must already equal its destination area in the new frame, so the copy alone reproduces
        // those pixels. It is applied to the baseline and costs only an update header.
        if (!recovery && usableCopyRectangles is not null)
        {
            if (usableCopyRectangles.Count > Jrs5Packet.MaxUpdates) throw new InvalidDataException("Too many JRS5 CopyRect updates.");
            foreach (var copy in usableCopyRectangles)
            {
                ValidateCopy(copy, width, height);
                if (!SourceMatchesDestination(reference, bgra, stride, width, copy))
                    throw new InvalidDataException("CopyRect source does not match the supplied destination pixels.");
                ApplyCopy(baseline, width, copy);
                estimatedWireBytes = AddToWireBudget(estimatedWireBytes, 0);
                updates.Add(new Jrs5Update(Jrs5UpdateKind.CopyRectangle, copy.X, copy.Y, copy.Width, copy.Height, copy.SourceX, copy.SourceY, []));
            }
        }
        // Tiles are chosen and compared after CopyRects are applied, so a tile fully restored by a
        // copy compares equal and gets no update.
        var selected = SelectTiles(bgra, stride, width, height, baseline, usableDirtyRectangles, recovery);
        var tilesPerRow = Jrs5Packet.DivideRoundUp(width, _tileSize);
        foreach (var tile in selected)
        {
            // Tile indices are row-major: with 128-pixel tiles on a 1920-wide frame there are 15
            // per row, so tile 17 starts at x 256, y 128; edge tiles are clipped to the frame.
            var x = (tile % tilesPerRow) * _tileSize;
            var y = (tile / tilesPerRow) * _tileSize;
            var tileWidth = Math.Min(_tileSize, width - x);
            var tileHeight = Math.Min(_tileSize, height - y);
            // Tiles named by dirty rectangles may not have changed and are skipped here, while
            // recovery encodes every tile.
            if (recovery || !TileEquals(bgra, stride, baseline, width, x, y, tileWidth, tileHeight))
            {
                var kind = Jrs5UpdateKind.Tile;
                byte[] payload;
                // A single-colour tile costs four bytes; otherwise the runs against the baseline
                // are sent raw or deflated, as TryDeflate decides.
                if (TryGetSolidTile(bgra, stride, x, y, tileWidth, tileHeight, out var solidPixel))
                {
                    kind = Jrs5UpdateKind.SolidTile;
                    payload = solidPixel;
                }
                else
                {
                    var runs = EncodeTile(bgra, stride, baseline, width, x, y, tileWidth, tileHeight);
                    var deflated = TryDeflate(runs);
                    if (deflated is not null) kind = Jrs5UpdateKind.DeflateTile;
                    payload = deflated ?? runs;
                }
                estimatedWireBytes = AddToWireBudget(estimatedWireBytes, payload.Length);
                updates.Add(new Jrs5Update(kind, x, y, tileWidth, tileHeight, -1, -1, payload));
                // Writing each emitted tile into the separate baseline keeps it equal to the
                // receiver's picture after this packet, which the full-surface check below depends
                // on.
                if (!withoutRectangles) CopyTileFromSurface(bgra, stride, baseline, width, x, y, tileWidth, tileHeight);
                // Checked after adding, so up to MaxUpdates updates, CopyRects included, are
                // allowed.
                if (updates.Count > Jrs5Packet.MaxUpdates) throw new InvalidDataException("JRS5 update count exceeds the bounded limit.");
            }
        }
        // Dirty rectangles are hints: if a pixel outside the named tiles changed, the baseline
        // differs from the frame and the call throws instead of emitting a packet that would leave
        // the receiver's picture wrong.
        if (!withoutRectangles && !SurfaceEquals(bgra, stride, baseline, width, height)) throw new InvalidDataException("Dirty rectangles did not cover every changed pixel.");
        // No updates means the frame equals what the receiver shows, so nothing is sent and the
        // sequence stays put. When leaving motion, the rebuilt picture in _working then equals the
        // frame, so it becomes _reference and motion ends without a packet.
        if (!recovery && updates.Count == 0)
        {
            if (leavingMotion)
            {
                (reference, working) = (working, reference);
                _reference = reference; _working = working; _motionActive = false; ClearMotionReference();
            }
            return null;
        }
        // Sequence numbers never wrap; once ulong.MaxValue is reached a new epoch is required.
        if (_sequence == ulong.MaxValue) throw new InvalidOperationException("JRS5 sequence exhausted; begin a new epoch.");
        var packet = new Jrs5Packet(Epoch, _sequence + 1, presentationTimestampMicroseconds, durationMicroseconds, recovery ? Jrs5PacketKind.RecoveryFrame : Jrs5PacketKind.DeltaFrame, Jrs5QualityMode.Sharp, width, height, _tileSize, updates);
        packet.Validate();
        // A delta against the coarse motion picture can cost more than a fresh full frame, so a
        // complete recovery frame is built and sent instead when its estimate is no larger; this
        // also restarts the 30-second recovery interval.
        if (leavingMotion)
        {
            var recoveryCandidate = BuildRecoveryCandidate(
                bgra, width, height, stride, presentationTimestampMicroseconds, durationMicroseconds);
            if (recoveryCandidate.WireBytes <= estimatedWireBytes)
            {
                CopySurface(bgra, stride, reference, width, height);
                _width = width;
                _height = height;
                _sequence++;
                _lastPresentationTimestampMicroseconds = presentationTimestampMicroseconds;
                _lastRecoveryTimestampMicroseconds = presentationTimestampMicroseconds;
                _motionActive = false;
                ClearMotionReference();
                return recoveryCandidate.Packet;
            }
        }
        // In a plain delta the shown picture is patched with the emitted tiles, and when that
        // picture is the rebuilt one in _working the buffers swap so it becomes _reference. In the
        // rectangle or recovery case _working already holds the new frame and swaps in the same
        // way.
        if (withoutRectangles)
        {
            foreach (var emitted in updates) CopyTileFromSurface(bgra, stride, baseline, width, emitted.X, emitted.Y, emitted.Width, emitted.Height);
            if (leavingMotion) (reference, working) = (working, reference);
        }
        else (reference, working) = (working, reference);
        _reference = reference; _working = working;
        // Sequence and timestamps are committed only after the packet is built and validated, so a
        // throw above leaves them unchanged.
        _width = width; _height = height; _sequence++; _lastPresentationTimestampMicroseconds = presentationTimestampMicroseconds; if (recovery) _lastRecoveryTimestampMicroseconds = presentationTimestampMicroseconds; _motionActive = false; ClearMotionReference();
        return packet;
    }

    /// <summary>
    /// Chooses Sharp or motion encoding per frame from how many 16x16 block centres changed against
    /// _reference. Entering motion needs sustained change: either a candidate of large changes
    /// lasting at least 5 frames and 250 ms, during which frames are withheld and null is returned,
    /// or a low-activity window of smaller steady changes. Once in motion it stays there until
    /// change falls below 1/32 of blocks.
    /// </summary>
    public Jrs5Packet? EncodeAdaptive(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        int stride,
        long presentationTimestampMicroseconds,
        bool forceRecovery = false,
        int durationMicroseconds = 16_667,
        IReadOnlyList<VideoDamageRectangle>? dirtyRectangles = null,
        IReadOnlyList<VideoCopyRectangle>? copyRectangles = null,
        int motionThresholdDivisor = 8)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateSurface(bgra, width, height, stride, presentationTimestampMicroseconds);
        _adaptiveInputFrames++;
        // The divisor sets the candidate threshold: with 8, a frame is a candidate when at least
        // 1/8 of sampled blocks changed.
        if (motionThresholdDivisor is not (4 or 8 or 16 or 32))
            throw new ArgumentOutOfRangeException(nameof(motionThresholdDivisor));
        // Recovery and geometry transitions are Sharp by definition.
        if (forceRecovery || _reference is null || width != _width || height != _height)
        {
            // Forced or size-changing frames drop any pending window and their rectangle hints
            // before a full Sharp recovery.
            ResetMotionCandidate();
            ResetLowActivityCandidate(false);
            return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds, null, null, true, durationMicroseconds);
        }

        // One centre pixel per 16x16 block: 1920x1080 gives 120 by 68 blocks, 8160 samples, so
        // with divisor 8 a candidate needs at least 1020 changed.
        var changedSamples = CountChangedMotionSamples(
            bgra, stride, width, height, _reference!, 16);
        var totalSamples = checked(Jrs5Packet.DivideRoundUp(width, 16) *
            Jrs5Packet.DivideRoundUp(height, 16));
        var motionCandidate = changedSamples * motionThresholdDivisor >= totalSamples;

        // _reference holds the last source frame even during motion, so this measures real change
        // since the last packet; below 1/32 of blocks, fewer than 255 of 8160, the encoder leaves
        // motion through EncodeSharp.
        if (_motionActive)
        {
            ResetMotionCandidate();
            ResetLowActivityCandidate(false);
            if (changedSamples * MotionContinuityThresholdDivisor < totalSamples)
                return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds,
                    dirtyRectangles, copyRectangles, false, durationMicroseconds);
            return EncodeMotionAdaptiveV2(
                bgra, width, height, stride, presentationTimestampMicroseconds, durationMicroseconds);
        }
        if (!motionCandidate)
        {
            // A small change while candidate frames are held ends the burst; the held frames were
            // never sent, so this frame is compared tile by tile with _reference without rectangle
            // hints.
            var suppressPureSharp = _motionCandidateSurfaceValid;
            if (suppressPureSharp)
            {
                _motionCandidateSettledSharp++;
                RecordMotionObservation(changedSamples, totalSamples);
                ResetLowActivityCandidate(false);
            }
            else
            {
                _smallChangeSharpDecisions++;
                RecordMotionObservation(changedSamples, totalSamples);
                // A non-candidate frame that still changed at least 1/32 of blocks feeds the
                // low-activity window, with divisor 8 the band from 1/32 to just under 1/8. With
                // divisor 16 no window can reach the 1/16 average, and with 32 no frame is
                // continuous, so those settings enter motion only through the candidate path.
                var continuous = changedSamples * MotionContinuityThresholdDivisor >= totalSamples;
                if (continuous && AdvanceLowActivityCandidate(changedSamples, totalSamples, presentationTimestampMicroseconds))
                {
                    _motionEntries++;
                    _lowActivityMotionEntries++;
                    ResetLowActivityCandidate(false);
                    return EncodeMotionAdaptiveV2(bgra, width, height, stride,
                        presentationTimestampMicroseconds, durationMicroseconds);
                }
                // A quiet frame ends the window; the reset is counted only if a window had
                // started.
                if (!continuous) ResetLowActivityCandidate(true);
            }
            ResetMotionCandidate();
            return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds,
                suppressPureSharp ? null : dirtyRectangles,
                suppressPureSharp ? null : copyRectangles,
                false, durationMicroseconds);
        }
        // A candidate frame breaks any low-activity window.
        ResetLowActivityCandidate(true);

        // The first candidate frame is withheld: it is copied to _working, nothing is sent and
        // null is returned, so the receiver keeps showing the previous frame.
        if (!_motionCandidateSurfaceValid)
        {
            _motionCandidateStartTimestampMicroseconds = presentationTimestampMicroseconds;
            _motionCandidateFrames = 1;
            _motionCandidateStarts++;
            _motionCandidateHeldFrames++;
            CopySurface(bgra, stride, _working!, width, height);
            _motionCandidateSurfaceValid = true;
            return null;
        }
        // Later candidate frames are compared with the previously held frame, not _reference, to
        // check that change continues frame to frame; if fewer than 1/32 of blocks moved since
        // then, the burst is treated as settled and a full-compare Sharp delta is sent.
        var candidateChangedSamples = CountChangedMotionSamples(
            bgra, stride, width, height, _working!, 16);
        RecordMotionObservation(candidateChangedSamples, totalSamples);
        if (candidateChangedSamples * MotionContinuityThresholdDivisor < totalSamples)
        {
            _motionCandidateSettledSharp++;
            ResetMotionCandidate();
            return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds,
                null, null, false, durationMicroseconds);
        }

        _motionCandidateFrames++;
        _motionCandidateChangedSamples = checked(_motionCandidateChangedSamples + candidateChangedSamples);
        // Entry needs both counts; at 60 fps five frames span only about 67 ms, so the 250 ms
        // condition usually decides.
        var candidatesAgree = _motionCandidateFrames >= MotionEntryMinimumFrames &&
            presentationTimestampMicroseconds - _motionCandidateStartTimestampMicroseconds >=
            MotionEntryMinimumDurationMicroseconds;
        if (candidatesAgree)
        {
            // The first frame had no comparison, so n frames give n-1 comparisons; with 5 frames
            // and 8160 samples the summed changes must reach 8160*4/16 = 2040, else the candidate
            // is rejected as too sparse.
            var continuityObservations = _motionCandidateFrames - 1;
            if (_motionCandidateChangedSamples * MotionAverageActivityThresholdDivisor <
                (long)totalSamples * continuityObservations)
            {
                _motionCandidateRejectedActivity++;
                ResetMotionCandidate();
                return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds,
                    null, null, false, durationMicroseconds);
            }
            // This frame goes out as the first motion packet; the frames held before it are never
            // sent.
            _motionEntries++;
            ResetMotionCandidate();
            return EncodeMotionAdaptiveV2(
                bgra, width, height, stride, presentationTimestampMicroseconds, durationMicroseconds);
        }
        // Still gathering evidence: this frame replaces the held one and is withheld as well.
        _motionCandidateHeldFrames++;
        CopySurface(bgra, stride, _working!, width, height);
        return null;
    }

    /// <summary>
    /// Sends a coarse frame with one averaged colour per MotionV2BlockSize block, rows top to
    /// bottom, written as blue, green, red bytes. It needs a prior Sharp frame at the same size and
    /// falls back to a Sharp recovery once the 30-second interval has passed. _reference takes the
    /// full source frame, and the payload is kept so EncodeSharp can rebuild the receiver's picture
    /// later.
    /// </summary>
    public Jrs5Packet? EncodeMotionAdaptiveV2(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        int stride,
        long presentationTimestampMicroseconds,
        int durationMicroseconds = 16_667)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateSurface(bgra, width, height, stride, presentationTimestampMicroseconds);
        if (durationMicroseconds is <= 0 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(durationMicroseconds));
        if (_reference is null) throw new InvalidOperationException("Motion mode requires an initial Sharp recovery frame.");
        if (width != _width || height != _height) throw new InvalidOperationException("Resolution changes require a new JRS5 epoch and Sharp recovery frame.");
        if (_lastPresentationTimestampMicroseconds > presentationTimestampMicroseconds)
            throw new InvalidDataException("JRS5 presentation timestamps must not move backwards.");
        if (_lastRecoveryTimestampMicroseconds >= 0 &&
            presentationTimestampMicroseconds - _lastRecoveryTimestampMicroseconds >= RecoveryIntervalMicroseconds)
            return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds,
                null, null, true, durationMicroseconds);

        // Checked before any work, so an exhausted sequence throws without building a payload or
        // changing state.
        if (_sequence == ulong.MaxValue) throw new InvalidOperationException("JRS5 sequence exhausted; begin a new epoch.");
        // DivideRoundUp counts partial blocks at the right and bottom edges; they are clipped
        // below to the pixels that exist.
        var width16 = Jrs5Packet.DivideRoundUp(width, Jrs5Packet.MotionV2BlockSize);
        var height16 = Jrs5Packet.DivideRoundUp(height, Jrs5Packet.MotionV2BlockSize);
        var payload = GC.AllocateUninitializedArray<byte>(checked(width16 * height16 * Jrs5Packet.MotionV2BytesPerSample));
        var payloadOffset = 0;
        for (var row = 0; row < height16; row++)
        {
            var blockY = row * Jrs5Packet.MotionV2BlockSize;
            var blockHeight = Math.Min(Jrs5Packet.MotionV2BlockSize, height - blockY);
            // Sample rows sit at a quarter and three quarters of the block height, kept inside the
            // block: a 16-row block uses rows 4 and 12, a 1-row edge block uses row 0 twice.
            var firstY = blockHeight / 4;
            var secondY = Math.Min(blockHeight - 1, (blockHeight * 3) / 4);
            for (var column = 0; column < width16; column++)
            {
                var blockX = column * Jrs5Packet.MotionV2BlockSize;
                var blockWidth = Math.Min(Jrs5Packet.MotionV2BlockSize, width - blockX);
                var firstX = blockWidth / 4;
                var secondX = Math.Min(blockWidth - 1, (blockWidth * 3) / 4);
                // Channel sums of four samples, at most 1020, later rounded as (sum + 2) / 4: a
                // sum of 10 gives 3 and a sum of 9 gives 2.
                var blue = 0;
                var green = 0;
                var red = 0;
                // Samples 0 and 1 use the upper row and 2 and 3 the lower; even samples take the
                // left column, odd ones the right.
                for (var sample = 0; sample < 4; sample++)
                {
                    var sampleX = blockX + ((sample & 1) == 0 ? firstX : secondX);
                    var pixelOffset = checked((blockY + (sample < 2 ? firstY : secondY)) * stride + sampleX * 4);
                    blue += bgra[pixelOffset];
                    green += bgra[pixelOffset + 1];
                    red += bgra[pixelOffset + 2];
                }
                // Select vertical samples 25 and 75 percent, then horizontal samples
                // 25 and 75 percent. Round each color channel independently.
                payload[payloadOffset++] = (byte)((blue + 2) / 4);
                payload[payloadOffset++] = (byte)((green + 2) / 4);
                payload[payloadOffset++] = (byte)((red + 2) / 4);
            }
        }
        var packet = new Jrs5Packet(
            Epoch,
            _sequence + 1,
            presentationTimestampMicroseconds,
            durationMicroseconds,
            Jrs5PacketKind.DeltaFrame,
            Jrs5QualityMode.MotionAdaptiveV2,
            width,
            height,
            _tileSize,
            [new Jrs5Update(Jrs5UpdateKind.MotionBlocksV2, 0, 0, width, height, -1, -1, payload)]);
        packet.Validate();

        // _reference gets the exact source frame so EncodeAdaptive measures change against it,
        // while the stored payload records what the receiver actually shows.
        CopySurface(bgra, stride, _reference, width, height);
        RememberMotionReference(payload, Jrs5QualityMode.MotionAdaptiveV2);
        _sequence++;
        _lastPresentationTimestampMicroseconds = presentationTimestampMicroseconds;
        _motionActive = true;
        return packet;
    }

    /// <summary>
    /// Builds, without touching encoder state, a full recovery frame of every tile in row-major
    /// order encoded against an all-zero picture, and returns it with a wire estimate summed the
    /// same way as EncodeSharp's so the two can be compared.
    /// </summary>
    private (Jrs5Packet Packet, int WireBytes) BuildRecoveryCandidate(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        int stride,
        long presentationTimestampMicroseconds,
        int durationMicroseconds)
    {
        var tilesWide = Jrs5Packet.DivideRoundUp(width, _tileSize);
        var tilesHigh = Jrs5Packet.DivideRoundUp(height, _tileSize);
        var updates = new List<Jrs5Update>(checked(tilesWide * tilesHigh));
        var wireBytes = Jrs5Packet.HeaderLength;
        for (var y = 0; y < height; y += _tileSize)
        {
            var tileHeight = Math.Min(_tileSize, height - y);
            for (var x = 0; x < width; x += _tileSize)
            {
                var tileWidth = Math.Min(_tileSize, width - x);
                var kind = Jrs5UpdateKind.Tile;
                byte[] payload;
                if (TryGetSolidTile(bgra, stride, x, y, tileWidth, tileHeight, out var solidPixel))
                {
                    kind = Jrs5UpdateKind.SolidTile;
                    payload = solidPixel;
                }
                else
                {
                    var zeroRuns = EncodeTileAgainstZero(bgra, stride, x, y, tileWidth, tileHeight);
                    var deflated = TryDeflate(zeroRuns);
                    if (deflated is not null) kind = Jrs5UpdateKind.DeflateTile;
                    payload = deflated ?? zeroRuns;
                }
                wireBytes = AddToWireBudget(wireBytes, payload.Length);
                updates.Add(new Jrs5Update(kind, x, y, tileWidth, tileHeight, -1, -1, payload));
            }
        }
        var packet = new Jrs5Packet(Epoch, _sequence + 1, presentationTimestampMicroseconds,
            durationMicroseconds, Jrs5PacketKind.RecoveryFrame, Jrs5QualityMode.Sharp,
            width, height, _tileSize, updates);
        packet.Validate();
        return (packet, wireBytes);
    }

    /// <summary>
    /// Older coarse mode: one pixel per MotionBlockSize block, taken 16 pixels in from the block's
    /// top-left corner and clamped to the last row and column, packed as big-endian RGB565. Checks,
    /// recovery fallback and state updates match EncodeMotionAdaptiveV2.
    /// </summary>
    public Jrs5Packet? EncodeMotionAdaptive(
        ReadOnlySpan<byte> bgra, int width, int height, int stride, long presentationTimestampMicroseconds, int durationMicroseconds = 16_667)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateSurface(bgra, width, height, stride, presentationTimestampMicroseconds);
        if (durationMicroseconds is <= 0 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(durationMicroseconds));
        if (_reference is null) throw new InvalidOperationException("Motion mode requires an initial Sharp recovery frame.");
        if (width != _width || height != _height) throw new InvalidOperationException("Resolution changes require a new JRS5 epoch and Sharp recovery frame.");
        if (_lastPresentationTimestampMicroseconds > presentationTimestampMicroseconds)
            throw new InvalidDataException("JRS5 presentation timestamps must not move backwards.");
        if (_lastRecoveryTimestampMicroseconds >= 0 &&
            presentationTimestampMicroseconds - _lastRecoveryTimestampMicroseconds >= RecoveryIntervalMicroseconds)
            return EncodeSharp(bgra, width, height, stride, presentationTimestampMicroseconds, null, null, true, durationMicroseconds);

        if (_sequence == ulong.MaxValue) throw new InvalidOperationException("JRS5 sequence exhausted; begin a new epoch.");
        var blocksWide = Jrs5Packet.DivideRoundUp(width, Jrs5Packet.MotionBlockSize);
        var blocksHigh = Jrs5Packet.DivideRoundUp(height, Jrs5Packet.MotionBlockSize);
        var payload = GC.AllocateUninitializedArray<byte>(checked(blocksWide * blocksHigh * Jrs5Packet.MotionBytesPerBlock));
        var payloadOffset = 0;
        for (var blockY = 0; blockY < blocksHigh; blockY++)
        {
            var sampleY = Math.Min(height - 1, blockY * Jrs5Packet.MotionBlockSize + 16);
            for (var blockX = 0; blockX < blocksWide; blockX++)
            {
                var sampleX = Math.Min(width - 1, blockX * Jrs5Packet.MotionBlockSize + 16);
                var pixelOffset = checked(sampleY * stride + sampleX * 4);
                // RGB565 keeps the top 5 bits of red, 6 of green and 5 of blue: blue 255, green
                // 128, red 64 gives 8<<11 | 32<<5 | 31 = 0x441F.
                ushort rgb565 = (ushort)(
                    ((bgra[pixelOffset + 2] >> 3) << 11) |
                    ((bgra[pixelOffset + 1] >> 2) << 5) |
                    (bgra[pixelOffset] >> 3));
                BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(payloadOffset), rgb565);
                payloadOffset += sizeof(ushort);
            }
        }
        var packet = new Jrs5Packet(Epoch, _sequence + 1, presentationTimestampMicroseconds, durationMicroseconds,
            Jrs5PacketKind.DeltaFrame, Jrs5QualityMode.MotionAdaptiveV1, width, height, _tileSize,
            [new Jrs5Update(Jrs5UpdateKind.MotionBlocksV1, 0, 0, width, height, -1, -1, payload)]);
        packet.Validate();
        CopySurface(bgra, stride, _reference, width, height);
        RememberMotionReference(payload, Jrs5QualityMode.MotionAdaptiveV1);
        _sequence++;
        _lastPresentationTimestampMicroseconds = presentationTimestampMicroseconds;
        _motionActive = true;
        return packet;
    }

    /// <summary>
    /// Drops the buffers and marks the encoder disposed so every encode call and BeginEpoch throw;
    /// a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _reference = null;
        _working = null;
        ClearMotionReference();
    }

    /// <summary>
    /// Keeps its own copy of the payload placed in the packet, reusing the array when the length is
    /// unchanged, along with the mode needed to decode it.
    /// </summary>
    private void RememberMotionReference(byte[] payload, Jrs5QualityMode quality)
    {
        if (_motionReferencePayload?.Length != payload.Length)
            _motionReferencePayload = GC.AllocateUninitializedArray<byte>(payload.Length);
        payload.CopyTo(_motionReferencePayload, 0);
        _motionQuality = quality;
    }

    /// <summary>
    /// Rebuilds the receiver's motion picture into destination using the decoder for the stored
    /// mode; returns false when no payload is stored or the mode is Sharp, which EncodeSharp treats
    /// as an error.
    /// </summary>
    private bool ReconstructMotionReference(byte[] destination, int width, int height)
    {
        if (_motionReferencePayload is null) return false;
        if (_motionQuality == Jrs5QualityMode.MotionAdaptiveV2)
            return Jrs5MotionReconstruction.ApplyV2(
                destination, _motionReferencePayload, width, height,
                ref _motionSamples, ref _motionRow);
        return _motionQuality == Jrs5QualityMode.MotionAdaptiveV1 &&
            Jrs5MotionReconstruction.ApplyV1(destination, _motionReferencePayload, width, height);
    }

    /// <summary>
    /// Resetting the mode to Sharp makes ReconstructMotionReference fail until a new motion payload
    /// is stored.
    /// </summary>
    private void ClearMotionReference()
    {
        _motionReferencePayload = null;
        _motionSamples = null;
        _motionRow = null;
        _motionQuality = Jrs5QualityMode.Sharp;
    }

    /// <summary>
    /// The held frame in _working is abandoned; clearing the flag marks it invalid, and the buffer
    /// is free for other uses.
    /// </summary>
    private void ResetMotionCandidate()
    {
        _motionCandidateStartTimestampMicroseconds = -1;
        _motionCandidateFrames = 0;
        _motionCandidateChangedSamples = 0;
        _motionCandidateSurfaceValid = false;
    }

    /// <summary>
    /// Adds a frame to the low-activity window and reports whether it qualifies for motion. It
    /// returns false until the window has 5 frames spanning 250 ms, then tests the average over all
    /// frames, since each was compared with _reference: with 8160 samples over 5 frames the sum
    /// must reach 8160*5/16 = 2550. A failing window is reset and counted, so the next call starts
    /// anew.
    /// </summary>
    private bool AdvanceLowActivityCandidate(int changed, int total, long presentationTimestampMicroseconds)
    {
        if (_lowActivityFrames == 0)
        {
            _lowActivityStartTimestampMicroseconds = presentationTimestampMicroseconds;
            _lowActivityStarts++;
        }
        _lowActivityFrames++;
        _lowActivityObservedFrames++;
        _lowActivityChangedSamples = checked(_lowActivityChangedSamples + changed);
        if (_lowActivityFrames < MotionEntryMinimumFrames ||
            presentationTimestampMicroseconds - _lowActivityStartTimestampMicroseconds <
                MotionEntryMinimumDurationMicroseconds)
            return false;
        var activityMeetsThreshold =
            _lowActivityChangedSamples * MotionAverageActivityThresholdDivisor >=
            (long)total * _lowActivityFrames;
        if (!activityMeetsThreshold) ResetLowActivityCandidate(true);
        return activityMeetsThreshold;
    }

    /// <summary>
    /// Only calls passing true, and only when a window had started, add to the reset counter.
    /// </summary>
    private void ResetLowActivityCandidate(bool countReset)
    {
        if (countReset && _lowActivityFrames > 0) _lowActivityResets++;
        _lowActivityStartTimestampMicroseconds = -1;
        _lowActivityFrames = 0;
        _lowActivityChangedSamples = 0;
    }

    /// <summary>
    /// Adds to the running totals and tracks the largest changed share in parts per million: 300 of
    /// 8160 gives 300,000,000 / 8160 = 36,764. total is at least 1 because surfaces have at least
    /// one pixel.
    /// </summary>
    private void RecordMotionObservation(int changed, int total)
    {
        _motionCandidateObservedSamples = checked(_motionCandidateObservedSamples + total);
        _motionCandidateObservedChanges = checked(_motionCandidateObservedChanges + changed);
        _motionCandidatePeakChangedPartsPerMillion = Math.Max(
            _motionCandidatePeakChangedPartsPerMillion,
            checked((int)Math.Min(1_000_000L, changed * 1_000_000L / total)));
    }

    /// <summary>
    /// Returns row-major tile indices to examine. Recovery takes all tiles; with no dirty list
    /// every tile is compared with the baseline and only differing ones are kept; with a dirty list
    /// each rectangle maps to the tiles it touches, duplicates are removed and the result is
    /// sorted. An empty dirty list selects nothing.
    /// </summary>
    private IReadOnlyList<int> SelectTiles(ReadOnlySpan<byte> surface, int stride, int width, int height, byte[] baseline, IReadOnlyList<VideoDamageRectangle>? dirty, bool recovery)
    {
        var tilesWide = Jrs5Packet.DivideRoundUp(width, _tileSize);
        var tilesHigh = Jrs5Packet.DivideRoundUp(height, _tileSize);
        var totalTiles = (long)tilesWide * tilesHigh;
        // Checked first, so even a full recovery fits within one packet's update limit.
        if (totalTiles > Jrs5Packet.MaxUpdates) throw new InvalidDataException("Surface needs more tiles than the bounded JRS5 update limit.");
        if (recovery) return [.. Enumerable.Range(0, checked((int)totalTiles))];
        if (dirty is null)
        {
            var selected = new List<int>();
            for (var tile = 0; tile < totalTiles; tile++)
            {
                var x = (tile % tilesWide) * _tileSize;
                var y = (tile / tilesWide) * _tileSize;
                if (!TileEquals(surface, stride, baseline, width, x, y, Math.Min(_tileSize, width - x), Math.Min(_tileSize, height - y)))
                    selected.Add(tile);
            }
            return selected;
        }
        if (dirty.Count > Jrs5Packet.MaxUpdates) throw new InvalidDataException("Too many dirty rectangles.");
        var unique = new HashSet<int>();
        foreach (var rectangle in dirty)
        {
            if (!Jrs5Packet.IsRectangleValid(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, width, height))
                throw new InvalidDataException("Dirty rectangle is outside the JRS5 surface.");
            // A rectangle covers tiles from its first to its last pixel: X 100 and width 60 with
            // 128-pixel tiles covers pixels 100 to 159, tile columns 0 and 1.
            var first = rectangle.X / _tileSize;
            var last = (rectangle.X + rectangle.Width - 1) / _tileSize;
            for (var y = rectangle.Y / _tileSize; y <= (rectangle.Y + rectangle.Height - 1) / _tileSize; y++)
                for (var x = first; x <= last; x++)
                    if (unique.Add(y * tilesWide + x) && unique.Count > Jrs5Packet.MaxUpdates)
                        throw new InvalidDataException("Dirty rectangles expand beyond the JRS5 update limit.");
        }
        var result = unique.ToArray();
        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// Encodes a tile as runs against the baseline, walking pixels in row-major order within the
    /// tile. Unchanged pixels form skip runs, three or more equal changed pixels form a repeated
    /// run, and anything else goes into a literal run that stops before an unchanged pixel or a
    /// repeat of three. Runs stop at 65,535 pixels so the count fits its header.
    /// </summary>
    private static byte[] EncodeTile(ReadOnlySpan<byte> surface, int stride, byte[] baseline, int surfaceWidth, int x, int y, int width, int height)
    {
        // The starting capacity guesses two bytes per pixel, capped at the payload limit; the
        // writer grows as needed.
        var writer = new ArrayBufferWriter<byte>(Math.Min(width * height * 2, Jrs5Packet.MaxUpdatePayloadBytes));
        var total = checked(width * height);
        var pixel = 0;
        while (pixel < total)
        {
            if (PixelsEqual(surface, stride, baseline, surfaceWidth, x, y, width, pixel))
            {
                var count = 1;
                while (pixel + count < total && count < 65_535 && PixelsEqual(surface, stride, baseline, surfaceWidth, x, y, width, pixel + count)) count++;
                WriteRunHeader(writer, SkipRun, count);
                pixel += count;
                continue;
            }
            var repeated = CountRepeatedChanged(surface, stride, baseline, surfaceWidth, x, y, width, pixel, total);
            if (repeated >= 3)
            {
                WriteRunHeader(writer, RepeatedRun, repeated);
                WritePixel(writer, surface, stride, x, y, width, pixel);
                pixel += repeated;
                continue;
            }
            var literalStart = pixel++;
            while (pixel < total && pixel - literalStart < 65_535 && !PixelsEqual(surface, stride, baseline, surfaceWidth, x, y, width, pixel) &&
                   CountRepeatedChanged(surface, stride, baseline, surfaceWidth, x, y, width, pixel, total) < 3) pixel++;
            WriteRunHeader(writer, LiteralRun, pixel - literalStart);
            for (var literal = literalStart; literal < pixel; literal++) WritePixel(writer, surface, stride, x, y, width, literal);
            // The size limit is checked after each literal run, the only run kind that grows by
            // four bytes per pixel.
            if (writer.WrittenCount > Jrs5Packet.MaxUpdatePayloadBytes) throw new InvalidDataException("JRS5 tile payload exceeds the bounded limit.");
        }
        return writer.WrittenSpan.ToArray();
    }

    private static byte[] EncodeTileAgainstZero(ReadOnlySpan<byte> surface, int stride, int x, int y, int width, int height)
    {
        // The second recovery-candidate encoding treats every current pixel as
        // changed against a zero reference. SkipRun therefore means "this exact
        // pixel is zero" and the decoder's existing zeroed tile remains correct.
        var writer = new ArrayBufferWriter<byte>(Math.Min(width * height * 2, Jrs5Packet.MaxUpdatePayloadBytes));
        var total = checked(width * height);
        var pixel = 0;
        while (pixel < total)
        {
            // A pixel counts as zero only when all four bytes, alpha included, are zero, since
            // they are read as one 32-bit value.
            if (CurrentPixelIsZero(surface, stride, x, y, width, pixel))
            {
                var count = 1;
                while (pixel + count < total && count < 65_535 &&
                       CurrentPixelIsZero(surface, stride, x, y, width, pixel + count))
                    count++;
                WriteRunHeader(writer, SkipRun, count);
                pixel += count;
                continue;
            }
            var repeated = CountRepeatedCurrentPixels(surface, stride, x, y, width, pixel, total);
            if (repeated >= 3)
            {
                WriteRunHeader(writer, RepeatedRun, repeated);
                WritePixel(writer, surface, stride, x, y, width, pixel);
                pixel += repeated;
                continue;
            }
            var literalStart = pixel++;
            while (pixel < total && pixel - literalStart < 65_535 &&
                   !CurrentPixelIsZero(surface, stride, x, y, width, pixel) &&
                   CountRepeatedCurrentPixels(surface, stride, x, y, width, pixel, total) < 3)
                pixel++;
            WriteRunHeader(writer, LiteralRun, pixel - literalStart);
            for (var literal = literalStart; literal < pixel; literal++)
                WritePixel(writer, surface, stride, x, y, width, literal);
            if (writer.WrittenCount > Jrs5Packet.MaxUpdatePayloadBytes)
                throw new InvalidDataException("JRS5 tile payload exceeds the bounded limit.");
        }
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reports whether every pixel of the tile equals its top-left pixel, stopping at the first
    /// mismatch, and on success returns a copy of that pixel's four bytes.
    /// </summary>
    private static bool TryGetSolidTile(ReadOnlySpan<byte> surface, int stride, int x, int y, int width, int height, out byte[] pixel)
    {
        var first = surface.Slice(checked(y * stride + x * 4), sizeof(uint));
        for (var row = 0; row < height; row++)
        {
            var offset = checked((y + row) * stride + x * 4);
            for (int column = 0; column < width; column++)
            {
                if (!surface.Slice(offset + column * sizeof(uint), sizeof(uint)).SequenceEqual(first))
                {
                    pixel = null!;
                    return false;
                }
            }
        }
        pixel = first.ToArray();
        return true;
    }

    /// <summary>
    /// Compresses the runs with zlib behind a 4-byte big-endian length of the uncompressed runs;
    /// inputs under 64 bytes are not tried. The output, prefix included, is kept only when at least
    /// 16 bytes smaller: for 200 bytes of runs an output of 183 is kept and 184 is not.
    /// </summary>
    private static byte[]? TryDeflate(byte[] runs)
    {
        if (runs.Length < 64) return null;
        using var output = new MemoryStream(Math.Min(runs.Length, 64 * 1024));
        // Position 4 reserves room for the length prefix, which overwrites the first four bytes
        // after compression.
        output.Position = sizeof(int);
        // The zlib stream is disposed before the length is read so its final block reaches output;
        // leaveOpen keeps output usable afterwards.
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest, leaveOpen: true))
            zlib.Write(runs);
        if (output.Length + MinimumDeflateSavingsBytes >= runs.Length) return null;
        var payload = output.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(payload, runs.Length);
        return payload;
    }

    /// <summary>
    /// Counts pixels from start on that are changed against the baseline and equal to the pixel at
    /// start, start itself included, stopping at the tile end or 65,535.
    /// </summary>
    private static int CountRepeatedChanged(ReadOnlySpan<byte> surface, int stride, byte[] baseline, int surfaceWidth, int x, int y, int tileWidth, int start, int pixelCount)
    {
        var end = Math.Min(pixelCount, start + 65_535);
        var count = 1;
        while (start + count < end && !PixelsEqual(surface, stride, baseline, surfaceWidth, x, y, tileWidth, start + count) && CurrentPixelsEqual(surface, stride, x, y, tileWidth, start, start + count)) count++;
        return count;
    }

    /// <summary>
    /// Same count for the zero-reference encoding: following pixels must be non-zero and equal to
    /// the pixel at start.
    /// </summary>
    private static int CountRepeatedCurrentPixels(ReadOnlySpan<byte> surface, int stride, int x, int y, int tileWidth, int start, int pixelCount)
    {
        var end = Math.Min(pixelCount, start + 65_535);
        var count = 1;
        while (start + count < end && !CurrentPixelIsZero(surface, stride, x, y, tileWidth, start + count) &&
               CurrentPixelsEqual(surface, stride, x, y, tileWidth, start, start + count)) count++;
        return count;
    }

    private static bool CurrentPixelIsZero(
        ReadOnlySpan<byte> surface, int stride, int x, int y, int tileWidth, int pixel)
    {
        var offset = checked((y + pixel / tileWidth) * stride + (x + pixel % tileWidth) * 4);
        return BinaryPrimitives.ReadUInt32LittleEndian(surface[offset..]) == 0;
    }

    /// <summary>
    /// Compares one pixel per block, the block centre clamped to the last row and column, between
    /// the strided surface and a packed baseline; with 16-pixel blocks, column 3 samples x 56 and
    /// the last block row of a 1080-row frame, row 67, samples y 1079.
    /// </summary>
    private static int CountChangedMotionSamples(
        ReadOnlySpan<byte> surface,
        int stride,
        int width,
        int height,
        byte[] baseline,
        int blockSize)
    {
        var blocksWide = Jrs5Packet.DivideRoundUp(width, blockSize);
        var blocksHigh = Jrs5Packet.DivideRoundUp(height, blockSize);
        var changed = 0;
        for (var row = 0; row < blocksHigh; row++)
        {
            var y = Math.Min(height - 1, row * blockSize + blockSize / 2);
            for (var column = 0; column < blocksWide; column++)
            {
                var x = Math.Min(width - 1, column * blockSize + blockSize / 2);
                var sourceOffset = checked(y * stride + x * 4);
                var referenceOffset = checked((y * width + x) * 4);
                if (!surface.Slice(sourceOffset, sizeof(uint))
                        .SequenceEqual(baseline.AsSpan(referenceOffset, sizeof(uint))))
                    changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// The checked cast throws on counts above 65,535, which callers avoid by capping their runs.
    /// </summary>
    private static void WriteRunHeader(ArrayBufferWriter<byte> writer, byte kind, int count)
    {
        var destination = writer.GetSpan(RunHeaderBytes);
        destination[0] = kind;
        BinaryPrimitives.WriteUInt16BigEndian(destination[1..], checked((ushort)count));
        writer.Advance(RunHeaderBytes);
    }
    /// <summary>
    /// Copies the pixel's four bytes as stored, so payload pixels keep BGRA order.
    /// </summary>
    private static void WritePixel(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> surface, int stride, int x, int y, int tileWidth, int pixel)
    {
        var offset = checked((y + pixel / tileWidth) * stride + (x + pixel % tileWidth) * 4);
        surface.Slice(offset, 4).CopyTo(writer.GetSpan(4));
        writer.Advance(4);
    }

    /// <summary>
    /// The surface is addressed with its stride and the baseline as packed rows of surfaceWidth
    /// pixels; pixel is a row-major index within the tile, so with tileWidth 128 index 130 is row
    /// 1, column 2.
    /// </summary>
    private static bool PixelsEqual(ReadOnlySpan<byte> surface, int stride, byte[] baseline, int surfaceWidth, int x, int y, int tileWidth, int pixel)
    {
        var sy = y + pixel / tileWidth;
        var sx = x + pixel % tileWidth;
        var source = checked(sy * stride + sx * 4);
        var target = checked((sy * surfaceWidth + sx) * 4);
        return surface.Slice(source, 4).SequenceEqual(baseline.AsSpan(target, 4));
    }

    private static bool CurrentPixelsEqual(ReadOnlySpan<byte> surface, int stride, int x, int y, int tileWidth, int first, int second)
    {
        var firstOffset = checked((y + first / tileWidth) * stride + (x + first % tileWidth) * 4);
        var secondOffset = checked((y + second / tileWidth) * stride + (x + second % tileWidth) * 4);
        return surface.Slice(firstOffset, 4).SequenceEqual(surface.Slice(secondOffset, 4));
    }

    /// <summary>
    /// The buffer must reach the last byte of the last row but need not include padding after it:
    /// 2x2 with stride 16 needs 16 + 8 = 24 bytes.
    /// </summary>
    private static void ValidateSurface(ReadOnlySpan<byte> surface, int width, int height, int stride, long timestamp)
    {
        if (width is <= 0 or > Jrs5Packet.MaxDimension || height is <= 0 or > Jrs5Packet.MaxDimension || (long)width * height > Jrs5Packet.MaxPixels || stride < checked(width * 4) || timestamp < 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid JRS5 surface dimensions, stride, or timestamp.");
        if (checked((long)(height - 1) * stride + (long)width * 4) > surface.Length)
            throw new ArgumentException("BGRA surface is shorter than its dimensions and stride.", nameof(surface));
    }

    /// <summary>
    /// Each update adds its header plus its payload; overflow and packets above MaxPacketBytes both
    /// surface as InvalidDataException.
    /// </summary>
    private static int AddToWireBudget(int currentBytes, int payloadBytes)
    {
        int result;
        try { result = checked(currentBytes + Jrs5Packet.UpdateHeaderLength + payloadBytes); }
        catch (OverflowException exception) { throw new InvalidDataException("JRS5 wire length overflowed.", exception); }
        if (result > Jrs5Packet.MaxPacketBytes) throw new InvalidDataException("JRS5 frame exceeds the bounded packet limit.");
        return result;
    }

    /// <summary>
    /// Reallocates both buffers whenever either has the wrong length. New arrays are uninitialised;
    /// reallocation only occurs for recovery frames, where _working is cleared before use and then
    /// becomes _reference.
    /// </summary>
    private void EnsureBuffers(int bytes)
    {
        if (_reference?.Length != bytes || _working?.Length != bytes)
        {
            _reference = GC.AllocateUninitializedArray<byte>(bytes);
            _working = GC.AllocateUninitializedArray<byte>(bytes);
        }
    }

    /// <summary>
    /// Both the destination and the source rectangle must lie inside the surface.
    /// </summary>
    private static void ValidateCopy(VideoCopyRectangle copy, int width, int height)
    {
        if (!Jrs5Packet.IsRectangleValid(copy.X, copy.Y, copy.Width, copy.Height, width, height) ||
            !Jrs5Packet.IsRectangleValid(copy.SourceX, copy.SourceY, copy.Width, copy.Height, width, height))
            throw new InvalidDataException("CopyRect is outside the JRS5 surface.");
    }

    /// <summary>
    /// Checks row by row that the source area of the packed previous picture equals the destination
    /// area of the new strided frame.
    /// </summary>
    private static bool SourceMatchesDestination(byte[] reference, ReadOnlySpan<byte> surface, int stride, int surfaceWidth, VideoCopyRectangle copy)
    {
        var rowBytes = checked(copy.Width * 4);
        for (var row = 0; row < copy.Height; row++)
        {
            var source = checked(((copy.SourceY + row) * surfaceWidth + copy.SourceX) * 4);
            var target = checked((copy.Y + row) * stride + copy.X * 4);
            if (!reference.AsSpan(source, rowBytes).SequenceEqual(surface.Slice(target, rowBytes))) return false;
        }
        return true;
    }

    /// <summary>
    /// Moves a rectangle within a packed picture. When the destination lies below the source, rows
    /// are copied bottom-up so overlapping source rows are read before being overwritten: copying Y
    /// 10 from SourceY 5 top-down would write picture row 10 before reading it as the source for
    /// row 15.
    /// </summary>
    internal static void ApplyCopy(byte[] surface, int width, VideoCopyRectangle copy)
    {
        var rowBytes = checked(copy.Width * 4);
        if (copy.Y > copy.SourceY)
        {
            for (var row = copy.Height - 1; row >= 0; row--)
                Buffer.BlockCopy(surface, checked(((copy.SourceY + row) * width + copy.SourceX) * 4), surface, checked(((copy.Y + row) * width + copy.X) * 4), rowBytes);
            return;
        }
        for (var row = 0; row < copy.Height; row++)
            Buffer.BlockCopy(surface, checked(((copy.SourceY + row) * width + copy.SourceX) * 4), surface, checked(((copy.Y + row) * width + copy.X) * 4), rowBytes);
    }

    /// <summary>
    /// Compares a tile row by row between the strided surface and a packed picture of surfaceWidth
    /// pixels per row.
    /// </summary>
    private static bool TileEquals(ReadOnlySpan<byte> source, int stride, byte[] target, int surfaceWidth, int x, int y, int width, int height)
    {
        var rowBytes = checked(width * 4);
        for (var row = 0; row < height; row++)
            if (!source.Slice(checked((y + row) * stride + x * 4), rowBytes).SequenceEqual(target.AsSpan(checked(((y + row) * surfaceWidth + x) * 4), rowBytes))) return false;
        return true;
    }

    /// <summary>
    /// Copies a tile from the strided surface into the packed picture, the same layout that
    /// TileEquals compares.
    /// </summary>
    private static void CopyTileFromSurface(ReadOnlySpan<byte> source, int stride, byte[] target, int surfaceWidth, int x, int y, int width, int height)
    {
        var rowBytes = checked(width * 4);
        for (var row = 0; row < height; row++)
            source.Slice(checked((y + row) * stride + x * 4), rowBytes).CopyTo(target.AsSpan(checked(((y + row) * surfaceWidth + x) * 4), rowBytes));
    }

    /// <summary>
    /// Whole-surface forms of the tile helpers, treating the frame as a single tile at the origin.
    /// </summary>
    private static bool SurfaceEquals(ReadOnlySpan<byte> source, int stride, byte[] target, int width, int height) => TileEquals(source, stride, target, width, 0, 0, width, height);

    private static void CopySurface(ReadOnlySpan<byte> source, int stride, byte[] target, int width, int height) => CopyTileFromSurface(source, stride, target, width, 0, 0, width, height);
}
