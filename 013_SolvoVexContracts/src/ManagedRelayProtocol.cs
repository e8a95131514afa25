/*
 * Frames relay datagrams in a fixed binary layout authenticated by a truncated HMAC-SHA256 tag,
 * and converts 16-byte allocation IDs to unpadded URL-safe Base64 text and back. Encode and
 * TryDecode share ValidatePacket, so both sides enforce the same enum, length and kind rules. On a
 * bad packet, Encode throws InvalidDataException while TryDecode returns false. Both take the same
 * 32-byte key, and a datagram only decodes under the key it was encoded with.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SolvoVex.Contracts;

/// <summary>
/// Record equality compares AllocationId and Payload by array reference, not by content, so two
/// decoded copies of the same datagram are not equal.
/// </summary>
public sealed record ManagedRelayPacket(
    ManagedRelayPacketKind Kind,
    ManagedRelayChannel Channel,
    ManagedRelayParticipantRole Role,
    byte[] AllocationId,
    ulong Sequence,
    byte[] Payload);

public static class ManagedRelayProtocol
{
    private const uint Magic = 0x4A525231;
    private const byte Version = 1;
    /// <summary>
    /// Big-endian header layout: bytes 0–3 magic, 4 version, 5 kind, 6 channel, 7 role, 8–23
    /// allocation ID, 24–31 sequence, 32–33 payload length, with the payload starting at 34.
    /// </summary>
    private const int HeaderLength = 34;
    /// <summary>
    /// Only the first 16 of the 32 HMAC-SHA256 bytes are sent.
    /// </summary>
    private const int TagLength = 16;

    public const int AllocationIdLength = 16;
    public const int AuthenticationKeyLength = 32;
    public const int MaximumDatagramLength = 1232;
    /// <summary>
    /// The largest packet exactly fills the datagram limit: 34 + 1182 + 16 = 1232.
    /// </summary>
    public const int MaximumPayloadLength = 1182;

    public static byte[] Encode(ManagedRelayPacket packet, ReadOnlySpan<byte> authenticationKey)
    {
        ValidatePacket(packet, authenticationKey);
        var encoded = new byte[HeaderLength + packet.Payload.Length + TagLength];
        var span = encoded.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = Version;
        span[5] = (byte)packet.Kind;
        span[6] = (byte)packet.Channel;
        span[7] = (byte)packet.Role;
        packet.AllocationId.CopyTo(span.Slice(8, AllocationIdLength));
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(24, sizeof(ulong)), packet.Sequence);
        // This cannot overflow once ValidatePacket has capped the payload at 1182.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(32, sizeof(ushort)), checked((ushort)packet.Payload.Length));
        packet.Payload.CopyTo(span.Slice(HeaderLength));
        Span<byte> tag = stackalloc byte[AuthenticationKeyLength];
        // The MAC covers the header and payload, that is, everything except the trailing tag area,
        // which is still zero at this point.
        HMACSHA256.HashData(authenticationKey, span[..^TagLength], tag);
        tag[..TagLength].CopyTo(span.Slice(span.Length - TagLength));
        CryptographicOperations.ZeroMemory(tag);
        return encoded;
    }

    /// <summary>
    /// Reverses Encode: the tag must verify under the key, and the header, lengths and kind rules
    /// must match exactly; any other datagram leaves packet null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> encoded, ReadOnlySpan<byte> authenticationKey, out ManagedRelayPacket? packet)
    {
        packet = null;
        // The cheap structural checks run before the MAC. The length test comes first, so the
        // magic and length-field reads never index past a short span. For example, a 50-byte
        // datagram passes only if its length field is 0 (34 + 0 + 16).
        if (authenticationKey.Length != AuthenticationKeyLength ||
            encoded.Length is < HeaderLength + TagLength or > MaximumDatagramLength ||
            BinaryPrimitives.ReadUInt32BigEndian(encoded) != Magic ||
            encoded[4] != Version ||
            encoded.Length != HeaderLength + BinaryPrimitives.ReadUInt16BigEndian(encoded.Slice(32, sizeof(ushort))) + TagLength)
        {
            return false;
        }

        Span<byte> tag = stackalloc byte[AuthenticationKeyLength];
        HMACSHA256.HashData(authenticationKey, encoded[..^TagLength], tag);
        // The truncated tag is compared in constant time.
        var valid = CryptographicOperations.FixedTimeEquals(tag[..TagLength], encoded[^TagLength..]);
        CryptographicOperations.ZeroMemory(tag);
        if (!valid) return false;
        var decoded = new ManagedRelayPacket(
            (ManagedRelayPacketKind)encoded[5],
            (ManagedRelayChannel)encoded[6],
            (ManagedRelayParticipantRole)encoded[7],
            encoded.Slice(8, AllocationIdLength).ToArray(),
            BinaryPrimitives.ReadUInt64BigEndian(encoded.Slice(24, sizeof(ulong))),
            encoded[HeaderLength..^TagLength].ToArray());
        // The enum and kind/payload rules are checked only after the tag verifies. The key length
        // was already checked above, so any rejection here comes from the packet contents.
        try
        {
            ValidatePacket(decoded, authenticationKey);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        packet = decoded;
        return true;
    }

    public static string EncodeAllocationId(ReadOnlySpan<byte> allocationId)
    {
        if (allocationId.Length != AllocationIdLength)
        {
            throw new ArgumentOutOfRangeException(nameof(allocationId));
        }

        // A 16-byte ID gives 24 Base64 characters ending in "==", so the result is 22 URL-safe
        // characters.
        return Convert.ToBase64String(allocationId, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static bool TryDecodeAllocationId(string? value, out byte[] allocationId)
    {
        allocationId = Array.Empty<byte>();
        // The 20–24 length window is loose; the final 16-byte length check is what decides.
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 20 or > 24) return false;
        try
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            // This restores the padding. For 22 characters, 22 % 4 = 2, so two '=' are added. A
            // 21-character value gets three, which Base64 rejects with FormatException.
            padded += new string('=', (4 - (padded.Length % 4)) % 4);
            allocationId = Convert.FromBase64String(padded);
            return allocationId.Length == AllocationIdLength;
        }
        catch (FormatException)
        {
            allocationId = Array.Empty<byte>();
            return false;
        }
    }

    private static void ValidatePacket(ManagedRelayPacket packet, ReadOnlySpan<byte> authenticationKey)
    {
        ArgumentNullException.ThrowIfNull(packet);
        if (!Enum.IsDefined(packet.Kind) ||
            !Enum.IsDefined(packet.Channel) ||
            !Enum.IsDefined(packet.Role))
        {
            throw new InvalidDataException("Managed relay packet enum value is invalid.");
        }

        if (packet.AllocationId.Length != AllocationIdLength)
        {
            throw new InvalidDataException("Managed relay allocation ID has an invalid length.");
        }

        if (authenticationKey.Length != AuthenticationKeyLength)
        {
            throw new InvalidDataException("Managed relay authentication key has an invalid length.");
        }

        // Data packets must carry a payload, and every other kind must carry none.
        if (packet.Payload.Length > MaximumPayloadLength ||
            packet.Kind == ManagedRelayPacketKind.Data && packet.Payload.Length == 0 ||
            packet.Kind != ManagedRelayPacketKind.Data && packet.Payload.Length != 0)
        {
            throw new InvalidDataException("Managed relay payload is invalid.");
        }
    }
}
