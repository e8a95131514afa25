/*
 * Serializes screen settings as a fixed 20-byte record: the ASCII tag "JRQ1" followed by four
 * big-endian 32-bit fields (Kind, Request, Quality, MaximumHeight). Encode and Decode both call
 * ScreenSettingsWire.IsValid, so a record that fails those checks can be neither written nor read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
namespace SolvoVex.Contracts;
public sealed record ScreenSettingsPacket(
    uint Kind,
    uint Request,
    ScreenQualityMode Quality,
    int MaximumHeight)
{
    public byte[] Encode()
    {
        var result = new byte[20];
        "JRQ1"u8.CopyTo(result);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(4), Kind);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(8), Request);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(12), (uint)Quality);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(16), MaximumHeight);
        // Kind 2 is checked as a response and any other Kind as a request, so Kind 3 fails the
        // Kind match and throws.
        if (!ScreenSettingsWire.IsValid(result, Kind == 2u))
            throw new InvalidDataException("Invalid screen settings.");
        return result;
    }
    /// <summary>
    /// The caller states which side it expects: accepted true demands Kind 2, and false demands
    /// Kind 1.
    /// </summary>
    public static ScreenSettingsPacket Decode(ReadOnlySpan<byte> bytes, bool accepted)
    {
        if (!ScreenSettingsWire.IsValid(bytes, accepted))
            throw new InvalidDataException("Invalid screen settings.");
        return new(
            BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]),
            BinaryPrimitives.ReadUInt32BigEndian(bytes[8..]),
            (ScreenQualityMode)BinaryPrimitives.ReadUInt32BigEndian(bytes[12..]),
            BinaryPrimitives.ReadInt32BigEndian(bytes[16..]));
    }
}
public static class ScreenSettingsWire
{
    /// <summary>
    /// Requests need a nonzero Request, but responses may carry zero. Quality must be 1 to 4.
    /// MaximumHeight is read unsigned, so a negative height such as -720 becomes a huge value and
    /// fails.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> packet, bool response) =>
        packet.Length == 20 && packet[..4].SequenceEqual("JRQ1"u8) &&
        BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) == (response ? 2u : 1u) &&
        (response || BinaryPrimitives.ReadUInt32BigEndian(packet[8..]) != 0) &&
        BinaryPrimitives.ReadUInt32BigEndian(packet[12..]) is >= 1 and <= 4 &&
        BinaryPrimitives.ReadUInt32BigEndian(packet[16..]) is 0 or 720 or 1080 or 1440;
}
