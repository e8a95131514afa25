using System.Diagnostics;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Orchestration;
using SolvoVex.Video.Transport;

namespace SolvoVex.Desktop;

/// <summary>
/// The host's JRS5 stream beside the JRS4 screen packets: it runs the same orchestration policy as
/// the viewer's RoyaltyFreeVideoViewerSession, so both arm JRS5 at the same epoch, offers it, and
/// once the viewer accepts encodes BGRA frames with the built-in JRS5 encoder and sends them as
/// transport fragments on the view socket. The viewer reports the first shown frame (a JRS4
/// contract "capability changed" request); from then on JRS4 visuals are no longer needed, until
/// the viewer or this side falls back to JRS4.
/// </summary>
public sealed class RoyaltyFreeVideoHostSession : IAsyncDisposable
{
    private const int FragmentBytes = 64 * 1024;
    private const long FrameDurationMicroseconds = 33_333;
    private readonly IVideoCodecProvider _provider;
    private readonly IVideoEncoder _encoder;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> _send;
    private readonly HybridVideoOrchestrator _orchestrator = new(VideoSessionPolicy.Options(true));
    private readonly VideoProviderCandidate _candidate;
    private readonly VideoStreamEpoch _epoch;
    private readonly EvaluationVideoMetrics _metrics = new();
    private readonly SemaphoreSlim _encoderGate = new(1, 1);
    private readonly byte[] _fragmentBuffer = new byte[FragmentBytes];
    private readonly long _started = Stopwatch.GetTimestamp();
    private ulong _sequence;
    private int _accepted;
    private int _visible;
    private int _failed;
    private int _stopped;

    private RoyaltyFreeVideoHostSession(IVideoCodecProvider provider, IVideoEncoder encoder, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send)
    {
        _provider = provider;
        _encoder = encoder;
        _send = send;
        // The viewer fails the first (hardware) candidate at once; the same step here lands on
        // JRS5 with the same epoch.
        _orchestrator.Start();
        _orchestrator.ProviderFailed(_orchestrator.Snapshot.PendingProvider!, _orchestrator.Snapshot.PendingEpoch);
        _candidate = _orchestrator.Snapshot.PendingProvider!;
        _epoch = _orchestrator.Snapshot.PendingEpoch;
    }

    /// <summary>
    /// JRS4 packets stay needed until the viewer shows JRS5, and again after a fallback.
    /// </summary>
    public bool ShouldSendJrs4Visuals => Volatile.Read(ref _visible) == 0 || Volatile.Read(ref _failed) != 0;

    /// <summary>
    /// Lets a recovery frame change the stream size, when the viewer negotiated it.
    /// </summary>
    public bool AllowResize
    {
        set
        {
            if (_encoder is IJrs5RecoveryResize resize) resize.AllowRecoveryResize = value;
        }
    }

    public string PerformanceText => $"JRS5: {_metrics.ToDisplayText()}";

    internal EvaluationMetricSnapshot MetricsSnapshot => _metrics.Snapshot();

    /// <summary>
    /// Creates the encoder for frames up to the given size and sends the capability offer.
    /// </summary>
    public static async ValueTask<RoyaltyFreeVideoHostSession> CreateAsync(
        VideoDimensions maximumDimensions,
        long bitrateBitsPerSecond,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken)
    {
        var provider = await new Jrs5VideoCodecProviderFactory().CreateAsync(cancellationToken).ConfigureAwait(false);
        RoyaltyFreeVideoHostSession session;
        try
        {
            var encoder = await provider.CreateEncoderAsync(
                Jrs5VideoCodecProvider.CodecId,
                new VideoEncodeOptions(maximumDimensions, 30, bitrateBitsPerSecond, Jrs5VideoCodecProvider.AdaptiveProfile, true, true),
                cancellationToken).ConfigureAwait(false);
            session = new RoyaltyFreeVideoHostSession(provider, encoder, send);
        }
        catch
        {
            await provider.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await send(new ViewVideoControlPacket(
            ViewVideoControlKind.CapabilityOffer,
            session._epoch.Value,
            0,
            Jrs5VideoCodecProvider.CodecId.Value,
            Jrs5VideoCodecProvider.AdaptiveProfile).Encode(), cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Encodes one tightly packed BGRA frame and sends it; false while JRS5 is not accepted, after
    /// a fallback, or when the encoder paces the frame out.
    /// </summary>
    public async ValueTask<bool> SendFrameAsync(
        ReadOnlyMemory<byte> bgra,
        VideoDimensions dimensions,
        VideoFrameDamage? damage,
        CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _accepted) == 0 || Volatile.Read(ref _failed) != 0 || Volatile.Read(ref _stopped) != 0) return false;
        var started = Stopwatch.GetTimestamp();
        EncodedVideoAccessUnit? unit;
        await _encoderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var frame = new VideoFrameSurface(_epoch, ++_sequence,
                (long)Stopwatch.GetElapsedTime(_started).TotalMicroseconds, FrameDurationMicroseconds,
                dimensions, VideoPixelFormat.Bgra8, bgra) { Damage = damage };
            try
            {
                unit = await _encoder.EncodeAsync(frame, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is InvalidDataException or ArgumentException or NotSupportedException)
            {
                ClientDiagnostics.Exception("jrs5_host", "encode_failed", error);
                await FallBackAsync(ViewVideoRecoveryReason.DecoderFailure, cancellationToken).ConfigureAwait(false);
                return false;
            }
            if (unit is null) return false;
            await VideoAccessUnitFragmenter.SendSequentialAsync(unit, FragmentBytes, _fragmentBuffer, _send, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _encoderGate.Release();
        }
        Jrs5VideoDiagnostics.TrySummarize(unit.Payload.Span, out var summary);
        _metrics.RecordFrame(unit.Payload.Length, started, summary);
        return true;
    }

    /// <summary>
    /// Answers the viewer's video control packets on the view socket.
    /// </summary>
    public async ValueTask ProcessControlAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken)
    {
        if (!ViewVideoControlPacket.TryDecode(packet.Span, out var control) || control is null)
            throw new InvalidDataException("Invalid RFV viewer control packet.");
        var jrs5 = string.Equals(control.CodecId, Jrs5VideoCodecProvider.CodecId.Value, StringComparison.Ordinal);
        switch (control.Kind)
        {
            case ViewVideoControlKind.CapabilityAccept when jrs5 && control.Epoch == _epoch.Value
                && string.Equals(control.Profile, Jrs5VideoCodecProvider.AdaptiveProfile, StringComparison.Ordinal):
                if (Interlocked.Exchange(ref _accepted, 1) != 0) throw new InvalidDataException("Duplicate RFV capability accept.");
                _orchestrator.ObserveCapability(_candidate, _epoch, new VideoCapabilitySelection(_candidate.CodecId, control.Profile, _epoch));
                _orchestrator.ObserveHealth(_candidate, _epoch, new VideoProviderHealthReport(VideoProviderHealth.Healthy, "product_gate_healthy"));
                _orchestrator.ObserveTransport(_candidate, _epoch, success: true);
                return;
            case ViewVideoControlKind.RecoveryRequest when jrs5 && control.RecoveryReason == ViewVideoRecoveryReason.CapabilityChanged:
                // The viewer shows JRS5 now.
                if (_orchestrator.ConfirmDisplay(_epoch) == VideoCommandResult.Applied) Volatile.Write(ref _visible, 1);
                return;
            case ViewVideoControlKind.RecoveryRequest when jrs5:
                // A lost or refused unit: the next frame is a recovery frame.
                await _encoderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await _encoder.RequestRecoveryFrameAsync(new VideoRecoveryRequest(_epoch, control.LastSequence,
                        (VideoRecoveryReason)(byte)control.RecoveryReason), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _encoderGate.Release();
                }
                return;
            case ViewVideoControlKind.RecoveryRequest when string.Equals(control.CodecId, ScreenPacket.ContractVersion, StringComparison.Ordinal):
                // The viewer fell back to JRS4 and waits for its key frame.
                MarkFailed();
                ClientDiagnostics.Warning("jrs5_host", "viewer_fallback", ("reason", control.RecoveryReason));
                return;
            case ViewVideoControlKind.TransportFeedback when jrs5:
                return;
            default:
                throw new InvalidDataException("Unexpected RFV viewer control packet.");
        }
    }

    private void MarkFailed()
    {
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        // Pending or visible, JRS5 holds this epoch; either way the view returns to JRS4.
        _orchestrator.ProviderFailed(_candidate, _epoch);
    }

    /// <summary>
    /// This side cannot go on: the viewer is told to return to JRS4.
    /// </summary>
    private async ValueTask FallBackAsync(ViewVideoRecoveryReason reason, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _failed) != 0) return;
        MarkFailed();
        await _send(new ViewVideoControlPacket(ViewVideoControlKind.Fallback, _epoch.Value, _sequence, ScreenPacket.ContractVersion, "", reason).Encode(),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _orchestrator.Stop();
        await _encoderGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { await _encoder.DisposeAsync().ConfigureAwait(false); }
        finally { _encoderGate.Release(); }
        await _provider.DisposeAsync().ConfigureAwait(false);
    }
}
