/*
 * Splits a message into numbered Data fragments and serializes each fragment into a 22-byte
 * big-endian header followed by its payload. Control fragments such as Hello, Acknowledgement,
 * KeepAlive, Close and PathProbe use the same layout. Fragment builds the records, Encode turns
 * one record into bytes, and TryDecode parses bytes back. Encode and TryDecode both run
 * IsStructurallyValid, so the per-kind rules on message ID, index, count and payload size hold in
 * both directions.
 */
using System.Buffers.Binary;

namespace SolvoVex.Contracts;

public sealed record ManagedTransportFragment(
    ManagedTransportFragmentKind Kind,
    ManagedRelayChannel Channel,
    ulong MessageId,
    ushort FragmentIndex,
    ushort FragmentCount,
    byte[] Payload);

public static class ManagedTransportFragmentProtocol
{
    private const uint Magic = 0x4A524D31;
    private const byte Version = 1;
    /// <summary>
    /// Layout: bytes 0–3 magic, 4 version, 5 kind, 6 channel, 7 reserved zero, 8–15 message ID,
    /// 16–17 fragment index, 18–19 fragment count, 20–21 payload length.
    /// </summary>
    public const int HeaderLength = 22;
    public const int MaximumPlaintextLength = 1408;
    public const int ConservativePlaintextLength = 1138;
    /// <summary>
    /// A fragment carries at most 1408 − 22 = 1386 payload bytes; the conservative size below works
    /// out to 1138 − 22 = 1116.
    /// </summary>
    public const int MaximumFragmentPayloadLength = MaximumPlaintextLength - HeaderLength;
    public const int ConservativeFragmentPayloadLength = ConservativePlaintextLength - HeaderLength;
    /// <summary>
    /// At the default fragment size this caps a message at 1116 × 8192 = 9,142,272 bytes.
    /// </summary>
    public const int MaximumFragmentsPerMessage = 8192;

    public static byte[] Encode(ManagedTransportFragment fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        if (!IsStructurallyValid(fragment))
        {
            throw new InvalidDataException("Invalid managed transport fragment.");
        }

        var encoded = new byte[HeaderLength + fragment.Payload.Length];
        var span = encoded.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = Version;
        span[5] = (byte)fragment.Kind;
        span[6] = (byte)fragment.Channel;
        // Reserved byte; TryDecode rejects any fragment where it is not zero.
        span[7] = 0;
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(8, sizeof(ulong)), fragment.MessageId);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(16, sizeof(ushort)), fragment.FragmentIndex);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(18, sizeof(ushort)), fragment.FragmentCount);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(20, sizeof(ushort)), checked((ushort)fragment.Payload.Length));
        fragment.Payload.CopyTo(span.Slice(HeaderLength));
        return encoded;
    }

    public static bool TryDecode(ReadOnlySpan<byte> encoded, out ManagedTransportFragment? fragment)
    {
        fragment = null;
        // The enum bytes are checked before any record is built. The minimum-length check guards
        // every fixed-offset header read that follows.
        if (encoded.Length is < HeaderLength or > MaximumPlaintextLength ||
            BinaryPrimitives.ReadUInt32BigEndian(encoded) != Magic ||
            encoded[4] != Version ||
            !Enum.IsDefined((ManagedTransportFragmentKind)encoded[5]) ||
            !Enum.IsDefined((ManagedRelayChannel)encoded[6]) ||
            encoded[7] != 0)
        {
            return false;
        }
        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(encoded.Slice(20, sizeof(ushort)));
        // The declared payload length must account for every byte, so both trailing and missing
        // bytes fail.
        if (encoded.Length != HeaderLength + payloadLength)
        {
            return false;
        }
        var decoded = new ManagedTransportFragment(
            (ManagedTransportFragmentKind)encoded[5],
            (ManagedRelayChannel)encoded[6],
            BinaryPrimitives.ReadUInt64BigEndian(encoded.Slice(8, sizeof(ulong))),
            BinaryPrimitives.ReadUInt16BigEndian(encoded.Slice(16, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16BigEndian(encoded.Slice(18, sizeof(ushort))),
            encoded.Slice(HeaderLength).ToArray());
        if (!IsStructurallyValid(decoded)) return false;
        fragment = decoded;
        return true;
    }

    public static IReadOnlyList<ManagedTransportFragment> Fragment(
        ManagedRelayChannel channel,
        ulong messageId,
        ReadOnlySpan<byte> payload)
        => Fragment(channel, messageId, payload, ConservativeFragmentPayloadLength);

    public static IReadOnlyList<ManagedTransportFragment> Fragment(
        ManagedRelayChannel channel,
        ulong messageId,
        ReadOnlySpan<byte> payload,
        int maximumFragmentPayloadLength)
    {
        // A Data message needs a nonzero ID and a non-empty payload. The size-cap multiplication
        // runs only after the range check, so it stays at most 1386 × 8192 and cannot overflow.
        if (!Enum.IsDefined(channel) ||
            messageId == 0 ||
            payload.IsEmpty ||
            maximumFragmentPayloadLength is <= 0 or > MaximumFragmentPayloadLength ||
            payload.Length > maximumFragmentPayloadLength * MaximumFragmentsPerMessage)
        {
            throw new InvalidDataException("Managed transport message is invalid.");
        }

        // Ceiling division. For example, 2500 bytes at 1116 per fragment gives (2500 + 1115) /
        // 1116 = 3 fragments, at offsets 0, 1116 and 2232 with lengths 1116, 1116 and 268.
        var count = checked(payload.Length + maximumFragmentPayloadLength - 1) / maximumFragmentPayloadLength;
        var fragments = new ManagedTransportFragment[count];
        for (var index = 0; index < count; index++)
        {
            var offset = index * maximumFragmentPayloadLength;
            var length = Math.Min(maximumFragmentPayloadLength, payload.Length - offset);
            // Each fragment gets its own copied slice. The ushort casts fit because count is at
            // most 8192.
            fragments[index] = new ManagedTransportFragment(
                ManagedTransportFragmentKind.Data,
                channel,
                messageId,
                checked((ushort)index),
                checked((ushort)count),
                payload.Slice(offset, length).ToArray());
        }
        return fragments;
    }

    private static bool IsStructurallyValid(ManagedTransportFragment fragment)
    {
        // Payloads above 1386 bytes are rejected for every kind before the per-kind rules apply.
        if (!Enum.IsDefined(fragment.Kind) ||
            !Enum.IsDefined(fragment.Channel) ||
            fragment.Payload.Length > MaximumFragmentPayloadLength)
        {
            return false;
        }

        // Data needs index below count and count between 1 and 8192. Only Data, Acknowledgement
        // and PathProbe may carry a nonzero message ID, and Acknowledgement must. Hello carries 16
        // to 64 payload bytes, at least one allocation ID's length. Any kind not matched here is
        // rejected.
        return fragment.Kind switch
        {
            ManagedTransportFragmentKind.Data =>
                fragment.MessageId > 0 &&
                fragment.FragmentCount is > 0 and <= MaximumFragmentsPerMessage &&
                fragment.FragmentIndex < fragment.FragmentCount &&
                fragment.Payload.Length > 0,
            ManagedTransportFragmentKind.Acknowledgement =>
                fragment.MessageId > 0 &&
                fragment.FragmentIndex == 0 &&
                fragment.FragmentCount == 0 &&
                fragment.Payload.Length == 0,
            ManagedTransportFragmentKind.Hello =>
                fragment.MessageId == 0 &&
                fragment.FragmentIndex == 0 &&
                fragment.FragmentCount == 0 &&
                fragment.Payload.Length is >= ManagedRelayProtocol.AllocationIdLength and <= 64,
            ManagedTransportFragmentKind.KeepAlive or
            ManagedTransportFragmentKind.Close =>
                fragment.MessageId == 0 &&
                fragment.FragmentIndex == 0 &&
                fragment.FragmentCount == 0 &&
                fragment.Payload.Length == 0,
            ManagedTransportFragmentKind.PathProbe =>
                fragment.MessageId > 0 &&
                fragment.FragmentIndex == 0 &&
                fragment.FragmentCount == 0 &&
                fragment.Payload.Length > 0,
            _ => false,
        };
    }
}
