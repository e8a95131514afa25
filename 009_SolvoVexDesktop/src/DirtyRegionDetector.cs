/*
 * Finds which fixed-size tiles of a 32-bit frame differ from the last committed copy of the
 * screen, and returns them as merged rectangles. Analyze compares the locked bitmap against the
 * accepted plane, copies the whole frame into a scratch candidate plane, and returns a
 * DirtyRegionAnalysis stamped with a version number. Calling Commit on that analysis swaps the
 * candidate into the accepted plane, but only while its version is still the latest. A later
 * Analyze or Reset advances the version, so an older analysis can no longer commit.
 */
using System.Drawing.Imaging;

namespace SolvoVex.Desktop;

/// <summary>
/// Stateful shadow-frame analysis for the JRS4 remote-desktop transport.
/// Processes raw Bitmap storage in cache-local row spans.
/// </summary>
internal sealed class DirtyRegionDetector
{
    private readonly int _tileSize;
    /// <summary>
    /// Packed rows of the last committed frame, width*4 bytes per row with no padding; null until
    /// the first commit and after Reset.
    /// </summary>
    private byte[]? _acceptedPixels;
    /// <summary>
    /// Scratch copy of the latest analyzed frame; after a Commit it holds the previously accepted
    /// plane, so the two buffers alternate without reallocating while the size stays the same.
    /// </summary>
    private byte[]? _candidatePixels;
    private int _width;
    private int _height;
    /// <summary>
    /// Advanced by each Analyze and Reset; it identifies which analysis may still commit.
    /// </summary>
    private long _analysisVersion;

    public DirtyRegionDetector(int tileSize) => _tileSize = tileSize;

    /// <summary>Bytes retained for the accepted and pending complete-frame shadow planes.</summary>
    public long RetainedBytes => (_acceptedPixels?.Length ?? 0L) + (_candidatePixels?.Length ?? 0L);

    /// <summary>
    /// Each tile is compared line by line and the comparison stops at the first differing line; the
    /// accepted plane stays untouched until Commit.
    /// </summary>
    public unsafe DirtyRegionAnalysis Analyze(Bitmap bitmap, bool forceAll = false)
    {
        // Keep raw compare and raw commit in the same canonical orientation to avoid a second full-frame copy.
        if (bitmap.Width <= 0 || bitmap.Width > 16_384 || bitmap.Height <= 0 || bitmap.Height > 16_384 ||
            (long)bitmap.Width * bitmap.Height > 67_108_864L)
            throw new InvalidDataException("Der Shadow-Framebuffer überschreitet die JRS4-Grenzen.");
        // Ceiling division, e.g. width 1920 with tile 64 gives 30 columns, and height 1080 gives
        // 17 rows whose last row is 56 pixels tall.
        int columns = (bitmap.Width + _tileSize - 1) / _tileSize;
        int rows = (bitmap.Height + _tileSize - 1) / _tileSize;
        checked
        {
            // The limits above keep width*height at or below 67,108,864, so the byte count fits in
            // an int; the checked block throws if it ever would not.
            int stride = bitmap.Width * 4;
            int pixelLength = stride * bitmap.Height;
            // With no accepted plane or a size change, every tile counts as changed, so the loop
            // below never reads a null accepted plane.
            bool rootMatches = _acceptedPixels is not null && bitmap.Width == _width && bitmap.Height == _height;
            byte[]? accepted = _acceptedPixels;
            _candidatePixels ??= GC.AllocateUninitializedArray<byte>(pixelLength);
            // Uninitialized storage is enough because the copy loop overwrites every byte before
            // it is read.
            if (_candidatePixels.Length != pixelLength) _candidatePixels = GC.AllocateUninitializedArray<byte>(pixelLength);
            byte[] candidate = _candidatePixels;
            var changed = new bool[columns * rows];
            // Locking as Format32bppPArgb makes the raw bytes comparable with the stored planes;
            // data.Stride may include padding, which is why it is used instead of the packed
            // stride.
            var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                byte* scan0 = (byte*)data.Scan0;
                for (int row = 0; row < rows; row++)
                    for (int column = 0; column < columns; column++)
                    {
                        int x = column * _tileSize;
                        int y = row * _tileSize;
                        int tileWidth = Math.Min(_tileSize, bitmap.Width - x);
                        int tileHeight = Math.Min(_tileSize, bitmap.Height - y);
                        bool isChanged = forceAll || !rootMatches;
                        for (int line = 0; !isChanged && line < tileHeight; line++)
                        {
                            byte* source = scan0 + (y + line) * data.Stride + x * 4;
                            var sourceSpan = new ReadOnlySpan<byte>(source, tileWidth * 4);
                            var acceptedSpan = accepted.AsSpan((y + line) * stride + x * 4, tileWidth * 4);
                            isChanged = !sourceSpan.SequenceEqual(acceptedSpan);
                        }
                        changed[row * columns + column] = isChanged;
                    }
                // Commit to scratch storage only. The live remote state changes only through an explicit Commit.
                for (int line = 0; line < bitmap.Height; line++)
                    new ReadOnlySpan<byte>((byte*)data.Scan0 + line * data.Stride, stride)
                        .CopyTo(candidate.AsSpan(line * stride, stride));
            }
            finally { bitmap.UnlockBits(data); }
            // Pre-increment: this analysis receives the new version and every earlier one becomes
            // stale.
            long version = ++_analysisVersion;
            return new(this, version, bitmap.Width, bitmap.Height, MergeTiles(changed, columns, rows, bitmap.Size));
        }
    }

    /// <summary>
    /// Makes the current bitmap the accepted baseline in one step, ignoring the reported
    /// rectangles.
    /// </summary>
    public void Synchronize(Bitmap bitmap) => Analyze(bitmap, forceAll: true).Commit();

    /// <summary>
    /// The next Analyze then reports every tile, and the version bump invalidates analyses that are
    /// still outstanding.
    /// </summary>
    public void Reset()
    {
        _acceptedPixels = null;
        _candidatePixels = null;
        _width = _height = 0;
        _analysisVersion++;
    }

    internal void Commit(long version, int width, int height)
    {
        // Rejects an analysis superseded by a later Analyze or Reset.
        if (version != _analysisVersion || _candidatePixels is null)
            throw new InvalidOperationException("Ein veralteter Shadow-Zustand darf nicht bestätigt werden.");
        // Consume the last scratch analysis.
        (_candidatePixels, _acceptedPixels) = (_acceptedPixels, _candidatePixels);
        _width = width;
        _height = height;
    }

    /// <summary>
    /// Turns each row's runs of changed tiles into rectangles clipped to the frame, e.g. tile 64
    /// with columns 1 and 2 changed gives X 64, width 128.
    /// </summary>
    private IReadOnlyList<Rectangle> MergeTiles(bool[] changed, int columns, int rows, Size size)
    {
        var result = new List<Rectangle>();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns;)
            {
                while (column < columns && !changed[row * columns + column]) column++;
                if (column == columns) break;
                int start = column;
                while (column < columns && changed[row * columns + column]) column++;
                var rectangle = Rectangle.FromLTRB(start * _tileSize, row * _tileSize,
                    Math.Min(column * _tileSize, size.Width), Math.Min((row + 1) * _tileSize, size.Height));
                // Coalesce aligned vertical runs to reduce the number of independently compressed regions.
                if (result.Count > 0)
                {
                    var last = result[^1];
                    // Only the most recently added rectangle is considered, and it must lie
                    // directly above with the same left edge and width.
                    if (last.X == rectangle.X && last.Width == rectangle.Width && last.Bottom == rectangle.Top)
                    {
                        result[^1] = Rectangle.FromLTRB(last.Left, last.Top, last.Right, rectangle.Bottom);
                        continue;
                    }
                }
                result.Add(rectangle);
            }
        }
        return result;
    }
}

/// <summary>
/// Result of one Analyze call: the merged rectangles plus the version and size needed to commit
/// them.
/// </summary>
internal sealed class DirtyRegionAnalysis
{
    private readonly DirtyRegionDetector _owner;
    private readonly long _version;
    private readonly int _width;
    private readonly int _height;
    private int _committed;

    public DirtyRegionAnalysis(DirtyRegionDetector owner, long version, int width, int height,
        IReadOnlyList<Rectangle> changes)
    {
        _owner = owner;
        _version = version;
        _width = width;
        _height = height;
        Changes = changes;
    }

    public IReadOnlyList<Rectangle> Changes { get; }

    /// <summary>
    /// Promotes the scratch analysis to the accepted shadow. Call only after every dirty region has transferred.
    /// </summary>
    public void Commit()
    {
        // The flag is set before the owner checks the version, so a call rejected as stale still
        // uses up the single allowed attempt.
        if (Interlocked.Exchange(ref _committed, 1) != 0)
            throw new InvalidOperationException("Der Shadow-Zustand wurde bereits bestätigt.");
        _owner.Commit(_version, _width, _height);
    }
}
