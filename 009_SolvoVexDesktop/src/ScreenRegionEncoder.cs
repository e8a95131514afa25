/*
 * Encodes a rectangle of a bitmap as PNG or JPEG into a size-capped in-memory stream and returns
 * the bytes as a ScreenRegion. When the rectangle is not the whole frame, Encode first copies it
 * into an exact-size scratch bitmap taken from a least-recently-used cache limited by count and
 * total pixels. Save then writes through BoundedPooledStream, which raises a flag and throws when
 * a write would pass its maximum. A PNG that hits the limit is retried as JPEG, and any other
 * limit hit becomes an InvalidDataException. The stream, surface cache and encoder parameter sets
 * are instance state reused by every call, so calls on one instance must not overlap.
 */
using System.Buffers;
using System.Drawing.Imaging;
using SolvoVex.Contracts;
using SysPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace SolvoVex.Desktop;

/// <summary>
/// Reusable, thread-confined PNG/JPEG encoder for dirty-region payloads.
/// The retained backing stream is hard-capped; a requested limit records overflow without exposing its bytes.
/// </summary>
internal sealed class ScreenRegionEncoder : IDisposable
{
    /// <summary>
    /// At most 6 cached surfaces, together no larger than 16,777,216 pixels.
    /// </summary>
    private const int MaxCachedSurfaces = 6;
    private const long MaxCachedPixels = 16L * 1024 * 1024;
    /// <summary>
    /// The highest LastUse stamp marks the most recently used surface.
    /// </summary>
    private sealed class CachedSurface(Bitmap bitmap, long lastUse)
    {
        public Bitmap Bitmap { get; } = bitmap;
        public long LastUse { get; set; } = lastUse;
    }
    /// <summary>
    /// Keyed by exact size, so a surface is reused only for crops of identical dimensions.
    /// </summary>
    private readonly Dictionary<Size, CachedSurface> _surfaces = [];
    private long _useSequence;
    private long _cachedPixels;
    // The JRS4 response limit rejects rather than silently resizing oversized visual regions.
    private readonly BoundedPooledStream _stream = new(ScreenPacket.MaxRegionPayloadBytes);
    /// <summary>
    /// Single throws unless exactly one installed encoder is JPEG, so a missing encoder fails at
    /// construction time.
    /// </summary>
    private readonly ImageCodecInfo _jpegEncoder = ImageCodecInfo.GetImageEncoders()
        .Single(x => x.FormatID == ImageFormat.Jpeg.Guid);
    /// <summary>
    /// Parameter sets are built once and reused by every JPEG save.
    /// </summary>
    private readonly EncoderParameters _jpegFast = CreateJpegParameters(78L);
    private readonly EncoderParameters _jpegBalanced = CreateJpegParameters(88L);
    private readonly EncoderParameters _jpegAutomatic = CreateJpegParameters(92L);
    private readonly EncoderParameters _jpegSharp = CreateJpegParameters(92L);
    // Fixed visible-settle tiers allow overload to progress refinement monotonically.
    private readonly EncoderParameters _jpegWanSevere = CreateJpegParameters(72L);
    private readonly EncoderParameters _jpegWanConstrained = CreateJpegParameters(80L);
    private readonly EncoderParameters _jpegWanHealthy = CreateJpegParameters(86L);
    private readonly EncoderParameters _jpegWanSettle = CreateJpegParameters(96L);

    /// <summary>
    /// Encodes a dirty rectangle of a canonical 32 bpp shadow bitmap into provider-independent
    /// wire bytes for a tile, overlay, or exact-fit visual region. Encoders and
    /// bounded stream are reused under the single producer thread invariant; an oversized PNG then falls back to JPEG.
    /// </summary>
    public ScreenRegion Encode(Bitmap source, Rectangle rectangle,
        ScreenRegionCodec codec, ScreenQualityMode qualityMode, int? jpegQualityOverride = null)
    {
        // Requires a supported codec and a non-empty rectangle that lies entirely inside the
        // source.
        if (codec is not (ScreenRegionCodec.Png or ScreenRegionCodec.Jpeg) || rectangle.Width <= 0 ||
            rectangle.Height <= 0 || rectangle.X < 0 || rectangle.Y < 0 ||
            rectangle.Right > source.Width || rectangle.Bottom > source.Height)
            throw new InvalidDataException("Der zu codierende Bildschirmbereich ist ungültig.");
        if (jpegQualityOverride is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(jpegQualityOverride));

        // JPEG's 4:2:0 chroma path must operate inside one renderer image. Copy any nonzero crop into
        // reusable exact-size scratch so the subsampler starts at the region origin, not the monitor origin.
        Bitmap bitmap;
        // A full-frame rectangle is encoded straight from the source without copying.
        if (rectangle.X == 0 && rectangle.Y == 0 &&
            rectangle.Width == source.Width && rectangle.Height == source.Height)
        {
            bitmap = source;
        }
        else
        {
            CachedSurface surface = GetSurface(rectangle.Size);
            CopyPixels(source, rectangle, surface.Bitmap);
            bitmap = surface.Bitmap;
        }

        // Rewinds the stream and clears the limit flag while keeping its rented buffer.
        _stream.Reset();
        try
        {
            // The catch filters test the stream's flag rather than the exception type, so a limit
            // hit is recognized whatever exception the save surfaces; other failures propagate
            // unchanged.
            Save(bitmap, codec, qualityMode, jpegQualityOverride);
        }
        catch (Exception) when (_stream.LimitExceeded && codec == ScreenRegionCodec.Png)
        {
            // JPEG is deliberate graceful degradation for oversized visual PNG regions; unexpected write
            // failures remain errors. Exact-fit payloads obey the same graphics and transport limits.
            codec = ScreenRegionCodec.Jpeg;
            _stream.Reset();
            // A second limit hit after the JPEG fallback is reported as InvalidDataException.
            try { Save(bitmap, codec, qualityMode, jpegQualityOverride); }
            catch (Exception exception) when (_stream.LimitExceeded)
            { throw new InvalidDataException("Ein codierter Bildschirmbereich überschreitet das Transportlimit.", exception); }
        }
        catch (Exception exception) when (_stream.LimitExceeded)
        {
            throw new InvalidDataException("Ein codierter Bildschirmbereich überschreitet das Transportlimit.", exception);
        }
        // Also rejects output when the flag is set but no exception came out of the save, and
        // empty output.
        if (_stream.LimitExceeded || _stream.Length is <= 0 or > ScreenPacket.MaxRegionPayloadBytes)
            throw new InvalidDataException("Ein codierter Bildschirmbereich überschreitet das Transportlimit.");

        // The codec field reports what was actually written, which is JPEG after a fallback;
        // ToExactArray copies out of the pooled buffer.
        return new ScreenRegion(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height,
            codec, _stream.ToExactArray());
    }

    private void Save(Bitmap bitmap, ScreenRegionCodec codec, ScreenQualityMode qualityMode,
        int? jpegQualityOverride)
    {
        // An override picks a fixed tier, e.g. 85 maps to quality 86 and 95 maps to 96; relational
        // patterns never match null, so without an override the quality mode decides.
        if (codec == ScreenRegionCodec.Png)
            bitmap.Save(_stream, ImageFormat.Png);
        else
            bitmap.Save(_stream, _jpegEncoder, jpegQualityOverride switch
            {
                <= 75 => _jpegWanSevere,
                <= 82 => _jpegWanConstrained,
                <= 90 => _jpegWanHealthy,
                not null => _jpegWanSettle,
                _ when qualityMode == ScreenQualityMode.Fast => _jpegFast,
                _ when qualityMode == ScreenQualityMode.Balanced => _jpegBalanced,
                _ when qualityMode == ScreenQualityMode.Automatic => _jpegAutomatic,
                _ => _jpegSharp
            });
    }

    /// <summary>
    /// Reuses bounded exact-size GDI scratch surfaces. This avoids allocating a full-screen managed
    /// buffer per dirty region while keeping the single-producer non-concurrency invariant explicit.
    /// </summary>
    private CachedSurface GetSurface(Size size)
    {
        // A cache hit refreshes the stamp so the surface moves to the back of the eviction order.
        if (_surfaces.TryGetValue(size, out CachedSurface? surface))
        {
            surface.LastUse = ++_useSequence;
            return surface;
        }
        long pixels = checked((long)size.Width * size.Height);
        // Evict least recently used surfaces until the new one fits the count and pixel budget.
        while (_surfaces.Count >= MaxCachedSurfaces ||
            (_cachedPixels + pixels > MaxCachedPixels && _surfaces.Count > 0))
        {
            // Linear search for the smallest stamp, over at most six entries.
            KeyValuePair<Size, CachedSurface> leastRecent = _surfaces.MinBy(x => x.Value.LastUse);
            _surfaces.Remove(leastRecent.Key);
            _cachedPixels -= (long)leastRecent.Key.Width * leastRecent.Key.Height;
            leastRecent.Value.Bitmap.Dispose();
        }
        // Created in the same pixel format that CopyPixels locks, so the copy is a plain byte
        // copy.
        var bitmap = new Bitmap(size.Width, size.Height, SysPixelFormat.Format32bppPArgb);
        surface = new CachedSurface(bitmap, ++_useSequence);
        _surfaces.Add(size, surface);
        _cachedPixels += pixels;
        return surface;
    }

    /// <summary>
    /// The destination is sized to the rectangle, so crop row r lands at destination row r,
    /// starting at column 0.
    /// </summary>
    private static unsafe void CopyPixels(Bitmap source, Rectangle sourceRectangle, Bitmap destination)
    {
        BitmapData sourceData = source.LockBits(
            new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly, SysPixelFormat.Format32bppPArgb);
        try
        {
            BitmapData destinationData = destination.LockBits(
                new Rectangle(Point.Empty, destination.Size), ImageLockMode.WriteOnly,
                SysPixelFormat.Format32bppPArgb);
            try
            {
                // Both bitmaps are locked as 32 bpp, so each row is width*4 bytes, e.g. 128 pixels
                // gives 512 bytes.
                int rowBytes = checked(sourceRectangle.Width * 4);
                byte* sourceStart = (byte*)sourceData.Scan0 + sourceRectangle.Y * sourceData.Stride +
                    sourceRectangle.X * 4;
                byte* destinationStart = (byte*)destinationData.Scan0;
                for (int row = 0; row < sourceRectangle.Height; row++)
                {
                    byte* sourceRow = sourceStart + row * sourceData.Stride;
                    byte* destinationRow = destinationStart + row * destinationData.Stride;
                    new ReadOnlySpan<byte>(sourceRow, rowBytes).CopyTo(new Span<byte>(destinationRow, rowBytes));
                }
            }
            finally { destination.UnlockBits(destinationData); }
        }
        finally { source.UnlockBits(sourceData); }
    }

    /// <summary>
    /// One parameter carrying the JPEG quality value, 1 to 100.
    /// </summary>
    private static EncoderParameters CreateJpegParameters(long quality)
    {
        var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        return parameters;
    }

    /// <summary>
    /// Disposes every cached bitmap, returns the stream's pooled buffer, and releases all parameter
    /// sets.
    /// </summary>
    public void Dispose()
    {
        foreach (CachedSurface surface in _surfaces.Values) surface.Bitmap.Dispose();
        _surfaces.Clear();
        _stream.Dispose();
        _jpegFast.Dispose();
        _jpegBalanced.Dispose();
        _jpegAutomatic.Dispose();
        _jpegSharp.Dispose();
        _jpegWanSevere.Dispose();
        _jpegWanConstrained.Dispose();
        _jpegWanHealthy.Dispose();
        _jpegWanSettle.Dispose();
    }
}

/// <summary>
/// Seekable stream over an ArrayPool buffer whose length can never pass _maxLength.
/// </summary>
internal sealed class BoundedPooledStream : Stream
{
    private readonly int _maxLength;
    private byte[] _buffer;
    private int _length;
    private int _position;
    private bool _disposed;

    public BoundedPooledStream(int maxLength)
    {
        _maxLength = maxLength;
        // Starts at up to 64 KiB; the pool may return a larger array than requested.
        _buffer = ArrayPool<byte>.Shared.Rent(Math.Min(64 * 1024, _maxLength));
    }

    /// <summary>
    /// Set when a write or SetLength would pass the maximum, and cleared only by Reset.
    /// </summary>
    public bool LimitExceeded { get; private set; }
    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override bool CanWrite => !_disposed;
    public override long Length { get { ThrowIfDisposed(); return _length; } }
    public override long Position
    {
        get { ThrowIfDisposed(); return _position; }
        set
        {
            ThrowIfDisposed();
            // The position may be set past Length; Read then returns 0.
            if (value is < 0 or > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(value));
            _position = (int)value;
        }
    }

    public void Reset()
    {
        ThrowIfDisposed();
        _length = 0;
        _position = 0;
        LimitExceeded = false;
    }

    /// <summary>
    /// Copies the data so the returned array is independent of the pooled buffer, which the next
    /// Reset and Write reuse.
    /// </summary>
    public byte[] ToExactArray()
    {
        ThrowIfDisposed();
        byte[] result = GC.AllocateUninitializedArray<byte>(_length);
        _buffer.AsSpan(0, _length).CopyTo(result);
        return result;
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> destination)
    {
        ThrowIfDisposed();
        // Negative when the position is past the end, which also makes the read return 0.
        int bytesToCopy = Math.Min(destination.Length, _length - _position);
        if (bytesToCopy <= 0) return 0;
        _buffer.AsSpan(_position, bytesToCopy).CopyTo(destination);
        _position += bytesToCopy;
        return bytesToCopy;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> source)
    {
        ThrowIfDisposed();
        int requiredLength;
        // An overflowing end position is treated as a limit hit, just like one above _maxLength.
        try { requiredLength = checked(_position + source.Length); }
        catch (OverflowException) { LimitExceeded = true; throw new IOException("Encoded region exceeds the configured limit."); }
        if (requiredLength > _maxLength)
        {
            LimitExceeded = true;
            throw new IOException("Encoded region exceeds the configured limit.");
        }
        EnsureCapacity(requiredLength);
        source.CopyTo(_buffer.AsSpan(_position));
        _position = requiredLength;
        _length = Math.Max(_length, requiredLength);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        long nextPosition = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };
        Position = nextPosition;
        return nextPosition;
    }

    /// <summary>
    /// Growth is zero-filled and the position is clamped to the new length; the flag is set only
    /// when the value exceeds the maximum.
    /// </summary>
    public override void SetLength(long value)
    {
        ThrowIfDisposed();
        if (value is < 0 or > int.MaxValue || value > _maxLength)
        {
            LimitExceeded = value > _maxLength;
            throw new IOException("Encoded region exceeds the configured limit.");
        }
        int length = (int)value;
        EnsureCapacity(length);
        if (length > _length) _buffer.AsSpan(_length, length - _length).Clear();
        _length = length;
        if (_position > length) _position = length;
    }

    public override void Flush() => ThrowIfDisposed();

    /// <summary>
    /// The buffer is swapped for an empty array before it is returned to the pool, so it is
    /// returned only once.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            byte[] buffer = _buffer;
            _buffer = [];
            _length = _position = 0;
            _disposed = true;
            ArrayPool<byte>.Shared.Return(buffer);
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// E.g. a 65,536-byte buffer with 70,000 required grows to max(70,000, 131,072), capped at
    /// _maxLength; only _length bytes are carried over.
    /// </summary>
    private void EnsureCapacity(int required)
    {
        if (required <= _buffer.Length) return;
        int newCapacity = Math.Min(_maxLength, Math.Max(required, checked(_buffer.Length * 2)));
        byte[] next = ArrayPool<byte>.Shared.Rent(newCapacity);
        _buffer.AsSpan(0, _length).CopyTo(next);
        ArrayPool<byte>.Shared.Return(_buffer);
        _buffer = next;
    }

    /// <summary>
    /// Used by every member except Seek, which reaches the same check through the Position setter.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
