using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Orchestration;

/// <summary>
/// Compatibility and Fallback name the same role: the provider that is shown when no quality
/// provider is.
/// </summary>
public enum HybridVideoProviderRole { Quality = 1, QualityCompatible, Compatibility, Fallback = Compatibility }

public enum VideoCommandResult { Applied = 1, Rejected }

public sealed record VideoProviderCandidate(string Id, HybridVideoProviderRole Role, VideoCodecId CodecId);

/// <summary>
/// Quality candidates are tried in list order; Timeout is how long an armed candidate may take
/// from its capability selection to its first confirmed display.
/// </summary>
public sealed record HybridVideoOrchestratorOptions(
    bool Enabled,
    IReadOnlyList<VideoProviderCandidate> QualityCandidates,
    VideoProviderCandidate Compatibility,
    TimeSpan Timeout);

public sealed record HybridVideoOrchestratorSnapshot(
    VideoProviderCandidate? PendingProvider,
    VideoStreamEpoch PendingEpoch,
    VideoProviderCandidate? VisibleProvider,
    VideoStreamEpoch VisibleEpoch);

/// <summary>
/// Decides which provider's epoch is pending and which is visible. Start shows the compatibility
/// provider at epoch 1 and arms the first quality candidate at epoch 2; every change of provider
/// takes the next epoch, so both peers that run the same options agree on the numbers. A pending
/// candidate becomes visible only after its capability, health and transport have been observed
/// for its epoch and its first frame is confirmed. A failed pending candidate gives way to the
/// next quality candidate; a failed visible one returns the view to the compatibility provider.
/// </summary>
public sealed class HybridVideoOrchestrator(HybridVideoOrchestratorOptions options)
{
    private readonly object _gate = new();
    private HybridVideoOrchestratorSnapshot _snapshot = new(null, default, null, default);
    private VideoStreamEpoch _lastEpoch;
    private int _nextQuality;
    private bool _started;
    private bool _stopped;
    private bool _capability;
    private bool _healthy;
    private bool _transport;
    private long _armedAt;

    public HybridVideoOrchestratorSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started || _stopped) return;
            _started = true;
            _snapshot = new(null, default, options.Compatibility, NextEpoch());
            if (options.Enabled) ArmNext();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            _snapshot = _snapshot with { PendingProvider = null };
        }
    }

    public void ProviderFailed(VideoProviderCandidate candidate, VideoStreamEpoch epoch)
    {
        lock (_gate)
        {
            if (_stopped) return;
            if (IsPending(candidate, epoch))
            {
                ArmNext();
            }
            else if (candidate == _snapshot.VisibleProvider && epoch == _snapshot.VisibleEpoch &&
                     candidate.Role != HybridVideoProviderRole.Compatibility)
            {
                _snapshot = _snapshot with { VisibleProvider = options.Compatibility, VisibleEpoch = NextEpoch() };
            }
        }
    }

    public void ObserveCapability(VideoProviderCandidate candidate, VideoStreamEpoch epoch, VideoCapabilitySelection selection)
    {
        lock (_gate)
        {
            if (!IsPending(candidate, epoch)) return;
            if (selection.CodecId != candidate.CodecId || selection.Epoch != epoch)
            {
                ArmNext();
                return;
            }
            _capability = true;
            _armedAt = Environment.TickCount64;
        }
    }

    public void ObserveHealth(VideoProviderCandidate candidate, VideoStreamEpoch epoch, VideoProviderHealthReport report)
    {
        lock (_gate)
        {
            if (!IsPending(candidate, epoch)) return;
            if (report.Health == VideoProviderHealth.Unavailable) ArmNext();
            else _healthy = report.Health == VideoProviderHealth.Healthy;
        }
    }

    public void ObserveTransport(VideoProviderCandidate candidate, VideoStreamEpoch epoch, bool success)
    {
        lock (_gate)
        {
            if (!IsPending(candidate, epoch)) return;
            if (success) _transport = true;
            else ArmNext();
        }
    }

    public bool ReadyToDisplay(VideoProviderCandidate candidate, VideoStreamEpoch epoch)
    {
        lock (_gate) return IsPending(candidate, epoch) && IsReady();
    }

    /// <summary>
    /// Makes the pending provider visible when it is ready for this epoch; anything else is
    /// rejected and changes nothing.
    /// </summary>
    public VideoCommandResult ConfirmDisplay(VideoStreamEpoch epoch)
    {
        lock (_gate)
        {
            if (_stopped || _snapshot.PendingProvider is null || _snapshot.PendingEpoch != epoch || !IsReady())
                return VideoCommandResult.Rejected;
            _snapshot = new(null, default, _snapshot.PendingProvider, _snapshot.PendingEpoch);
            return VideoCommandResult.Applied;
        }
    }

    private bool IsPending(VideoProviderCandidate candidate, VideoStreamEpoch epoch) =>
        !_stopped && _snapshot.PendingProvider is not null &&
        candidate == _snapshot.PendingProvider && epoch == _snapshot.PendingEpoch;

    private bool IsReady() =>
        _capability && _healthy && _transport &&
        Environment.TickCount64 - _armedAt <= (long)options.Timeout.TotalMilliseconds;

    private void ArmNext()
    {
        _capability = _healthy = _transport = false;
        _snapshot = _nextQuality < options.QualityCandidates.Count
            ? _snapshot with { PendingProvider = options.QualityCandidates[_nextQuality++], PendingEpoch = NextEpoch() }
            : _snapshot with { PendingProvider = null, PendingEpoch = default };
    }

    private VideoStreamEpoch NextEpoch() =>
        _lastEpoch = _lastEpoch.Value == 0 ? new VideoStreamEpoch(1) : _lastEpoch.Next();
}
