/*
 * Rejects sequence numbers that are zero, repeated, or at least 4096 below the highest accepted;
 * the set prunes past 4352 entries.
 */
namespace SolvoVex.Client.Core;

/// <summary>Sliding replay window over sequence numbers.</summary>
public sealed class TransportReplayWindow
{
    private const int WindowSize = 4096;
    private readonly HashSet<ulong> _accepted = [];
    private ulong _maximum;

    internal bool TooOld(ulong sequence) => sequence == 0 || _maximum >= WindowSize && sequence <= _maximum - WindowSize;

    public bool Accept(ulong sequence)
    {
        if (sequence == 0 || (_maximum >= WindowSize && sequence <= _maximum - WindowSize)) return false;
        if (!_accepted.Add(sequence)) return false;
        if (sequence > _maximum) _maximum = sequence;
        if (_accepted.Count > WindowSize + (WindowSize / 16))
        {
            // With _maximum 10000 the floor is 5905, matching Accept's rejection of 5904 and
            // below.
            var minimum = _maximum >= WindowSize ? _maximum - WindowSize + 1 : 1UL;
            _accepted.RemoveWhere(value => value < minimum);
        }

        return true;
    }
}
