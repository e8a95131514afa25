using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// Runs direct connection attempts side by side: the first that yields a transport wins, the
/// others are cancelled, and one that still connects after the winner is disposed.
/// </summary>
internal static class DirectCandidateRacer
{
    internal static async Task<IDesktopWebSocketTransport?> FirstSuccessfulAsync(
        IEnumerable<Func<CancellationToken, Task<IDesktopWebSocketTransport?>>> candidates, CancellationToken ct)
    {
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = candidates.Select(candidate => candidate(race.Token)).ToList();
        IDesktopWebSocketTransport? winner = null;
        try
        {
            while (running.Count > 0)
            {
                var done = await Task.WhenAny(running).ConfigureAwait(false);
                running.Remove(done);
                if (await done.ConfigureAwait(false) is not { } transport) continue;
                if (winner is null) { winner = transport; race.Cancel(); }
                else transport.Dispose();
            }
        }
        catch
        {
            race.Cancel();
            winner?.Dispose();
            throw;
        }
        return winner;
    }
}
