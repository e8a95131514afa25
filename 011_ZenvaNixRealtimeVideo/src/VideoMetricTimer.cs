namespace ZenvaNix.Realtime.Video;

/// <summary>
/// Disposable one-shot duration stopwatch.
/// </summary>
public sealed class VideoMetricTimer : IDisposable
{
    /// <summary>
    /// This field is not readonly because Dispose clears it, so later disposals record nothing.
    /// </summary>
    private VideoMetricsRecorder? _recorder;
    private readonly VideoMetricKind _kind;
    private readonly long _startedTimestamp;

    internal VideoMetricTimer(VideoMetricsRecorder recorder, VideoMetricKind kind, long startedTimestamp)
    {
        _recorder = recorder;
        _kind = kind;
        _startedTimestamp = startedTimestamp;
    }

    public void Dispose()
    {
        // Atomically ensures a timer records exactly once even under concurrent disposal.
        var owner = Interlocked.Exchange(ref _recorder, null);
        // Elapsed time is measured at the first disposal; a failed recording appears only as a
        // rejection.
        owner?.RecordElapsed(_kind, _startedTimestamp);
    }
}
