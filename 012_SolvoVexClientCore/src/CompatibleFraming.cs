/*
 * Decodes framebuffer updates from a byte stream into an array of 32-bit pixels. CompatibleWire
 * reads exact big-endian integers and little-endian pixels and charges every byte against a byte
 * budget, while CompatibleFramebuffer writes raw, copied, filled and hextile rectangles into its
 * buffer. Every rectangle is checked against the current size before any pixel is written, so
 * Resize has to run first. Pixels get their top byte forced to 0xFF, and malformed input surfaces
 * as InvalidDataException with a localized message.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using SolvoVex.Localization;

namespace SolvoVex.Client.Core;

public sealed class CompatibleFramebuffer
{
    /// <summary>
    /// A cap of 16,777,216 pixels; with each side also limited to 16,384, a 16384 by 1024 frame
    /// fits exactly, but 16384 by 16384 does not.
    /// </summary>
    internal const int MaximumPixels = 1 << 24;

    public int Width { get; private set; }

    public int Height { get; private set; }

    internal int[] Pixels { get; private set; } = [];

    internal void Resize(int width, int height)
    {
        if (width is <= 0 or > 16_384 || height is <= 0 or > 16_384 || (long)width * height > MaximumPixels)
        {
            throw Invalid();
        }

        // The new buffer is allocated before any property changes, so a failed allocation leaves
        // the old size and pixels in place.
        var pixels = new int[checked(width * height)];
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    internal void Validate(int x, int y, int width, int height)
    {
        // Comparing x with Width - width, instead of x + width with Width, avoids int overflow;
        // e.g. Width 100 and width 30 allow x up to 70.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x > Width - width || y > Height - height)
        {
            throw Invalid();
        }
    }

    internal async Task ReadRawAsync(CompatibleWire reader, int x, int y, int width, int height, CancellationToken ct)
    {
        Validate(x, y, width, height);
        var row = new byte[checked(width * 4)];
        for (var line = 0; line < height; line++)
        {
            await reader.ReadAsync(row, ct).ConfigureAwait(false);
            for (var column = 0; column < width; column++)
            {
                // Row line maps to index (y + line) * Width + x + column; the OR with 0xFF000000
                // makes the pixel opaque whatever its fourth byte was.
                Pixels[((y + line) * Width) + x + column] =
                    unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(column * 4))
                        | (int)0xFF000000);
            }
        }
    }

    internal void Copy(int sourceX, int sourceY, int x, int y, int width, int height)
    {
        Validate(sourceX, sourceY, width, height);
        Validate(x, y, width, height);
        for (var row = 0; row < height; row++)
        {
            // When the destination lies below the source, rows are copied bottom-up, so
            // overlapping rows are read before they are overwritten.
            var sourceRow = y > sourceY ? height - 1 - row : row;
            Array.Copy(
                Pixels,
                (sourceY + sourceRow) * Width + sourceX,
                Pixels,
                (y + sourceRow) * Width + x,
                width);
        }
    }

    internal async Task ReadHextileAsync(
        CompatibleWire reader,
        int x,
        int y,
        int width,
        int height,
        CancellationToken ct)
    {
        Validate(x, y, width, height);
        var background = 0;
        var foreground = 0;
        var hasBackground = false;
        var hasForeground = false;
        // Walks 16 by 16 tiles left to right, then top to bottom; edge tiles shrink, e.g. width 40
        // gives tile widths 16, 16 and 8. Background and foreground carry over from one tile to
        // the next.
        for (var top = y; top < y + height; top += 16)
        {
            for (var left = x; left < x + width; left += 16)
            {
                var tileWidth = Math.Min(16, x + width - left);
                var tileHeight = Math.Min(16, y + height - top);
                var flags = await reader.ByteAsync(ct).ConfigureAwait(false);
                // Only the low five flag bits are accepted; a tile with any of the top three set
                // is rejected.
                if ((flags & 0xE0) != 0)
                {
                    throw Invalid();
                }
                // A raw tile clears both remembered colours, so the next tile has to send its own.
                if ((flags & 0x01) != 0)
                {
                    await ReadRawAsync(reader, left, top, tileWidth, tileHeight, ct).ConfigureAwait(false);
                    hasBackground = hasForeground = false;
                    continue;
                }
                // A foreground colour (0x04) together with per-subrectangle colours (0x10) is
                // refused.
                if ((flags & 0x14) == 0x14)
                {
                    throw Invalid();
                }
                // Coloured subrectangles clear the remembered foreground, so a later tile that
                // relies on it without sending one fails.
                if ((flags & 0x10) != 0)
                {
                    hasForeground = false;
                }
                if ((flags & 0x02) != 0)
                {
                    background = await reader.PixelAsync(ct).ConfigureAwait(false);
                    hasBackground = true;
                }
                // A tile without the background flag reuses the previous background, which
                // therefore must already exist.
                if (!hasBackground)
                {
                    throw Invalid();
                }
                Fill(left, top, tileWidth, tileHeight, background);
                if ((flags & 0x04) != 0)
                {
                    foreground = await reader.PixelAsync(ct).ConfigureAwait(false);
                    hasForeground = true;
                }
                if ((flags & 0x08) != 0)
                {
                    var count = await reader.ByteAsync(ct).ConfigureAwait(false);
                    var colored = (flags & 0x10) != 0;
                    if (count > 0 && !colored && !hasForeground)
                    {
                        throw Invalid();
                    }
                    for (var index = 0; index < count; index++)
                    {
                        var color = colored
                            ? await reader.PixelAsync(ct).ConfigureAwait(false)
                            : foreground;
                        var position = await reader.ByteAsync(ct).ConfigureAwait(false);
                        var size = await reader.ByteAsync(ct).ConfigureAwait(false);
                        // The position byte packs x in the high nibble and y in the low one; the
                        // size byte packs width-1 and height-1, e.g. position 0x21 and size 0x33
                        // give x 2, y 1, 4 by 4.
                        var subX = position >> 4;
                        var subY = position & 0x0F;
                        var subWidth = (size >> 4) + 1;
                        var subHeight = (size & 0x0F) + 1;
                        if (subX + subWidth > tileWidth || subY + subHeight > tileHeight)
                        {
                            throw Invalid();
                        }
                        Fill(left + subX, top + subY, subWidth, subHeight, color);
                    }
                }
            }
        }
    }

    internal void Fill(int x, int y, int width, int height, int pixel)
    {
        Validate(x, y, width, height);
        for (var row = y; row < y + height; row++)
        {
            Pixels.AsSpan(row * Width + x, width).Fill(pixel);
        }
    }

    /// <summary>
    /// The cloned array gives callers a copy that later updates do not touch.
    /// </summary>
    public PixelSnapshot Snapshot() => new(Width, Height, (int[])Pixels.Clone());

    internal static InvalidDataException Invalid() =>
        new(LanguageCatalog.Text("compatible.invalidData"));
}

public sealed class CompatibleWire(Stream stream)
{
    private readonly Stream _stream = stream;
    /// <summary>
    /// Running byte budget: every ReadAsync subtracts from it, and a request larger than what is
    /// left throws before the stream is touched, until ResetBudget restores it.
    /// </summary>
    private long _remaining = 100_663_296L;

    internal CompatiblePerformance? Performance { get; set; }

    public void ResetBudget() => _remaining = 100_663_296L;

    /// <summary>
    /// Shared scratch buffer for 1 to 4 byte reads, so ByteAsync, U16Async, U32Async and PixelAsync
    /// must not overlap on one wire.
    /// </summary>
    private readonly byte[] _small = new byte[4];

    public async Task ReadAsync(Memory<byte> buffer, CancellationToken ct)
    {
        // The budget is checked and charged before reading, so a read that fails still uses up its
        // share.
        if (buffer.Length > _remaining)
        {
            throw CompatibleFramebuffer.Invalid();
        }
        _remaining -= buffer.Length;
        var performance = Performance;
        if (performance is null)
        {
            await _stream.ReadExactlyAsync(buffer, ct).ConfigureAwait(false);
            return;
        }

        // With tracking enabled, the exact read is looped by hand so that bytes, call count and
        // elapsed ticks are reported even when the read fails or is cancelled.
        var started = Stopwatch.GetTimestamp();
        long bytes = 0;
        long calls = 0;
        try
        {
            while (!buffer.IsEmpty)
            {
                calls++;
                var received = await _stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (received == 0)
                {
                    throw new EndOfStreamException();
                }
                bytes += received;
                buffer = buffer[received..];
            }
        }
        finally
        {
            performance.Read(bytes, calls, Stopwatch.GetTimestamp() - started);
        }
    }

    public async Task<byte> ByteAsync(CancellationToken ct)
    {
        await ReadAsync(_small.AsMemory(0, 1), ct).ConfigureAwait(false);
        return _small[0];
    }

    public async Task<ushort> U16Async(CancellationToken ct)
    {
        await ReadAsync(_small.AsMemory(0, 2), ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt16BigEndian(_small);
    }

    public async Task<uint> U32Async(CancellationToken ct)
    {
        await ReadAsync(_small, ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt32BigEndian(_small);
    }

    public async Task<int> PixelAsync(CancellationToken ct)
    {
        await ReadAsync(_small, ct).ConfigureAwait(false);
        return unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(_small) | (int)0xFF000000);
    }

    public async Task DiscardAsync(int length, CancellationToken ct)
    {
        // Skips at most 1,048,576 bytes, reading them through a scratch buffer of at most 4096
        // bytes and charging each chunk to the budget.
        if (length < 0 || length > 1_048_576)
        {
            throw CompatibleFramebuffer.Invalid();
        }
        var scratch = new byte[Math.Min(length, 4096)];
        while (length > 0)
        {
            var count = Math.Min(length, scratch.Length);
            await ReadAsync(scratch.AsMemory(0, count), ct).ConfigureAwait(false);
            length -= count;
        }
    }
}
