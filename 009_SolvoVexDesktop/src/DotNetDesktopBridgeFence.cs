using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Input is accepted only for the frame most recently presented on the current surface while
/// control is held.
/// </summary>
internal sealed class DotNetDesktopBridgeFence(ulong epoch, ulong grant, bool control)
{
    private ulong _epoch = epoch;
    private ulong _grant = grant;
    private readonly Dictionary<ulong, ulong> _emitted = [];
    /// <summary>
    /// Because _lastCommand starts at 1, the first accepted command must carry sequence 2.
    /// </summary>
    private ulong _lastCommand = 1, _lastFrame;
    private ulong _presented, _minimumFrame = 1, _surface = 1, _retained;
    private bool _control = control, _stopped;
    internal void Command(DotNetDesktopBridgePacket packet)
    {
        if (_stopped || _epoch == 0 || _grant == 0 || packet.Epoch != _epoch
            || packet.Grant != _grant || packet.Sequence != checked(_lastCommand + 1))
            throw new InvalidDataException("Stale bridge command.");
        _lastCommand = packet.Sequence;
    }
    internal void Emitted(ulong frame)
    {
        if (frame == 0 || frame <= _lastFrame) throw new InvalidDataException("Stale bridge frame.");
        _lastFrame = frame;
        // Each frame records the surface generation current when it was emitted.
        _emitted.Add(frame, _surface);
        // Capped at 256 entries, and the presented and retained frames are never evicted.
        if (_emitted.Count > 256)
            _emitted.Remove(_emitted.Keys.Where(value => value != _presented && value != _retained).Min());
    }
    internal void Retain(ulong frame)
    {
        if (_stopped || !_emitted.TryGetValue(frame, out var surface))
            throw new InvalidDataException("Unemitted retained frame.");
        if (surface == _surface && frame >= _minimumFrame) _retained = frame;
    }
    internal void Presented(ulong frame)
    {
        if (_stopped || !_emitted.TryGetValue(frame, out var surface))
            throw new InvalidDataException("Unemitted bridge frame.");
        // Frames from an earlier surface or from before a pause are ignored rather than treated as
        // errors.
        if (surface != _surface || frame < _minimumFrame) return;
        if (frame <= _presented) throw new InvalidDataException("Repeated bridge paint.");
        _presented = frame;
    }
    internal void RequireInput(ulong frame, ReadOnlySpan<byte> payload)
    {
        if (!AcceptInput(frame, payload))
            throw new InvalidDataException("Bridge input lacks presented frame.");
    }
    internal bool AcceptInput(ulong frame, ReadOnlySpan<byte> payload)
    {
        // Malformed input throws, while well-formed input for a frame that is not presented
        // returns false.
        if (frame == 0 || !_emitted.ContainsKey(frame) || !ControlEvent.TryDecode(payload, out var change)
            || change == null || change.Kind is < ControlEventKind.MouseMove or > ControlEventKind.Key
            or ControlEventKind.SecureAttention)
            throw new InvalidDataException("Invalid bridge input.");
        return !_stopped && _control && frame >= _minimumFrame && frame == _presented
            && _emitted[frame] == _surface;
    }
    internal void Surface(ulong generation)
    {
        if (generation < _surface || generation == 0)
            throw new InvalidDataException("Stale desktop generation.");
        // A new surface pauses the fence so frames from the old surface can no longer take input.
        if (generation != _surface) { _surface = generation; Pause(); }
    }
    internal void Pause()
    {
        _retained = _presented = 0;
        // After a pause, only frames emitted later can be presented or retained.
        _minimumFrame = checked(_lastFrame + 1);
    }
    internal void Revoke() { _control = false; _presented = 0; }
    internal void Stop() { Revoke(); _stopped = true; }
}
