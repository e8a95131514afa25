/*
 * Coordinates one viewer session driven by a service that switches displays. FenceAsync and
 * UserSessionHandoffAsync take a one-slot semaphore and then change presentation state on the UI
 * thread: they pause input, drop queued acknowledgements and invalidate the viewer. Applied and
 * PaintCompleted feed painted frames to the presentation state, and any acknowledgement it returns
 * goes into a one-slot channel. Secure-attention requests move from pending and awaiting a fence
 * to ready, and only SecureAttentionReady resumes input. A revoked packet ends control for the
 * session.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using SolvoVex.Client.Core;
using System.Windows.Interop;
using ZenvaNix.Realtime.Video;
using ZenvaNix.Realtime.Video.Windows;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using WinForms = System.Windows.Forms;

namespace SolvoVex.Desktop;

public sealed partial class Form1
{
    /// <summary>Serializes a service display-epoch application with viewer tasks and concentrates all stream mutations on the viewer UI thread.</summary>
    private sealed partial class ServiceViewerPaintSession : IAsyncDisposable
    {
        private readonly Form1 _owner;
        private readonly OperatorControlTransmitter? _input;
        private readonly ServiceViewerPresentation _state = new();
        /// <summary>
        /// Lets only one fence or handoff run at a time, so their UI-thread steps never interleave.
        /// </summary>
        private readonly SemaphoreSlim _serialization = new(1);
        private readonly Func<byte[], CancellationToken, Task> _send;
        private readonly CancellationTokenSource _lifetime;
        private readonly Task _sender;
        /// <summary>
        /// Cleared only by RevokeControl; once false, requests and non-revoke packets are ignored.
        /// </summary>
        private volatile bool _controlAvailable;
        /// <summary>
        /// Pending lasts from an accepted request until SecureAttentionReady; awaiting-fence lasts
        /// until the next FenceAsync.
        /// </summary>
        private bool _sasPending;
        private bool _sasAwaitingFence;
        private int _sasRequest;
        /// <summary>
        /// Holds an availability packet for request 0 that arrived before the first presentation,
        /// in place of forwarding it; revoke clears it.
        /// </summary>
        private SecureAttentionPacket? _pendingAvailability;
        /// <summary>
        /// One slot with DropOldest keeps only the newest acknowledgement, so TryWrite always
        /// succeeds and replaces any unsent one.
        /// </summary>
        private readonly Channel<ViewVideoControlPacket> _acks = Channel.CreateBounded<ViewVideoControlPacket>(new BoundedChannelOptions(1)
        {
            SingleReader = false, SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        public ViewerSecureAttention? SecureAttention { get; set; }
        public Exception? Failure { get; private set; }
        public bool HasPresented { get; private set; }
        public bool HandoffRequested { get; private set; }
        public CancellationToken Token { get; }
        public ServiceViewerPaintSession(Form1 owner, OperatorControlTransmitter? input,
            Func<byte[], CancellationToken, Task> send, CancellationToken token)
        {
            // Control counts as available only when an input transmitter exists.
            _owner = owner; _input = input; _send = send; _controlAvailable = input is not null;
            // The linked source ends the session on the caller's token or on a handoff.
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            Token = _lifetime.Token;
            // Input starts paused, and in this class only SecureAttentionReady resumes it.
            _input?.PauseForServiceFence();
            _sender = SendAsync();
        }
        public async Task FenceAsync(ulong epoch)
        {
            // Waiting observes Token, so a cancelled session throws instead of fencing.
            await _serialization.WaitAsync(Token).ConfigureAwait(false);
            try
            {
                await _owner.InvokeOnUiAsync(() =>
                {
                    // Resetting HasPresented makes RequestSecureAttention refuse until a
                    // presentation is recorded again.
                    _input?.PauseForServiceFence(); _state.Fence(epoch); HasPresented = false;
                    if (_sasPending) _sasAwaitingFence = false; // a new surface does not repudiate service approval
                    SecureAttention?.ResetPresentationForServiceFence();
                    // Drops acknowledgements for pre-fence frames so none are sent after the
                    // fence.
                    while (_acks.Reader.TryRead(out _)) { }
                    _owner.BeginViewerTransition();
                    _owner._viewer.Invalidate(); return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            finally { _serialization.Release(); }
        }
        public void Applied(long sequence)
        {
            // Both viewers are invalidated so the new frame gets painted and can reach
            // PaintCompleted.
            _state.Applied(sequence); _owner._viewer.Invalidate(); _owner._fullscreenViewer?.Invalidate();
        }
        /// <summary>Enters input quiescence after both video stages agree that no pre-fence pixels remain.</summary>
        public bool RequestSecureAttention(int request)
        {
            // The transmitter is asked last, so it is only called once every local check has
            // passed.
            if (!_controlAvailable || !HasPresented || _sasPending || Token.IsCancellationRequested ||
                _input?.RequestSecureAttention(request) != true) return false;
            _sasRequest = request;
            _sasPending = _sasAwaitingFence = true;
            return true;
        }
        public void ReceiveSecureAttention(SecureAttentionPacket packet)
        {
            // Revocation is handled even when control is already unavailable.
            if (packet.Status == SecureAttentionStatus.Revoked)
            {
                _owner._viewerRecovery?.Forbid();
                RevokeControl();
                return;
            }

            if (!_controlAvailable) return;
            // An unsolicited availability notice is held back until something has been presented.
            if (packet.Request == 0 && packet.Status == SecureAttentionStatus.Available && !HasPresented)
            {
                _pendingAvailability = packet;
                return;
            }

            // Giving one physical chord to Windows both opens the secure desktop and dismisses
            // the separate lock screen. Such a continuity ACK therefore has no correspondence
            // with the User-frame quiescence that fences the secure surface installed after
            // relogon. On a same-display lock transition, however, the real Secure Desktop is
            // still visual and must never mark our paused keyboard resumable before its frame.
            if (packet.Request == _sasRequest && _sasPending &&
                packet.Status == SecureAttentionStatus.Ready)
            {
                // A Ready for the current request that comes before the fence, or with a
                // non-positive frame sequence, is rejected as a protocol error.
                if (_sasAwaitingFence || packet.FrameSequence <= 0)
                    throw new InvalidDataException(
                        "Secure attention ready arrived before its presentation fence.");
            }
            SecureAttention?.Receive(packet);
        }
        public void SecureAttentionReady()
        {
            // Throws unless control is available, a presentation exists, the fence has passed and
            // a request is pending.
            if (!_controlAvailable || !(HasPresented && !_sasAwaitingFence && _sasPending))
                throw new InvalidDataException("Secure attention lacks a completed service paint fence.");
            _sasPending = false;
            _input?.ResumeAfterDisplaySwitch();
        }
        private void RevokeControl()
        {
            _controlAvailable = false; _sasPending = false; _pendingAvailability = null;
            _input?.PauseForServiceFence();
            SecureAttention?.Receive(new SecureAttentionPacket(SecureAttentionStatus.Revoked, 0, 0));
            // The owner's transmitter is cleared only if it is still this session's one.
            if (_owner._inputTransmitter == _input) _owner._inputTransmitter = null;
            _owner._viewerKeyboardArmed = false;
        }
        /// <summary>A user session preserves its receiver; relogon transfers it to service.</summary>
        public async Task UserSessionHandoffAsync(ulong epoch, bool toService = false)
        {
            // Pausing before the checks leaves input paused even when the handoff is rejected.
            _input?.PauseForServiceFence();
            if (_owner._viewerPeerRevoked?.Invoke() == true)
                _owner._viewerRecovery?.Forbid();
            var recovery = _owner._viewerRecovery;
            // A handoff is rejected when there is no recovery, recovery is forbidden, or a service
            // handoff lacks a continuity request.
            if (recovery is null || recovery.Forbidden || toService && !recovery.ContinuityRequested)
                throw new InvalidDataException("Unrequested or revoked viewer handoff.");
            await _serialization.WaitAsync(Token).ConfigureAwait(false);
            try
            {
                await _owner.InvokeOnUiAsync(() =>
                {
                    _state.UserSessionHandoff(epoch, allowUnpainted: true);
                    _input?.PauseForServiceFence();
                    while (_acks.Reader.TryRead(out _)) { }
                    recovery.ToService = toService;
                    _owner.BeginViewerTransition();
                    _owner._viewer.Invalidate();
                    // HandoffRequested records that this handoff caused the cancellation of the
                    // session token.
                    HandoffRequested = true; _lifetime.Cancel(); return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            finally { _serialization.Release(); }
        }

        public void PaintCompleted(FocusablePictureBox viewer, Rectangle clip)
        {
            // Only a paint of the fullscreen viewer counts, showing the current framebuffer bitmap
            // with no key frame pending, while the WPF viewer is visible and not minimized.
            if (Token.IsCancellationRequested || !viewer.Visible || _owner._remoteFramebuffer.AwaitingKeyFrame ||
                viewer.Image is not { } image || !ReferenceEquals(image, _owner._remoteFramebuffer.Bitmap) || !ReferenceEquals(viewer, _owner._fullscreenViewer) ||
                _owner._wpfViewer is not { IsVisible: true } currentWpfViewer || currentWpfViewer.WindowState == System.Windows.WindowState.Minimized)
                return;
            var visible = Rectangle.Intersect(viewer.ClientRectangle,
                ViewerCoordinateMapper.ImageRectangle(viewer.ClientSize, image.Size, viewer.SizeMode));
            // A frame counts as presented only if the clip covers the whole visible image; for
            // example, with an image rectangle of (0, 75, 800, 450) in an 800×600 box, a
            // full-client clip qualifies and an 800×300 clip does not.
            var presented = visible.Width > 0 && visible.Height > 0 && clip.Contains(visible);
            // The state returns an acknowledgement, or null when there is nothing to send.
            var ack = _state.Painted(_owner._remoteFramebuffer.LastVisualFrameSequence, presented);
            if (ack is not null) _acks.Writer.TryWrite(ack);
        }
    }
}
