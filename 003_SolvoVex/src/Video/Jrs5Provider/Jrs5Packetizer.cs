/*
 * Splits a validated JRS5 access unit into numbered fragments that each fit a packet size the
 * caller gives, and parses and checks those fragments on the receiving side. Packetize writes the
 * same fixed 88-byte big-endian header onto every fragment, followed by one slice of the payload.
 * The header carries the epoch, sequence, index, count, total and fragment lengths, timing, a
 * recovery flag and a SHA-256 of the whole payload. TryReadHeader reverses that layout and
 * enforces the same limits. TryValidateAccessUnit decodes the payload as a JRS5 packet to confirm
 * the metadata matches it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using SolvoVex.Jrs5;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>
/// Reliable, bounded transport fragmentation for complete JRS5 access units.
/// Byte boundaries, integrity hashes and recovery state are owned solely
/// by the transport layer.
/// </summary>
public sealed class Jrs5Packetizer : IVideoPacketizer
{
    /// <summary>
    /// Header layout by byte offset: magic 0-3, version 4, flags 5, zero bytes 6-7, epoch 8,
    /// sequence 16, index 24, count 28, total length 32, fragment length 36, timestamp 40, duration
    /// 48, zero bytes 52-55, hash 56-87.
    /// </summary>
    public const int FragmentHeaderBytes = 88;
    public const int MaximumFragmentPayloadBytes = 64 * 1024;
    public const int MaximumFragments = 4096;
    private const uint Magic = 0x4A354631;
    private const byte Version = 1;
    private const byte RecoveryFlag = 1;

    /// <inheritdoc />
    public IReadOnlyList<ReadOnlyMemory<byte>> Packetize(EncodedVideoAccessUnit accessUnit, int maximumPacketBytes)
    {
        accessUnit.Validate();
        if (accessUnit.CodecId != Jrs5VideoCodecProvider.CodecId ||
            !TryValidateAccessUnit(accessUnit, out var packet))
        {
            throw new InvalidDataException("Invalid JRS5 access unit for fragmentation.");
        }
        if (maximumPacketBytes <= FragmentHeaderBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes), "Transport packets must fit a JRS5 fragment header and payload.");
        }
        // Each fragment's payload is capped both by the packet budget and by the 64 KiB limit that
        // TryReadHeader enforces.
        var payloadChunk = Math.Min(maximumPacketBytes - FragmentHeaderBytes, MaximumFragmentPayloadBytes);
        // Ceiling division. Example: a 100000-byte payload with 1500-byte packets gives a
        // 1412-byte chunk and 1 + 99999 / 1412 = 71 fragments, the last holding 1160 bytes.
        var count = checked(1 + (accessUnit.Payload.Length - 1) / payloadChunk);
        if (count > MaximumFragments)
        {
            throw new InvalidDataException("JRS5 access unit needs too many bounded transport fragments.");
        }
        // One hash over the whole payload is repeated in every fragment, so the receiver can check
        // the reassembled unit and notice fragments from different units.
        var hash = SHA256.HashData(accessUnit.Payload.Span);
        var fragments = new ReadOnlyMemory<byte>[count];
        var offset = 0;
        for (var i = 0; i < count; i++)
        {
            var payloadLength = Math.Min(payloadChunk, accessUnit.Payload.Length - offset);
            var bytes = GC.AllocateUninitializedArray<byte>(FragmentHeaderBytes + payloadLength);
            var output = bytes.AsSpan();
            BinaryPrimitives.WriteUInt32BigEndian(output, Magic);
            output[4] = Version;
            output[5] = accessUnit.IsRecoveryFrame ? RecoveryFlag : (byte)0;
            output[6] = output[7] = 0;
            BinaryPrimitives.WriteUInt64BigEndian(output[8..], accessUnit.Epoch.Value);
            BinaryPrimitives.WriteUInt64BigEndian(output[16..], accessUnit.Sequence);
            BinaryPrimitives.WriteUInt32BigEndian(output[24..], checked((uint)i));
            BinaryPrimitives.WriteUInt32BigEndian(output[28..], checked((uint)count));
            BinaryPrimitives.WriteInt32BigEndian(output[32..], accessUnit.Payload.Length);
            BinaryPrimitives.WriteInt32BigEndian(output[36..], payloadLength);
            BinaryPrimitives.WriteInt64BigEndian(output[40..], accessUnit.PresentationTimestampMicroseconds);
            // The header stores the duration in 32 bits; a value beyond int range throws
            // OverflowException instead of wrapping.
            BinaryPrimitives.WriteInt32BigEndian(output[48..], checked((int)accessUnit.DurationMicroseconds));
            output.Slice(52, 4).Clear();
            hash.AsSpan().CopyTo(output.Slice(56, 32));
            accessUnit.Payload.Span.Slice(offset, payloadLength).CopyTo(output[FragmentHeaderBytes..]);
            offset += payloadLength;
            fragments[i] = bytes;
        }
        return fragments;
    }

    internal static bool TryReadHeader(ReadOnlySpan<byte> fragment, out Jrs5FragmentHeader header)
    {
        header = default!;
        // A fragment must be longer than the header, so fragments with no payload are refused. The
        // flag byte may hold only the recovery bit, and the reserved bytes must be zero.
        if (fragment.Length <= FragmentHeaderBytes ||
            BinaryPrimitives.ReadUInt32BigEndian(fragment) != Magic ||
            fragment[4] != Version ||
            (fragment[5] & ~RecoveryFlag) != 0 ||
            fragment[6] != 0 || fragment[7] != 0 ||
            BinaryPrimitives.ReadInt32BigEndian(fragment[52..]) != 0)
        {
            return false;
        }
        var epoch = BinaryPrimitives.ReadUInt64BigEndian(fragment[8..]);
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(fragment[16..]);
        var index = BinaryPrimitives.ReadUInt32BigEndian(fragment[24..]);
        var count = BinaryPrimitives.ReadUInt32BigEndian(fragment[28..]);
        var total = BinaryPrimitives.ReadInt32BigEndian(fragment[32..]);
        var payload = BinaryPrimitives.ReadInt32BigEndian(fragment[36..]);
        var timestamp = BinaryPrimitives.ReadInt64BigEndian(fragment[40..]);
        var duration = BinaryPrimitives.ReadInt32BigEndian(fragment[48..]);
        // These range checks mirror the writer: non-zero epoch, sequence and count, an index below
        // the count, and positive, bounded lengths. The declared fragment length must also equal
        // the bytes actually present.
        if (epoch == 0 || sequence == 0 || count == 0 || count > MaximumFragments ||
            index >= count || total is <= 0 or > Jrs5Packet.MaxPacketBytes ||
            payload is <= 0 or > MaximumFragmentPayloadBytes ||
            payload != fragment.Length - FragmentHeaderBytes || timestamp < 0 ||
            duration is <= 0 or > 1_000_000)
        {
            return false;
        }
        // The hash is copied into its own array, so the header does not keep a view into the
        // caller's packet memory.
        header = new(new(epoch), sequence, checked((int)index), checked((int)count), total,
            payload, timestamp, duration, fragment[5] == RecoveryFlag, fragment.Slice(56, 32).ToArray());
        return true;
    }

    /// <summary>
    /// Decodes the payload as a JRS5 packet and requires its epoch, sequence, timestamp, duration
    /// and recovery kind to equal the access unit's fields; the epoch is compared after mapping it
    /// to a Guid through Jrs5EpochMap. The decoded packet is returned to callers that need it.
    /// </summary>
    internal static bool TryValidateAccessUnit(EncodedVideoAccessUnit accessUnit, out Jrs5Packet packet)
    {
        packet = null!;
        if (accessUnit.Payload.Length <= Jrs5Packet.MaxPacketBytes &&
            Jrs5Packet.TryDecode(accessUnit.Payload.Span, out packet) && packet is not null &&
            packet.Epoch == Jrs5EpochMap.ToGuid(accessUnit.Epoch) &&
            packet.Sequence == accessUnit.Sequence &&
            packet.PresentationTimestampMicroseconds == accessUnit.PresentationTimestampMicroseconds &&
            packet.DurationMicroseconds == accessUnit.DurationMicroseconds)
        {
            return (packet.Kind == Jrs5PacketKind.RecoveryFrame) == accessUnit.IsRecoveryFrame;
        }
        return false;
    }
}

internal readonly record struct Jrs5FragmentHeader(VideoStreamEpoch Epoch, ulong Sequence, int Index, int Count,
    int TotalLength, int PayloadLength, long PresentationTimestampMicroseconds, int DurationMicroseconds,
    bool IsRecoveryFrame, byte[] Hash);
