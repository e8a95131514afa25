/*
 * Compresses upload blocks with zlib only when that makes them smaller, and decodes received
 * blocks under strict size limits. Encode returns encoding 1 for zlib or 0 for raw bytes. Decode
 * accepts only those two codes, caps its output at the smaller of 65,536 bytes and the bytes still
 * expected, and rejects compressed input that ends early or has trailing bytes.
 */
using System.IO.Compression;

namespace SolvoVex.Client.Core;

internal static class CompatibleFileCompression
{
    internal const int UploadBlockSize = 8192;
    internal const int MaximumBlockSize = 65536;

    internal static (uint Encoding, byte[] Data) Encode(ReadOnlySpan<byte> data)
    {
        if (data.Length is < 1 or > UploadBlockSize)
        {
            throw new InvalidDataException();
        }

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(
            compressed,
            CompressionLevel.Fastest,
            leaveOpen: true))
        {
            zlib.Write(data);
        }

        // Falls back to raw when zlib gains nothing; e.g. a short block of random bytes compresses
        // larger than itself, so it is sent with encoding 0 as it is.
        return compressed.Length < data.Length
            ? (1u, compressed.ToArray())
            : (0u, data.ToArray());
    }

    internal static byte[] Decode(uint encoding, byte[] data, ulong remaining)
    {
        if (encoding > 1u
            || data.Length is < 1 or > MaximumBlockSize
            || remaining == 0)
        {
            throw new InvalidDataException();
        }
        if (encoding == 0u)
        {
            if ((ulong)data.Length > remaining)
            {
                throw new InvalidDataException();
            }
            return data;
        }

        var limit = (int)Math.Min((ulong)MaximumBlockSize, remaining);
        // The one spare byte lets an overlong stream show up, because total then passes limit
        // instead of the read stopping quietly at the buffer end.
        var buffer = new byte[limit + 1];
        using var input = new ExactZlibInput(data);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        var total = 0;
        int read;
        do
        {
            read = zlib.Read(buffer.AsSpan(total));
            total += read;
            if (total > limit)
            {
                throw new InvalidDataException();
            }
        }
        while (read != 0);
        // Position must equal Length, so bytes after the end of the zlib data are rejected; empty
        // output is also refused.
        if (total == 0 || input.Position != input.Length)
        {
            throw new InvalidDataException();
        }

        return buffer.AsSpan(0, total).ToArray();
    }

    /// <summary>
    /// Hands the decompressor one byte per read so it cannot buffer past the end of the zlib data,
    /// which keeps Position exact; reading at the end throws instead of returning 0, so truncated
    /// input fails.
    /// </summary>
    private sealed class ExactZlibInput(byte[] data) : MemoryStream(data, writable: false)
    {
        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            if (buffer.IsEmpty)
            {
                return 0;
            }
            if (Position == Length)
            {
                throw new InvalidDataException();
            }

            buffer[0] = (byte)ReadByte();
            return 1;
        }
    }
}
