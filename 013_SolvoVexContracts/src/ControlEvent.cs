/*
 * Encodes and decodes remote input events as fixed 28-byte big-endian packets holding a magic
 * number, a version, the kind, flags, a positive sequence and three int values whose meaning
 * depends on the kind. Encode throws for any event that fails IsValid. TryDecode first rejects a
 * wrong length, magic or version, then applies the same IsValid check, so decoding succeeds only
 * for events that Encode would also accept.
 */
using System.Buffers.Binary;
using System.IO;

namespace SolvoVex.Contracts;

public enum ControlEventKind : byte
{
    MouseMove = 1,
    MouseButton = 2,
    MouseWheel = 3,
    SecureAttention = 4,
    Text = 5,
    Key = 6,
    /// <summary>
    /// These aliases reuse values 1 and 2, so decoding gives the same enum value and Enum.IsDefined
    /// accepts it.
    /// </summary>
    PointerMove = MouseMove,
    PointerButton = MouseButton,
}

[Flags]
public enum ControlEventFlags : ushort
{
    None = 0, Down = 1, Extended = 2
}
public enum ControlMouseButton : byte
{
    None = 0, Left, Right, Middle, X1, X2
}

/// <summary>Packet-equivalent remote input operation.</summary>
public sealed record ControlEvent(long Sequence, ControlEventKind Kind, ControlEventFlags Flags, int Value1, int Value2, int Value3)
{
    private const uint Magic = 0x4a524332;
    private const byte Version = 1;
    public const int PacketLength = 28;

    public byte[] Encode()
    {
        if (!IsValid()) throw new InvalidDataException("Invalid control event.");
        var bytes = new byte[PacketLength];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = Version;
        span[5] = (byte)Kind;
        // The byte layout is magic at 0, version at 4, kind at 5, flags at 6, sequence at 8, then
        // the values at 16, 20 and 24, which ends exactly at PacketLength.
        BinaryPrimitives.WriteUInt16BigEndian(span[6..], (ushort)Flags);
        BinaryPrimitives.WriteInt64BigEndian(span[8..], Sequence);
        BinaryPrimitives.WriteInt32BigEndian(span[16..], Value1);
        BinaryPrimitives.WriteInt32BigEndian(span[20..], Value2);
        BinaryPrimitives.WriteInt32BigEndian(span[24..], Value3);
        return bytes;
    }
    public static bool TryDecode(ReadOnlySpan<byte> packet, out ControlEvent? controlEvent)
    {
        controlEvent = null;
        if (packet.Length != PacketLength || BinaryPrimitives.ReadUInt32BigEndian(packet) != Magic || packet[4] != Version) return false;
        // Kind comes straight from the raw byte and may be undefined, so IsValid is what rejects
        // it.
        var decoded = new ControlEvent(BinaryPrimitives.ReadInt64BigEndian(packet[8..]), (ControlEventKind)packet[5], (ControlEventFlags)BinaryPrimitives.ReadUInt16BigEndian(packet[6..]), BinaryPrimitives.ReadInt32BigEndian(packet[16..]), BinaryPrimitives.ReadInt32BigEndian(packet[20..]), BinaryPrimitives.ReadInt32BigEndian(packet[24..]));
        if (!decoded.IsValid()) return false;
        controlEvent = decoded;
        return true;
    }
    private bool IsValid()
    {
        // A bit other than Down or Extended fails here, so a raw flags value of 4 is rejected.
        if (Sequence <= 0 || !Enum.IsDefined(Kind) || (Flags & ~(ControlEventFlags.Down | ControlEventFlags.Extended)) != 0) return false;
        var coordinates = Value1 is >= 0 and <= ushort.MaxValue && Value2 is >= 0 and <= ushort.MaxValue;
        // With kind-specific rules, a MouseWheel with Value3 of 1300 fails, and Key is the only
        // kind that also allows Extended.
        return Kind switch
        {
            ControlEventKind.MouseMove => coordinates && Flags == 0 && Value3 == 0,
            ControlEventKind.MouseButton => coordinates && (Flags & ControlEventFlags.Extended) == 0 && Enum.IsDefined((ControlMouseButton)Value3),
            ControlEventKind.MouseWheel => coordinates && Flags == 0 && Value3 is >= -1200 and <= 1200 && Value3 != 0,
            ControlEventKind.SecureAttention => Flags == 0 && Value1 > 0 && Value2 == 0 && Value3 == 0,
            ControlEventKind.Text => Flags == 0 && UnicodeInput.IsScalar(Value1) && Value2 == 0 && Value3 == 0,
            ControlEventKind.Key => Value1 is >= 1 and <= 254 && Value2 == 0 && Value3 == 0,
            _ => false
        };
    }
}
