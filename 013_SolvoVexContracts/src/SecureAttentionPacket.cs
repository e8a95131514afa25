/*
 * Packs a secure attention status into a fixed 20-byte frame: a 4-byte magic, version byte 1, the
 * status byte, two zero bytes, a big-endian 32-bit Request at offset 8 and a 64-bit FrameSequence
 * at offset 12. Encode and TryDecode both apply Valid, so a record that fails it can be neither
 * written nor read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
namespace SolvoVex.Contracts;
public sealed record SecureAttentionPacket(
    SecureAttentionStatus Status,
    int Request = 0,
    long FrameSequence = 0)
{
    public const int Length = 20;
    /// <summary>
    /// Ready needs Request and FrameSequence both positive. Every other status needs FrameSequence
    /// 0, and Requested also needs a positive Request, so (Requested, 5, 0) passes and (Requested,
    /// 0, 0) fails.
    /// </summary>
    private bool Valid => Enum.IsDefined(Status) && Request >= 0 && FrameSequence >= 0 &&
        (Status == SecureAttentionStatus.Ready ? Request > 0 && FrameSequence > 0 : FrameSequence == 0) &&
        (Status != SecureAttentionStatus.Requested || Request > 0);
    public byte[] Encode()
    {
        if (!Valid) throw new InvalidDataException("Invalid secure attention status.");
        var result = new byte[Length];
        BinaryPrimitives.WriteUInt32BigEndian(result, 0x4a524131);
        result[4] = 1;
        result[5] = (byte)Status;
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(8), Request);
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(12), FrameSequence);
        return result;
    }
    public static bool TryDecode(ReadOnlySpan<byte> bytes, out SecureAttentionPacket? packet)
    {
        packet = null;
        // Encode leaves bytes 6 and 7 at zero, so a nonzero value there marks the frame as
        // malformed.
        if (bytes.Length != Length ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x4a524131 ||
            bytes[4] != 1 || bytes[6] != 0 || bytes[7] != 0)
            return false;
        var decoded = new SecureAttentionPacket((SecureAttentionStatus)bytes[5],
            BinaryPrimitives.ReadInt32BigEndian(bytes[8..]),
            BinaryPrimitives.ReadInt64BigEndian(bytes[12..]));
        if (!decoded.Valid) return false;
        packet = decoded;
        return true;
    }
}
