/*
 * Encodes and decodes video control messages as a 48-byte big-endian header, followed by the codec
 * id and then the profile, one ASCII byte per character. Encode runs Validate before writing.
 * TryDecode runs it after parsing and turns its InvalidDataException into a false result, so a
 * packet that fails Validate can be neither written nor decoded.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
namespace SolvoVex.Contracts;
public sealed record ViewVideoControlPacket(
    ViewVideoControlKind Kind,
    ulong Epoch,
    ulong LastSequence,
    string CodecId,
    string Profile = "",
    ViewVideoRecoveryReason RecoveryReason = ViewVideoRecoveryReason.None,
    int RoundTripMicroseconds = 0,
    int PacketLossPartsPerMillion = 0,
    long EstimatedBitrateBitsPerSecond = 0)
{
    public const ulong NoSequence = 0;
    public const ulong FirstMediaSequence = 1;
    private const uint Magic = 0x4a525643; // JRVC
    private const byte Version = 1;
    private const int HeaderLength = 48;
    /// <summary>
    /// The header plus at most 64 codec bytes and 64 profile bytes, giving 176.
    /// </summary>
    public const int MaxPacketBytes = HeaderLength + 128;
    public byte[] Encode()
    {
        Validate();
        int codecLength = CodecId.Length, profileLength = Profile.Length;
        // For codec "jrs4" with no profile, the packet is 48 + 4 + 0 = 52 bytes, with byte 6 = 4
        // and byte 7 = 0.
        byte[] packet = new byte[checked(HeaderLength + codecLength + profileLength)];
        var span = packet.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = Version;
        span[5] = (byte)Kind;
        // Validate limits both strings to at most 64 ASCII characters, so these checked casts fit
        // in a byte.
        span[6] = checked((byte)codecLength);
        span[7] = checked((byte)profileLength);
        BinaryPrimitives.WriteUInt64BigEndian(span[8..], Epoch);
        BinaryPrimitives.WriteUInt64BigEndian(span[16..], LastSequence);
        BinaryPrimitives.WriteInt32BigEndian(span[24..], RoundTripMicroseconds);
        BinaryPrimitives.WriteInt32BigEndian(span[28..], PacketLossPartsPerMillion);
        BinaryPrimitives.WriteInt64BigEndian(span[32..], EstimatedBitrateBitsPerSecond);
        // Bytes 41 to 47 stay zero, and TryDecode rejects a packet where any of them is set.
        span[40] = (byte)RecoveryReason;
        for (int index = 0; index < codecLength; index++)
            span[HeaderLength + index] = checked((byte)CodecId[index]);
        for (int index = 0; index < profileLength; index++)
            span[HeaderLength + codecLength + index] = checked((byte)Profile[index]);
        return packet;
    }
    public static bool TryDecode(ReadOnlySpan<byte> packet, out ViewVideoControlPacket? control)
    {
        control = null;
        if (packet.Length < HeaderLength || packet.Length > MaxPacketBytes ||
            BinaryPrimitives.ReadUInt32BigEndian(packet) != Magic ||
            packet[4] != Version || packet[41..48].IndexOfAnyExcept((byte)0) >= 0)
            return false;
        int codecLength = packet[6], profileLength = packet[7];
        // The lengths are bounded before the stackalloc, so each buffer holds at most 64 chars.
        // The total must match exactly, which leaves no trailing bytes.
        if (codecLength is <= 0 or > 64 || profileLength > 64 ||
            packet.Length != HeaderLength + codecLength + profileLength)
            return false;
        Span<char> codec = stackalloc char[codecLength], profile = stackalloc char[profileLength];
        for (int index = 0; index < codecLength; index++)
        {
            byte value = packet[HeaderLength + index];
            // A byte above 127 is not ASCII. Rejecting it keeps the decoded text identical to what
            // Encode would write back.
            if (value > 127) return false;
            codec[index] = (char)value;
        }
        for (int index = 0; index < profileLength; index++)
        {
            byte value = packet[HeaderLength + codecLength + index];
            if (value > 127) return false;
            profile[index] = (char)value;
        }
        try
        {
            var result = new ViewVideoControlPacket(
                (ViewVideoControlKind)packet[5],
                BinaryPrimitives.ReadUInt64BigEndian(packet[8..]),
                BinaryPrimitives.ReadUInt64BigEndian(packet[16..]),
                codec.ToString(), profile.ToString(),
                (ViewVideoRecoveryReason)packet[40],
                BinaryPrimitives.ReadInt32BigEndian(packet[24..]),
                BinaryPrimitives.ReadInt32BigEndian(packet[28..]),
                BinaryPrimitives.ReadInt64BigEndian(packet[32..]));
            // Kind and RecoveryReason are raw casts of header bytes, so an undefined value is
            // rejected only by this call.
            result.Validate();
            control = result;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
    /// <summary>
    /// Returns this so the call can follow construction. For every kind, Epoch must be nonzero and
    /// the codec must be an identifier. Any kind not named in a branch is checked as transport
    /// feedback: round trip 0 to 30,000,000 microseconds, loss 0 to 1,000,000 parts per million and
    /// bitrate 0 to 1,000,000,000 bits per second, with an empty profile and reason None.
    /// </summary>
    public ViewVideoControlPacket Validate()
    {
        if (!Enum.IsDefined(Kind) || Epoch == 0 ||
            !IsIdentifier(CodecId, 64) || Profile is null || Profile.Length > 64)
            throw new InvalidDataException("Invalid RFV view control packet.");
        // Capability messages must name a profile. Sequence, reason and all metrics must stay
        // zero.
        if (Kind is ViewVideoControlKind.CapabilityRequest or ViewVideoControlKind.CapabilityGrant)
        {
            if (!IsIdentifier(Profile, 64) || LastSequence != NoSequence ||
                RecoveryReason != ViewVideoRecoveryReason.None || RoundTripMicroseconds != 0 ||
                PacketLossPartsPerMillion != 0 || EstimatedBitrateBitsPerSecond != 0)
                throw new InvalidDataException("Invalid RFV capability control packet.");
        }
        else if (Kind is ViewVideoControlKind.RecoveryRequest or ViewVideoControlKind.Fallback)
        {
            // Recovery requests and fallbacks need a defined reason other than None. LastSequence
            // is left unchecked in this branch.
            if (Profile.Length != 0 || !Enum.IsDefined(RecoveryReason) ||
                RecoveryReason == ViewVideoRecoveryReason.None || RoundTripMicroseconds != 0 ||
                PacketLossPartsPerMillion != 0 || EstimatedBitrateBitsPerSecond != 0)
                throw new InvalidDataException("Invalid RFV recovery control packet.");
        }
        else if (Kind == ViewVideoControlKind.RecoveryDecoded)
        {
            // RecoveryDecoded acknowledges a media sequence, so its LastSequence must be at least
            // FirstMediaSequence.
            if (LastSequence < FirstMediaSequence || Profile.Length != 0 ||
                RecoveryReason != ViewVideoRecoveryReason.None || RoundTripMicroseconds != 0 ||
                PacketLossPartsPerMillion != 0 || EstimatedBitrateBitsPerSecond != 0)
                throw new InvalidDataException("Invalid RFV recovery acknowledgement.");
        }
        else if (Kind is ViewVideoControlKind.FramePresentationRequest or ViewVideoControlKind.FramePresented
            or ViewVideoControlKind.FramePresentationCancel or ViewVideoControlKind.FramePresentationClose)
        {
            // Presentation kinds pair only with codec "jrs4". FramePresented reports a sequence of
            // 1 or more, while request, cancel and close must send NoSequence.
            if (CodecId != "jrs4" || (Kind == ViewVideoControlKind.FramePresented && LastSequence < FirstMediaSequence) ||
                (Kind != ViewVideoControlKind.FramePresented && LastSequence != NoSequence) ||
                Profile.Length != 0 || RecoveryReason != ViewVideoRecoveryReason.None ||
                RoundTripMicroseconds != 0 || PacketLossPartsPerMillion != 0 ||
                EstimatedBitrateBitsPerSecond != 0)
                throw new InvalidDataException("Invalid RFV presentation control packet.");
        }
        else if (Profile.Length != 0 || RecoveryReason != ViewVideoRecoveryReason.None ||
            RoundTripMicroseconds is < 0 or > 30_000_000 ||
            PacketLossPartsPerMillion is < 0 or > 1_000_000 ||
            EstimatedBitrateBitsPerSecond is < 0 or > 1_000_000_000)
            throw new InvalidDataException("Invalid RFV transport feedback packet.");
        return this;
    }
    /// <summary>
    /// Accepts a non-blank string of up to maxLength ASCII letters, digits, '-', '.' and '_'. For
    /// example, "abc-1.0" passes and "abc 1" fails.
    /// </summary>
    private static bool IsIdentifier(string value, int maxLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength &&
           value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or
               '_');
}
