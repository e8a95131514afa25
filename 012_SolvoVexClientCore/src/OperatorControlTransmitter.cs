/*
 * Sends operator input events over a control socket from a single background loop. TryQueue
 * appends events under a lock, replacing a trailing pointer move with the newer one, and signals a
 * semaphore that the loop waits on; the loop dequeues one event, stamps a fresh sequence number
 * and writes it. A one-slot semaphore lets only one socket write run at a time, whether from that
 * loop or from the service presentation barrier. A generation counter raised by
 * PauseForServiceFence lets the loop drop events accepted before the latest fence. Any send
 * failure or queue overflow is stored in one failure field that blocks further queueing.
 */
using System.Diagnostics;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed class ServiceControlChannelUnavailableException(string message, Exception? inner = null)
    : IOException(message, inner);

/// <summary>
/// Serializes operator input on a dedicated outbound stream so video consumption cannot block
/// control. Consecutive pointer moves are coalesced, while key transitions and mouse buttons
/// are retained and delivered in order.
/// </summary>
public sealed class OperatorControlTransmitter : IAsyncDisposable
{
    /// <summary>
    /// At is the Stopwatch timestamp at queueing, Click is a diagnostic click number or 0, and
    /// ServiceGeneration is the fence generation the event was accepted under.
    /// </summary>
    private readonly record struct QueuedInput(
        ControlEvent Input,
        long At,
        long Click,
        long ServiceGeneration);

    /// <summary>
    /// Reaching this limit with an event that cannot coalesce is treated as a fatal failure rather
    /// than backpressure.
    /// </summary>
    private const int MaxPendingEvents = 8192;

    private readonly ControlSocketClient _socket;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _available counts appended events for the send loop; _wire allows one socket write at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    private readonly SemaphoreSlim _wire = new(1, 1);
    private readonly object _gate = new();
    private readonly LinkedList<QueuedInput> _pending = [];
    private Task? _sender;
    private Task? _cleanup;
    private Exception? _failure;
    private long _clickSequence;
    private long _sequence;
    private bool _stopping;
    private bool _paused;
    private int _diagnosticReleases;
    /// <summary>
    /// Stays 0 until the first PauseForServiceFence, and the barrier refuses to run while it is 0.
    /// </summary>
    private long _serviceGeneration;

    /// <summary>
    /// Invalidates all operator input accepted before a display/service identity change.
    /// Display switching does not suppress service migration fencing, which uses
    /// <see cref="PauseForServiceFence"/>.
    /// </summary>
    public long PauseForDisplaySwitch()
    {
        // Returns the last sequence number the loop assigned; the generation is not raised, so an
        // event the loop already dequeued may still be sent.
        lock (_gate) { _paused = true; _pending.Clear(); return _sequence; }
    }

    public void ResumeAfterDisplaySwitch()
    {
        lock (_gate) { _paused = false; }
    }

    /// <summary>Starts a new fenced service identity and drops stale unsent input.</summary>
    public void PauseForServiceFence()
    {
        lock (_gate)
        {
            _paused = true;
            _pending.Clear();
            // checked makes an overflow throw instead of wrapping back to an earlier generation
            // value.
            _serviceGeneration = checked(_serviceGeneration + 1);
        }
    }

    /// <summary>
    /// Sends the service proof on the serialized service channel and only then invokes the caller's
    /// callback for viewer acknowledgement. The viewer acknowledgement must not be encoded before the
    /// service packet bytes have been accepted by the transport.
    /// </summary>
    public async Task SendServicePresentationBarrierAsync(
        ulong epoch,
        ulong sequence,
        Func<CancellationToken, Task> sendViewAcknowledgement,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sendViewAcknowledgement);
        var acknowledgement = new ViewVideoControlPacket(
            ViewVideoControlKind.FramePresented,
            epoch,
            sequence,
            "jrs4",
            "").Validate();
        long generation;
        lock (_gate)
        {
            if (_stopping || _failure is not null || _sender is null || _sender.IsCompleted)
                throw new ServiceControlChannelUnavailableException("Service control channel is unavailable.");
            generation = _serviceGeneration;
            if (generation == 0)
                throw new InvalidOperationException("A service fence is required before its control barrier.");
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // Cancellation caused only by the transmitter's own disposal is reported as channel
        // unavailable; cancellation of the caller's token propagates as
        // OperationCanceledException.
        try { await _wire.WaitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && _lifetime.IsCancellationRequested)
        { throw new ServiceControlChannelUnavailableException("Service control channel is unavailable.", exception); }
        // Separates a failure before the service packet went out from a failure in the viewer
        // callback, which decides the exception type in the catch.
        var controlSent = false;
        try
        {
            // Rechecked after taking the wire because a fence or failure may have happened while
            // waiting; the exception is thrown inside the try, so it too records a failure and
            // disposes the socket.
            lock (_gate)
                if (_stopping || _failure is not null || generation != _serviceGeneration)
                    throw new IOException("Service control fence changed.");
            await _socket.SendServicePresentationBarrierAsync(acknowledgement, linked.Token).ConfigureAwait(false);
            controlSent = true;
            // Never authorize a service frame when the viewer proof failed locally.
            await sendViewAcknowledgement(linked.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any failure here, including a failed viewer callback, poisons the whole transmitter:
            // TryQueue then returns false, queued input is dropped and the socket is disposed.
            Volatile.Write(ref _failure, exception);
            lock (_gate) { _paused = true; _pending.Clear(); }
            _ = _socket.DisposeAsync();
            // Only a failure before the service packet was sent, while the caller's token is not
            // cancelled, is wrapped as channel unavailable; otherwise the original exception is
            // rethrown.
            if (!controlSent && !cancellationToken.IsCancellationRequested)
                throw new ServiceControlChannelUnavailableException("Service control channel is unavailable.", exception);
            throw;
        }
        finally { _wire.Release(); }
    }

    public bool RequestSecureAttention(int request)
    {
        lock (_gate)
        {
            // Also refused while already paused, so after one request nothing more is accepted
            // until the pause flag is cleared; request must be positive.
            if (_stopping || _paused || _failure is not null || _sender is null || _sender.IsCompleted ||
                request <= 0)
                return false;
            // Queued input is discarded and input paused, so this event is the only one the loop
            // sends next; it carries the current generation, so a later fence still drops it.
            _pending.Clear(); _paused = true;
            _pending.AddLast(new QueuedInput(
                new ControlEvent(1, ControlEventKind.SecureAttention, 0, request, 0, 0),
                Stopwatch.GetTimestamp(), 0, _serviceGeneration));
            _available.Release(); return true;
        }
    }

    public string? FailureMessage { get { return Volatile.Read(ref _failure)?.Message; } }

    public OperatorControlTransmitter(bool allowUntrustedLanCertificate)
        : this(new ControlSocketClient(allowUntrustedLanCertificate))
    {
    }

    internal OperatorControlTransmitter(ControlSocketClient socket) => _socket = socket;

    public async Task ConnectAsync(Uri endpoint, LeaseCredentials lease, CancellationToken ct)
    {
        await _socket.ConnectAsync(endpoint, lease, ct).ConfigureAwait(false);
        lock (_gate)
        {
            // Disposal may have happened while the socket connect was awaited; the sender is then
            // never started.
            if (_stopping) throw new OperationCanceledException(_lifetime.Token);
            if (_sender is not null)
                throw new InvalidOperationException("Control transmitter is already connected.");
            // The loop gets the connect token, so cancelling that token later also ends the loop.
            _sender = Task.Run(() => SendLoopAsync(ct), CancellationToken.None);
        }
    }

    private async Task SendLoopAsync(CancellationToken externalCancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            externalCancellation, _lifetime.Token);
        var cancellationToken = linked.Token;
        try
        {
            while (true)
            {
                // Released once per appended event; coalesced moves add no release, and Clear
                // removes events without taking releases back, so a wake can find the queue empty
                // and simply waits again.
                await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
                long sequence;
                QueuedInput queued;
                int pendingCount;
                lock (_gate)
                {
                    if (_stopping) return;
                    var first = _pending.First;
                    if (first is null) continue;
                    queued = first.Value; _pending.RemoveFirst();
                    pendingCount = _pending.Count;
                    // Numbers are assigned at dequeue, so events cleared from the queue never
                    // consume one and sent events carry increasing sequences.
                    sequence = ++_sequence;
                }
                var command = queued.Input;
                var serviceGeneration = queued.ServiceGeneration;
                var dequeuedAt = Stopwatch.GetTimestamp(); var sent = false;
                try
                {
                    await _wire.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // Reevaluate immediately before every wire access; input accepted under a
                        // superseded service generation is dropped.
                        lock (_gate) if (serviceGeneration != _serviceGeneration) continue;
                        await _socket.SendAsync(command with { Sequence = sequence }, cancellationToken).ConfigureAwait(false);
                        sent = true;
                    }
                    finally { _wire.Release(); }
                }
                finally
                {
                    // Click logging is bounded by MaxClicks, and release logging by a counter
                    // touched only from this loop, capped at 64.
                    if (queued.Click is > 0 and <= InteractionDiagnostics.MaxClicks)
                        InteractionDiagnostics.Write("click_sent",
                            ("click", queued.Click), ("control_sequence", sequence), ("sent", sent),
                            ("queue_ms", InteractionDiagnostics.Milliseconds(queued.At, dequeuedAt)),
                            ("send_ms", InteractionDiagnostics.Milliseconds(dequeuedAt, Stopwatch.GetTimestamp())),
                            ("pending_events", pendingCount));
                    if (InteractionDiagnostics.IsRelease(command) && ++_diagnosticReleases <= 64)
                        InteractionDiagnostics.Write("button_release_sent",
                            ("control_sequence", sequence), ("sent", sent),
                            ("queue_ms", InteractionDiagnostics.Milliseconds(queued.At, dequeuedAt)),
                            ("send_ms", InteractionDiagnostics.Milliseconds(dequeuedAt, Stopwatch.GetTimestamp())),
                            ("pending_events", pendingCount));
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other exception ends the loop for good; the recorded failure makes TryQueue
            // return false and the barrier report the channel unavailable.
            Volatile.Write(ref _failure, exception);
            lock (_gate) _pending.Clear();
        }
    }

    /// <summary>
    /// Queues an input snapshot. Consecutive pointer motion coalesces; discrete key
    /// transitions and buttons are never replaced.
    /// </summary>
    public bool TryQueue(ControlEvent input)
    {
        return TryQueue(input, out _);
    }

    public bool TryQueue(ControlEvent input, out long click)
    {
        click = 0;
        var shouldStart = false;
        var overflow = false;
        lock (_gate)
        {
            if (_stopping || _paused || Volatile.Read(ref _failure) is not null ||
                (_sender?.IsCompleted ?? false))
                return false;
            // Click numbers start at 1 and count only events InteractionDiagnostics classifies as
            // clicks; all other events report 0.
            click = InteractionDiagnostics.IsClick(input) ? ++_clickSequence : 0;
            // Sequence is zeroed here and stamped by the send loop at dequeue.
            var queued = new QueuedInput(input with { Sequence = 0 },
                Stopwatch.GetTimestamp(), click, _serviceGeneration);
            var last = _pending.Last;
            // Example: the queue [KeyDown, Move A] plus Move B becomes [KeyDown, Move B] with no
            // new release, while a KeyUp after Move A would be appended.
            if (queued.Input.Kind == ControlEventKind.PointerMove && last?.Value.Input.Kind == ControlEventKind.PointerMove)
            {
                last.Value = queued;
            }
            else if (_pending.Count >= MaxPendingEvents)
            {
                // Overflow is terminal: the failure is recorded under the lock and the socket is
                // disposed outside it, and the caller sees false.
                Volatile.Write(ref _failure,
                    new InvalidOperationException("Control input queue overflow."));
                _pending.Clear();
                overflow = true;
            }
            else
            {
                _pending.AddLast(queued); shouldStart = true;
            }
        }
        if (overflow)
        {
            _ = _socket.DisposeAsync();
            return false;
        }
        // A coalesced move returns true without a release because the entry it replaced already
        // has one.
        if (shouldStart) _available.Release();
        return true;
    }

    public ValueTask DisposeAsync()
    {
        Task? sender;
        lock (_gate)
        {
            // Repeated calls do nothing; setting _stopping makes the send loop return at its next
            // wake.
            if (_stopping) return ValueTask.CompletedTask;
            _stopping = true; _pending.Clear(); sender = _sender;
        }
        _lifetime.Cancel();
        _ = _socket.DisposeAsync();
        // Returns at once, while disposal of the semaphore and token source waits in the
        // background for the sender to finish, so the loop never waits on a disposed _available.
        _cleanup = CleanupAfterSenderAsync(sender);
        return ValueTask.CompletedTask;
    }

    private async Task CleanupAfterSenderAsync(Task? sender)
    {
        try
        {
            if (sender is not null)
            {
                try { await sender.ConfigureAwait(false); }
                catch { }
            }
        }
        finally
        {
            try { _available.Dispose(); }
            catch { }
            _lifetime.Dispose();
        }
    }
}
