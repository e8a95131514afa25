/*
 * Serializes and parses a big-endian binary control message about remote displays: a 32-byte
 * header followed by one 16-byte row per display. Encode validates before writing, and TryDecode
 * checks framing, builds the record, then runs the same Validate, so both directions enforce
 * identical rules.
 */
using System.Buffers.Binary;
using System.IO;

namespace SolvoVex.Contracts;

public sealed record DisplayControlPacket(
    DisplayControlKind Kind,
    int Selection,
    int Request,
    long InputFence = 0,
    long FrameSequence = 0,
    RemoteDisplay[]? Displays = null
)
{
    private const uint Magic = 0x4A524D31;
    /// <summary>
    /// Header layout: magic at 0, kind at 4, display count at 5, bytes 6 and 7 zero, Selection at
    /// 8, Request at 12, InputFence at 16, FrameSequence at 24.
    /// </summary>
    private const int Header = 32;
    public const int MaxDisplays = 16;
    /// <summary>
    /// With 16 rows of 16 bytes, the largest packet is 32 + 256 = 288 bytes.
    /// </summary>
    public const int MaxPacketBytes = Header + MaxDisplays * 16;

    public byte[] Encode()
    {
        // Validation runs first, so the display count is at most 16 and fits in the single count
        // byte.
        Validate();
        RemoteDisplay[] displays = Displays ?? Array.Empty<RemoteDisplay>();
        // For example, two displays give 32 + 2 * 16 = 64 bytes, and the new array leaves bytes 6
        // and 7 zero, as TryDecode requires.
        byte[] packet = new byte[Header + displays.Length * 16];
        Span<byte> span = packet.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = (byte)Kind;
        span[5] = (byte)displays.Length;
        BinaryPrimitives.WriteInt32BigEndian(span[8..], Selection);
        BinaryPrimitives.WriteInt32BigEndian(span[12..], Request);
        BinaryPrimitives.WriteInt64BigEndian(span[16..], InputFence);
        BinaryPrimitives.WriteInt64BigEndian(span[24..], FrameSequence);
        for (int slot = 0; slot < displays.Length; slot++)
        {
            Span<byte> row = span[(Header + slot * 16)..];
            RemoteDisplay display = displays[slot];
            BinaryPrimitives.WriteInt32BigEndian(
                row, display.Index);
            BinaryPrimitives.WriteInt32BigEndian(
                row[4..], display.Width);
            BinaryPrimitives.WriteInt32BigEndian(
                row[8..], display.Height);
            BinaryPrimitives.WriteInt32BigEndian(
                row[12..], display.Primary ? 1 : 0);
        }
        return packet;
    }

    public static bool TryDecode(
        ReadOnlySpan<byte> bytes,
        out DisplayControlPacket? packet)
    {
        packet = null;
        // Length must match the declared count exactly, so a 64-byte buffer passes only when byte
        // 5 is 2.
        if (bytes.Length < Header ||
            bytes.Length > MaxPacketBytes ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes) != Magic ||
            bytes[6] != 0 || bytes[7] != 0 ||
            bytes[5] > MaxDisplays ||
            bytes.Length != Header + bytes[5] * 16)
        {
            return false;
        }

        RemoteDisplay[] displays = new RemoteDisplay[bytes[5]];
        for (int display = 0; display < displays.Length; display++)
        {
            ReadOnlySpan<byte> row = bytes[(Header + display * 16)..];
            int primary = BinaryPrimitives.ReadInt32BigEndian(
                row[12..]);
            // The unsigned cast rejects negative values along with anything above 1.
            if ((uint)primary > 1U)
                return false;
            displays[display] = new RemoteDisplay(
                BinaryPrimitives.ReadInt32BigEndian(row),
                BinaryPrimitives.ReadInt32BigEndian(row[4..]),
                BinaryPrimitives.ReadInt32BigEndian(row[8..]),
                primary == 1);
        }

        try
        {
            // The kind byte is cast unchecked; Validate rejects an undefined kind, and its
            // exception becomes a false result.
            DisplayControlPacket value = new(
                (DisplayControlKind)bytes[4],
                BinaryPrimitives.ReadInt32BigEndian(bytes[8..]),
                BinaryPrimitives.ReadInt32BigEndian(bytes[12..]),
                BinaryPrimitives.ReadInt64BigEndian(bytes[16..]),
                BinaryPrimitives.ReadInt64BigEndian(bytes[24..]),
                displays);
            value.Validate();
            packet = value;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private void Validate()
    {
        RemoteDisplay[] displays = Displays ??
            Array.Empty<RemoteDisplay>();
        // Every kind needs Selection within 0 to 15 and non-negative counters.
        if (!Enum.IsDefined(Kind) || Selection is < 0 or >= MaxDisplays ||
            Request < 0 || InputFence < 0 || FrameSequence < 0)
            throw new InvalidDataException("Invalid display control.");
        if (Kind == DisplayControlKind.Inventory)
        {
            // An inventory needs 1 to 16 displays, each with Index equal to its position and sides
            // from 1 to 32768, and Selection inside the list.
            if (Request != 0 || InputFence != 0 || FrameSequence != 0 ||
                displays.Length is < 1 or > MaxDisplays ||
                Selection >= displays.Length ||
                displays.Where((display, index) =>
                    display.Index != index ||
                    display.Width is < 1 or > 32768 ||
                    display.Height is < 1 or > 32768).Any())
            {
                throw new InvalidDataException(
                    "Invalid display inventory.");
            }
        }
        else if (Request == 0 || displays.Length != 0 ||
            Kind != DisplayControlKind.Select && InputFence != 0 ||
            Kind == DisplayControlKind.Ready && FrameSequence == 0 ||
            Kind != DisplayControlKind.Ready && FrameSequence != 0)
        {
            throw new InvalidDataException("Invalid display selection.");
        }
    }
}
