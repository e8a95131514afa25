/*
 * Runs the viewer side of a trial switch from the legacy JRS4 screen stream to a JRS5 decoder, and
 * falls back to JRS4 on any sign of trouble. A factory method builds the codec provider and
 * decoder. ProcessControlAsync then accepts one capability offer: it resets state, reports the
 * candidate healthy to the hybrid orchestrator, answers with CapabilityAccept and starts an
 * upgrade timer. ProcessFragmentAsync passes fragments through the reassembler and then into the
 * decoder, under a one-slot gate that reset and disposal also take, and the first confirmed
 * display marks JRS5 visible. Integer flags, read and written with Volatile and Interlocked, carry
 * the shared state: the ShouldPresent methods read them to decide whether legacy frames are shown,
 * and FailToJrs4Async sets them once per fallback and sends a recovery request addressed to jrs4.
 */
using System.Diagnostics;
using System.Buffers;
using SolvoVex.Contracts;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.Transport;
using ZenvaNix.Realtime.Video;

namespace SolvoVex.Client.Core;

public sealed partial class RoyaltyFreeVideoViewerSession : IAsyncDisposable
{
    private readonly IVideoCodecProvider _provider;
    private readonly IVideoDecoder _decoder;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> _send;
    private readonly TimeSpan _upgradeTimeoutDuration;
    private readonly VideoAccessUnitReassembler _reassembler = new(Jrs5VideoCodecProvider.CodecId);
    private readonly HybridVideoOrchestrator _orchestrator = new(VideoSessionPolicy.Options(true));
    /// <summary>
    /// Cancelled by DisposeAsync to end the upgrade timer and any fallback send that the timer has
    /// started.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// One-slot gate that serializes the decoder's ResetAsync, DecodeAsync and DisposeAsync, so the
    /// decoder never runs two of them at once and is not disposed in the middle of a decode.
    /// </summary>
    private readonly SemaphoreSlim _decoderGate = new(1, 1);
    /// <summary>
    /// Starts as a completed task so DisposeAsync can await it even when no offer was ever
    /// accepted; it is replaced by the timer task once CapabilityAccept has been sent.
    /// </summary>
    private Task _upgradeTimeout = Task.CompletedTask;
    private readonly EvaluationVideoMetrics _metrics = new();
    internal VideoMetricsRecorder PipelineMetrics { get; } = new(2048);
    /// <summary>
    /// Both are set once, in the constructor, from the orchestrator's pending provider and epoch;
    /// offers are checked against them, and decodes and feedback are tagged with them.
    /// </summary>
    private VideoProviderCandidate? _candidate;
    private VideoStreamEpoch _epoch;
    private readonly VideoReceiveEpochGate _receiveGate;
    /// <summary>
    /// Size of the first confirmed JRS5 frame; it stays null until that display.
    /// </summary>
    private VideoDimensions? _visibleDimensions;
    private bool _allowResize;

    /// <summary>
    /// The setter forwards the value to the decoder when the decoder supports recovery resize, and
    /// also keeps it for the size check in ProcessFragmentAsync.
    /// </summary>
    public bool AllowResize
    {
        get => _allowResize;
        set
        {
            if (_decoder is IJrs5RecoveryResize resize)
            {
                resize.AllowRecoveryResize = value;
            }

            _allowResize = value;
        }
    }
    /// <summary>
    /// These flags are ints so Interlocked and Volatile can be used on them; 0 means false.
    /// _alternativeVisible is set on the first confirmed JRS5 display, _awaitingJrs4Recovery while
    /// a fallback waits for legacy frames, _armed once an offer is accepted and _stopped at
    /// disposal; _failed is set when a fallback begins and is never cleared.
    /// </summary>
    private int _alternativeVisible;
    private int _awaitingJrs4Recovery;
    private int _armed;
    private int _stopped;
    private int _failed;
    /// <summary>
    /// Whatever has collected here is taken and reset to zero when each complete access unit is
    /// recorded, so those bytes are charged to that unit.
    /// </summary>
    private long _pendingWireBytes;
    /// <summary>
    /// Stopwatch timestamp of the last completed access unit; 0 means none has completed yet.
    /// </summary>
    private long _lastArrival;
    private long _feedbackWindowStarted = Stopwatch.GetTimestamp();
    private long _feedbackWindowBytes;
    /// <summary>
    /// Starts the orchestrator and at once marks its first pending provider failed, then takes
    /// whatever the orchestrator reports as pending next as the candidate and epoch. The receive
    /// gate starts at that epoch. The null-forgiving operator relies on Start leaving a pending
    /// provider.
    /// </summary>
    private RoyaltyFreeVideoViewerSession(IVideoCodecProvider provider,
        IVideoDecoder decoder,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        TimeSpan upgradeTimeout)
    {
        _provider = provider;
        _decoder = decoder;
        _send = send;
        _upgradeTimeoutDuration = upgradeTimeout;
        _orchestrator.Start();
        var pending = _orchestrator.Snapshot.PendingProvider;
        _orchestrator.ProviderFailed(pending!, _orchestrator.Snapshot.PendingEpoch);
        _candidate = _orchestrator.Snapshot.PendingProvider;
        _epoch = _orchestrator.Snapshot.PendingEpoch;
        _receiveGate = new VideoReceiveEpochGate(_epoch);
    }
    internal string PerformanceText => $"JRS5: {_metrics.ToDisplayText("Decode")}";
    internal EvaluationMetricSnapshot MetricsSnapshot => _metrics.Snapshot();
    /// <summary>
    /// True only when no fallback has ever started and a JRS5 frame was confirmed on screen.
    /// </summary>
    internal bool EvaluationSucceeded =>
        Volatile.Read(ref _failed) == 0
        && Volatile.Read(ref _alternativeVisible) != 0;
    internal static async ValueTask<RoyaltyFreeVideoViewerSession> CreateProbeAsync(
        VideoDimensions maximumDimensions,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken = default,
        TimeSpan? upgradeTimeout = null)
    {
        // Forwards its arguments unchanged, so the probe builds the same session as the built-in
        // path.
        return await CreateBuiltInAsync(
            maximumDimensions,
            send,
            cancellationToken,
            upgradeTimeout).ConfigureAwait(false);
    }

    public static async ValueTask<RoyaltyFreeVideoViewerSession> CreateBuiltInAsync(
        VideoDimensions maximumDimensions,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken,
        TimeSpan? upgradeTimeout = null)
    {
        // Creates the JRS5 provider from its factory; if no timeout is given, three seconds is
        // used.
        var provider = await new Jrs5VideoCodecProviderFactory()
            .CreateAsync(cancellationToken)
            .ConfigureAwait(false);
        return await CreateAsync(
            provider,
            maximumDimensions,
            send,
            cancellationToken,
            upgradeTimeout ?? TimeSpan.FromSeconds(3)).ConfigureAwait(false);
    }

    internal static async ValueTask<RoyaltyFreeVideoViewerSession> CreateAsync(
        IVideoCodecProvider provider,
        VideoDimensions dimensions,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken,
        TimeSpan? upgradeTimeout = null)
    {
        TimeSpan effectiveTimeout = upgradeTimeout ?? TimeSpan.FromSeconds(3);
        // The timeout must be above zero and at most 30 seconds; for example, 45 seconds throws
        // before any decoder is created.
        if (effectiveTimeout <= TimeSpan.Zero ||
            effectiveTimeout > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(upgradeTimeout));
        }
        IVideoDecoder decoder;
        // The session takes ownership of the provider. If creating the decoder throws, the
        // provider is disposed here and the error is rethrown, so the caller has nothing to clean
        // up.
        try
        {
            decoder = await provider.CreateDecoderAsync(
                    Jrs5VideoCodecProvider.CodecId,
                    new VideoDecodeOptions(dimensions, "adaptive-screen-v1"),
                    cancellationToken)
                .ConfigureAwait(false);
            return new RoyaltyFreeVideoViewerSession(provider, decoder, send, effectiveTimeout);
        }
        catch
        {
            await provider.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal async ValueTask ProcessControlAsync(ReadOnlyMemory<byte> packet,
        CancellationToken cancellationToken)
    {
        if (!ViewVideoControlPacket.TryDecode(packet.Span, out var control) || control is null)
        {
            throw new InvalidDataException("Invalid RFV viewer control packet.");
        }
        // Fallback packets are honoured in any state, but they may only target jrs4; their reason
        // byte is cast straight to VideoRecoveryReason.
        if (control.Kind == ViewVideoControlKind.Fallback)
        {
            if (!string.Equals(
                    control.CodecId,
                    "jrs4",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("Invalid RFV fallback target.");
            }
            await FailToJrs4Async(
                    (VideoRecoveryReason)control.RecoveryReason,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Any other packet must be a CapabilityOffer for the current epoch, the candidate's codec
        // and the fixed profile, and the session must not be stopped; for example, an offer for
        // epoch 6 throws when the session's epoch is 7.
        if (Volatile.Read(ref _stopped) != 0 ||
            control.Kind != ViewVideoControlKind.CapabilityOffer ||
            control.Epoch != _epoch.Value ||
            !string.Equals(control.CodecId, _candidate!.CodecId.Value, StringComparison.Ordinal) ||
            !string.Equals(control.Profile, "adaptive-screen-v1", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid RFV capability offer.");
        }
        // The compare-exchange lets only one offer arm the session; the catch below clears the
        // flag if a later step throws, so a repeated offer can try again.
        if (Interlocked.CompareExchange(ref _armed, 1, 0) != 0)
        {
            throw new InvalidDataException("Duplicate RFV capability offer.");
        }
        try
        {
            // The reassembler and decoder are reset to the epoch before any fragment is decoded,
            // and the decoder reset runs under the gate so it cannot overlap a decode.
            _reassembler.Reset(_epoch);
            await _decoderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _decoder.ResetAsync(_epoch, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _decoderGate.Release();
            }
            // Capability, health and transport success are reported for the candidate here, before
            // ProcessFragmentAsync asks the orchestrator whether the candidate is ready to
            // display.
            _orchestrator.ObserveCapability(
                _candidate!,
                _epoch,
                new VideoCapabilitySelection(
                    _candidate!.CodecId,
                    control.Profile,
                    _epoch));
            _orchestrator.ObserveHealth(
                _candidate!,
                _epoch,
                new VideoProviderHealthReport(
                    VideoProviderHealth.Healthy,
                    "product_gate_healthy"));
            _orchestrator.ObserveTransport(_candidate!, _epoch, success: true);
            var capabilityAccepted = new ViewVideoControlPacket(
                ViewVideoControlKind.CapabilityAccept,
                _epoch.Value,
                0,
                Jrs5VideoCodecProvider.CodecId.Value,
                "adaptive-screen-v1");
            await _send(capabilityAccepted.Encode(), cancellationToken).ConfigureAwait(false);
            // The timeout starts only after CapabilityAccept has been sent. If no frame is shown
            // within the window, the session falls back.
            _upgradeTimeout = MonitorUpgradeTimeoutAsync();
        }
        catch
        {
            Volatile.Write(ref _armed, 0);
            throw;
        }
    }

    internal ValueTask ProcessOfferAsync(ReadOnlyMemory<byte> packet,
        CancellationToken cancellationToken)
    {
        return ProcessControlAsync(packet, cancellationToken);
    }

    /// <summary>
    /// Returns a surface only for a completed unit that decodes cleanly while no fallback is
    /// pending. It returns null on stop, on an incomplete unit or on any fallback, which it
    /// triggers itself for bad fragments, decoder errors, decoder recovery flags and unallowed size
    /// changes.
    /// </summary>
    internal async ValueTask<VideoFrameSurface?> ProcessFragmentAsync(
        ReadOnlyMemory<byte> fragment,
        CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _stopped) != 0) return null;
        VideoTransportPushResult result;
        try
        {
            result = _reassembler.Push(fragment);
        }
        catch (InvalidDataException)
        {
            await FailToJrs4Async(VideoRecoveryReason.FragmentInvalid, cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        // A recovery request from the reassembler is sent under the JRS5 codec id, and processing
        // of this push still continues.
        if (result.RecoveryRequest is { } keyframe)
        {
            await SendRecoveryAsync(
                    keyframe,
                    Jrs5VideoCodecProvider.CodecId.Value,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        if (result.Status != VideoTransportPushStatus.Completed) return null;
        // Arrival is the interval since the previous complete access unit (0 for the first); the
        // pipeline recorder keeps it as its receive series.
        var arrivedAt = Stopwatch.GetTimestamp();
        var previousArrival = Interlocked.Exchange(ref _lastArrival, arrivedAt);
        // For example, a unit that completes 16.7 ms after the previous one records 16.7, and the
        // very first unit records 0.
        var arrivalMilliseconds = previousArrival == 0 ? 0 : Stopwatch.GetElapsedTime(previousArrival, arrivedAt).TotalMilliseconds;
        PipelineMetrics.TryRecord(VideoMetricKind.Receive, arrivalMilliseconds);
        var wireBytes = Interlocked.Exchange(ref _pendingWireBytes, 0);
        _metrics.Record(
            VideoMetricStage.Arrive,
            arrivalMilliseconds,
            role: EvaluationMetricRole.Video,
            wireBytes: wireBytes);
        // The reassembler hands over a validated access unit that owns its payload.
        var accessUnit = result.AccessUnit!;
        var decodeClock = System.Diagnostics.Stopwatch.GetTimestamp();
        VideoFrameSurface? surface;
        try
        {
            await _decoderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // DisposeAsync sets _stopped before it takes the gate, so this check inside the
                // gate keeps a decode from starting on a decoder that is being disposed.
                if (Volatile.Read(ref _stopped) != 0) return null;
                surface = await _decoder.DecodeAsync(accessUnit, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _decoderGate.Release();
            }
        }
        catch (InvalidDataException)
        {
            // The JRS5 decoder reports a refused access unit, a wrong epoch and a missing
            // framebuffer as InvalidDataException.
            var failed = ((IJrs5DiagnosticProvider)_decoder).State;
            await FailToJrs4Async(
                    failed.RecoveryRequested ? failed.RecoveryReason : VideoRecoveryReason.DecoderFailure,
                    cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        // Converts Stopwatch ticks to milliseconds; for example, 50,000 ticks at a frequency of
        // 10,000,000 gives 5 ms.
        var decodeMilliseconds =
            (System.Diagnostics.Stopwatch.GetTimestamp() - decodeClock) / (double)Stopwatch.Frequency *
            1000.0;
        _metrics.Record(
            VideoMetricStage.Decode,
            decodeMilliseconds,
            messageBytes: checked((long)accessUnit.Payload.Length),
            role: EvaluationMetricRole.Video);
        var diagnostics = ((IJrs5DiagnosticProvider)_decoder).State;
        // A decode can succeed and still leave the decoder asking for recovery; that also falls
        // back.
        if (diagnostics.RecoveryRequested)
        {
            await FailToJrs4Async(
                    diagnostics.RecoveryReason,
                    cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        // After a fallback has started, decoded frames are dropped so that legacy frames remain
        // the ones presented. A unit the decoder held back while it awaits recovery has no surface.
        if (Volatile.Read(ref _awaitingJrs4Recovery) != 0 || surface is null)
        {
            return null;
        }
        // Null dimensions mean nothing has been shown yet, so the first surface sets the size.
        // After that, a size change falls back unless resizing is allowed.
        if (!_allowResize && _visibleDimensions is not null &&
            surface.Dimensions != _visibleDimensions)
        {
            await FailToJrs4Async(
                    VideoRecoveryReason.RenderFailed,
                    cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        _orchestrator.ObserveHealth(
            _candidate!,
            _epoch,
            new VideoProviderHealthReport(VideoProviderHealth.Healthy, "decoded_healthy"));
        // On the first confirmed display, the shown size is recorded and a CapabilityChanged
        // request is sent under the JRS5 codec id, with the sequence of the displayed unit.
        if (_orchestrator.ReadyToDisplay(_candidate!, _epoch)
            && _orchestrator.ConfirmDisplay(_epoch)== VideoCommandResult.Applied)
        {
            _visibleDimensions = surface.Dimensions;
            Volatile.Write(ref _alternativeVisible, 1);
            await SendRecoveryAsync(
                    new VideoRecoveryRequest(
                        _epoch,
                        accessUnit.Sequence,
                        VideoRecoveryReason.CapabilityChanged),
                    Jrs5VideoCodecProvider.CodecId.Value,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The surface is returned even when the orchestrator has not yet confirmed display.
        return surface;
    }


    /// <summary>
    /// Legacy frames show while JRS5 is neither visible nor failing. During a fallback, only a JRS4
    /// keyframe clears both flags and is shown, so legacy display resumes from a full frame; while
    /// JRS5 is visible, JRS4 packets are suppressed.
    /// </summary>
    internal bool ShouldPresentJrs4(ScreenPacket packet)
    {
        if (Volatile.Read(ref _stopped) != 0) return false;
        if (Volatile.Read(ref _alternativeVisible) == 0 &&
            Volatile.Read(ref _awaitingJrs4Recovery) == 0)
        {
            return true;
        }
        if (Volatile.Read(ref _awaitingJrs4Recovery) != 0
            && packet.Kind == ScreenPacketKind.Keyframe)
        {
            Volatile.Write(ref _alternativeVisible, 0);
            Volatile.Write(ref _awaitingJrs4Recovery, 0);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same rule as ShouldPresentJrs4, except that during a fallback any legacy frame, not only a
    /// keyframe, clears the flags and is shown.
    /// </summary>
    internal bool ShouldPresentLegacyJrs4Frame()
    {
        if (Volatile.Read(ref _stopped) != 0) return false;
        if (Volatile.Read(ref _alternativeVisible) == 0 &&
            Volatile.Read(ref _awaitingJrs4Recovery) == 0)
        {
            return true;
        }
        if (Volatile.Read(ref _awaitingJrs4Recovery) != 0)
        {
            Volatile.Write(ref _alternativeVisible, 0);
            Volatile.Write(ref _awaitingJrs4Recovery, 0);
            return true;
        }
        return false;
    }
    internal async ValueTask ReportTransportAsync(
        ulong lastSequence,
        TimeSpan roundTripTime,
        double lossRatio,
        long bitrate,
        CancellationToken cancellationToken)
    {
        // Feedback is dropped silently until an offer has armed the session, after disposal, and
        // while a fallback is pending.
        if (Volatile.Read(ref _armed) == 0
            || Volatile.Read(ref _stopped) != 0
            || Volatile.Read(ref _awaitingJrs4Recovery) != 0)
        {
            return;
        }
        // Every bad argument throws with the name lossRatio, including an out-of-range round-trip
        // time or bitrate.
        if (roundTripTime < TimeSpan.Zero
            || roundTripTime > TimeSpan.FromSeconds(30)
            || !double.IsFinite(lossRatio)
            || lossRatio is < 0 or > 1
            || bitrate is < 0 or > 1_000_000_000)
        {
            throw new ArgumentOutOfRangeException(nameof(lossRatio));
        }
        // Any loss at all falls back; for example, a ratio of 0.001 triggers
        // NetworkQualityDegraded.
        if (lossRatio > 0)
        {
            await FailToJrs4Async(
                    VideoRecoveryReason.NetworkQualityDegraded,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Round-trip time goes in microseconds, so 12.5 ms becomes 12,500, and the 30 second cap
        // (30,000,000) fits in an int. The loss field, in parts per million, is always 0 here
        // because any loss has already returned.
        var health = new ViewVideoControlPacket(
            ViewVideoControlKind.TransportFeedback,
            _epoch.Value,
            lastSequence,
            Jrs5VideoCodecProvider.CodecId.Value,
            "",
            ViewVideoRecoveryReason.None,
            checked((int)roundTripTime.TotalMicroseconds),
            checked((int)Math.Round(lossRatio * 1_000_000D)),
            bitrate);
        await _send(health.Encode(), cancellationToken).ConfigureAwait(false);
    }

    internal async ValueTask FailToJrs4Async(VideoRecoveryReason reason,
        CancellationToken cancellationToken)
    {
        // Only the first caller of a fallback gets past the compare-exchange; later calls return
        // until a ShouldPresent method clears the flag. _failed stays set for good.
        if (Volatile.Read(ref _stopped) != 0 ||
            Interlocked.CompareExchange(ref _awaitingJrs4Recovery, 1, 0) != 0)
        {
            return;
        }
        Volatile.Write(ref _failed, 1);

        // Fails the pending provider if there is one; otherwise it fails the visible provider,
        // unless that provider already has the fallback role.
        var pending = _orchestrator.Snapshot.PendingProvider;
        if (pending is not null)
        {
            _orchestrator.ProviderFailed(pending, _orchestrator.Snapshot.PendingEpoch);
        }
        else
        {
            var visible = _orchestrator.Snapshot.VisibleProvider;
            if (visible is not null && visible.Role != HybridVideoProviderRole.Fallback)
            {
                _orchestrator.ProviderFailed(visible, _orchestrator.Snapshot.VisibleEpoch);
            }
        }
        // The epoch is read after ProviderFailed, so the request carries the orchestrator's
        // visible epoch as it stands after the failure, with sequence 0.
        var visibleEpoch = _orchestrator.Snapshot.VisibleEpoch;
        await SendRecoveryAsync(
                new VideoRecoveryRequest(visibleEpoch, 0, reason),
                "jrs4",
                cancellationToken)
            .ConfigureAwait(false);
    }
    private async Task MonitorUpgradeTimeoutAsync()
    {
        try
        {
            // Waits the configured window; if no JRS5 frame has been confirmed by then, it falls
            // back with Timeout. Cancellation from disposal is swallowed only when _stopping was
            // the cause.
            await Task.Delay(_upgradeTimeoutDuration, _stopping.Token).ConfigureAwait(false);
            if (Volatile.Read(ref _alternativeVisible) == 0)
            {
                await FailToJrs4Async(VideoRecoveryReason.Timeout, _stopping.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
    }
    private async ValueTask SendRecoveryAsync(VideoRecoveryRequest request, string codecId,
        CancellationToken cancellationToken)
    {
        // The reason is sent as its numeric value cast through byte to the wire enum, with an
        // empty profile.
        var packet = new ViewVideoControlPacket(
            ViewVideoControlKind.RecoveryRequest,
            request.Epoch.Value,
            request.LastAcceptedSequence,
            codecId,
            "",
            (ViewVideoRecoveryReason)(byte)request.Reason);
        await _send(packet.Encode(), cancellationToken).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run only once. The timer is cancelled and awaited with
        // errors ignored, and the gate is taken so no decode or reset is in flight. The decoder is
        // released before the provider that created it.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _stopping.Cancel();
        _orchestrator.Stop();
        try { await _upgradeTimeout.ConfigureAwait(false); }
        catch { }
        await _decoderGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { await _decoder.DisposeAsync().ConfigureAwait(false); }
        finally { _decoderGate.Release(); }
        await _provider.DisposeAsync().ConfigureAwait(false);
        _stopping.Dispose();
    }
}
