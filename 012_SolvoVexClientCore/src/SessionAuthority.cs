/*
 * Holds the capabilities and remaining lifetime of an approved remote session and keeps them
 * current by polling a status query. An accepted status may only keep or drop capability bits,
 * must still include View, and restarts the lifetime from the server's expiry. InitializeAsync
 * makes the first query. MonitorAsync then polls until the session ends and always finishes by
 * throwing.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

// The validity interval is measured by the local monotonic clock from receipt.
public sealed class SessionAuthority(string sessionId, RemoteCapability approved, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private string _sessionId = sessionId;
    private long _received;
    private TimeSpan _validFor;
    private bool _initialized;
    private RemoteCapability _remaining = approved;
    public RemoteCapability Capabilities => _remaining;
    public Func<RemoteCapability, Task>? ApplyCapabilitiesAsync
    {
        get;
        set;
    }
    /// <summary>
    /// Zero before the first Accept; it goes negative once the window has passed.
    /// </summary>
    public TimeSpan Remaining =>
        _initialized ? _validFor - _clock.GetElapsedTime(_received) : TimeSpan.Zero;

    public void Accept(SessionInfo status)
    {
        // Server expiry is compared with the local wall clock only here; after that the window
        // counts down on the monotonic timestamp.
        var window = status.ExpiresUtc - _clock.GetUtcNow();
        // Capabilities can only shrink: a status with any bit not already held is a security
        // failure.
        if (status.SessionId != _sessionId ||
            (status.Capabilities & ~_remaining) != RemoteCapability.None)
            throw new ViewerConnectionException(ConnectionFailure.Security);
        if (!status.Capabilities.HasFlag(RemoteCapability.View) || window <= TimeSpan.Zero)
            throw new ViewerConnectionException(ConnectionFailure.SessionEnded);
        _remaining = status.Capabilities;
        _validFor = window;
        _received = _clock.GetTimestamp();
        _initialized = true;
    }

    public async Task InitializeAsync(Func<CancellationToken, Task<SessionInfo>> query, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try { Accept(await query(deadline.Token).ConfigureAwait(false)); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ViewerConnectionException(ConnectionFailure.ServerUnavailable); }
    }

    public async Task MonitorAsync(Func<CancellationToken, Task<SessionInfo>> query, CancellationToken ct)
    {
        Exception? last = null;
        ViewerConnectionException? failure = null;
        while (true)
        {
            if (last is not null && IsTransient(last))
            {
                // After a transient failure, waits until 250 ms before the window ends and then
                // queries again: with 10 s left it waits 9.75 s. Cancellation during this wait is
                // outside the try and ends the method.
                var remaining = Remaining - TimeSpan.FromMilliseconds(250);
                if (remaining <= TimeSpan.Zero) throw new ViewerConnectionException(ConnectionFailure.SessionEnded);
                await Task.Delay(remaining, ct).ConfigureAwait(false);
                last = null;
                continue;
            }
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(TimeSpan.FromSeconds(3));
                var previous = _remaining;
                var info = await query(deadline.Token).ConfigureAwait(false);
                var apply = ApplyCapabilitiesAsync;
                if (apply is not null)
                {
                    // This Security exception, like any failure from apply or Accept, reaches the
                    // general catch below and ends monitoring as SessionEnded.
                    if ((info.Capabilities & ~previous) != RemoteCapability.None)
                        throw new ViewerConnectionException(ConnectionFailure.Security);
                    if (!previous.HasFlag(RemoteCapability.View))
                    {
                        failure = new ViewerConnectionException(ConnectionFailure.SessionEnded);
                        break;
                    }
                    // The callback receives the new capabilities before Accept stores them.
                    await apply(info.Capabilities).ConfigureAwait(false);
                }
                Accept(info);
                last = null;
            }
            catch (Exception monitorFailure) when (IsTransient(monitorFailure)) { last = monitorFailure; }
            catch
            {
                failure = new ViewerConnectionException(ConnectionFailure.SessionEnded);
                break;
            }
        }
        throw failure ?? new ViewerConnectionException(ConnectionFailure.SessionEnded);
    }

    private static bool IsTransient(Exception e)
        => e is OperationCanceledException or BrokerResponseException ||
           e is HttpRequestException http &&
           ConnectionFailurePolicy.Classify(http) is ConnectionFailure.ServerUnavailable
               or ConnectionFailure.NetworkUnavailable
               or ConnectionFailure.RateLimit;
}
