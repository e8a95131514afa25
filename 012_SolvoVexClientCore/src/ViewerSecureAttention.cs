/*
 * Handles one secure attention request at a time. RequestAsync sends a numbered request through
 * the request delegate and waits up to 12 seconds. Receive takes host packets that update Status
 * and record the frame marked Ready, and Presented reports frames shown so far. Completion calls
 * resume and finishes the waiting task. Any failure, revocation, timeout or lifetime cancellation
 * sets _failed, which nothing resets, so CanRequest stays false afterwards.
 */
using SolvoVex.Contracts;
namespace SolvoVex.Client.Core;
// Secure attention request with a bounded deadline that completes only once the
// confirmed frame has been presented.
public sealed class ViewerSecureAttention
{
    private readonly System.Func<int, System.Boolean> request;
    private readonly System.Action resume;
    private readonly System.Threading.CancellationToken lifetime;
    private readonly System.Boolean resetPresentationOnRequest;
    private System.Threading.Tasks.TaskCompletionSource? _completion;
    private System.Int32 _request;
    private System.Int64 _presented, _ready, _deadline;
    private System.Boolean _failed;
    private System.Boolean _disabled;
    public ViewerSecureAttention(System.Func<System.Int32, System.Boolean> request, System.Action resume, System.Threading.CancellationToken lifetime, System.Boolean resetPresentationOnRequest)
    {
        this.request = request;
        this.resume = resume;
        this.lifetime = lifetime;
        this.resetPresentationOnRequest = resetPresentationOnRequest;
        Status = SecureAttentionStatus.Pending;
    }
    public ViewerSecureAttention(System.Func<System.Int32, System.Boolean> request, System.Action resume, System.Threading.CancellationToken lifetime) : this(request, resume, lifetime, false) { }
    public SecureAttentionStatus Status { get; private set; }
    public System.Boolean Pending => _completion is not null;
    /// <summary>
    /// The pattern "is Available or Ready" binds tighter than &amp;&amp;, so Status must be one of
    /// those two and every other condition must also hold.
    /// </summary>
    public System.Boolean CanRequest => !_failed && !_disabled && !Pending && Status is SecureAttentionStatus.Available or SecureAttentionStatus.Ready && !lifetime.IsCancellationRequested;
    public async System.Threading.Tasks.Task RequestAsync()
    {
        if (!CanRequest) throw new InvalidOperationException("Secure attention unavailable.");
        var completion = _completion = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Clearing _ready keeps an earlier confirmation from completing this request. The
        // presented sequence is kept unless the constructor asked for it to be reset.
        _ready = 0; if (resetPresentationOnRequest) _presented = 0;
        // The deadline matches the WaitAsync timeout, so a Ready that arrives after 12 seconds
        // fails in Complete instead of completing.
        _deadline = Environment.TickCount64 + 12_000;
        try
        {
            // Request numbers start at 1, because Receive treats Request 0 as a status packet that
            // matches no request. A false return means the input is paused.
            if (!request(++_request)) throw new InvalidOperationException("Input is paused.");
            // Timeout, lifetime cancellation and a refused request all go through Fail before
            // rethrowing.
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(12), lifetime);
        }
        catch { Fail(); throw; }
    }
    public void Receive(SecureAttentionPacket packet)
    {
        // Once failed or cancelled, packets are not processed and only re-run Fail.
        if (_failed || lifetime.IsCancellationRequested) { Fail(); return; }
        if (packet.Request == 0) { Status = packet.Status; if (packet.Status == SecureAttentionStatus.Revoked) Fail(new InvalidOperationException("Control revoked.")); return; }
        // Replies with an earlier request number, or replies that arrive with nothing pending, are
        // dropped.
        if (!Pending || packet.Request != _request) return;
        Status = packet.Status;
        // Ready names the frame that must be shown before completion; Requested keeps waiting;
        // any other status fails.
        if (packet.Status == SecureAttentionStatus.Ready) { _ready = packet.FrameSequence; Complete(); }
        else if (packet.Status != SecureAttentionStatus.Requested) Fail(new InvalidOperationException("Secure attention not confirmed."));
    }
    /// <summary>
    /// Keeps the highest sequence seen, so reports that arrive out of order never lower it. For
    /// example, if Ready names frame 40, presenting 39 keeps waiting and presenting 40 completes.
    /// </summary>
    public void Presented(System.Int64 sequence) { _presented = Math.Max(_presented, sequence); Complete(); }
    /// <summary>
    /// Disabled when the session's control is withdrawn: requests are refused and a pending one
    /// fails.
    /// </summary>
    public void SetEnabled(System.Boolean enabled) { _disabled = !enabled; if (_disabled && Pending) Fail(new InvalidOperationException("Control revoked.")); }
    /// <summary>
    /// Zeroing _ready also blocks completion until a fresh Ready packet arrives.
    /// </summary>
    public void ResetPresentationForServiceFence() { _presented = 0; _ready = 0; }
    private void Complete()
    {
        if (_failed || lifetime.IsCancellationRequested) { Fail(); return; }
        var completion = _completion;
        if (completion is null) return;
        if (Environment.TickCount64 >= _deadline) { Fail(new TimeoutException()); return; }
        if (_ready <= 0 || _presented < _ready || completion.Task.IsCompleted) return;
        _completion = null;
        // resume runs before the task completes. If it throws, the waiter gets that exception and
        // the object is marked failed.
        try { resume(); completion.TrySetResult(); }
        catch (Exception error) { _failed = true; completion.TrySetException(error); _ = completion.Task.Exception; }
    }
    private void Fail(System.Exception? error = null)
    {
        _failed = true; _ready = 0;
        var completion = _completion; _completion = null;
        // Without an error the waiter is cancelled. Reading Task.Exception marks a fault as
        // observed, so a failure nobody awaits raises no unobserved-task exception.
        if (error is null) completion?.TrySetCanceled(); else { completion?.TrySetException(error); _ = completion?.Task.Exception; }
    }
}
