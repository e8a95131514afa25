/*
 * Gathers interaction latency diagnostics into a bounded queue that one background task drains
 * into CoreDiagnostics under "interaction_latency". ViewerClickDiagnostics pairs clicks with the
 * next painted visual frame and reports their timings, while PipelineLatencyDiagnostics folds
 * per-frame three-stage timings into windows plus a few sampled frames. Both emit through Write
 * (click diagnostics by default) and take Stopwatch timestamps. Complete closes the queue and
 * waits briefly for the drain; events lost to a full queue or a failing sink are counted, and the
 * running total rides along on each later entry.
 */
using System.Diagnostics;
using System.Threading.Channels;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public static class InteractionDiagnostics
{
    internal const int MaxClicks = 64;
    private readonly record struct Entry(string Name, (string Name, object? Value)[] Fields);
    /// <summary>
    /// Write uses TryWrite, which returns false rather than waiting when all 256 slots are full, so
    /// callers never block and the entry is counted as dropped.
    /// </summary>
    private static readonly Channel<Entry> Events =
        Channel.CreateBounded<Entry>(new BoundedChannelOptions(256)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
    private static long _dropped;
    /// <summary>
    /// Starts when the class is first initialized; the loop ends once Complete marks the writer
    /// finished and the queue is empty.
    /// </summary>
    private static readonly Task Writer = Task.Run(async () =>
    {
        await foreach (var entry in Events.Reader.ReadAllAsync())
        {
            try { CoreDiagnostics.Event("interaction_latency", entry.Name, entry.Fields); }
            catch (Exception) { Interlocked.Increment(ref _dropped); }
        }
    });
    internal static void Write(
        string name,
        params (string Name, object? Value)[] fields)
    {
        var entry = new Entry(name, [
            .. fields,
            ("sample_utc", DateTimeOffset.UtcNow.ToString("O")),
            ("diagnostic_dropped_total", Interlocked.Read(ref _dropped)),
        ]);
        if (!Events.Writer.TryWrite(entry))
            Interlocked.Increment(ref _dropped);
    }
    /// <summary>
    /// Returns after at most 500 ms whether or not the queue has drained; after this, Writes fail
    /// TryWrite and count as dropped.
    /// </summary>
    internal static void Complete()
    {
        Events.Writer.TryComplete();
        try { Writer.Wait(TimeSpan.FromMilliseconds(500)); }
        catch (Exception) { }
    }
    internal static bool IsClick(ControlEvent input) =>
        input.Kind == ControlEventKind.PointerButton &&
        (input.Flags & ControlEventFlags.Down) != 0;
    internal static bool IsRelease(ControlEvent input) =>
        input.Kind == ControlEventKind.PointerButton &&
        (input.Flags & ControlEventFlags.Down) == 0;
    /// <summary>
    /// The result is negative when end precedes start.
    /// </summary>
    internal static double Milliseconds(long start, long end) =>
        Math.Round(Stopwatch.GetElapsedTime(start, end).TotalMilliseconds, 3);
}

public sealed class ViewerClickDiagnostics
{
    private long _received;
    private long _ready;
    private long _frame;
    private readonly Action<string, (string Name, object? Value)[]> _write;
    private readonly List<(long Id, long At)> _pending = [];
    internal ViewerClickDiagnostics(
        Action<string, (string Name, object? Value)[]>? write = null) =>
        _write = write ?? InteractionDiagnostics.Write;
    /// <summary>
    /// Ids outside 1 to 64 are ignored, and at most 64 clicks wait at once.
    /// </summary>
    internal void Click(long id, long at)
    {
        if (id <= 0 || id > InteractionDiagnostics.MaxClicks ||
            _pending.Count >= InteractionDiagnostics.MaxClicks) return;
        _pending.Add((id, at));
    }
    /// <summary>
    /// Overwrites the previous frame, so only the latest visual frame can be matched.
    /// </summary>
    internal void VisualReady(long received, long ready, long frame)
    {
        _received = received;
        _ready = ready;
        _frame = frame;
    }
    internal void Painted(long at)
    {
        // A click matches when the latest frame was received at or after it and was ready by this
        // paint. For example, click 100, received 150, ready 160 and paint 170 give 70, 50, 10 and
        // 10 ms, while a click at 200 keeps waiting. ToArray lets Remove run inside the loop.
        foreach (var click in _pending
            .Where(x => _received >= x.At && _ready <= at).ToArray())
        {
            _write("click_next_visual_paint",
                [("click", click.Id),
                ("frame_sequence", _frame),
                ("click_to_next_visual_paint_ms",
                    InteractionDiagnostics.Milliseconds(click.At, at)),
                ("click_to_next_visual_received_ms",
                    InteractionDiagnostics.Milliseconds(click.At, _received)),
                ("receive_to_ready_ms",
                    InteractionDiagnostics.Milliseconds(_received, _ready)),
                ("ready_to_paint_ms",
                    InteractionDiagnostics.Milliseconds(_ready, at)),
                ("causal_response_confirmed", false)]);
            _pending.Remove(click);
        }
    }
    internal void End(long at)
    {
        foreach (var click in _pending)
            _write("click_without_following_visual_paint",
                [("click", click.Id),
                ("waited_ms", InteractionDiagnostics.Milliseconds(click.At, at))]);
        _pending.Clear();
        // With the frame state zeroed, a click at a positive timestamp can't match the old frame
        // until VisualReady reports a new one.
        _received = _ready = _frame = 0;
    }
}

/// <summary>
/// Stage names become prefixes of the emitted field names.
/// </summary>
public sealed class PipelineLatencyDiagnostics : IDisposable
{
    private readonly long _started = Stopwatch.GetTimestamp();
    private long _windowAt = Stopwatch.GetTimestamp();
    private int _windows;
    private int _samples;
    private int _count;
    private long _bytes;
    private long _lastSequence;
    private double _firstTotal, _secondTotal, _thirdTotal, _firstMax, _secondMax, _thirdMax;
    private string _role, _firstStage, _secondStage, _thirdStage;

    public PipelineLatencyDiagnostics(
        string role,
        string firstStage,
        string secondStage,
        string thirdStage)
    {
        _role = role;
        _firstStage = firstStage;
        _secondStage = secondStage;
        _thirdStage = thirdStage;
    }

    internal void Record(
        long sequence,
        int bytes,
        double firstMs,
        double secondMs,
        double thirdMs)
    {
        // After 180 windows, nothing more is accumulated or emitted.
        if (_windows >= 180) return;
        _count++;
        _bytes += bytes;
        _lastSequence = sequence;
        _firstTotal += firstMs;
        _secondTotal += secondMs;
        _thirdTotal += thirdMs;
        _firstMax = Math.Max(_firstMax, firstMs);
        _secondMax = Math.Max(_secondMax, secondMs);
        _thirdMax = Math.Max(_thirdMax, thirdMs);
        // Emits the first 12 frames, then only frames with a stage of 250 ms or more, up to 80
        // samples.
        if (_samples < 80 && (_samples < 12 ||
            Math.Max(firstMs, Math.Max(secondMs, thirdMs)) >= 250))
        {
            _samples++;
            InteractionDiagnostics.Write("pipeline_sample",
                ("role", _role),
                ("frame_sequence", sequence),
                ("bytes", bytes),
                (_firstStage + "_ms", Math.Round(firstMs, 3)),
                (_secondStage + "_ms", Math.Round(secondMs, 3)),
                (_thirdStage + "_ms", Math.Round(thirdMs, 3)),
                ("elapsed_ms",
                    Math.Round(Stopwatch.GetElapsedTime(_started).TotalMilliseconds, 1)));
        }
        // Windows span 1 s in the first 15 s, then 5 s; a window closes only on the next Record
        // past that span.
        double required = Stopwatch.GetElapsedTime(_started).TotalSeconds < 15 ? 1 : 5;
        if (Stopwatch.GetElapsedTime(_windowAt).TotalSeconds < required) return;
        Flush();
    }

    private void Flush()
    {
        // Empty windows are skipped without being counted, which also keeps the averages from
        // dividing by zero; _lastSequence is not reset.
        if (_count == 0 || _windows >= 180) return;
        _windows++;
        InteractionDiagnostics.Write("pipeline_window",
            ("role", _role),
            ("elapsed_ms",
                Math.Round(Stopwatch.GetElapsedTime(_started).TotalMilliseconds, 1)),
            ("window_ms",
                Math.Round(Stopwatch.GetElapsedTime(_windowAt).TotalMilliseconds, 1)),
            ("frames", _count),
            ("bytes", _bytes),
            ("last_sequence", _lastSequence),
            (_firstStage + "_avg_ms", Math.Round(_firstTotal / _count, 3)),
            (_firstStage + "_max_ms", Math.Round(_firstMax, 3)),
            (_secondStage + "_avg_ms", Math.Round(_secondTotal / _count, 3)),
            (_secondStage + "_max_ms", Math.Round(_secondMax, 3)),
            (_thirdStage + "_avg_ms", Math.Round(_thirdTotal / _count, 3)),
            (_thirdStage + "_max_ms", Math.Round(_thirdMax, 3)));
        _count = 0;
        _bytes = 0;
        _firstTotal = _secondTotal = _thirdTotal = _firstMax = _secondMax = _thirdMax = 0;
        _windowAt = Stopwatch.GetTimestamp();
    }
    /// <summary>
    /// Emits the open partial window, if it holds any frames.
    /// </summary>
    public void Dispose() => Flush();
}
