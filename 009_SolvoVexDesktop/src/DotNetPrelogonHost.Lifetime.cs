using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed partial class DotNetPrelogonHost : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by DisposeAsync: ends the registration loop and a running session.
    /// </summary>
    readonly CancellationTokenSource _disposed = new();

    /// <summary>
    /// Registers the service's delegated lease and, while this host is current and the sign-in
    /// screen shows, answers the broker's requests one at a time: a request that authenticates
    /// with the unattended password is approved and served as a session, any other is declined.
    /// The lease is renewed throughout and released at the end.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        var created = await broker.Register(state, key, run.Token).ConfigureAwait(false);
        var lease = new LeaseCredentials(created.LeaseId, created.LeaseToken);
        var renewal = RenewAsync(lease, run);
        try
        {
            while (current() && loggedOff() && !_yield.Task.IsCompleted)
            {
                foreach (var request in await broker.Requests(lease, run.Token).ConfigureAwait(false))
                {
                    var approve = Authenticate(state, key, request, DateTimeOffset.UtcNow, out var commitment);
                    var decision = await broker.Decide(lease, request, approve, run.Token).ConfigureAwait(false);
                    if (approve && decision.State == RemoteRequestState.Approved)
                        await Session(lease, decision.SessionId, decision.Capabilities, commitment!, decision.SecureAttention,
                            decision.TextInput, run.Token).ConfigureAwait(false);
                    if (!current() || !loggedOff() || _yield.Task.IsCompleted) break;
                }
                await Task.Delay(TimeSpan.FromSeconds(1), run.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Disposed: the lease is released below.
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A lost lease or a timed-out call ends the host as failed, so that the coordinator
            // replaces it.
            if (renewal.IsFaulted) await renewal.ConfigureAwait(false);
            throw new IOException("The pre-logon host stopped.", ex);
        }
        finally
        {
            RetiringLease = lease;
            run.Cancel();
            try { await renewal.ConfigureAwait(false); } catch (Exception) { }
            using var release = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await broker.Release(lease, release.Token).ConfigureAwait(false); }
            catch (Exception ex) { DotNetDesktopBridgeDiagnostics.Failure(84, ex); }
        }
    }

    /// <summary>
    /// Signals the end only; RunAsync returns on its own once its work has stopped.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try { _disposed.Cancel(); } catch (ObjectDisposedException) { }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// One of the session's tasks: it ends the session, as a normal end, when the host is disposed.
    /// </summary>
    async Task CleanupAsync(CancellationToken stop)
    {
        try { await Task.Delay(Timeout.Infinite, _disposed.Token).WaitAsync(stop).ConfigureAwait(false); }
        catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !stop.IsCancellationRequested) { }
    }
}
