/*
 * Tracks, under one lock, which frame of the current epoch was applied, painted and acknowledged,
 * and builds FramePresented receipts from that. Calls run Fence first, then Applied and Painted
 * for each frame, then CanSend and Sent for the receipt; within an epoch, applied ≥ painted ≥
 * acknowledged. After a handoff every call throws or returns null or false, since nothing in this
 * class clears _handoff.
 */
using System.IO;

namespace SolvoVex.Client.Core;

// Serializes the service presentation protocol: a session fence,
// frame application in increasing order, and visible-state receipts.
public sealed class ServiceViewerPresentation
{
    private readonly object _gate = new();
    private ulong _epoch, _applied, _painted, _acknowledged;
    private bool _handoff;

    // The handoff requires an acknowledged frame unless the caller
    // explicitly allows an unpainted handoff.
    public void UserSessionHandoff(ulong epoch, bool allowUnpainted = false)
    {
        lock (_gate)
        {
            if (_handoff || epoch == 0 || epoch != _epoch ||
                (_acknowledged == 0 && !allowUnpainted))
                throw new InvalidDataException(
                    "Invalid service login handoff.");
            _handoff = true;
            _applied = _painted = _acknowledged = 0;
        }
    }

    public void Fence(ulong epoch)
    {
        lock (_gate)
        {
            // Epochs must strictly increase, and each new one counts its frames from zero.
            if (_handoff || epoch == 0 || epoch <= _epoch)
                throw new InvalidDataException(
                    "Stale service presentation fence.");
            _epoch = epoch;
            _applied = _painted = _acknowledged = 0;
        }
    }

    public void Applied(long sequence)
    {
        lock (_gate)
        {
            if (_handoff || _epoch == 0 || sequence <= 0 ||
                (ulong)sequence <= _applied)
                throw new InvalidDataException(
                    "Unfenced or stale service frame.");
            _applied = (ulong)sequence;
        }
    }

    public SolvoVex.Contracts.ViewVideoControlPacket? Painted(
        long sequence,
        bool completeVisibleImage)
    {
        lock (_gate)
        {
            // Only the latest applied frame can be reported, and only once. With applied 5 and
            // painted 3, Painted(5, true) returns a receipt for 5, while Painted(4, true) or a
            // second Painted(5, true) returns null.
            if (_handoff || !completeVisibleImage || _epoch == 0 ||
                sequence <= 0 || sequence != (long)_applied ||
                _applied <= _painted) return null;
            _painted = _applied;
            return new SolvoVex.Contracts.ViewVideoControlPacket(
                SolvoVex.Contracts.ViewVideoControlKind.FramePresented, _epoch,
                _painted, "jrs4", "",
                SolvoVex.Contracts.ViewVideoRecoveryReason.None, 0, 0, 0);
        }
    }

    public bool CanSend(SolvoVex.Contracts.ViewVideoControlPacket packet)
    {
        lock (_gate) return !_handoff &&
            packet.Kind == SolvoVex.Contracts.ViewVideoControlKind.FramePresented &&
            packet.Epoch == _epoch && packet.LastSequence > _acknowledged &&
            packet.LastSequence <= _painted;
    }

    public bool Sent(SolvoVex.Contracts.ViewVideoControlPacket packet)
    {
        lock (_gate)
        {
            // The lock is re-entrant, so CanSend rechecks under the same lock before the
            // acknowledgement is recorded.
            if (!CanSend(packet)) return false;
            _acknowledged = packet.LastSequence; return true;
        }
    }
}
