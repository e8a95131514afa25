using System.Diagnostics;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// The viewer's side of switching the host's captured display. The host lists its displays
/// (Inventory); a choice is sent as Select with a rising request number and the input fence; the
/// host answers Ready once the new display is captured, or Rejected. A switch stays pending until
/// the first frame after Ready is shown, and is given up when frames keep arriving for 10 s
/// without an answer.
/// </summary>
public sealed class ViewerDisplaySelection
{
    private static readonly long AnswerTimeout = Stopwatch.Frequency * 10;
    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly Func<long> _lastFrameTicks;
    private readonly Action _frameReset;
    private readonly CancellationToken _lifetime;
    private readonly object _gate = new();
    private int _request;
    private int _pendingRequest;
    private long _sentAt;
    private bool _awaitingFrame;
    private bool _detached;

    /// <param name="lastFrameTicks">Stopwatch timestamp of the last frame received.</param>
    /// <param name="frameReset">Makes the next frame count as the session's first frame again.</param>
    public ViewerDisplaySelection(Func<byte[], CancellationToken, Task> send, Func<long> lastFrameTicks, Action frameReset,
        CancellationToken lifetime)
    {
        _send = send;
        _lastFrameTicks = lastFrameTicks;
        _frameReset = frameReset;
        _lifetime = lifetime;
    }

    public RemoteDisplay[] Displays { get; private set; } = [];

    public int Selection { get; private set; }

    public bool Pending
    {
        get
        {
            lock (_gate)
            {
                if (_pendingRequest != 0 && !_awaitingFrame && _lastFrameTicks() - _sentAt > AnswerTimeout) _pendingRequest = 0;
                return _pendingRequest != 0;
            }
        }
    }

    /// <summary>True once the host is ready: the next frame is the new display's first.</summary>
    public bool LifecycleCapture { get { lock (_gate) return _awaitingFrame; } }

    public async Task SelectAsync(int selection, long inputFence)
    {
        byte[] packet;
        lock (_gate)
        {
            if (_detached || _pendingRequest != 0) throw new InvalidOperationException("A display switch is still pending.");
            if (selection < 0 || selection >= Displays.Length) throw new ArgumentOutOfRangeException(nameof(selection));
            packet = new DisplayControlPacket(DisplayControlKind.Select, selection, checked(++_request), inputFence).Encode();
            _pendingRequest = _request;
            _sentAt = Stopwatch.GetTimestamp();
        }
        try { await _send(packet, _lifetime).ConfigureAwait(false); }
        catch { lock (_gate) _pendingRequest = 0; throw; }
    }

    public void Receive(DisplayControlPacket packet)
    {
        lock (_gate)
        {
            if (_detached) return;
            switch (packet.Kind)
            {
                case DisplayControlKind.Inventory:
                    Displays = packet.Displays ?? [];
                    if (_pendingRequest == 0) Selection = packet.Selection;
                    break;
                case DisplayControlKind.Ready when packet.Request == _pendingRequest && _pendingRequest != 0:
                    Selection = packet.Selection;
                    _awaitingFrame = true;
                    _frameReset();
                    break;
                case DisplayControlKind.Rejected when packet.Request == _pendingRequest:
                    _pendingRequest = 0;
                    break;
            }
        }
    }

    /// <summary>The new display's first frame is shown: the switch is complete.</summary>
    public void OnFirstFrame()
    {
        lock (_gate)
        {
            _awaitingFrame = false;
            _pendingRequest = 0;
        }
    }

    /// <summary>The session ended: nothing more is sent or taken.</summary>
    public void Detach()
    {
        lock (_gate)
        {
            _detached = true;
            _pendingRequest = 0;
            _awaitingFrame = false;
        }
    }
}
