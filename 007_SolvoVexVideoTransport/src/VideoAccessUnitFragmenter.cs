/*
 * Splits an encoded access unit into header-prefixed packets and rebuilds it on the receiving
 * side. The fragmenter slices the payload into fixed-capacity chunks and wraps each in a
 * VideoTransportFragment that repeats the unit's metadata along with its own index and the total
 * count. It either sends them one by one through a callback or returns them all. The reassembler
 * accepts decoded packets for one codec and epoch, builds at most one unit at a time from
 * fragments arriving in index order, and returns the finished unit. A gap, mismatch or timeout
 * drops the partial unit and yields a recovery request, after which only a recovery frame may
 * start a new unit.
 */
using System.Buffers.Binary;
using System.IO;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Transport;

public static class VideoAccessUnitFragmenter
{
    /// <summary>
    /// Allocates a new packet buffer of maximumPacketBytes on each call and delegates to the
    /// buffer-reusing overload.
    /// </summary>
    public static async ValueTask<int> SendSequentialAsync(
        EncodedVideoAccessUnit accessUnit,
        int maximumPacketBytes,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken = default)
    {
        var buffer = GC.AllocateUninitializedArray<byte>(maximumPacketBytes);
        return await SendSequentialAsync(
            accessUnit,
            maximumPacketBytes,
            buffer,
            send,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes every fragment into the same packetBuffer and awaits send before building the next
    /// one, so the callback must be finished with the memory it was given before its task
    /// completes, because the next fragment overwrites it. Returns the total bytes passed to send,
    /// headers included.
    /// </summary>
    public static async ValueTask<int> SendSequentialAsync(
        EncodedVideoAccessUnit accessUnit,
        int maximumPacketBytes,
        Memory<byte> packetBuffer,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(send);
        accessUnit.Validate();
        // A packet must hold the 128-byte header plus at least one payload byte, and may not
        // exceed the 1,048,576-byte packet limit that TryDecode enforces.
        if (maximumPacketBytes <= VideoTransportFragment.HeaderLength ||
            maximumPacketBytes > VideoTransportFragment.MaxPacketBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes));
        }

        if (packetBuffer.Length < maximumPacketBytes)
        {
            throw new ArgumentException("The reusable fragment buffer is too small.", nameof(packetBuffer));
        }

        var payloadCapacity = maximumPacketBytes - VideoTransportFragment.HeaderLength;
        // Ceiling division: a 3000-byte payload with maximumPacketBytes 1128 gives a capacity of
        // 1000 and (3000 + 999) / 1000 = 3 fragments. Checked arithmetic makes a huge payload
        // throw instead of wrapping negative.
        var count = checked(accessUnit.Payload.Length + payloadCapacity - 1) / payloadCapacity;
        // The limit is checked before anything is sent, so a unit that needs more than 256
        // fragments never produces a partial stream.
        if (count > VideoTransportFragment.MaxFragments)
        {
            throw new InvalidDataException("The access unit requires too many bounded fragments.");
        }

        var offset = 0;
        var totalBytes = 0;
        for (var index = 0; index < count; index++)
        {
            // Cancellation is only checked between fragments, so a cancelled call may already have
            // sent some of them.
            cancellationToken.ThrowIfCancellationRequested();
            // Every fragment except the last is full. In the example above the last fragment
            // carries 3000 - 2000 = 1000 bytes, and it carries fewer when the payload is not an
            // exact multiple of the capacity.
            var payloadLength = Math.Min(payloadCapacity, accessUnit.Payload.Length - offset);
            // Each fragment repeats the full unit metadata and total length so the receiver can
            // check them against the first fragment. The duration conversion is checked, so a
            // value outside the int range throws instead of wrapping.
            var fragment = new VideoTransportFragment(
                accessUnit.CodecId,
                accessUnit.Epoch,
                accessUnit.Sequence,
                accessUnit.PresentationTimestampMicroseconds,
                checked((int)accessUnit.DurationMicroseconds),
                accessUnit.IsRecoveryFrame ? VideoTransportFragmentFlags.RecoveryFrame : VideoTransportFragmentFlags.None,
                checked((ushort)index),
                checked((ushort)count),
                accessUnit.Payload.Length,
                accessUnit.Payload.Slice(offset, payloadLength));
            var written = fragment.Encode(packetBuffer.Span);
            await send(packetBuffer[..written], cancellationToken).ConfigureAwait(false);
            totalBytes = checked(totalBytes + written);
            offset += payloadLength;
        }

        return totalBytes;
    }

    /// <summary>
    /// Splits the payload the same way as SendSequentialAsync, but gives each packet its own newly
    /// allocated array so all of them can be held at once. The packets are returned in index order.
    /// </summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> Fragment(
        EncodedVideoAccessUnit accessUnit,
        int maximumPacketBytes)
    {
        accessUnit.Validate();
        if (maximumPacketBytes <= VideoTransportFragment.HeaderLength ||
            maximumPacketBytes > VideoTransportFragment.MaxPacketBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes));
        }

        var payloadCapacity = maximumPacketBytes - VideoTransportFragment.HeaderLength;
        var count = checked(accessUnit.Payload.Length + payloadCapacity - 1) / payloadCapacity;
        if (count > VideoTransportFragment.MaxFragments)
        {
            throw new InvalidDataException("The access unit requires too many bounded fragments.");
        }

        var packets = new ReadOnlyMemory<byte>[count];
        var offset = 0;
        for (var index = 0; index < count; index++)
        {
            var payloadLength = Math.Min(payloadCapacity, accessUnit.Payload.Length - offset);
            var fragment = new VideoTransportFragment(
                accessUnit.CodecId,
                accessUnit.Epoch,
                accessUnit.Sequence,
                accessUnit.PresentationTimestampMicroseconds,
                checked((int)accessUnit.DurationMicroseconds),
                accessUnit.IsRecoveryFrame ? VideoTransportFragmentFlags.RecoveryFrame : VideoTransportFragmentFlags.None,
                checked((ushort)index),
                checked((ushort)count),
                accessUnit.Payload.Length,
                accessUnit.Payload.Slice(offset, payloadLength));
            packets[index] = fragment.Encode();
            offset += payloadLength;
        }

        return packets;
    }
}

/// <summary>
/// Holds at most one partially received unit. A fragment from any other unit that arrives in the
/// meantime aborts that unit instead of being buffered.
/// </summary>
public sealed class VideoAccessUnitReassembler
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);
    private readonly VideoCodecId _codecId;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _timeout;
    private VideoStreamEpoch _epoch;
    private ActiveAssembly? _active;
    /// <summary>
    /// Zero means nothing has been completed in this epoch yet, which is why the first unit must be
    /// sequence 1 and a recovery frame.
    /// </summary>
    private ulong _lastCompletedSequence;
    /// <summary>
    /// This flag is true at construction, after Reset and after every recovery request, and only a
    /// completed unit clears it. While it is set, only a recovery frame may start a unit.
    /// </summary>
    private bool _awaitingRecovery = true;

    public VideoAccessUnitReassembler(VideoCodecId codecId, TimeProvider? timeProvider = null, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(codecId.Value))
        {
            throw new ArgumentException("A codec ID is required.", nameof(codecId));
        }

        _codecId = codecId;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timeout = timeout ?? DefaultTimeout;
        // The timeout must be greater than zero and at most 30 seconds. The default is 2 seconds.
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>
    /// Reports the whole buffer allocated from the first fragment's declared unit length, not the
    /// number of bytes received so far.
    /// </summary>
    public long RetainedBytes => _active?.Buffer.Length ?? 0;
    public ulong LastCompletedSequence => _lastCompletedSequence;
    public bool AwaitingRecovery => _awaitingRecovery;

    public void Reset(VideoStreamEpoch epoch)
    {
        // Epochs must strictly increase: with the current epoch at 5, Reset(5) throws and Reset(6)
        // clears all assembly and sequence state. Zero is never accepted, because a zero epoch is
        // the unset state in which Push rejects every packet.
        if (epoch.Value == 0 || (_epoch.Value != 0 && epoch.Value <= _epoch.Value))
        {
            throw new InvalidOperationException("A replacement transport epoch must increase.");
        }

        _active = null;
        _lastCompletedSequence = 0;
        _awaitingRecovery = true;
        _epoch = epoch;
    }

    /// <summary>
    /// Lets a caller detect an expired unit without waiting for a packet. If the active unit has
    /// been open longer than the timeout, it is dropped and a recovery request naming the last
    /// completed sequence is returned. Otherwise, including when nothing is pending, the result is
    /// AwaitingMore.
    /// </summary>
    public VideoTransportPushResult CheckTimeout()
    {
        if (_active is null || _timeProvider.GetUtcNow() - _active.StartedAt <= _timeout)
        {
            return new VideoTransportPushResult(VideoTransportPushStatus.AwaitingMore);
        }

        var last = _lastCompletedSequence;
        _active = null;
        return Recovery(last);
    }

    public VideoTransportPushResult Push(ReadOnlyMemory<byte> packet)
    {
        // Packets that fail to decode, or that belong to another codec or epoch, are rejected
        // without changing any state.
        if (_epoch.Value == 0 ||
            !VideoTransportFragment.TryDecode(packet, out var fragment) ||
            fragment is null ||
            fragment.CodecId != _codecId ||
            fragment.Epoch != _epoch)
        {
            return new VideoTransportPushResult(VideoTransportPushStatus.Rejected);
        }

        // An expired unit is dropped first. If the new fragment can then start a unit, which here
        // means index 0 of a recovery frame past the last sequence, assembly continues with it.
        // Otherwise recovery is requested.
        if (_active is not null && _timeProvider.GetUtcNow() - _active.StartedAt > _timeout)
        {
            _active = null;
            _awaitingRecovery = true;
            if (!CanStart(fragment))
            {
                return Recovery(_lastCompletedSequence);
            }
        }

        // Late or repeated fragments of units already delivered are ignored, and the unit in
        // progress is left untouched.
        if (fragment.AccessUnitSequence <= _lastCompletedSequence)
        {
            return new VideoTransportPushResult(VideoTransportPushStatus.Rejected);
        }

        if (_active is null)
        {
            if (!CanStart(fragment))
            {
                return Recovery(_lastCompletedSequence);
            }

            _active = new ActiveAssembly(fragment, _timeProvider.GetUtcNow());
        }

        var assembly = _active;
        // Fragments of the same unit must arrive in exact order. A duplicate, a skipped index or a
        // fragment from another unit discards the partial unit.
        if (!assembly.Matches(fragment) || fragment.FragmentIndex != assembly.NextFragment)
        {
            _active = null;
            return Recovery(_lastCompletedSequence);
        }

        // Written as a subtraction so that Offset plus the payload length cannot overflow. With a
        // 2500-byte buffer, offset 2000 and a 1000-byte payload, 2000 > 1500, so the unit is
        // dropped instead of overrunning the buffer.
        if (assembly.Offset > assembly.Buffer.Length - fragment.Payload.Length)
        {
            _active = null;
            return Recovery(_lastCompletedSequence);
        }

        fragment.Payload.Span.CopyTo(assembly.Buffer.AsSpan(assembly.Offset));
        assembly.Offset += fragment.Payload.Length;
        assembly.NextFragment++;
        if (assembly.NextFragment != assembly.FragmentCount)
        {
            return new VideoTransportPushResult(VideoTransportPushStatus.AwaitingMore);
        }

        // The unit is finished either way, so it is released before the final length check.
        _active = null;
        // The payloads must fill the declared length exactly. Otherwise part of the uninitialized
        // buffer would end up in the output.
        if (assembly.Offset != assembly.Buffer.Length)
        {
            return Recovery(_lastCompletedSequence);
        }

        var completed = new EncodedVideoAccessUnit(
            _codecId,
            _epoch,
            assembly.Sequence,
            assembly.PresentationTimestampMicroseconds,
            assembly.DurationMicroseconds,
            assembly.Recovery,
            assembly.Buffer).Validate();
        // Only a completed unit advances the sequence and ends the wait for a recovery frame.
        _lastCompletedSequence = assembly.Sequence;
        _awaitingRecovery = false;
        return new VideoTransportPushResult(VideoTransportPushStatus.Completed, completed);
    }

    /// <summary>
    /// Decides whether a fragment may begin a new unit, which requires index 0. For example, with
    /// last completed sequence 7 and no pending recovery, sequence 8 starts a unit and sequence 10
    /// starts one only if it is a recovery frame. After a loss, only a recovery frame above 7 can
    /// start a unit.
    /// </summary>
    private bool CanStart(VideoTransportFragment fragment)
    {
        if (fragment.FragmentIndex != 0)
        {
            return false;
        }

        var isRecovery = fragment.Flags.HasFlag(VideoTransportFragmentFlags.RecoveryFrame);
        if (_lastCompletedSequence == 0)
        {
            return isRecovery && fragment.AccessUnitSequence == 1;
        }

        if (_awaitingRecovery)
        {
            return isRecovery && fragment.AccessUnitSequence > _lastCompletedSequence;
        }

        // The MaxValue test keeps the + 1 from wrapping to zero.
        return _lastCompletedSequence != ulong.MaxValue &&
               (fragment.AccessUnitSequence == _lastCompletedSequence + 1 ||
                (isRecovery && fragment.AccessUnitSequence > _lastCompletedSequence));
    }

    /// <summary>
    /// Puts the receiver into recovery mode and returns a request carrying the epoch and the last
    /// delivered sequence. The reason is always SequenceGap, including for timeouts.
    /// </summary>
    private VideoTransportPushResult Recovery(ulong last)
    {
        _awaitingRecovery = true;
        return new VideoTransportPushResult(
            VideoTransportPushStatus.RecoveryRequired,
            null,
            new VideoRecoveryRequest(
                    _epoch,
                    last,
                    VideoRecoveryReason.SequenceGap)
                .Validate());
    }

    /// <summary>
    /// Holds the metadata copied from the unit's first fragment, which every later fragment is
    /// matched against, plus the write offset and the next expected index.
    /// </summary>
    private sealed class ActiveAssembly
    {
        internal ActiveAssembly(VideoTransportFragment fragment, DateTimeOffset startedAt)
        {
            Sequence = fragment.AccessUnitSequence;
            PresentationTimestampMicroseconds = fragment.PresentationTimestampMicroseconds;
            DurationMicroseconds = fragment.DurationMicroseconds;
            Recovery = fragment.Flags.HasFlag(VideoTransportFragmentFlags.RecoveryFrame);
            FragmentCount = fragment.FragmentCount;
            // The buffer is allocated once at the full declared length, which fragment validation
            // caps at EncodedVideoAccessUnit.MaxPayloadBytes.
            Buffer = GC.AllocateUninitializedArray<byte>(fragment.AccessUnitLength);
            StartedAt = startedAt;
        }

        internal ulong Sequence { get; }
        internal long PresentationTimestampMicroseconds { get; }
        internal int DurationMicroseconds { get; }
        internal bool Recovery { get; }
        internal ushort FragmentCount { get; }
        internal byte[] Buffer { get; }
        internal DateTimeOffset StartedAt { get; }
        internal ushort NextFragment { get; set; }
        internal int Offset { get; set; }

        internal bool Matches(VideoTransportFragment fragment) =>
            fragment.AccessUnitSequence == Sequence &&
            fragment.PresentationTimestampMicroseconds == PresentationTimestampMicroseconds &&
            fragment.DurationMicroseconds == DurationMicroseconds &&
            fragment.Flags.HasFlag(VideoTransportFragmentFlags.RecoveryFrame) == Recovery &&
            fragment.FragmentCount == FragmentCount &&
            fragment.AccessUnitLength == Buffer.Length;
    }
}
