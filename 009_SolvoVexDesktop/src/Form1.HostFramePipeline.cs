using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Desktop;

public sealed partial class Form1 : Form
{
	/// <summary>
	/// No session means secure attention is never allowed.
	/// </summary>
	private static bool SecureAttentionAllowed(HostSecureAttentionSession? sas) => sas?.Allowed ?? false;

	/// <summary>
	/// No session reports epoch 0.
	/// </summary>
	private static long SecureCaptureEpoch(HostSecureAttentionSession? sas) => sas?.CaptureEpoch ?? 0L;

	/// <summary>
	/// The delegates read the session on every call, so a later revocation reaches the capture
	/// source.
	/// </summary>
	private DesktopAwareScreenCaptureSource CreateDesktopAwareCapture(Screen selected, HostSecureAttentionSession? sas) =>
		new DesktopAwareScreenCaptureSource(
			selected,
			ScreenCaptureFactory.Create(selected),
			() => SecureAttentionAllowed(sas),
			() => SecureCaptureEpoch(sas));

	private IScreenCaptureSource CreateDesktopAwareCaptureOnUiThread(Screen selected, HostSecureAttentionSession? sas) =>
		Invoke(() => CreateDesktopAwareCapture(selected, sas));

	// Host workflow state: the broker lease and its loops, the running session and its channels.
	private LeaseCredentials? _hostLease;
	private BrokerApiClient? _hostBroker;
	private Task? _hostWorkflow;
	private long _hostWorkflowGeneration;
	private Task? _hostLeaseRenewal;
	private Task? _hostDirectoryPublisher;
	private DirectHostListener? _directHostListener;
	private string? _activeHostSession;
	private IWebRtcDesktopSession? _activeHostWebRtcSession;
	private ManagedWanSession? _activeHostManagedWanSession;
	private HostSecureAttentionSession? _hostSecureAttention;
	private DataSessionController? _hostDataController;
	private bool _hostRegistrationConflict;
	private bool _hostStartRetryable;
	private bool _prelogonManaged;

	/// <summary>
	/// The screen chosen at start, found again among the current monitors by device name; the
	/// primary one when it is gone.
	/// </summary>
	private static Screen SelectCaptureScreen(Screen chosen) =>
		Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == chosen.DeviceName) ?? Screen.PrimaryScreen ?? chosen;

	private IRemoteInputSink CreateDisplayInputSink(Screen screen) => new WindowsInputInjector(screen, () => _prelogonManaged);

	/// <summary>
	/// True while this Windows session is disconnected into the background; sharing then waits or
	/// yields its lease.
	/// </summary>
	private bool ObserveConsoleOwnership() => _consolePolicy.Observe() == UserHostConsoleState.DisconnectedBackground;

	/// <summary>
	/// Captures on a thread of its own into the single-slot queue, encodes the latest frame as JRS4
	/// packets (and as JRS5 when negotiated, until the viewer shows it), sends them on the view
	/// socket and answers the viewer's feedback on the same socket.
	/// </summary>
	private async Task RunHostFramePipelineAsync(
		IScreenCaptureSource capture,
		VideoDimensions captureDimensions,
		ViewSocketClient socket,
		ScreenQualityMode quality,
		SessionMediaCaptureController mediaCapture,
		string transportMode,
		CancellationToken ct,
		HostDisplaySession? displays,
		HostSecureAttentionSession? sas,
		bool jrs5Video,
		DotNetHostBridgeSession? bridge,
		bool screenSettings,
		bool jrs5Resize)
	{
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		using var pipeline = new AdaptiveScreenPipeline { QualityMode = quality, WanAdaptiveEnabled = transportMode.Contains("relay", StringComparison.Ordinal) };
		using var queue = new LatestCapturedFrameQueue();
		var metrics = new HostPipelineMetrics();
		var wan = pipeline.WanAdaptiveEnabled ? new WanAdaptiveRelayController() : null;
		var control = new HostFramePipelineControl(this, socket, screenSettings, bridge, displays, capture, linked, pipeline, queue, metrics, wan,
			new ScreenSettingsPacket(1, 0, quality, 0));
		if (jrs5Video)
			control.RoyaltyFreeVideo = await RoyaltyFreeVideoHostSession.CreateAsync(captureDimensions, 20_000_000, control.SendPacketAsync, linked.Token).ConfigureAwait(false);
		await using var video = control.RoyaltyFreeVideo;
		if (video is not null) video.AllowResize = jrs5Resize;
		if (displays is not null) await control.SendFrameAsync(displays.Inventory.Encode(), linked.Token).ConfigureAwait(false);
		BeginInvoke(new Action(control.AppendCaptureStatus));
		var producer = Task.Factory.StartNew(control.ProduceFrames, linked.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		var feedback = EndCaptureOnFeedbackExitAsync(socket.ReceiveFramesAsync(packet => control.HandleViewControlAsync(packet), linked.Token), linked);
		var notifications = sas?.SendNotificationsAsync(control.SendFrameAsync, linked.Token) ?? Task.CompletedTask;
		long sequence = 0, shown = Stopwatch.GetTimestamp();
		var evaluation = VideoEvaluationRuntime.Enabled ? new VideoEvaluationProcessSampler() : null;
		// The viewer's screen settings (JRQ1): the current ones are answered once as request 0,
		// each newer request with the quality and height it applies from the next frame on.
		uint? answered = null;
		var maximumHeight = 0;
		try
		{
			while (!linked.IsCancellationRequested)
			{
				var queued = await queue.ReadAsync(linked.Token).ConfigureAwait(false);
				using var captured = queued.Frame;
				// A requested screenshot or a running recording takes the host's own frame.
				mediaCapture.OfferFrame(captured.Bitmap);
				if (screenSettings && Volatile.Read(ref control.RequestedSettings) is { } requested && requested.Request != answered)
				{
					answered = requested.Request;
					pipeline.QualityMode = requested.Quality;
					maximumHeight = requested.MaximumHeight;
					pipeline.ForceKeyFrame();
					await control.SendFrameAsync(new ScreenSettingsPacket(2, requested.Request, requested.Quality, requested.MaximumHeight).Encode(),
						linked.Token).ConfigureAwait(false);
				}
				using var scaled = HostScreenScaling.Resize(captured, maximumHeight);
				var frame = scaled ?? captured;
				if (queued.RequiresKeyFrame || Interlocked.Exchange(ref control.ForceJrs4Recovery, 0) != 0) pipeline.ForceKeyFrame();
				// A bridge frame is retained at the agent (behind a presentation fence for a new
				// desktop surface) before it is encoded, as the pre-logon host does.
				if (bridge is not null && !await bridge.PrepareAsync(frame, control.SendFrameAsync, linked.Token).ConfigureAwait(false))
					continue;
				if (video is not null)
					await video.SendFrameAsync(HostBgra(frame.Bitmap), new VideoDimensions(frame.Bitmap.Width, frame.Bitmap.Height), null, linked.Token).ConfigureAwait(false);
				{
					var encodeStarted = Stopwatch.GetTimestamp();
					// While the viewer shows JRS5, JRS4 carries only the pointer it draws over it.
					var packets = video is null || video.ShouldSendJrs4Visuals
						? pipeline.Encode(frame, DateTimeOffset.UtcNow)
						: pipeline.EncodeCursorOnly(frame, DateTimeOffset.UtcNow);
					metrics.RecordEncode(encodeStarted);
					foreach (var packet in packets)
					{
						// Non-delta packets are reported to the bridge with their sequence.
						if (bridge is not null && packet.Kind != ScreenPacketKind.Delta)
							await bridge.EmittedAsync(frame, packet.Sequence, linked.Token).ConfigureAwait(false);
						var bytes = packet.Encode();
						var sendStarted = Stopwatch.GetTimestamp();
						await socket.SendFrameAsync(bytes, linked.Token).ConfigureAwait(false);
						metrics.RecordSend(sendStarted, bytes.Length, packet.Regions.Count > 0, packet.Kind == ScreenPacketKind.KeyFrame);
						if (wan?.ObserveSend(Stopwatch.GetElapsedTime(sendStarted), bytes.Length, queue.DroppedCount) == true)
							pipeline.WanJpegQuality = wan.JpegQuality;
						sequence = packet.Sequence;
					}
				}
				sas?.FramePresented(frame, sequence);
				if (displays?.Acknowledge(frame.DisplayRevision, sequence) is { } acknowledged)
					await control.SendFrameAsync(acknowledged.Encode(), linked.Token).ConfigureAwait(false);
				// The status line is refreshed once a second.
				if (Stopwatch.GetElapsedTime(shown) >= TimeSpan.FromSeconds(1))
				{
					shown = Stopwatch.GetTimestamp();
					var snapshot = metrics.Snapshot(queue.DroppedCount);
					BeginInvoke(new Action(() => control.ShowPerformance(snapshot)));
				}
			}
		}
		catch (System.Threading.Channels.ChannelClosedException closed) when (closed.InnerException is not null)
		{
			// The capture thread's failure, not the closed queue, is what the caller reports.
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(closed.InnerException);
		}
		catch (System.Threading.Channels.ChannelClosedException)
		{
		}
		finally
		{
			linked.Cancel();
			try { await Task.WhenAll(producer, feedback, notifications).ConfigureAwait(false); }
			catch (Exception) when (linked.IsCancellationRequested) { }
			BeginInvoke(new Action(ClearHostPerformanceStatus));
			// The evaluation's host measurement (HostPipelineSnapshot.ToEvaluationSnapshot, or the
			// JRS5 encoder's), kept beside the viewer's; a JRS5 run compares only if JRS5 was shown.
			if (evaluation is not null)
				try
				{
					var jrs5 = VideoEvaluationRuntime.Current == VideoEvaluationMode.Jrs5;
					VideoEvaluationLog.Save("host", VideoEvaluationRuntime.Current,
						jrs5 && video is not null ? video.MetricsSnapshot : metrics.Snapshot(queue.DroppedCount).ToEvaluationSnapshot(),
						evaluation, captureDimensions.Width, captureDimensions.Height, transportMode,
						!jrs5 || video is { ShouldSendJrs4Visuals: false });
				}
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
				{
					ClientDiagnostics.Warning("video_evaluation", "host_report_failed", ("type", exception.GetType().Name));
				}
		}
	}

	/// <summary>
	/// The frame as tightly packed BGRA, the JRS5 encoder's input.
	/// </summary>
	private static byte[] HostBgra(System.Drawing.Bitmap bitmap)
	{
		var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
			System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		try
		{
			var rowBytes = bitmap.Width * 4;
			var pixels = new byte[rowBytes * bitmap.Height];
			for (var row = 0; row < bitmap.Height; row++)
				System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * rowBytes, rowBytes);
			return pixels;
		}
		finally
		{
			bitmap.UnlockBits(data);
		}
	}

	private void ClearHostPerformanceStatus() => _hostPerformanceStatus.Text = "";

	private void ShowVideoEnded(Exception ex) =>
		_hostStatus.Text = UiLanguage.Text("desktop.videoEnded", ex.Message);

	private Task StartHostFramePipelineAsync(
		IScreenCaptureSource capture,
		VideoDimensions captureDimensions,
		ViewSocketClient socket,
		ScreenQualityMode quality,
		SessionMediaCaptureController mediaCapture,
		string? selectedTransportMode,
		IDesktopWebSocketTransport? direct,
		CancellationToken ct,
		HostDisplaySession? displays,
		HostSecureAttentionSession? sas,
		bool jrs5Video,
		DotNetHostBridgeSession? bridge,
		bool screenSettings,
		bool jrs5Resize)
		=> RunHostFramePipelineAsync(
			capture,
			captureDimensions,
			socket,
			quality,
			mediaCapture,
			selectedTransportMode ?? (direct is null ? "relay" : "direct"),
			ct,
			displays,
			sas,
			jrs5Video,
			bridge,
			screenSettings,
			jrs5Resize);

	private static Task SendLogoffHandoffAsync(
		DotNetHostBridgeSession bridge,
		ViewSocketClient socket,
		Func<bool> continuityAllowed,
		CancellationToken token)
		=> bridge.SendLogoffHandoffAsync(
			(bytes, stop) => socket.SendFrameAsync(bytes, stop),
			continuityAllowed,
			token);

	private sealed class HostAuthorityRevocation(
		Func<RemoteCapability> capabilities,
		HostSecureAttentionSession? sas,
		ManagedWanSession? managedWan,
		IWebRtcDesktopSession? webRtc,
		DotNetHostBridgeSession? bridge)
	{
		private int authorityControlRevoked;
		private int authorityDataRevoked;

		public async Task RevokeAsync(RemoteCapability remaining)
		{
			// Revoked set is what the session had minus what remains; e.g. Control|Display|Input
			// with Display remaining gives Control|Input, so both blocks below run.
			var revokedCapabilities = capabilities() & ~remaining;
			if (revokedCapabilities.HasFlag(RemoteCapability.Control) &&
				Interlocked.Exchange(ref authorityControlRevoked, 1) == 0) {
				sas?.Revoke();
				managedWan?.RevokeChannel(DirectChannelKind.Control);
				webRtc?.RevokeChannel(DirectChannelKind.Control);
				// The bridge is awaited last, after the synchronous channel revocations have
				// already taken effect.
				if (bridge is not null) await bridge.RevokeAsync().ConfigureAwait(false);
			}
			// Losing either Display or Input is enough to withdraw the data channels.
			if ((revokedCapabilities & (RemoteCapability.View | RemoteCapability.Control)) != 0 &&
				Interlocked.Exchange(ref authorityDataRevoked, 1) == 0) {
				managedWan?.RevokeChannel(DirectChannelKind.Data);
				webRtc?.RevokeChannel(DirectChannelKind.Data);
			}
		}
	}

	private sealed class DirectWebSocketTransportFactory(DirectTransportSession direct, string sessionId, DirectChannelKind channel)
	{
		public async Task<IDesktopWebSocketTransport?> CreateAsync(Uri endpoint, CancellationToken attemptToken)
		{
			var transport = new DirectClientTransport(endpoint, direct.HostCertificateFingerprint, sessionId, direct.SessionToken, channel);
			try {
				// Each attempt gets at most two seconds; cancelling the caller's token ends it
				// sooner.
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(attemptToken);
				timeout.CancelAfter(TimeSpan.FromSeconds(2));
				await transport.ConnectAsync(endpoint, timeout.Token).ConfigureAwait(false);
				return transport;
			} catch (Exception exception) when (exception is SocketException or IOException or AuthenticationException or OperationCanceledException or UnauthorizedAccessException or InvalidDataException) {
				// Only these connect failures yield null, so the caller can try the next endpoint;
				// other exceptions propagate.
				transport.Dispose();
				return null;
			}
		}

		/// <summary>
		/// Connecting is deferred until the caller supplies a per-attempt token.
		/// </summary>
		public Func<CancellationToken, Task<IDesktopWebSocketTransport?>> Create(Uri endpoint) =>
			attemptToken => CreateAsync(endpoint, attemptToken);
	}

	private sealed class HostFramePipelineControl(
		Form1 owner,
		ViewSocketClient socket,
		bool screenSettings,
		DotNetHostBridgeSession? bridge,
		HostDisplaySession? displays,
		IScreenCaptureSource capture,
		CancellationTokenSource linked,
		AdaptiveScreenPipeline pipeline,
		LatestCapturedFrameQueue queue,
		HostPipelineMetrics metrics,
		WanAdaptiveRelayController? wanController,
		ScreenSettingsPacket requestedSettings)
	{
		public int ForceJrs4Recovery;
		public ScreenSettingsPacket RequestedSettings = requestedSettings;
		public RoyaltyFreeVideoHostSession? RoyaltyFreeVideo;

		public ValueTask SendPacketAsync(ReadOnlyMemory<byte> packet, CancellationToken token) =>
			new ValueTask(socket.SendFrameAsync(packet, token));

		public Task SendFrameAsync(byte[] bytes, CancellationToken token) => socket.SendFrameAsync(bytes, token);

		public void RequestJrs4Recovery() => Interlocked.Exchange(ref ForceJrs4Recovery, 1);

		public async Task HandleViewControlAsync(ReadOnlyMemory<byte> packet)
		{
			// Settings requests are matched by their "JRQ1" prefix only when screen settings were
			// negotiated; otherwise the packet falls through to the decoders below.
			if (screenSettings && packet.Span.StartsWith("JRQ1"u8)) {
				// Whole-packet replacement, so the latest request wins.
				Interlocked.Exchange(ref RequestedSettings, ScreenSettingsPacket.Decode(packet.Span, false));
				return;
			}
			if (bridge is not null &&
				ViewVideoControlPacket.TryDecode(packet.Span, out var bridgeControl) &&
				bridgeControl is not null &&
				bridgeControl.Kind == ViewVideoControlKind.FramePresented) {
				await bridge.AcknowledgeAsync(bridgeControl, false, linked.Token).ConfigureAwait(false);
				return;
			}
			if (displays is not null &&
				DisplayControlPacket.TryDecode(packet.Span, out var display) &&
				display is not null &&
				display.Kind == DisplayControlKind.Select) {
				// A rejected selection is echoed back with its selection and request; an accepted
				// one sends nothing here.
				if (!displays.Select(display)) {
					await socket.SendFrameAsync(
						new DisplayControlPacket(DisplayControlKind.Rejected, display.Selection, display.Request, 0L, 0L, null).Encode(),
						linked.Token).ConfigureAwait(false);
				}
				return;
			}
			if (ViewVideoControlPacket.TryDecode(packet.Span, out var feedback) &&
				feedback is not null &&
				feedback.Kind == ViewVideoControlKind.RecoveryRequest &&
				string.Equals(feedback.CodecId, ScreenPacket.ContractVersion, StringComparison.Ordinal)) {
				// The recovery flag is set whether or not a video session exists to forward to.
				Interlocked.Exchange(ref ForceJrs4Recovery, 1);
				if (RoyaltyFreeVideo is not null)
					await RoyaltyFreeVideo.ProcessControlAsync(packet, linked.Token).ConfigureAwait(false);
				ClientDiagnostics.Warning("wan_adaptive", "jrs4_recovery_requested", ("reason", feedback.RecoveryReason), ("last_sequence", feedback.LastSequence));
				return;
			}
			// Any packet no branch above claimed is an error when no video session is attached.
			if (RoyaltyFreeVideo is null) throw new InvalidDataException("Unexpected JRS4 view feedback.");
			await RoyaltyFreeVideo.ProcessControlAsync(packet, linked.Token).ConfigureAwait(false);
		}

		public void AppendCaptureStatus() =>
			owner._hostStatus.Text += $" Bildquelle: {capture.Name}; Modus: {pipeline.QualityMode}.";

		public void ProduceFrames() =>
			ProduceCapturedFrames(capture, queue, CaptureIntervalMilliseconds, metrics, linked.Token);

		/// <summary>
		/// A WAN controller, when present, overrides the pipeline's capture interval.
		/// </summary>
		public int CaptureIntervalMilliseconds() =>
			wanController?.CaptureIntervalMilliseconds ?? pipeline.CaptureIntervalMilliseconds;

		public void ShowPerformance(HostPipelineSnapshot snapshot) =>
			owner._hostPerformanceStatus.Text = RoyaltyFreeVideo is not null && !RoyaltyFreeVideo.ShouldSendJrs4Visuals
				? RoyaltyFreeVideo.PerformanceText
				: (VideoEvaluationRuntime.Enabled ? VideoEvaluationRuntime.Label + ": " : string.Empty) + snapshot.ToString();
	}

	private sealed class HostInputApplication(
		Form1 owner,
		IRemoteInputSink injector,
		bool textInput,
		HostSecureAttentionSession? sas,
		DotNetHostBridgeSession? bridge,
		CancellationToken ct)
	{
		private readonly ControlInputApplicationGate inputGate = new ControlInputApplicationGate(injector.Apply);
		private int diagnosticClicks, diagnosticReleases;
		private int appliedInputReported;

		public bool InputAllowed() => SecureAttentionAllowed(sas);

		public Task AcknowledgeAsync(ViewVideoControlPacket ack) => bridge!.AcknowledgeAsync(ack, true, ct);

		public void ShowControlResumed() =>
			owner._hostStatus.Text = UiLanguage.Text("desktop.controlResumed");

		public void ShowControlEnded(Exception ex)
		{
			// Disabled and hidden so a stop cannot be requested after control has ended.
			owner._controlStop.Enabled = false;
			owner._controlStop.Visible = false;
			owner._hostStatus.Text = UiLanguage.Text("desktop.controlEnded", ex.Message);
		}

		public async Task ApplyAsync(ControlEvent controlEvent)
		{
			// Checked before the bridge hand-off, so text is refused on every path unless
			// negotiated.
			if (controlEvent.Kind == ControlEventKind.Text && !textInput) throw new InvalidDataException("Text input was not negotiated.");
			if (bridge is not null) {
				await bridge.InputAsync(controlEvent, ct).ConfigureAwait(false);
				return;
			}
			if (controlEvent.Kind == ControlEventKind.SecureAttention) {
				if (sas is null || ct.IsCancellationRequested) return;
				// Held keys and buttons are released before the secure attention request so none
				// stay pressed across it; nothing happens once cancelled or without a session.
				injector.ReleaseAll();
				await sas.RequestAsync(controlEvent.Value1);
				return;
			}
			var started = Stopwatch.GetTimestamp();
			var result = inputGate.Apply(controlEvent);
			// Click and release diagnostics are each capped at 64 entries per instance.
			if (InteractionDiagnostics.IsClick(controlEvent) && ++diagnosticClicks <= InteractionDiagnostics.MaxClicks)
				InteractionDiagnostics.Write("host_click_applied", ("control_sequence", controlEvent.Sequence), ("applied", result.Applied), ("apply_ms", Stopwatch.GetElapsedTime(started).TotalMilliseconds), ("blocked", result.BlockReason?.ToString() ?? "none"));
			if (InteractionDiagnostics.IsRelease(controlEvent) && ++diagnosticReleases <= InteractionDiagnostics.MaxClicks)
				InteractionDiagnostics.Write("host_button_release_applied", ("control_sequence", controlEvent.Sequence), ("applied", result.Applied), ("apply_ms", Stopwatch.GetElapsedTime(started).TotalMilliseconds), ("blocked", result.BlockReason?.ToString() ?? "none"));
			// Reported once, for the first applied event only.
			if (result.Applied && Interlocked.Exchange(ref appliedInputReported, 1) == 0) ClientDiagnostics.Event("control_input", "first_applied", ("kind", controlEvent.Kind));
			if (result.Transition == InputApplicationTransition.Blocked) {
				var reason = result.BlockReason == InputBlockReason.SecureDesktop ? "secure_desktop" : "windows_rejected";
				ClientDiagnostics.Warning("control_input", "temporarily_blocked", ("reason", reason));
				// Controls must be touched on the UI thread; BeginInvoke queues the update without
				// waiting for it.
				owner.BeginInvoke(() => owner._hostStatus.Text = result.BlockReason == InputBlockReason.SecureDesktop ? UiLanguage.Text("desktop.controlBlockedDesktop") : UiLanguage.Text("desktop.controlBlockedWindows"));
			}
			else if (result.Transition == InputApplicationTransition.Resumed) {
				ClientDiagnostics.Event("control_input", "resumed");
				owner.BeginInvoke(ShowControlResumed);
			}
		}
	}
}
