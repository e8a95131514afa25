namespace SolvoVex.Client.Core;

/// <summary>
/// Gives the direct path of one Auto race a head start over relay. A relay path that is ready to
/// commit waits until the direct attempt has ended or the window has closed: the short window
/// counts from the race start, and the long one applies once direct has reached its peer.
/// </summary>
public sealed class DirectPreferenceWindow
{
    private static int s_races;
    private readonly TimeSpan _preference;
    private readonly TimeSpan _extendedPreference;
    private readonly TimeProvider _time;
    private readonly long _started;
    private readonly TaskCompletionSource _directEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _directProgress;

    public DirectPreferenceWindow(int preferenceMilliseconds, int extendedPreferenceMilliseconds, TimeProvider? timeProvider)
    {
        _preference = TimeSpan.FromMilliseconds(preferenceMilliseconds);
        _extendedPreference = TimeSpan.FromMilliseconds(Math.Max(preferenceMilliseconds, extendedPreferenceMilliseconds));
        _time = timeProvider ?? TimeProvider.System;
        _started = _time.GetTimestamp();
        RaceNumber = Interlocked.Increment(ref s_races);
    }

    /// <summary>Numbers the races of this process, for diagnostics.</summary>
    public int RaceNumber { get; }

    public void TrackDirect(Task<ManagedWanSession?> direct)
        => direct.ContinueWith(
            _ => _directEnded.TrySetResult(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>Direct reached its peer's candidates, so relay waits for the long window.</summary>
    internal void ReportDirectProgress() => Interlocked.Exchange(ref _directProgress, 1);

    internal async Task WaitBeforeRelayCommitAsync(CancellationToken cancellationToken)
    {
        while (!_directEnded.Task.IsCompleted)
        {
            TimeSpan window = Volatile.Read(ref _directProgress) != 0 ? _extendedPreference : _preference;
            TimeSpan remaining = window - _time.GetElapsedTime(_started);
            if (remaining <= TimeSpan.Zero) return;
            // Re-checked at least every 100 ms, as progress may extend the window meanwhile.
            TimeSpan wait = remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100);
            await Task.WhenAny(_directEnded.Task, Task.Delay(wait, _time, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
