using System.Diagnostics;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// A host session's side of the desktop bridge: frames come from the bridge agent (the sign-in or
/// secure desktop), the encoded packets of each frame are remembered by their sequence, the
/// viewer's FramePresented acknowledgements are passed on to the agent as the presented frame
/// (and to the secure-attention session as evidence), and input goes to the agent for the frame
/// the viewer last presented while control is held.
/// </summary>
internal sealed class DotNetHostBridgeSession(IDotNetDesktopBridgeChannel channel, HostSecureAttentionSession? sas,
    bool control, CancellationToken ct) : IAsyncDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Packet sequence → (bridge frame, secure-attention epoch, capture time), at most 256.
    /// </summary>
    private readonly SortedDictionary<long, (ulong Frame, long Epoch, long CapturedAt)> _emitted = [];
    private ulong _presented, _epoch, _capturedGeneration, _fencedGeneration;
    private bool _control = control;

    internal async Task<CapturedScreenFrame> CaptureAsync(int displayIndex, long captureGeneration, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken);
        var frame = await channel.CaptureAsync(linked.Token, displayIndex).ConfigureAwait(false);
        lock (_gate) _capturedGeneration = frame.DesktopGeneration;
        var bounds = new Rectangle(Point.Empty, frame.Bitmap.Size);
        // The captured frame takes over the bridge frame's bitmap.
        return new CapturedScreenFrame(frame.Bitmap, [bounds], [], false, frame.Cursor, true, null, false, frame.SecurityScreen,
            captureGeneration, checked((long)frame.Frame))
        {
            BridgeEpoch = frame.Epoch,
            BridgeFrame = frame.Frame,
            SecurityCapturedAt = Stopwatch.GetTimestamp(),
            SecureAttentionEpoch = sas?.CaptureEpoch ?? 0,
        };
    }

    /// <summary>
    /// The first frame of each desktop surface opens a new presentation epoch at the viewer (a
    /// PresentationFence); the agent keeps the frame about to be encoded, so that input can be
    /// bound to it once the viewer presents it. False when the frame is not the agent's.
    /// </summary>
    internal async Task<bool> PrepareAsync(CapturedScreenFrame frame, Func<byte[], CancellationToken, Task> send,
        CancellationToken cancellationToken)
    {
        if (frame.BridgeFrame == 0) return false;
        ulong fence = 0;
        lock (_gate)
        {
            if (_fencedGeneration != _capturedGeneration)
            {
                _fencedGeneration = _capturedGeneration;
                fence = ++_epoch;
                _emitted.Clear();
                _presented = 0;
            }
        }
        if (fence != 0)
            await send(new ViewVideoControlPacket(ViewVideoControlKind.PresentationFence, fence, 0, "jrs4").Encode(),
                cancellationToken).ConfigureAwait(false);
        await channel.RetainFrameAsync(frame.BridgeFrame, cancellationToken).ConfigureAwait(false);
        return true;
    }

    internal Task EmittedAsync(CapturedScreenFrame frame, long sequence, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _emitted[sequence] = (frame.BridgeFrame, frame.SecureAttentionEpoch, frame.SecurityCapturedAt);
            while (_emitted.Count > 256) _emitted.Remove(_emitted.Keys.Min());
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A FramePresented acknowledgement, from the view or the control channel, names the last
    /// painted sequence; its frame becomes the presented one.
    /// </summary>
    internal async Task AcknowledgeAsync(ViewVideoControlPacket packet, bool fromControl, CancellationToken cancellationToken)
    {
        if (packet.Kind != ViewVideoControlKind.FramePresented) return;
        (ulong Frame, long Epoch, long CapturedAt) emitted;
        var sequence = checked((long)packet.LastSequence);
        lock (_gate)
        {
            if (packet.Epoch != _epoch || !_emitted.TryGetValue(sequence, out emitted) || emitted.Frame <= _presented) return;
            _presented = emitted.Frame;
        }
        sas?.FramePresentedEvidence(emitted.Epoch, emitted.CapturedAt, sequence);
        await channel.PresentedAsync(emitted.Frame, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Secure attention goes to its own session; every other event to the agent, for the frame
    /// the viewer presented last.
    /// </summary>
    internal async Task InputAsync(ControlEvent input, CancellationToken cancellationToken)
    {
        ulong frame;
        lock (_gate)
        {
            if (!_control) return;
            frame = _presented;
        }
        if (input.Kind == ControlEventKind.SecureAttention)
        {
            if (sas is not null) await sas.RequestAsync(input.Value1).ConfigureAwait(false);
            return;
        }
        if (frame != 0) await channel.InputAsync(input.Encode(), frame, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Control ends: the agent lets go of held keys and buttons and takes no more input.
    /// </summary>
    internal async Task RevokeAsync()
    {
        lock (_gate) _control = false;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await channel.RevokeAsync(timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Control ends without waiting: the agent's revoke runs on, and a failure is only reported.
    /// </summary>
    internal void Revoke() => _ = RevokeAsync().ContinueWith(task => DotNetDesktopBridgeDiagnostics.Failure(89, task.Exception!.GetBaseException()),
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>
    /// Tells the viewer that the signed-in user logs off and the session moves to the pre-logon
    /// service, while the session still may.
    /// </summary>
    internal Task SendLogoffHandoffAsync(Func<byte[], CancellationToken, Task> send, Func<bool> permitted,
        CancellationToken cancellationToken) => SendHandoffAsync(ViewVideoControlKind.LogoffServiceHandoff, send, permitted, cancellationToken);

    /// <summary>
    /// Tells the viewer that the session moves to the signed-in user's host, while the session
    /// still may.
    /// </summary>
    internal Task SendUserHandoffAsync(Func<byte[], CancellationToken, Task> send, Func<bool> permitted,
        CancellationToken cancellationToken) => SendHandoffAsync(ViewVideoControlKind.UserSessionHandoff, send, permitted, cancellationToken);

    private async Task SendHandoffAsync(ViewVideoControlKind kind, Func<byte[], CancellationToken, Task> send, Func<bool> permitted,
        CancellationToken cancellationToken)
    {
        ulong epoch, last;
        lock (_gate) { epoch = _epoch; last = _emitted.Count == 0 ? 0 : (ulong)_emitted.Keys.Last(); }
        if (epoch == 0 || !permitted()) return;
        await send(new ViewVideoControlPacket(kind, epoch, last, "jrs4").Encode(),
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => channel.DisposeAsync();

    /// <summary>
    /// The host's capture source while a bridge is open: frames of the selected display (the
    /// display session's choice, else the given screen) come from the agent.
    /// </summary>
    internal sealed class CaptureSource(DotNetHostBridgeSession owner, Screen screen, HostDisplaySession? displays) : IScreenCaptureSource
    {
        private long _generation;
        public string Name => "desktop-bridge";
        public CapturedScreenFrame Capture(CancellationToken cancellationToken = default)
        {
            var current = displays?.Current ?? (screen, 0);
            var index = Math.Max(0, Array.FindIndex(Screen.AllScreens, s => s.DeviceName == current.Screen.DeviceName));
            var frame = owner.CaptureAsync(index, ++_generation, cancellationToken).GetAwaiter().GetResult();
            frame.DisplayRevision = current.Revision;
            return frame;
        }
        public void Dispose() { }
    }
}
