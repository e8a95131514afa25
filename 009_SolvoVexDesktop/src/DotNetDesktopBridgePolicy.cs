/*
 * Hands out generation numbers that callers later test with Permitted. Entering or leaving
 * maintenance, stopping, Invalidate, or a change to the admitted session advances the generation,
 * so every earlier admission stops being permitted. A separate tracker counts changes in desktop
 * kind, device and bounds.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO.Pipes;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;
internal sealed class DotNetDesktopBridgePolicy
{
    private readonly object _gate = new();
    private long _generation = 1;
    private uint _session;
    private bool _maintenance, _stopped;
    internal long Admit(uint session = 0)
    {
        lock (_gate)
        {
            if (_maintenance || _stopped) throw new UnauthorizedAccessException("Bridge admission closed.");
            // Only the most recently admitted session is kept, so SessionChanged reacts to that
            // session alone.
            _session = session; return _generation;
        }
    }
    internal bool Permitted(long generation) { lock (_gate) return !_maintenance && !_stopped && generation == _generation; }
    internal void Invalidate() { lock (_gate) Advance(); }

    internal void SessionChanged(uint session) { lock (_gate) if (_session == session) Advance(); }
    /// <summary>
    /// Leaving maintenance also advances the generation, so admissions issued before maintenance
    /// began stay invalid afterwards.
    /// </summary>
    internal void Maintenance(bool active) { lock (_gate) { _maintenance = active; Advance(); } }
    internal void Stop() { lock (_gate) { _stopped = true; Advance(); } }
    /// <summary>
    /// At long.MaxValue the policy stops for good instead of incrementing any further.
    /// </summary>
    private void Advance() { if (_generation == long.MaxValue) _stopped = true; else _generation++; }
}

internal sealed class DotNetDesktopBridgeSurface
{
    private (WindowsDesktopKind Kind, string Device, Rectangle Bounds)? _current;

    internal ulong Generation { get; private set; } = 1;

    internal bool Observe(WindowsDesktopKind kind, string device, Rectangle bounds)
    {
        if (!Enum.IsDefined(kind) || string.IsNullOrWhiteSpace(device) || bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidDataException("Invalid desktop surface.");
        var next = (kind, device, bounds);
        if (_current is { } old && old.Kind == next.kind && old.Device == next.device && old.Bounds == next.bounds) return false;
        // The first observation leaves Generation at 1, and each later differing observation adds
        // one to it.
        if (_current is not null) Generation = checked(Generation + 1);
        _current = next;
        return true;
    }
}
