/*
 * Defines the wire form of one fragment: a fixed 128-byte big-endian header followed by the
 * payload. The header holds the magic at 0, version at 4, flags at 5, codec ID length at 6, a zero
 * byte at 7, epoch at 8, sequence at 16, timestamp at 24, duration at 32, index at 36, count at
 * 38, unit length at 40 and payload length at 44. The codec ID characters start at 48 and are
 * followed by zero padding up to byte 128. Encode writes and TryDecode reads this same layout, and
 * both run Validate, so out-of-range field values are refused on either side.
 */
using System.Buffers.Binary;
using System.IO;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Transport;

[Flags]
public enum VideoTransportFragmentFlags : byte
{
    None = 0,
    RecoveryFrame = 0b0000_0001
}

public sealed record VideoTransportFragment(
    VideoCodecId CodecId,
    VideoStreamEpoch Epoch,
    ulong AccessUnitSequence,
    long PresentationTimestampMicroseconds,
    int DurationMicroseconds,
    VideoTransportFragmentFlags Flags,
    ushort FragmentIndex,
    ushort FragmentCount,
    int AccessUnitLength,
    ReadOnlyMemory<byte> Payload)
{
    private const uint Magic = 0x4a52_5631;
    private const byte Version = 1;
    public const int HeaderLength = 128;
    /// <summary>
    /// At 1,048,576 bytes per packet, a single fragment carries at most 1,048,448 payload bytes.
    /// </summary>
    public const int MaxPacketBytes = 1_048_576;
    public const int MaxFragmentPayloadBytes = MaxPacketBytes - HeaderLength;
    public const int MaxFragments = 256;

    public byte[] Encode()
    {
        Validate();
        var buffer = new byte[checked(HeaderLength + Payload.Length)];

        Encode(buffer);
        return buffer;
    }

    public int Encode(Span<byte> destination)
    {
        Validate();
        var length = checked(HeaderLength + Payload.Length);
        if (destination.Length < length)
        {
            throw new ArgumentException("The fragment destination is too small.", nameof(destination));
        }

        var output = destination[..length];
        // Clearing first zeroes byte 7 and the padding after the codec ID, both of which TryDecode
        // requires to be zero.
        output.Clear();
        BinaryPrimitives.WriteUInt32BigEndian(output, Magic);
        output[4] = Version;
        output[5] = (byte)Flags;
        // Checked casts make a codec ID longer than 255 characters, or a character above 255,
        // throw instead of being truncated.
        output[6] = checked((byte)CodecId.Value.Length);
        BinaryPrimitives.WriteUInt64BigEndian(output[8..], Epoch.Value);
        BinaryPrimitives.WriteUInt64BigEndian(output[16..], AccessUnitSequence);
        BinaryPrimitives.WriteInt64BigEndian(output[24..], PresentationTimestampMicroseconds);
        BinaryPrimitives.WriteInt32BigEndian(output[32..], DurationMicroseconds);
        BinaryPrimitives.WriteUInt16BigEndian(output[36..], FragmentIndex);
        BinaryPrimitives.WriteUInt16BigEndian(output[38..], FragmentCount);
        BinaryPrimitives.WriteInt32BigEndian(output[40..], AccessUnitLength);
        BinaryPrimitives.WriteInt32BigEndian(output[44..], Payload.Length);
        for (var index = 0; index < CodecId.Value.Length; index++)
        {
            output[48 + index] = checked((byte)CodecId.Value[index]);
        }

        Payload.Span.CopyTo(output[HeaderLength..]);
        return length;
    }

    /// <summary>
    /// The inverse of Encode. The payload is a slice of the packet, not a copy. Reserved bytes and
    /// the padding after the codec ID must be zero, and the declared payload length must match.
    /// </summary>
    public static bool TryDecode(ReadOnlyMemory<byte> packet, out VideoTransportFragment? fragment)
    {
        fragment = null;
        var input = packet.Span;
        // Rejects an empty payload, a wrong magic or version, a nonzero byte 7, a codec ID length
        // of zero or above VideoCodecId.MaxLength, and a header payload length that disagrees with
        // the actual packet size.
        if (input.Length <= HeaderLength || input.Length > MaxPacketBytes ||
            BinaryPrimitives.ReadUInt32BigEndian(input) != Magic ||
            input[4] != Version ||
            input[7] != 0 ||
            input[6] is 0 or > VideoCodecId.MaxLength ||
            BinaryPrimitives.ReadInt32BigEndian(input[44..]) != input.Length - HeaderLength ||
            input[(48 + input[6])..HeaderLength].IndexOfAnyExcept((byte)0) >= 0)
        {
            return false;
        }

        var epoch = BinaryPrimitives.ReadUInt64BigEndian(input[8..]);
        if (epoch == 0)
        {
            return false;
        }

        try
        {
            fragment = new VideoTransportFragment(
                new VideoCodecId(System.Text.Encoding.ASCII.GetString(input.Slice(48, input[6]))),
                new VideoStreamEpoch(epoch),
                BinaryPrimitives.ReadUInt64BigEndian(input[16..]),
                BinaryPrimitives.ReadInt64BigEndian(input[24..]),
                BinaryPrimitives.ReadInt32BigEndian(input[32..]),
                (VideoTransportFragmentFlags)input[5],
                BinaryPrimitives.ReadUInt16BigEndian(input[36..]),
                BinaryPrimitives.ReadUInt16BigEndian(input[38..]),
                BinaryPrimitives.ReadInt32BigEndian(input[40..]),
                packet[HeaderLength..]).Validate();
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            // Failures from the constructors or from Validate become a false result instead of
            // escaping. Other exception types still propagate.
            fragment = null;
            return false;
        }
    }

    /// <summary>
    /// Enforces these limits: duration from 1 to 1,000,000 µs, no flag bits other than
    /// RecoveryFrame, 1 to 256 fragments with the index below the count, unit length up to
    /// EncodedVideoAccessUnit.MaxPayloadBytes, and a nonempty payload no larger than either the
    /// unit or a packet allows. Returns this so it can be chained after construction.
    /// </summary>
    public VideoTransportFragment Validate()
    {
        if (string.IsNullOrWhiteSpace(CodecId.Value) ||
            Epoch.Value == 0 ||
            AccessUnitSequence == 0 ||
            PresentationTimestampMicroseconds < 0 ||
            DurationMicroseconds is <= 0 or > 1_000_000 ||
            (Flags & ~VideoTransportFragmentFlags.RecoveryFrame) != 0 ||
            FragmentCount is > MaxFragments or 0 ||
            FragmentIndex >= FragmentCount ||
            AccessUnitLength is <= 0 or > EncodedVideoAccessUnit.MaxPayloadBytes ||
            Payload.IsEmpty ||
            Payload.Length > MaxFragmentPayloadBytes ||
            Payload.Length > AccessUnitLength)
        {
            throw new InvalidDataException("Invalid codec-neutral video fragment.");
        }

        return this;
    }
}
