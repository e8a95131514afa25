/*
 * Wraps a managed UDP session, hands out its three channel transports, and reacts to local address
 * changes. Each address change asks the transport for an immediate path refresh. If a
 * candidate-refresh delegate was given and no earlier refresh is still running, it also starts a
 * delayed candidate refresh that ends with another path refresh. A lock guards the refresh and
 * dispose tasks, so disposal runs once and no refresh starts after it. Disposal stops observing
 * changes, cancels and awaits any pending refresh, then disposes the transport.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Wraps <see cref="ManagedUdpSession"/>, exposes its per-channel transports and refreshes
/// paths and candidates when the local network changes.
/// </summary>
public sealed class ManagedWanSession : IAsyncDisposable
{
    private readonly ManagedUdpSession _transport;
    private readonly IDisposable _networkChanges;
    private readonly Func<CancellationToken, Task>? _refreshCandidates;
    private Task? _refreshTask;
    private Task? _disposeTask;
    /// <summary>
    /// Cancelled on dispose to cut short the delay or candidate refresh; disposed only after that
    /// refresh task has been awaited.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _lifecycle = new();

    public ManagedWanSession(
        ManagedUdpSession transport,
        Func<CancellationToken, Task>? refreshCandidates = null)
    {
        _transport = transport;
        _refreshCandidates = refreshCandidates;
        _networkChanges = ClientPlatform.Network.ObserveAddressChanges(() =>
        {
            lock (_lifecycle)
            {
                if (_disposeTask is not null) return;
                _transport.RequestPathRefresh();
                // At most one candidate refresh is in flight; address changes that arrive while
                // one runs only trigger the immediate path refresh.
                if (_refreshCandidates is not null && (_refreshTask is null || _refreshTask.IsCompleted))
                {
                    _refreshTask = RefreshCandidatesAsync();
                }
            }
        });
    }

    public IDesktopWebSocketTransport ViewTransport => _transport.ViewTransport;
    public IDesktopWebSocketTransport ControlTransport => _transport.ControlTransport;
    public IDesktopWebSocketTransport DataTransport => _transport.DataTransport;
    public bool IsRelay { get; init; }

    public Task CloseViewAsync(CancellationToken ct) =>
        _transport.CloseViewAsync(ct);

    /// <summary>
    /// Any kind other than View or Control maps to the Data channel; RevokeChannel uses the same
    /// mapping.
    /// </summary>
    public bool PeerClosed(DirectChannelKind channel) => _transport.WasClosedByPeer(channel switch
    {
        DirectChannelKind.View => ManagedRelayChannel.View,
        DirectChannelKind.Control => ManagedRelayChannel.Control,
        _ => ManagedRelayChannel.Data,
    });

    public void RevokeChannel(DirectChannelKind channel) => _transport.RevokeChannel(channel switch
    {
        DirectChannelKind.View => ManagedRelayChannel.View,
        DirectChannelKind.Control => ManagedRelayChannel.Control,
        _ => ManagedRelayChannel.Data,
    });

    public ValueTask DisposeAsync()
    {
        lock (_lifecycle)
        {
            // The ??= under the lock makes repeated or concurrent calls share one dispose task.
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        _networkChanges.Dispose();
        _stopping.Cancel();
        try
        {
            if (_refreshTask is not null)
            {
                // Awaited first so any final RequestPathRefresh from the refresh happens before
                // the transport is disposed.
                await _refreshTask.ConfigureAwait(false);
            }

            await _transport.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _stopping.Dispose();
        }
    }

    private async Task RefreshCandidatesAsync()
    {
        // Every exception, including cancellation from dispose, is caught and dropped, so the
        // stored task completes without fault and the await in DisposeCoreAsync does not throw.
        try
        {
            // A cancellation during this 350 ms wait skips both the candidate refresh and the
            // trailing path refresh.
            await Task.Delay(350, _stopping.Token).ConfigureAwait(false);
            if (_refreshCandidates is not null)
            {
                await _refreshCandidates(_stopping.Token).ConfigureAwait(false);
            }

            _transport.RequestPathRefresh();
        }
        catch
        {
        }
    }
}
