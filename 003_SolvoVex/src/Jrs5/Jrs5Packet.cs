/*
 * Defines the binary wire format for one screen-codec packet and converts between the record and
 * its bytes. Encode and Validate both run IsValid and a checked length sum before writing
 * anything, so an invalid record throws InvalidDataException instead of producing bytes. TryDecode
 * checks the fixed 64-byte header and the table of 32-byte update headers, copies out each
 * payload, then builds a record and applies the same IsValid rules, returning false rather than
 * throwing. TryReadWireSummary walks the same framing but only counts update kinds and payload
 * bytes. Every multi-byte integer is big-endian.
 */
using System.Buffers.Binary;

namespace SolvoVex.Jrs5;

public sealed record Jrs5Packet(
    Guid Epoch,
    ulong Sequence,
    long PresentationTimestampMicroseconds,
    int DurationMicroseconds,
    Jrs5PacketKind Kind,
    Jrs5QualityMode Quality,
    int Width,
    int Height,
    int TileSize,
    IReadOnlyList<Jrs5Update> Updates)
{
    /// <summary>
    /// Magic fills header bytes 0-3 and Version byte 4; both decode paths reject a packet on any
    /// mismatch.
    /// </summary>
    private const uint Magic = 0x4A525335; private const byte Version = 2;

    /// <summary>V1 displacement payload: two bytes per 32x32 destination block.</summary>
    public const byte MotionPayloadRevision = 1;
    public const int MotionBlockSize = 32;
    public const int MotionBytesPerBlock = 2;

    /// <summary>
    /// V2 displacement payload: one 3-byte sample per 16x16 destination block.
    /// </summary>
    public const byte MotionV2PayloadRevision = 2;
    public const int MotionV2BlockSize = 16;
    public const int MotionV2BytesPerSample = 3;

    public const int HeaderLength = 64, UpdateHeaderLength = 32;
    public const int MaxPacketBytes = 32 * 1024 * 1024, MaxUpdatePayloadBytes = 1024 * 1024, MaxUpdates = 4096;
    public const int MaxDimension = 16384;
    /// <summary>
    /// At BytesPerPixel this cap gives 67108864 × 4 = 268435456 bytes, which equals
    /// MaxFramebufferBytes; it is tighter than MaxDimension alone, since 16384 × 16384 passes the
    /// per-axis check but fails the pixel cap.
    /// </summary>
    public const long MaxPixels = 67108864L;
    public const int BytesPerPixel = 4, MinimumTileSize = 16, MaximumTileSize = 256;
    /// <summary>
    /// Largest decoded framebuffer the codec will materialize (256 MiB).
    /// </summary>
    public const long MaxFramebufferBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Decoder-retained memory ceiling (512 MiB, 2x the framebuffer cap).
    /// </summary>
    public const long MaxDecoderRetainedBytes = 2L * MaxFramebufferBytes;

    public byte[] Encode()
    {
        int length = GetValidatedEncodedLength();
        // A new array is zero-filled, so header bytes 60-63 and the three bytes after each update
        // kind stay zero without explicit writes; TryDecode rejects a packet where they are not.
        byte[] packet = new byte[length]; var span = packet.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic); span[4] = Version; span[5] = (byte)Kind; span[6] = (byte)Quality;
        // Byte 7 carries the payload revision tied to the quality mode: 1 for MotionAdaptiveV1, 2
        // for MotionAdaptiveV2, 0 otherwise, and TryDecode recomputes it from byte 6 and requires
        // a match. The Guid fills bytes 8-23 in the layout TryWriteBytes produces, which the Guid
        // span constructor in TryDecode reads back.
        span[7] = Quality == Jrs5QualityMode.MotionAdaptiveV1 ? MotionPayloadRevision
            : Quality == Jrs5QualityMode.MotionAdaptiveV2 ? MotionV2PayloadRevision : (byte)0; Epoch.TryWriteBytes(span.Slice(8, 16));
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(24), Sequence); BinaryPrimitives.WriteInt32BigEndian(span.Slice(32), Width);
        // The checked casts cannot throw here because IsValid has already limited TileSize to
        // 16-256 and the update count to 4096.
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(36), Height); BinaryPrimitives.WriteUInt16BigEndian(span.Slice(40), checked((ushort)TileSize));
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(42), checked((ushort)Updates.Count));
        // Bytes 44-47 hold the body length after the 64-byte header; both decoders require it to
        // equal the real remainder.
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(44), length - HeaderLength);
        BinaryPrimitives.WriteInt64BigEndian(span.Slice(48), PresentationTimestampMicroseconds);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(56), DurationMicroseconds);
        int offset = HeaderLength;
        foreach (var update in Updates)
        {
            // Each update header holds the kind at +0, then X, Y, Width, Height, SourceX, SourceY
            // and payload length as Int32 values at +4 through +28, with the payload right after;
            // offset then skips both.
            span[offset] = (byte)update.Kind; BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 4), update.X);
            BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 8), update.Y); BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 12), update.Width);
            BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 16), update.Height); BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 20), update.SourceX);
            BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 24), update.SourceY); BinaryPrimitives.WriteInt32BigEndian(span.Slice(offset + 28), update.Payload.Length);
            update.Payload.CopyTo(span.Slice(offset + UpdateHeaderLength)); offset += UpdateHeaderLength + update.Payload.Length;
        }
        return packet;
    }

    /// <summary>
    /// Throws for the same conditions as Encode and returns the same instance, so it can be chained
    /// after construction.
    /// </summary>
    public Jrs5Packet Validate()
    {
        _ = GetValidatedEncodedLength();
        return this;
    }

    private int GetValidatedEncodedLength()
    {
        if (!IsValid()) throw new InvalidDataException("Invalid JRS5 packet.");
        int length = HeaderLength;
        try
        {
            foreach (var update in Updates)
                length = checked(length + UpdateHeaderLength + update.Payload.Length);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("JRS5 packet length overflowed.", exception);
        }
        // A length above 32 MiB is rejected even without overflow, matching the upper bound
        // TryDecode applies to incoming spans.
        if (length > MaxPacketBytes) throw new InvalidDataException("JRS5 packet exceeds the transport limit.");
        return length;
    }

    public static bool TryDecode(ReadOnlySpan<byte> packet, out Jrs5Packet? result)
    {
        result = null;
        // The length bounds are tested first so every fixed-offset header read that follows stays
        // inside the span. The reserved Int32 at 60 must also be zero, and the declared body
        // length must equal the bytes after the header.
        if (packet.Length < HeaderLength || packet.Length > MaxPacketBytes || BinaryPrimitives.ReadUInt32BigEndian(packet) != Magic ||
            packet[4] != Version || BinaryPrimitives.ReadInt32BigEndian(packet.Slice(60)) != 0 ||
            BinaryPrimitives.ReadInt32BigEndian(packet.Slice(44)) != packet.Length - HeaderLength) return false;
        var kind = (Jrs5PacketKind)packet[5]; var quality = (Jrs5QualityMode)packet[6];
        // The expected revision is derived before the enum check; an undefined quality yields 0
        // and is rejected by the next condition anyway.
        byte qualityRevision = quality == Jrs5QualityMode.MotionAdaptiveV1 ? MotionPayloadRevision
            : quality == Jrs5QualityMode.MotionAdaptiveV2 ? MotionV2PayloadRevision : (byte)0;
        int updateCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(42));
        if (!Enum.IsDefined(kind) || !Enum.IsDefined(quality) || packet[7] != qualityRevision ||
            updateCount > MaxUpdates) return false;
        var updates = new List<Jrs5Update>(updateCount); int offset = HeaderLength;
        for (int index = 0; index < updateCount; index++)
        {
            // Each entry needs a full 32-byte header still remaining and zeros in the three bytes
            // after the kind.
            if (packet.Length - offset < UpdateHeaderLength || packet[offset + 1] != 0 || packet[offset + 2] != 0 || packet[offset + 3] != 0) return false;
            int payloadLength = BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 28));
            // The remaining-bytes test is written as a subtraction so a large declared length
            // cannot overflow the offset sum; negative lengths and lengths over 1 MiB are refused
            // before slicing.
            if (payloadLength < 0 || payloadLength > MaxUpdatePayloadBytes || packet.Length - offset - UpdateHeaderLength < payloadLength) return false;
            // ToArray copies each payload, so the decoded record does not refer to the caller's
            // buffer.
            updates.Add(new Jrs5Update((Jrs5UpdateKind)packet[offset], BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 4)), BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 8)),
                BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 12)), BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 16)), BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 20)),
                BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 24)), packet.Slice(offset + UpdateHeaderLength, payloadLength).ToArray())); offset += UpdateHeaderLength + payloadLength;
        }
        // Rejects trailing bytes after the last declared update.
        if (offset != packet.Length) return false;
        var decoded = new Jrs5Packet(new Guid(packet.Slice(8, 16)), BinaryPrimitives.ReadUInt64BigEndian(packet.Slice(24)), BinaryPrimitives.ReadInt64BigEndian(packet.Slice(48)), BinaryPrimitives.ReadInt32BigEndian(packet.Slice(56)), kind,
            quality, BinaryPrimitives.ReadInt32BigEndian(packet.Slice(32)), BinaryPrimitives.ReadInt32BigEndian(packet.Slice(36)), BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(40)), updates);
        // Framing alone is not enough: the field values must also pass the same IsValid rules that
        // Encode enforces.
        if (!decoded.IsValid()) return false;
        result = decoded;
        return true;
    }

    /// <summary>
    /// Walks a packet's header and update table without decoding tile payloads, returning a
    /// compact summary for capacity reporting. Validates the packet framing but
    /// allocates nothing per packet.
    /// </summary>
    public static bool TryReadWireSummary(ReadOnlySpan<byte> packet, out Jrs5PacketWireSummary summary)
    {
        summary = default;
        // Applies the same size, magic, version and body-length checks as TryDecode, but not the
        // reserved word at 60, the revision byte or the update padding bytes, and IsValid is never
        // run.
        if (packet.Length < HeaderLength || packet.Length > MaxPacketBytes || BinaryPrimitives.ReadUInt32BigEndian(packet) != Magic ||
            packet[4] != Version || BinaryPrimitives.ReadInt32BigEndian(packet.Slice(44)) != packet.Length - HeaderLength) return false;
        var kind = (Jrs5PacketKind)packet[5]; var quality = (Jrs5QualityMode)packet[6];
        int updateCount = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(42));
        if (!Enum.IsDefined(kind) || !Enum.IsDefined(quality) || updateCount > MaxUpdates) return false;
        int intra = 0, deflate = 0, solid = 0, copies = 0, motion = 0;
        long payloadTotal = 0; int offset = HeaderLength;
        for (int index = 0; index < updateCount; index++)
        {
            if (packet.Length - offset < UpdateHeaderLength) return false;
            int payloadLength = BinaryPrimitives.ReadInt32BigEndian(packet.Slice(offset + 28));
            if (payloadLength < 0 || payloadLength > MaxUpdatePayloadBytes || packet.Length - offset - UpdateHeaderLength < payloadLength) return false;
            // The update kind must be one of the six listed; both motion versions share one
            // counter, and any other kind fails the whole packet.
            switch ((Jrs5UpdateKind)packet[offset])
            {
                case Jrs5UpdateKind.Tile: intra++; break;
                case Jrs5UpdateKind.DeflateTile: deflate++; break;
                case Jrs5UpdateKind.SolidTile: solid++; break;
                case Jrs5UpdateKind.CopyRectangle: copies++; break;
                case Jrs5UpdateKind.MotionBlocksV1: motion++; break;
                case Jrs5UpdateKind.MotionBlocksV2: motion++; break;
                default: return false;
            }
            // Counts payload bytes only, without the 32-byte update headers.
            payloadTotal += payloadLength;
            offset += UpdateHeaderLength + payloadLength;
        }
        if (offset != packet.Length) return false;
        summary = new Jrs5PacketWireSummary(kind, quality, updateCount, intra, deflate, solid, copies, motion, payloadTotal);
        return true;
    }

    private bool IsValid()
    {
        // Duration must be 1 to 1,000,000 microseconds, and TileSize a power of two from 16 to
        // 256.
        if (Epoch == Guid.Empty || Sequence == 0 || PresentationTimestampMicroseconds < 0 || DurationMicroseconds is <= 0 or > 1_000_000 ||
            !Enum.IsDefined(Kind) || !Enum.IsDefined(Quality) || Width is <= 0 or > MaxDimension || Height is <= 0 or > MaxDimension ||
            (long)Width * Height > MaxPixels || TileSize is < MinimumTileSize or > MaximumTileSize || !IsPowerOfTwo(TileSize) || Updates is null || Updates.Count > MaxUpdates) return false;
        // Tile grid example: 1920x1080 at TileSize 256 gives DivideRoundUp(1920, 256) = 8 columns
        // and DivideRoundUp(1080, 256) = 5 rows, 40 tiles.
        int columns = DivideRoundUp(Width, TileSize), rows = DivideRoundUp(Height, TileSize);
        long expectedTiles = (long)columns * rows;
        // A recovery frame needs exactly one update per grid tile, so a grid over 4096 tiles can
        // never form one: 8192x8192 at TileSize 16 gives 512 × 512 = 262144 tiles.
        if (Kind == Jrs5PacketKind.RecoveryFrame) { if (expectedTiles > MaxUpdates || Updates.Count != expectedTiles) return false; }
        if (Kind == Jrs5PacketKind.DeltaFrame && Updates.Count == 0) return false;
        // Because recovery frames must be Sharp, every update in them has to pass the tile branch
        // below.
        if (Kind == Jrs5PacketKind.RecoveryFrame && Quality != Jrs5QualityMode.Sharp) return false;
        // Each motion-adaptive quality allows only a delta frame whose single update is the
        // matching motion-block kind.
        if (Quality == Jrs5QualityMode.MotionAdaptiveV1) { if (Kind != Jrs5PacketKind.DeltaFrame || Updates.Count != 1 || Updates[0].Kind != Jrs5UpdateKind.MotionBlocksV1) return false; }
        if (Quality == Jrs5QualityMode.MotionAdaptiveV2) { if (Kind != Jrs5PacketKind.DeltaFrame || Updates.Count != 1 || Updates[0].Kind != Jrs5UpdateKind.MotionBlocksV2) return false; }
        for (int index = 0; index < Updates.Count; index++)
        {
            var update = Updates[index];
            if (update is null || !Enum.IsDefined(update.Kind) || update.Payload is null || update.Payload.Length > MaxUpdatePayloadBytes ||
                !IsRectangleValid(update.X, update.Y, update.Width, update.Height, Width, Height)) return false;
            if (update.Kind == Jrs5UpdateKind.CopyRectangle)
            {
                // A copy is allowed only in delta frames, carries no payload, and its same-sized
                // source rectangle must also lie inside the surface.
                if (Kind != Jrs5PacketKind.DeltaFrame || update.Payload.Length != 0 || !IsRectangleValid(update.SourceX, update.SourceY, update.Width, update.Height, Width, Height)) return false;
            }
            else if (update.Kind is Jrs5UpdateKind.MotionBlocksV1 or Jrs5UpdateKind.MotionBlocksV2)
            {
                bool v2 = update.Kind == Jrs5UpdateKind.MotionBlocksV2;
                int blockSize = v2 ? MotionV2BlockSize : MotionBlockSize;
                int bytesPerBlock = v2 ? MotionV2BytesPerSample : MotionBytesPerBlock;
                Jrs5QualityMode mode = v2 ? Jrs5QualityMode.MotionAdaptiveV2 : Jrs5QualityMode.MotionAdaptiveV1;
                int expectBlockColumns = DivideRoundUp(Width, blockSize);
                int expectBlockRows = DivideRoundUp(Height, blockSize);
                // One entry per block over the whole surface, rounding partial blocks up:
                // 1920x1080 in V1 is 60 × 34 blocks × 2 = 4080 bytes, and in V2 is 120 × 68 × 3 =
                // 24480 bytes.
                long expectedPayload = checked((long)expectBlockColumns * expectBlockRows * bytesPerBlock);
                if (Quality != mode || update.X != 0 || update.Y != 0 || update.Width != Width || update.Height != Height ||
                    update.SourceX != -1 || update.SourceY != -1 || update.Payload.Length != expectedPayload) return false;
            }
            else
            {
                // Tile updates need Sharp quality, a non-empty payload, no source, an origin on
                // the tile grid and exactly the clipped tile size: at TileSize 256 on 1920x1080,
                // the tile at (1792, 1024) must be 128 wide and 56 high.
                if (Quality != Jrs5QualityMode.Sharp || update.Kind is not (Jrs5UpdateKind.Tile or Jrs5UpdateKind.SolidTile or Jrs5UpdateKind.DeflateTile) ||
                    update.SourceX != -1 || update.SourceY != -1 || update.Payload.Length == 0 ||
                    update.X % TileSize != 0 || update.Y % TileSize != 0 ||
                    update.Width != Math.Min(TileSize, Width - update.X) || update.Height != Math.Min(TileSize, Height - update.Y)) return false;
                // A solid tile payload is exactly 4 bytes, while a deflate tile payload must be
                // longer than 4.
                if (update.Kind == Jrs5UpdateKind.SolidTile && update.Payload.Length != 4) return false;
                if (update.Kind == Jrs5UpdateKind.DeflateTile && update.Payload.Length <= 4) return false;
                if (Kind == Jrs5PacketKind.RecoveryFrame)
                {
                    // Recovery tiles must come in row-major order: with 8 columns, index 9 must
                    // sit at (256, 256).
                    int expectedX = index % columns * TileSize, expectedY = index / columns * TileSize;
                    if (update.X != expectedX || update.Y != expectedY) return false;
                }
            }
        }
        return true;
    }
    /// <summary>True when the non-empty rectangle (x, y, width, height) lies fully inside a surfaceWidth x surfaceHeight surface.</summary>
    internal static bool IsRectangleValid(int x, int y, int width, int height, int surfaceWidth, int surfaceHeight) =>
        x >= 0 && y >= 0 && width > 0 && height > 0 && x <= surfaceWidth && y <= surfaceHeight &&
        width <= surfaceWidth - x && height <= surfaceHeight - y;
    /// <summary>
    /// Correct only for positive values, which is all IsValid passes: DivideRoundUp(1080, 32) = 1 +
    /// 1079 / 32 = 34.
    /// </summary>
    internal static int DivideRoundUp(int value, int divisor) => 1 + (value - 1) / divisor;
    /// <summary>
    /// Clearing the lowest set bit leaves zero only for powers of two and for zero; the range check
    /// that comes first excludes zero.
    /// </summary>
    private static bool IsPowerOfTwo(int value) => (value & (value - 1)) == 0;
}
