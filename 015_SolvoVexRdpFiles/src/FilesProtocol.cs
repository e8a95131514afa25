/*
 * Defines the wire format: each message is a 4-byte little-endian length followed by 1 to
 * MaximumFrame bytes of JSON. Encode and Decode apply strict serializer options that reject
 * unknown members, match names case-sensitively and cap nesting at 8. FilesFrameReader collects
 * stream bytes in a fixed buffer and splits them into message bodies. ChunkCompression carries
 * file data with Brotli only when compression actually shrinks it, and Decode checks that the
 * decompressed length matches exactly.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvoVex.RdpFiles;

public sealed record FilesResponse(
    long Id,
    bool Success,
    string? Error = null,
    FileEntry[]? Entries = null,
    string? Parent = null,
    bool HasMore = false,
    string? TransferId = null,
    long Size = 0,
    byte[]? Data = null,
    bool Compressed = false,
    int RawLength = 0);

public static class FilesProtocol
{
    public const string ChannelName = "jrfiles";
    public const int Version = 1;
    public const int MaximumChunk = 256 * 1024;
    public const int MaximumFrame = 512 * 1024;
    public const long MaximumFileSize = 250L * 1024L * 1024L * 1024L;
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false
    };

    public static byte[] Encode<T>(T value)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (body.Length is < 1 or > MaximumFrame) throw new InvalidDataException("FrameLimit");
        var output = new byte[body.Length + 4];
        // A 300-byte body gets the prefix 2C 01 00 00, giving 304 bytes in total.
        BinaryPrimitives.WriteInt32LittleEndian(output, body.Length);
        body.CopyTo(output, 4);
        return output;
    }

    public static T Decode<T>(ReadOnlySpan<byte> body)
    {
        if (body.Length < 1 || body.Length > MaximumFrame) throw new InvalidDataException("FrameLimit");
        // A JSON literal null is rejected as NullMessage rather than returned.
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("NullMessage");
    }
}

public sealed class FilesFrameReader
{
    /// <summary>
    /// The buffer holds exactly one maximal frame plus its prefix, and its first _count bytes are
    /// valid.
    /// </summary>
    private readonly byte[] _buffer = new byte[FilesProtocol.MaximumFrame + 4];
    private int _count;

    public int BufferedBytes => _count;

    public void Append(ReadOnlySpan<byte> bytes)
    {
        // Input that would not fit is rejected outright, so a sender cannot grow memory use.
        if (bytes.Length > _buffer.Length - _count) throw new InvalidDataException("FrameLimit");
        bytes.CopyTo(_buffer.AsSpan(_count));
        _count += bytes.Length;
        // Checks the prefix as soon as 4 bytes exist, so a bad length fails before its body
        // arrives.
        ValidateLength();
    }

    private int ValidateLength()
    {
        // Zero unambiguously means the prefix is not complete yet, because valid lengths are at
        // least 1.
        if (_count < 4) return 0;
        var length = BinaryPrimitives.ReadInt32LittleEndian(_buffer);
        if (length is < 1 or > FilesProtocol.MaximumFrame) throw new InvalidDataException("FrameLimit");
        return length;
    }

    public bool TryRead(out byte[] body)
    {
        body = [];
        var length = ValidateLength();
        // With a prefix of 10, 12 buffered bytes return false; 16 buffered bytes yield the 10-byte
        // body and leave 2 bytes.
        if (length == 0 || _count < length + 4) return false;
        body = _buffer.AsSpan(4, length).ToArray();
        _count -= length + 4;
        // Shifts the leftover bytes to the front; Span.CopyTo handles the overlapping ranges.
        _buffer.AsSpan(length + 4, _count).CopyTo(_buffer);
        ValidateLength();
        return true;
    }
}

public sealed record EncodedChunk(byte[] Data, bool Compressed, int RawLength);

public static class ChunkCompression
{
    public static EncodedChunk Encode(ReadOnlySpan<byte> raw) => EncodeCore(raw, null);

    /// <summary>
    /// Reuses the caller's array when compression does not help, so the caller must not change it
    /// afterwards.
    /// </summary>
    internal static EncodedChunk EncodeOwned(byte[] raw) => EncodeCore(raw, raw);

    private static EncodedChunk EncodeCore(ReadOnlySpan<byte> raw, byte[]? owned)
    {
        if (raw.Length is < 1 or > FilesProtocol.MaximumChunk) throw new InvalidDataException("ChunkLimit");
        // The rented buffer is sized for the worst-case Brotli output and may be larger.
        var rental = ArrayPool<byte>.Shared.Rent(BrotliEncoder.GetMaxCompressedLength(raw.Length));
        try
        {
            if (!BrotliEncoder.TryCompress(raw, rental, out var written, quality: 1, window: 20))
                throw new InvalidDataException("CompressionFailed");
            // The compressed form is kept only if it is strictly smaller; 1000 raw bytes
            // compressing to 1000 are sent raw.
            return written < raw.Length
                ? new EncodedChunk(rental.AsSpan(0, written).ToArray(), true, raw.Length)
                : new EncodedChunk(owned ?? raw.ToArray(), false, raw.Length);
        }
        finally { ArrayPool<byte>.Shared.Return(rental, clearArray: true); }
    }

    public static byte[] Decode(byte[]? data, bool compressed, int rawLength)
    {
        if (data is null || data.Length is < 1 or > FilesProtocol.MaximumChunk ||
            rawLength is < 1 or > FilesProtocol.MaximumChunk) throw new InvalidDataException("ChunkLimit");
        // Uncompressed data must match rawLength exactly and is returned as the same array
        // instance.
        if (!compressed)
            return data.Length == rawLength
                ? data
                : throw new InvalidDataException("ChunkLength");
        var raw = new byte[rawLength];
        using var decoder = new BrotliDecoder();
        // Decoding must complete, consume all input and produce exactly rawLength bytes, so
        // trailing or short data is rejected.
        if (decoder.Decompress(data, raw, out var consumed, out var written) !=
                OperationStatus.Done || consumed != data.Length || written != rawLength)
            throw new InvalidDataException("CompressedChunkInvalid");
        return raw;
    }
}
