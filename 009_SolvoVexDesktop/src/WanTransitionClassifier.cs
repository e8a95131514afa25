/*
 * Samples each desktop frame on a fixed 32 by 18 pixel grid while a transition is active and tells
 * the sender how to treat it: hold it back, send a motion preview, or send a sharp UI or photo
 * frame once the picture settles. Observe keeps the previous grid, when the candidate started, its
 * frame count and whether every frame so far looked UI-like. CaptureSamples, CountChangedSamples
 * and IsUiLike feed that state. Observe is called once per frame, and a call with transitionActive
 * false clears the candidate through Reset, so the next active frame starts a new one.
 */
using System.Drawing.Imaging;

namespace SolvoVex.Desktop;

/// <summary>
/// Cumulative decision counters plus the live candidate state; Reset never clears the counters, so
/// they span every transition.
/// </summary>
internal readonly record struct WanTransitionSnapshot(
    long HeldFrames,
    long PreviewFrames,
    long SharpUiFrames,
    long SharpPhotoFrames,
    long CandidateStarts,
    bool CandidateActive,
    bool CandidateUiLike);

/// <summary>
/// Per-frame state machine; fields are read and written without locking, so one caller must drive
/// Observe, Reset and Snapshot.
/// </summary>
internal sealed class WanTransitionClassifier
{
    private const int SampleColumns = 32;
    private const int SampleRows = 18;
    /// <summary>
    /// 2% of the grid in parts per million: of 576 samples, 11 changed gives 19,097 and counts as
    /// stable, while 12 gives 20,833 and does not.
    /// </summary>
    private const int StablePartsPerMillion = 20_000;
    /// <summary>
    /// A UI-like candidate is forced sharp only after both this many frames and UiHoldDuration have
    /// passed, whichever comes later.
    /// </summary>
    private const int UiHoldFrames = 5;
    private static readonly TimeSpan UiHoldDuration = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PreviewInterval = TimeSpan.FromMilliseconds(100);

    private uint[]? _previousSamples;
    private DateTimeOffset _candidateStarted;
    private DateTimeOffset _lastPreview;
    private int _candidateFrames;
    private bool _candidateUiLike;
    private long _heldFrames;
    private long _previewFrames;
    private long _sharpUiFrames;
    private long _sharpPhotoFrames;
    private long _candidateStarts;

    public bool HasCandidate => _previousSamples is not null;

    public bool CandidateUiLike => _candidateUiLike;

    public WanTransitionSnapshot Snapshot => new(
        _heldFrames,
        _previewFrames,
        _sharpUiFrames,
        _sharpPhotoFrames,
        _candidateStarts,
        HasCandidate,
        _candidateUiLike);

    public WanFrameDecision Observe(
        System.Drawing.Bitmap bitmap,
        bool transitionActive,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (!transitionActive)
        {
            Reset();
            return WanFrameDecision.Normal;
        }

        var samples = CaptureSamples(bitmap);
        var uiLike = IsUiLike(samples);
        // The first frame of a candidate has nothing to compare against, so it only starts the
        // candidate: UI-like frames are held and photo-like ones go out as an immediate preview.
        if (_previousSamples is null)
        {
            _previousSamples = samples;
            _candidateStarted = now;
            _candidateFrames = 1;
            _candidateUiLike = uiLike;
            _candidateStarts++;
            if (uiLike)
            {
                _heldFrames++;
                return WanFrameDecision.Hold;
            }

            _lastPreview = now;
            _previewFrames++;
            return WanFrameDecision.MotionPreview;
        }

        var changed = CountChangedSamples(_previousSamples, samples);
        // changed is at most samples.Length, so the result stays within 0..1,000,000 and the
        // checked cast cannot overflow.
        var changedPartsPerMillion = checked(
            (int)((long)changed * 1_000_000L / samples.Length));
        _previousSamples = samples;
        _candidateFrames++;
        // The flag only ever falls: one non-UI frame makes the rest of this candidate photo-like.
        _candidateUiLike &= uiLike;

        // The picture has settled, so the candidate ends and the last frame is sent sharp in the
        // form chosen by the flag.
        if (changedPartsPerMillion <= StablePartsPerMillion)
        {
            var uiLikeCandidate = _candidateUiLike;
            Reset();
            if (uiLikeCandidate)
            {
                _sharpUiFrames++;
                return WanFrameDecision.SharpUi;
            }

            _sharpPhotoFrames++;
            return WanFrameDecision.SharpPhoto;
        }

        // Example: UI-like frames at 0, 60, 120, 180 and 240 ms reach five frames but not 250 ms,
        // so the fifth is still held; one at 260 ms is sent sharp even if it is still changing.
        var uiHoldElapsed = _candidateFrames >= UiHoldFrames &&
            now - _candidateStarted >= UiHoldDuration;
        if (_candidateUiLike && uiHoldElapsed)
        {
            Reset();
            _sharpUiFrames++;
            return WanFrameDecision.SharpUi;
        }

        if (_candidateUiLike)
        {
            _heldFrames++;
            return WanFrameDecision.Hold;
        }

        // Photo-like motion is rate-limited to one preview per 100 ms; frames in between are held.
        // default means no preview has been sent in this candidate yet.
        if (_lastPreview != default &&
            now - _lastPreview < PreviewInterval)
        {
            _heldFrames++;
            return WanFrameDecision.Hold;
        }

        _lastPreview = now;
        _previewFrames++;
        return WanFrameDecision.MotionPreview;
    }

    /// <summary>
    /// Clears only the candidate state; the decision counters keep accumulating.
    /// </summary>
    public void Reset()
    {
        _previousSamples = null;
        _candidateStarted = default;
        _lastPreview = default;
        _candidateFrames = 0;
        _candidateUiLike = false;
    }

    private static uint[] CaptureSamples(System.Drawing.Bitmap bitmap)
    {
        // Only 32-bit ARGB surfaces are read, since the sampler reads four bytes per pixel and
        // takes channels by byte offset.
        if (bitmap.PixelFormat != PixelFormat.Format32bppArgb ||
            bitmap.Width <= 0 ||
            bitmap.Height <= 0)
        {
            throw new InvalidDataException(
                "WAN sampling requires a 32-bit BGRA desktop surface.");
        }

        var samples = new uint[SampleColumns * SampleRows];
        var data = bitmap.LockBits(
            new System.Drawing.Rectangle(
                System.Drawing.Point.Empty,
                bitmap.Size),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            unsafe
            {
                var first = (byte*)data.Scan0;
                var index = 0;
                for (var row = 0; row < SampleRows; row++)
                {
                    // Each sample sits at the centre of its grid cell: for a height of 1080, row 0
                    // reads y 30 and row 17 reads y 1050. Math.Min keeps tiny images in range.
                    var y = Math.Min(
                        bitmap.Height - 1,
                        (row * 2 + 1) * bitmap.Height / (SampleRows * 2));
                    var rowPointer = first + y * data.Stride;
                    for (var column = 0; column < SampleColumns; column++)
                    {
                        var x = Math.Min(
                            bitmap.Width - 1,
                            (column * 2 + 1) * bitmap.Width /
                            (SampleColumns * 2));
                        var pixel = rowPointer + x * 4;
                        // In memory a 32-bit ARGB pixel is stored blue, green, red, alpha, so this
                        // packs blue in the low byte, green, then red, and drops alpha.
                        samples[index++] =
                            pixel[0] |
                            ((uint)pixel[1] << 8) |
                            ((uint)pixel[2] << 16);
                    }
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return samples;
    }

    private static int CountChangedSamples(
        ReadOnlySpan<uint> previous,
        ReadOnlySpan<uint> current)
    {
        var changed = 0;
        for (var i = 0; i < previous.Length; i++)
        {
            var before = previous[i];
            var after = current[i];
            var delta =
                Math.Abs((int)((before >> 0) & 0xff) -
                    (int)((after >> 0) & 0xff)) +
                Math.Abs((int)((before >> 8) & 0xff) -
                    (int)((after >> 8) & 0xff)) +
                Math.Abs((int)((before >> 16) & 0xff) -
                    (int)((after >> 16) & 0xff));
            // A sample counts as changed when its three channel differences sum to 48 or more,
            // such as 16 on each channel.
            if (delta >= 48) changed++;
        }

        return changed;
    }

    private static bool IsUiLike(ReadOnlySpan<uint> samples)
    {
        var colors = new Dictionary<int, int>();
        foreach (var sample in samples)
        {
            // Each channel is cut to 4 bits, giving 4,096 colour buckets, so near-identical shades
            // fall together.
            var red = (int)((sample >> 16) & 0xff) >> 4;
            var green = (int)((sample >> 8) & 0xff) >> 4;
            var blue = (int)((sample >> 0) & 0xff) >> 4;
            var quantized = (red << 8) | (green << 4) | blue;
            colors[quantized] = colors.GetValueOrDefault(quantized) + 1;
        }

        var dominant = colors.Values
            .OrderByDescending(value => value)
            .Take(16)
            .Sum();
        // UI-like means flat colour: with 576 samples, the 16 most common buckets cover at least
        // 260 samples, or at most 161 distinct buckets appear.
        return dominant * 100 >= samples.Length * 45 ||
            colors.Count * 100 <= samples.Length * 28;
    }
}
