/*
 * These nested scopes hold the state of one operator view session on a Form1. Each receive scope
 * points to its channel scope, which points to its transport scope, which points to the start
 * scope that holds the form, the workflow generation and the cancellation token.
 * ReceivePacketAsync routes each incoming packet by trying the decoders in a fixed order and
 * stopping at the first that matches: the screen-settings prefix, service video controls, display
 * control, secure attention, JRS5 control without a decoder, and finally the protocol decoder.
 * Work on the UI runs through InvokeOnUiAsync and is checked against IsCurrentOperatorWorkflow, so
 * packets from an ended or replaced workflow do nothing.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
    /// <summary>
    /// Parameters fixed when a view starts; generation and ct together identify the workflow that
    /// every later currency check compares against.
    /// </summary>
    private sealed class ViewStartScope
    {
        public Form1 form = null!;
        public long generation;
        public CancellationToken ct;
        public RemoteCapability capabilities;
        public bool serviceSession;
        public bool secureDesktopBridge;
        public bool jrs5Video;
        internal Task BeginTransition()
        {
            form.BeginViewerTransition();
            return Task.CompletedTask;
        }
        internal Task EnsureServicePanels()
        {
            // Panels are created only while this workflow is still current, and ??= keeps any
            // panel the form already has instead of replacing it.
            if (form.IsCurrentOperatorWorkflow(generation, ct))
            {
                form._operatorTools ??= new SessionToolsPanel
                { Dock = DockStyle.Right, Width = 410 };
                form._fileManager ??= new FileManagerPanel();
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Reads the form's transition flag, so it reports finished only once something else has
        /// cleared _viewerTransition.
        /// </summary>
        internal bool IsTransitionFinished() => !form._viewerTransition;
    }
    private sealed class ViewTransportScope
    {
        public SolvoVex.Client.Core.ManagedWanSession? managedWan;
        public SolvoVex.Client.Core.ViewSocketClient socket = null!;
        public IWebRtcDesktopSession? webRtc;
        public bool acceptedHandoff;
        public Form1.ViewStartScope start = null!;
        /// <summary>
        /// True only when a managed WAN session exists and its peer has closed either the control
        /// or the data channel; without managed WAN this is always false.
        /// </summary>
        internal bool IsPeerChannelClosed() => managedWan is not null && (
            managedWan.PeerClosed(DirectChannelKind.Control) ||
            managedWan.PeerClosed(DirectChannelKind.Data));
        /// <summary>
        /// All three send methods write frames to the same view socket; this one only wraps the
        /// returned Task in a ValueTask.
        /// </summary>
        internal ValueTask SendPacketAsync(ReadOnlyMemory<byte> packet, CancellationToken token)
            => new(socket.SendFrameAsync(packet, token));
        internal Task SendBytesAsync(byte[] bytes, CancellationToken token)
            => socket.SendFrameAsync(bytes, token);
        internal Task SendControlBytesAsync(byte[] bytes, CancellationToken token)
            => socket.SendFrameAsync(bytes, token);
        /// <summary>
        /// Asks for a key frame with epoch 1 and reason SequenceGap; lastSequence is clamped at
        /// zero before the checked cast, so -5 is sent as 0 and 42 as 42.
        /// </summary>
        internal async Task SendJrs4RecoveryAsync(long lastSequence, CancellationToken token)
        {
            var request = new ViewVideoControlPacket(ViewVideoControlKind.KeyframeRequest, 1, checked(
                (ulong)Math.Max(0L, lastSequence)), ScreenPacket.ContractVersion, "", ViewVideoRecoveryReason.SequenceGap);
            await socket.SendFrameAsync(request.Encode(), token).ConfigureAwait(false);
            ClientDiagnostics.Warning("wan_adaptive", "jrs4_recovery_sent",
                ("last_sequence", lastSequence));
        }
    }
    private sealed class ViewChannelScope
    {
        public DataSessionController dataController = null!;
        public SolvoVex.Client.Core.OperatorControlTransmitter transmitter = null!;
        public SolvoVex.Client.Core.ViewerScreenSettings liveScreenSettings = null!;
        public SolvoVex.Client.Core.ViewerDisplaySelection displays = null!;
        public SolvoVex.Client.Core.RoyaltyFreeVideoViewerSession royaltyFreeVideo = null!;
        public Form1.ViewTransportScope transport = null!;
        /// <summary>
        /// Runs on the UI thread and applies the text only when this session's controller is still
        /// the form's data controller and allows clipboard use; otherwise it completes without
        /// doing anything.
        /// </summary>
        internal Task ReceiveClipboardAsync(string text) => transport.start.form.InvokeOnUiAsync(
            () => ReferenceEquals(dataController, transport.start.form._operatorDataController) && dataController?.ClipboardAllowed == true
                ? transport.start.form.ApplyRemoteViewerClipboardAsync(text) : Task.CompletedTask);
        /// <summary>
        /// Returns 0 when no transmitter exists.
        /// </summary>
        internal long PauseForDisplaySwitch() => transmitter?.PauseForDisplaySwitch() ?? 0L;
        internal void ResumeAfterDisplaySwitch() => transmitter?.ResumeAfterDisplaySwitch();
    }
    private sealed class ViewReceiveScope
    {
        public Form1.ServiceViewerPaintSession? servicePaint;
        /// <summary>
        /// Used as a once-only flag through Interlocked.Exchange: 0 means control has not been
        /// revoked yet, 1 means it has.
        /// </summary>
        public int authorityControlRevoked;
        public SolvoVex.Client.Core.ViewerSecureAttention sasViewer = null!;
        /// <summary>
        /// Once-only flag for the view/data revocation, used the same way as
        /// authorityControlRevoked.
        /// </summary>
        public int authorityDataRevoked;
        public SolvoVex.Client.Core.ViewerProtocolSession protocol = null!;
        public SolvoVex.Client.Core.PipelineLatencyDiagnostics providerLatencyDiagnostics = null!;
        public bool firstFrameReceived;
        public System.Threading.CancellationTokenSource receiveLifetime = null!;
        public SolvoVex.Client.Core.PipelineLatencyDiagnostics viewerLatencyDiagnostics = null!;
        public long nextWanViewerDiagnosticAt;
        public Form1.ViewChannelScope channels = null!;
        public Func<Task>? releaseInput;
        /// <summary>Screens and video frames handed to the UI, so the caller tells frames from other packets.</summary>
        public long presentedFrames;
        /// <summary>
        /// The service paint session handles the request when present; otherwise the transmitter
        /// does, and the result is false when neither exists.
        /// </summary>
        internal bool RequestSecureAttention(int id) => servicePaint?.RequestSecureAttention(id) ?? channels.transmitter?.RequestSecureAttention(id) == true;
        /// <summary>
        /// Outside service sessions, completing secure attention resumes input the same way a
        /// display switch does.
        /// </summary>
        internal void CompleteSecureAttention() { if (servicePaint is null) channels.transmitter?.ResumeAfterDisplaySwitch(); else servicePaint.SecureAttentionReady(); }
        internal async Task RevokeRetiredAuthorityAsync(RemoteCapability remaining)
        {
            // Retired bits are the start capabilities not in remaining: with Control|View at start
            // and View remaining, Control is retired. Start capabilities are not updated here, so
            // repeated calls recompute the same bits, and the flags below make the repeats no-ops.
            RemoteCapability retired = channels.transport.start.capabilities & ~remaining;
            // Any loss of capability forbids viewer recovery, unless the service paint session has
            // asked for a handoff.
            if (retired != RemoteCapability.None && servicePaint?.HandoffRequested != true)
                channels.transport.start.form._viewerRecovery?.Forbid();
            if ((retired & RemoteCapability.Control) != 0 &&
                Interlocked.Exchange(ref authorityControlRevoked, 1) == 0)
            {
                channels.transport.managedWan?.RevokeChannel(DirectChannelKind.Control);
                channels.transport.webRtc?.RevokeChannel(DirectChannelKind.Control);
                // The transmitter is disposed before the release runs on the UI thread.
                if (channels.transmitter is not null)
                    await channels.transmitter.DisposeAsync().ConfigureAwait(false);
                // Falls back to ReleaseInputTransmitter when no release callback was supplied.
                releaseInput ??= ReleaseInputTransmitter;
                await channels.transport.start.form.InvokeOnUiAsync(releaseInput).ConfigureAwait(false);
            }
            if ((retired & RemoteCapability.View) != 0 &&
                Interlocked.Exchange(ref authorityDataRevoked, 1) == 0)
            {
                channels.transport.managedWan?.RevokeChannel(DirectChannelKind.Data);
                channels.transport.webRtc?.RevokeChannel(DirectChannelKind.Data);
            }
        }
        internal Task ReleaseInputTransmitter()
        {
            // Clears the form's input transmitter only if it is still this session's one, so a
            // newer session's transmitter is left in place.
            if (ReferenceEquals(channels.transport.start.form._inputTransmitter, channels.transmitter))
                channels.transport.start.form._inputTransmitter = null;
            // Tells whichever secure-attention receiver is active that secure attention is now
            // unavailable.
            var unavailable = new SecureAttentionPacket(SecureAttentionStatus.Unavailable, 0, 0);
            if (servicePaint is not null) servicePaint.ReceiveSecureAttention(unavailable);
            else sasViewer?.Receive(unavailable);
            return Task.CompletedTask;
        }
        internal Task ReceiveAsync(ReadOnlyMemory<byte> packet)
        {
            // Packets arriving for a stale or cancelled workflow are dropped; the arrival
            // timestamp is taken here so later latency figures start at receipt.
            if (!channels.transport.start.form.IsCurrentOperatorWorkflow(
                    channels.transport.start.generation, channels.transport.start.ct))
                return Task.CompletedTask;
            return ReceivePacketAsync(packet, Stopwatch.GetTimestamp());
        }

        internal async Task ReceivePacketAsync(ReadOnlyMemory<byte> receivedPacket, long receivedTimestamp)
        {
            var scope = new ReceivedPacketScope
            {
                receiver = this,
                receivedTimestamp = receivedTimestamp,
                receivedPacket = receivedPacket
            };
            // Screen-settings packets carry the "JRQ1" prefix and are rejected when no settings
            // object was negotiated for this view.
            if (receivedPacket.Span.StartsWith("JRQ1"u8))
            {
                if (channels.liveScreenSettings is null)
                    throw new InvalidDataException("Screen settings were not negotiated.");
                channels.liveScreenSettings.Receive(receivedPacket.Span);
                return;
            }
            ViewVideoControlPacket? control;
            // Service video controls are decoded only when a service paint session exists; packets
            // that fail to decode fall through to the later checks.
            if (servicePaint is not null && ViewVideoControlPacket.TryDecode(
                    receivedPacket.Span, out control) && control is not null)
            {
                // Because && binds tighter than ||, a handoff is accepted for SessionMigration in
                // service sessions, or for SecureDesktopHandoff in non-service sessions that have
                // the secure-desktop bridge; the second argument tells the paint session which of
                // the two it is.
                if (channels.transport.start.serviceSession &&
                    control.Kind == ViewVideoControlKind.SessionMigration ||
                    !channels.transport.start.serviceSession &&
                    channels.transport.start.secureDesktopBridge &&
                    control.Kind == ViewVideoControlKind.SecureDesktopHandoff)
                {
                    await servicePaint.UserSessionHandoffAsync(
                        control.Epoch,
                        control.Kind ==
                            ViewVideoControlKind.SecureDesktopHandoff)
                        .ConfigureAwait(false);
                    // Marked only after the handoff call completes without throwing.
                    channels.transport.acceptedHandoff = true;
                }
                else if (control.Kind == ViewVideoControlKind.Fence)
                {
                    // Any other control kind besides these two is rejected as invalid data.
                    await servicePaint.FenceAsync(control.Epoch).ConfigureAwait(false);
                }
                else throw new InvalidDataException(
                    "Unexpected service video control.");
                return;
            }
            // The decoded packet is stored on the scope so that the UI callback can read it.
            if (channels.displays is not null && DisplayControlPacket.TryDecode(
                    receivedPacket.Span,
                    out scope.displayPacket) && scope.displayPacket is not null)
            {
                await channels.transport.start.form.InvokeOnUiAsync(scope.ReceiveDisplay)
                    .ConfigureAwait(false);
                return;
            }
            if (sasViewer is not null && SecureAttentionPacket.TryDecode(
                    receivedPacket.Span,
                    out scope.sasPacket) && scope.sasPacket is not null)
            {
                await channels.transport.start.form.InvokeOnUiAsync(scope.ReceiveSecureAttention);
                return;
            }
            // Reached only in JRS5 sessions that have no royalty-free decoder. A
            // PictureIntraRequest is answered with a KeyframeRequest that echoes its epoch, uses
            // sequence 0 and reason DecoderReset; Migration is ignored, and any other kind throws.
            if (channels.transport.start.jrs5Video && channels.royaltyFreeVideo is null &&
                ViewVideoControlPacket.TryDecode(receivedPacket.Span, out ViewVideoControlPacket? jrs5Control) &&
                jrs5Control is not null)
            {
                if (jrs5Control.Kind == ViewVideoControlKind.PictureIntraRequest)
                {
                    await channels.transport.socket.SendFrameAsync(new ViewVideoControlPacket(
                        ViewVideoControlKind.KeyframeRequest, jrs5Control.Epoch,
                        0, ScreenPacket.ContractVersion, "", ViewVideoRecoveryReason.DecoderReset).Encode(),
                        channels.transport.start.ct).ConfigureAwait(false);
                }
                else if (jrs5Control.Kind != ViewVideoControlKind.Migration)
                    throw new InvalidDataException(
                        "Unexpected video control without a decoder.");
                return;
            }
            // Everything not matched above goes to the protocol decoder.
            scope.decoded = await protocol.DecodeAsync(
                receivedPacket, channels.transport.start.ct).ConfigureAwait(false);
            // This check runs before the None check, so in service sessions even a decode of kind
            // None throws if it carries no Screen.
            if (servicePaint is not null && scope.decoded.Screen is null)
                throw new InvalidDataException(
                    "The service requires fenced JRS4 frames.");
            if (scope.decoded.Kind == ViewerPacketKind.None)
                return;
            if (scope.decoded.Kind == ViewerPacketKind.Video)
            {
                // Video surfaces are presented on the UI thread; a video packet without a surface
                // is dropped silently.
                var frame = new VideoFrameScope();
                frame.packet = scope;
                frame.surface = frame.packet.decoded.Surface;
                if (frame.surface is null)
                    return;
                frame.decodedAt = Stopwatch.GetTimestamp();
                await channels.transport.start.form.InvokeOnUiAsync(frame.PresentAsync).ConfigureAwait(false);
                return;
            }
            // The recovery fields are reset before the UI pass, which may set them. The recovery
            // request is then sent from here, after the UI work returns, rather than from inside
            // the UI callback.
            scope.requestJrs4Recovery = false;
            scope.recoverySequence = 0;
            scope.queuedAt = Stopwatch.GetTimestamp();
            await channels.transport.start.form.InvokeOnUiAsync(scope.PresentScreenAsync).ConfigureAwait(false);
            if (scope.requestJrs4Recovery)
            {
                await channels.transport.SendJrs4RecoveryAsync(
                    scope.recoverySequence, channels.transport.start.ct).ConfigureAwait(false);
            }
        }
    }
    /// <summary>A decoded JRS5 surface on its way to the UI thread.</summary>
    private sealed class VideoFrameScope
    {
        public ReceivedPacketScope packet = null!;
        public SolvoVex.Video.Contracts.VideoFrameSurface? surface;
        public long decodedAt;
        /// <summary>
        /// Checks workflow currency again, because the workflow can change between queueing and
        /// running on the UI thread.
        /// </summary>
        internal Task PresentAsync()
        {
            var start = packet.receiver.channels.transport.start;
            if (surface is not null && start.form.IsCurrentOperatorWorkflow(start.generation, start.ct))
            {
                var presentStarted = Stopwatch.GetTimestamp();
                packet.receiver.presentedFrames++;
                start.form.DisplayVideoSurface(surface);
                // Records sequence 0 and three stages: receipt to decode, decode to the start of
                // presentation, and the presentation itself.
                packet.receiver.providerLatencyDiagnostics.Record(0, packet.receivedPacket.Length,
                    Stopwatch.GetElapsedTime(packet.receivedTimestamp, decodedAt).TotalMilliseconds,
                    Stopwatch.GetElapsedTime(decodedAt, presentStarted).TotalMilliseconds,
                    Stopwatch.GetElapsedTime(presentStarted).TotalMilliseconds);
                // Uses the current time as the capture time and always reports the frame as
                // applied; the status text changes only when Record returns a line.
                if (start.form._performance.Record(packet.receivedPacket.Length, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true) is { } line)
                {
                    start.form._performanceStatus.Text = line;
                    if (start.form._viewerEvaluationStatus is { } badge) badge.Text = VideoEvaluationRuntime.Label + ": " + line;
                }
            }
            return Task.CompletedTask;
        }
    }
    private sealed class ClipboardScope
    {
        public string text = null!;
        public Form1.ViewChannelScope channels = null!;
        internal Task ApplyClipboard() => ReferenceEquals(
            channels.dataController, channels.transport.start.form._operatorDataController) &&
            channels.dataController?.ClipboardAllowed == true
            ? channels.transport.start.form.ApplyRemoteViewerClipboardAsync(text)
            : Task.CompletedTask;
    }
    private sealed partial class ReceivedPacketScope
    {
        public DisplayControlPacket displayPacket = null!;
        public SecureAttentionPacket sasPacket = null!;
        public long receivedTimestamp;
        public ReadOnlyMemory<byte> receivedPacket;
        public DecodedViewerPacket decoded = null!;
        public long queuedAt;
        public long recoverySequence;
        public bool requestJrs4Recovery;
        public Form1.ViewReceiveScope receiver = null!;
        /// <summary>
        /// Applies the display packet only if the workflow is still current when the UI thread gets
        /// to it.
        /// </summary>
        internal Task ReceiveDisplay()
        {
            if (receiver.channels.transport.start.form.IsCurrentOperatorWorkflow(
                    receiver.channels.transport.start.generation, receiver.channels.transport.start.ct))
                receiver.channels.displays.Receive(displayPacket);
            return Task.CompletedTask;
        }
        /// <summary>
        /// On the UI thread: applies a JRS4 screen packet (or a legacy frame), shown unless JRS5 is
        /// what is visible, and asks for a key frame when the framebuffer could not apply it.
        /// </summary>
        internal Task PresentScreenAsync()
        {
            var form = receiver.channels.transport.start.form;
            if (!form.IsCurrentOperatorWorkflow(receiver.channels.transport.start.generation, receiver.channels.transport.start.ct))
                return Task.CompletedTask;
            // A legacy JPEG frame is shown whole, unless JRS5 is what is visible.
            if (decoded.Legacy is { } legacy)
            {
                // Legacy frames are counted even when ShouldPresentLegacy keeps them off screen.
                receiver.presentedFrames++;
                if (receiver.protocol.ShouldPresentLegacy) form.DisplayFrame(legacy);
                return Task.CompletedTask;
            }
            // A decode with neither a legacy frame nor a screen packet is not counted.
            if (decoded.Screen is not { } screen)
                return Task.CompletedTask;
            var composeStarted = Stopwatch.GetTimestamp();
            receiver.presentedFrames++;
            // The packet goes to the framebuffer even when it is not to be shown; the result says
            // whether the framebuffer could apply it.
            var applied = form.DisplayScreenPacket(screen, receiver.protocol.ShouldPresent(screen));
            // The stages (queued for the UI, parsed, composed) and the packet go to the viewer's
            // performance line and its pipeline diagnostics.
            var uiQueue = Stopwatch.GetElapsedTime(queuedAt, composeStarted);
            var compose = Stopwatch.GetElapsedTime(composeStarted);
            form._performance.RecordStages(uiQueue, decoded.ParseElapsed, compose);
            receiver.viewerLatencyDiagnostics.Record(screen.Sequence, receivedPacket.Length,
                uiQueue.TotalMilliseconds, decoded.ParseElapsed.TotalMilliseconds, compose.TotalMilliseconds);
            if (form._performance.Record(receivedPacket.Length, screen.CapturedUnixMilliseconds, applied) is { } line)
            {
                form._performanceStatus.Text = line;
                if (form._viewerEvaluationStatus is { } badge) badge.Text = VideoEvaluationRuntime.Label + ": " + line;
            }
            // The service paint session is told only about sequences that were actually applied.
            if (applied) receiver.servicePaint?.Applied(screen.Sequence);
            // Records the framebuffer's last sequence for the key-frame request that
            // ReceivePacketAsync sends after this returns.
            if (receiver.protocol.ShouldRequestRecovery(screen, applied, form._remoteFramebuffer.AwaitingKeyFrame))
            {
                requestJrs4Recovery = true;
                recoverySequence = form._remoteFramebuffer.LastFrameSequence;
            }
            return Task.CompletedTask;
        }
        internal Task ReceiveSecureAttention()
        {
            if (receiver.channels.transport.start.form.IsCurrentOperatorWorkflow(
                    receiver.channels.transport.start.generation, receiver.channels.transport.start.ct))
            {
                // The service paint session receives the packet when present; otherwise the
                // secure-attention viewer does.
                if (receiver.servicePaint is null) receiver.sasViewer.Receive(sasPacket);
                else receiver.servicePaint.ReceiveSecureAttention(sasPacket);
            }
            return Task.CompletedTask;
        }
    }
}
