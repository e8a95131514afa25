namespace SolvoVex.Client.Core;

/// <summary>
/// Paces retries after a transient unattended-access failure: about one second, with jitter so
/// that several viewers do not poll the broker in step.
/// </summary>
internal static class TransientAccessBackoff
{
    public static Task DelayAsync(CancellationToken cancellationToken) =>
        Task.Delay(TimeSpan.FromMilliseconds(750 + Random.Shared.Next(500)), cancellationToken);
}
