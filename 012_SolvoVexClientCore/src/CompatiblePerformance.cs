/*
 * Gathers timing and counter totals for one compatible-mode viewer session, all guarded by a
 * single lock. Start stamps the start time, emits a connected event and arms a timer that emits
 * the cumulative set every five seconds. Disposing the handle it returns emits one final set and
 * stops the timer. The recording methods add to totals or raise maxima. Capture converts Stopwatch
 * ticks to milliseconds. Emit tags each event with a metrics version and this instance's session
 * number.
 */
using System.Diagnostics;
using System.Threading;

namespace SolvoVex.Client.Core;

/// <summary>Local, aggregate compatible-mode measurements for one viewer lifetime.
/// This instrument never accesses cursor position or keyboard content.</summary>
public sealed class CompatiblePerformance
{
   readonly object _gate = new();
   /// <summary>
   /// Each instance atomically takes the next value of the shared static counter, so numbers stay
   /// distinct even when viewers are created on different threads.
   /// </summary>
   readonly long _session = Interlocked.Increment(ref _nextSession);
   static long _nextSession;
   /// <summary>
   /// Zero means Start has not run; this doubles as the restart guard and as the switch for
   /// duration and first-frame math.
   /// </summary>
   long _started;
   long _bytes, _reads, _readTicks, _idleTicks, _updates;
   long _raw, _copy, _hextile, _resize, _decodeTicks;
   long _frames, _snapshotTicks, _copiedPixels, _uiTicks, _uiMaxTicks;
   long _inputs, _inputFailed, _inputWaitTicks, _inputWaitMaxTicks, _inputSendTicks;
   long _overflows, _firstFrameTicks;
   int _queuePeak;
   Timer? _timer;
   bool _completed;

   internal IDisposable Start(bool encrypted, bool unencryptedLan)
   {
      lock (_gate)
      {
         if (_started != 0)
         {
            throw new InvalidOperationException("Performance collection already started.");
         }
         _started = Stopwatch.GetTimestamp();
         Emit("connected", ("encrypted", encrypted), ("unencrypted_lan", unencryptedLan));
         // The timer first fires five seconds after Start and then every five seconds, on a pool
         // thread that contends for the same lock.
         _timer = new(_ => Report(false), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
         return new Lifetime(this);
      }
   }

   internal long ReadTicks { get { lock (_gate) return _readTicks; } }
   internal void Read(long bytes, long calls, long ticks)
   { lock (_gate) { _bytes += bytes; _reads += calls; _readTicks += ticks; } }
   internal void WaitForMessage(long ticks) { lock (_gate) _idleTicks += ticks; }
   internal void Update() { lock (_gate) _updates++; }
   internal void Rectangle(int encoding)
   {
      // Encodings other than 0, 1, 5 and -223 fall through and are not counted.
      lock (_gate) switch (encoding)
      {
         case 0: _raw++; break;
         case 1: _copy++; break;
         case 5: _hextile++; break;
         case -223: _resize++; break;
      }
   }
   /// <summary>
   /// Read time inside the decode span is subtracted and the result clamped, e.g. elapsed 900 and
   /// readTicks 1000 adds 0 rather than -100.
   /// </summary>
   internal void Decode(long elapsed, long readTicks) { lock (_gate) _decodeTicks += Math.Max(0, elapsed - readTicks); }
   internal void Snapshot(long ticks, long pixels)
   { lock (_gate) { _snapshotTicks += ticks; _copiedPixels += pixels; } }
   internal void UiHandoff(long ticks, bool delivered)
   {
      lock (_gate)
      {
         _uiTicks += ticks; _uiMaxTicks = Math.Max(_uiMaxTicks, ticks);
         // Undelivered handoffs still add to handoff time and the maximum, but not to frames.
         if (!delivered) return;
         // Only the first delivered frame after Start records the first-frame delay and emits its
         // event.
         if (++_frames == 1 && _started != 0)
         {
            _firstFrameTicks = Stopwatch.GetTimestamp() - _started;
            Emit("first_frame_delivered", ("after_connected_ms", Ms(_firstFrameTicks)));
         }
      }
   }
   internal void Queue(int depth, bool overflow)
   { lock (_gate) { _queuePeak = Math.Max(_queuePeak, depth); if (overflow) _overflows++; } }
   internal void Input(long wait, long send, bool sent)
   {
      lock (_gate)
      {
         if (sent) _inputs++; else _inputFailed++;
         _inputWaitTicks += wait; _inputWaitMaxTicks = Math.Max(_inputWaitMaxTicks, wait); _inputSendTicks += send;
      }
   }

   internal (string, object?)[] Capture()
   {
      lock (_gate)
      {
         // Frames per second divide by the whole duration, idle included: 30 frames over 1500 ms
         // gives 20.
         double duration = _started == 0 ? 0 : Ms(Stopwatch.GetTimestamp() - _started);
         return new (string, object?)[]
         {
            ("duration_ms", duration), ("updates", _updates), ("frames_delivered", _frames),
            ("delivered_fps_including_idle", duration <= 0 ? 0 : _frames * 1000.0 / duration),
            ("received_bytes", _bytes), ("stream_read_calls", _reads), ("stream_read_ms", Ms(_readTicks)),
            ("next_message_wait_ms", Ms(_idleTicks)), ("decode_work_ms", Ms(_decodeTicks)),
            ("raw_rectangles", _raw), ("copy_rectangles", _copy), ("hextile_rectangles", _hextile),
            ("desktop_resizes", _resize), ("snapshot_ms", Ms(_snapshotTicks)), ("copied_pixels", _copiedPixels),
            ("ui_handoff_ms", Ms(_uiTicks)), ("ui_handoff_max_ms", Ms(_uiMaxTicks)),
            ("first_frame_ms", _frames == 0 ? null : Ms(_firstFrameTicks)), ("inputs_sent", _inputs),
            ("inputs_failed", _inputFailed), ("input_queue_wait_ms", Ms(_inputWaitTicks)),
            ("input_queue_wait_max_ms", Ms(_inputWaitMaxTicks)), ("input_send_ms", Ms(_inputSendTicks)),
            ("input_queue_peak", _queuePeak), ("input_overflows", _overflows)
         };
      }
   }

   void Report(bool final)
   {
      // Capture, final-state marking and event emission share the collector
      // lock, so a close/reconnect can never publish a stale cumulative set.
      lock (_gate)
      {
         // Once the final report has run, any timer callback still queued returns without
         // emitting.
         if (_completed)
         {
            return;
         }
         if (final)
         {
            _completed = true;
            // Disposing under the lock means an in-flight callback waits here and then sees
            // _completed.
            _timer?.Dispose();
         }
         Emit(final ? "performance_final" : "performance", Capture());
      }
   }
   void Emit(string name, params (string key, object? value)[] fields)
   {
      try
      {
         // Version and session fields are placed ahead of the caller's fields in every event.
         CoreDiagnostics.Event("compatible_remote", name,
            [("metrics_version", 1), ("local_session", _session), .. fields]);
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
      {
      }
   }
   /// <summary>
   /// With a Frequency of 10,000,000, 5,000,000 ticks become 500 ms.
   /// </summary>
   static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
   sealed class Lifetime : IDisposable
   {
      CompatiblePerformance owner;
      public Lifetime(CompatiblePerformance owner) { this.owner = owner; }
      /// <summary>
      /// Repeated disposal emits the final set only once, because Report checks _completed.
      /// </summary>
      public void Dispose() => owner.Report(true);
   }
}
