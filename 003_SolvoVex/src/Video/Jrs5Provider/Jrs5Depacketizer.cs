/*
 * Turns a stream of transport fragments back into whole, checked access units, one epoch at a
 * time. Reset arms an epoch and must run before PushPacket. Each PushPacket call does one of three
 * things: it adds a fragment to the single in-progress Assembly, returns null while fragments are
 * still outstanding, or returns the finished unit once its length, SHA-256 hash and decoded JRS5
 * content match the fragment headers. Any rejection goes through Fail, which drops the partial
 * unit, marks the stream as waiting for a recovery frame and stores a request that the caller
 * collects with TryTakeRecoveryRequest.
 */
using System.Security.Cryptography;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>
/// Reassembles a complete JRS5 packet before decoding. A transport loss or
/// duplicate discards the underlying access unit and requests recovery.
/// </summary>
public sealed class Jrs5Depacketizer : IVideoDepacketizer
{
    /// <summary>
    /// Zero means no epoch has been armed yet; Reset accepts only non-zero values that are strictly
    /// larger than the current one.
    /// </summary>
    private VideoStreamEpoch _epoch;
    /// <summary>
    /// Zero after Reset, meaning no unit of the current epoch has completed yet; TryReadHeader
    /// refuses a zero sequence, so a real unit never has this value.
    /// </summary>
    private ulong _lastCompletedSequence;
    /// <summary>
    /// Starts true so the first unit must be a recovery frame; only a completed recovery unit
    /// clears it, and every Fail sets it again.
    /// </summary>
    private bool _awaitingRecovery = true;
    private Assembly? _assembly;
    /// <summary>
    /// Keeps the first failure's request until it is taken; later failures before then leave it
    /// unchanged because Fail uses ??=.
    /// </summary>
    private VideoRecoveryRequest? _pendingRecovery;

    /// <summary>
    /// Gets the number of fragment bytes retained for one active access unit.
    /// </summary>
    public long RetainedBytes => _assembly?.Buffer.Length ?? 0;
    public bool AwaitingRecovery => _awaitingRecovery;
    public ulong LastCompletedSequence => _lastCompletedSequence;

    /// <inheritdoc />
    public EncodedVideoAccessUnit? PushPacket(ReadOnlyMemory<byte> packet)
    {
        if (_epoch.Value == 0)
        {
            throw new InvalidOperationException("Reset must select a JRS5 transport epoch before receiving fragments.");
        }
        if (!Jrs5Packetizer.TryReadHeader(packet.Span, out var header))
        {
            return Fail(VideoRecoveryReason.TransportCorruption, "Malformed JRS5 transport fragment.");
        }
        if (header.Epoch != _epoch)
        {
            return Fail(VideoRecoveryReason.UnsupportedRequest, "JRS5 fragment belongs to an unarmed epoch.");
        }
        if (_assembly is null)
        {
            if (header.Index != 0)
            {
                return Fail(VideoRecoveryReason.TransportLoss, "JRS5 assembly must start with fragment zero.");
            }
            // A new unit must carry a sequence above the last completed one, so a replayed or late
            // unit is refused.
            if (header.Sequence <= _lastCompletedSequence)
            {
                return Fail(VideoRecoveryReason.TransportLoss, "Duplicate or stale JRS5 access unit.");
            }
            // Non-recovery units are refused after a gap or a failure. Example: with 5 as the last
            // completed sequence, fragment zero of sequence 7 fails unless it is a recovery frame,
            // while sequence 6 passes if no recovery is pending.
            if (((_lastCompletedSequence != 0 && header.Sequence != _lastCompletedSequence + 1) ||
                _awaitingRecovery) && !header.IsRecoveryFrame)
            {
                return Fail(VideoRecoveryReason.TransportLoss, "JRS5 sequence gap requires a recovery access unit.");
            }
            // Right after Reset the counter is zero, so the gap test above cannot check order;
            // this check requires the first unit to be sequence 1 and carry the recovery flag.
            if (_lastCompletedSequence == 0 && (header.Sequence != 1 || !header.IsRecoveryFrame))
            {
                return Fail(VideoRecoveryReason.InitialFrame, "A JRS5 epoch must start with recovery sequence one.");
            }
            _assembly = new(header);
        }
        else if (!_assembly.Accepts(header))
        {
            return Fail(VideoRecoveryReason.TransportLoss, "Duplicate, reordered, missing or mixed JRS5 fragment.");
        }
        var assembly = _assembly;
        // The payload starts after the fixed header. Append rejects a fragment that would overflow
        // the buffer, and a final fragment that leaves the buffer short.
        if (!assembly.Append(packet.Span[Jrs5Packetizer.FragmentHeaderBytes..]))
        {
            return Fail(VideoRecoveryReason.TransportCorruption, "JRS5 fragment lengths exceed the declared access unit.");
        }
        if (!assembly.Complete)
        {
            return null;
        }
        // The assembly is cleared before the integrity checks, so a finished or failed unit is
        // never appended to again.
        _assembly = null;
        if (assembly.WrittenBytes != assembly.Header.TotalLength ||
            !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(assembly.Buffer).AsSpan(),
                assembly.Header.Hash.AsSpan()))
        {
            return Fail(VideoRecoveryReason.TransportCorruption, "JRS5 access-unit integrity check failed.");
        }
        var accessUnit = new EncodedVideoAccessUnit(Jrs5VideoCodecProvider.CodecId, _epoch,
            assembly.Header.Sequence, assembly.Header.PresentationTimestampMicroseconds,
            assembly.Header.DurationMicroseconds, assembly.Header.IsRecoveryFrame, assembly.Buffer);
        // This also decodes the JRS5 payload and requires its epoch, sequence, timing and frame
        // kind to agree with the transport header.
        if (!Jrs5Packetizer.TryValidateAccessUnit(accessUnit, out _))
        {
            return Fail(VideoRecoveryReason.TransportCorruption, "Reassembled JRS5 access unit is invalid.");
        }
        // Only a unit that passed every check advances the sequence, which later fragment-zero
        // checks compare against.
        _lastCompletedSequence = accessUnit.Sequence;
        if (accessUnit.IsRecoveryFrame)
        {
            _awaitingRecovery = false;
        }
        return accessUnit.Validate();
    }

    public void Reset(VideoStreamEpoch epoch)
    {
        if (epoch.Value == 0 || (_epoch.Value != 0 && epoch.Value <= _epoch.Value))
        {
            throw new InvalidOperationException("A replacement JRS5 transport epoch must increase.");
        }
        _epoch = epoch;
        _lastCompletedSequence = 0;
        _assembly = null;
        _pendingRecovery = null;
        _awaitingRecovery = true;
    }

    /// <summary>
    /// Hands out the stored request once; a second call returns false until another failure records
    /// a new one.
    /// </summary>
    public bool TryTakeRecoveryRequest(out VideoRecoveryRequest? request)
    {
        request = _pendingRecovery;
        _pendingRecovery = null;
        return request is not null;
    }

    /// <summary>
    /// Never returns normally. It clears the assembly, records a recovery request naming the last
    /// good sequence, and throws; callers write return Fail(...) only to end their path.
    /// </summary>
    private EncodedVideoAccessUnit? Fail(VideoRecoveryReason reason, string message)
    {
        _assembly = null;
        _awaitingRecovery = true;
        _pendingRecovery ??= new VideoRecoveryRequest(_epoch, _lastCompletedSequence, reason).Validate();
        throw new InvalidDataException(message);
    }

    /// <summary>
    /// Collects one access unit's fragments in order into a buffer sized from the declared total
    /// length.
    /// </summary>
    private sealed class Assembly
    {
        private int _nextIndex;
        internal Assembly(Jrs5FragmentHeader header)
        {
            Header = header;
            Buffer = GC.AllocateUninitializedArray<byte>(header.TotalLength);
        }

        internal Jrs5FragmentHeader Header { get; }
        internal byte[] Buffer { get; }
        internal int WrittenBytes { get; private set; }
        internal bool Complete => _nextIndex == Header.Count;

        internal bool Accepts(Jrs5FragmentHeader header) =>
            header.Epoch == Header.Epoch &&
            header.Sequence == Header.Sequence &&
            header.Index == _nextIndex &&
            header.Count == Header.Count &&
            header.TotalLength == Header.TotalLength &&
            header.PresentationTimestampMicroseconds == Header.PresentationTimestampMicroseconds &&
            header.DurationMicroseconds == Header.DurationMicroseconds &&
            header.IsRecoveryFrame == Header.IsRecoveryFrame &&
            CryptographicOperations.FixedTimeEquals(header.Hash, Header.Hash);

        internal bool Append(ReadOnlySpan<byte> payload)
        {
            // Written as a subtraction so the check cannot overflow; an oversized fragment leaves
            // the index and byte count unchanged.
            if (payload.Length > Buffer.Length - WrittenBytes)
            {
                return false;
            }
            payload.CopyTo(Buffer.AsSpan(WrittenBytes));
            WrittenBytes += payload.Length;
            _nextIndex++;
            // Returns false when the last fragment arrives but the buffer is not exactly full.
            // Example: a total of 10 with a count of 2, and payloads of 6 then 3 bytes, gives 9
            // bytes and false.
            return _nextIndex < Header.Count || WrittenBytes == Header.TotalLength;
        }
    }
}
