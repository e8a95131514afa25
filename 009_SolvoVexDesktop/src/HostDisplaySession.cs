/*
 * Keeps track of which monitor a remote session shows, and raises a revision number on each
 * accepted switch so that capture and input follow the new screen. Select checks a request against
 * a snapshot of the screens taken at construction, drops the live input sink, raises the input
 * fence, and stores the new screen and revision. Acknowledge then issues at most one Ready packet
 * for that revision. The input adapter builds its real sink lazily for the current screen, and the
 * capture wrapper rebuilds its source when it sees a new revision. One lock guards all of this
 * shared state.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using System.Windows.Forms;

namespace SolvoVex.Desktop;

internal sealed class HostDisplaySession(Screen initial, Func<Screen, IRemoteInputSink>? inputFactory = null) : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Display indexes exchanged with the peer refer to this snapshot, which is capped at
    /// MaxDisplays and never refreshed.
    /// </summary>
    private readonly Screen[] _screens = Screen.AllScreens.Take(DisplayControlPacket.MaxDisplays).ToArray();
    private Screen _selected = initial;
    private int _revision, _acknowledged;
    private long _inputFence;
    private readonly Func<Screen, IRemoteInputSink> _inputFactory = inputFactory ?? (static screen => new WindowsInputInjector(screen));
    private IRemoteInputSink? _input;
    private bool _inputClosed;
    internal (Screen Screen, int Revision) Current { get { lock (_gate) return (_selected, _revision); } }
    /// <summary>
    /// FindIndex returns -1 when the selected screen is not in the snapshot, and Math.Max turns
    /// that into index 0.
    /// </summary>
    internal DisplayControlPacket Inventory => new(DisplayControlKind.Inventory, Math.Max(0, Array.FindIndex(_screens, s => s.DeviceName == _selected.DeviceName)), 0, 0, 0,
        _screens.Select((s, i) => new RemoteDisplay(i, s.Bounds.Width, s.Bounds.Height, s.Primary)).ToArray());
    internal bool Select(DisplayControlPacket request)
    {
        lock (_gate)
        {
            // Only strictly newer requests are accepted, so at revision 3 a request numbered 3 or
            // 2 returns false.
            if (request.Kind != DisplayControlKind.Select || request.Request <= _revision || request.Selection < 0 || request.Selection >= _screens.Length) return false;
            // The live screen list is searched by device name, so a monitor unplugged since the
            // snapshot is refused.
            var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _screens[request.Selection].DeviceName);
            if (screen is null) return false;
            // Held keys and buttons are released before the sink is dropped, and the next Apply
            // creates a sink bound to the new screen.
            _input?.ReleaseAll(); _input?.Dispose(); _input = null;
            // The fence only grows, and events whose sequence is at or below it are ignored.
            _inputFence = Math.Max(_inputFence, request.InputFence);
            _selected = screen; _revision = request.Request; return true;
        }
    }
    /// <summary>
    /// Returns null before any selection, for a stale revision, and for a revision already
    /// acknowledged, so each revision is acknowledged at most once. A screen no longer in the
    /// snapshot reports index 0, as in Inventory.
    /// </summary>
    internal DisplayControlPacket? Acknowledge(int revision, long sequence) { lock (_gate) { if (revision == 0 || revision != _revision || revision == _acknowledged) return null; _acknowledged = revision; return new(DisplayControlKind.Ready, Math.Max(0, Array.FindIndex(_screens, s => s.DeviceName == _selected.DeviceName)), revision, 0, sequence); } }
    internal IRemoteInputSink InputSink() => new InputAdapter(this);
    private sealed class InputAdapter(HostDisplaySession owner) : IRemoteInputSink { public void Apply(ControlEvent input) { lock (owner._gate) { if (owner._inputClosed || input.Sequence <= owner._inputFence) return; (owner._input ??= owner._inputFactory(owner._selected)).Apply(input); } } public void ReleaseAll() { lock (owner._gate) owner._input?.ReleaseAll(); } public void Dispose() { lock (owner._gate) { owner._inputClosed = true; owner._input?.Dispose(); owner._input = null; } } }
    internal sealed class CaptureSource(HostDisplaySession owner, IScreenCaptureSource initialSource, Func<Screen, IScreenCaptureSource> create) : IScreenCaptureSource
    {
        private IScreenCaptureSource _source = initialSource; private int _revision;
        public string Name => _source.Name;
        public CapturedScreenFrame Capture(CancellationToken cancellationToken = default)
        {
            var current = owner.Current;
            // Starts at revision 0, so the initial source serves until the first selection. The
            // replacement is created before the old source is disposed, so a failing create leaves
            // the old one in place.
            if (current.Revision != _revision) { var next = create(current.Screen); _source.Dispose(); _source = next; _revision = current.Revision; }
            var frame = _source.Capture(cancellationToken); frame.DisplayRevision = _revision; return frame;
        }
        public void Dispose() => _source.Dispose();
    }
    /// <summary>
    /// Once input is closed, later Apply calls on any adapter do nothing.
    /// </summary>
    public void Dispose() { lock (_gate) { _inputClosed = true; _input?.Dispose(); _input = null; } }
}
