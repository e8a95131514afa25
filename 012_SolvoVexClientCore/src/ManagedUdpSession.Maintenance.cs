namespace SolvoVex.Client.Core;

using System.Net.Sockets;
using System.Security.Cryptography;
using SolvoVex.Contracts;

public sealed partial class ManagedUdpSession
{
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(2);
    /// <summary>View frames expire after at most 700 ms, so a View message still incomplete after this is dead.</summary>
    private static readonly TimeSpan StaleViewAssemblyAge = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Every 20 ms: gives up expired View datagrams, retransmits datagrams whose acknowledgement is
    /// overdue (the wait doubles per attempt, up to 8 times the retransmit time, and each retry
    /// counts as a loss for the channel's window), sends a keepalive every 2 s, and refreshes the
    /// path when asked.
    /// </summary>
    private async Task MaintenanceLoopAsync(CancellationToken cancellationToken)
    {
        var lastKeepAlive = DateTimeOffset.UtcNow;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(MaintenanceInterval, cancellationToken).ConfigureAwait(false);
                var now = DateTimeOffset.UtcNow;
                foreach (var (key, pending) in _pending)
                {
                    if (pending.ExpiresUtc is { } expires && now >= expires)
                    {
                        // The sender's wait ends as if delivered; the receiver drops the partial frame.
                        if (_pending.TryRemove(new KeyValuePair<(ManagedRelayChannel, ulong), PendingDatagram>(key, pending)))
                        {
                            CryptographicOperations.ZeroMemory(pending.Datagram);
                            pending.Completion.TrySetResult();
                        }
                        continue;
                    }
                    double retransmitMilliseconds;
                    lock (_congestionSync) retransmitMilliseconds = _congestion[key.Channel].RetransmitMilliseconds;
                    if ((now - pending.SentUtc).TotalMilliseconds < retransmitMilliseconds * (1 << Math.Min(pending.Attempts, 3))) continue;
                    pending.Attempts++;
                    pending.SentUtc = now;
                    lock (_congestionSync) _congestion[key.Channel].OnLoss(now);
                    try { await _route.SendAsync(_socket, key.Channel, pending.Datagram, cancellationToken).ConfigureAwait(false); }
                    catch (SocketException) { }
                }
                if (!_orderedDelivery)
                {
                    lock (_receiveSync)
                    {
                        foreach (var key in _assemblies.Where(entry => entry.Key.Channel == ManagedRelayChannel.View && now - entry.Value.CreatedUtc > StaleViewAssemblyAge).Select(entry => entry.Key).ToArray())
                            _assemblies.Remove(key);
                    }
                }
                if (now - lastKeepAlive >= KeepAliveInterval)
                {
                    lastKeepAlive = now;
                    ManagedRelayChannel? channel;
                    lock (_revocationSync) channel = Channels.Where(candidate => !_revoked.Contains(candidate) && !_locallyClosing.Contains(candidate)).Select(candidate => (ManagedRelayChannel?)candidate).FirstOrDefault();
                    if (channel is { } open)
                    {
                        try { await SendUntrackedAsync(open, ManagedTransportFragmentKind.KeepAlive, cancellationToken).ConfigureAwait(false); }
                        catch (SocketException) { }
                    }
                }
                if (Interlocked.Exchange(ref _pathRefreshRequested, 0) != 0)
                {
                    try
                    {
                        await _route.RefreshAsync(_socket, cancellationToken).ConfigureAwait(false);
                        Interlocked.Exchange(ref _pathRefreshFailures, 0);
                    }
                    catch (SocketException exception)
                    {
                        // A refresh that fails is tried again on the next pass, five times in a row at most.
                        if (Interlocked.Increment(ref _pathRefreshFailures) < 5) Interlocked.Exchange(ref _pathRefreshRequested, 1);
                        else CoreDiagnostics.Exception("managed_transport", "path_refresh_failed", exception);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            CoreDiagnostics.Exception("managed_transport", "maintenance_failed", exception);
            Abort();
        }
    }
}
