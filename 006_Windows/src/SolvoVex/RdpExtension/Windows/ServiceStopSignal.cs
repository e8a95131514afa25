/*
 * Turns repeated stop requests into a single cancellation of the given source. It exposes that
 * cancellation's task so callers can wait for its callbacks. Before any request, Completion is an
 * already finished task.
 */
namespace SolvoVex.RdpExtension.Windows;
internal sealed class ServiceStopSignal(CancellationTokenSource source)
{
    private readonly object _gate = new();
    private bool _requested;
    private Task _completion = Task.CompletedTask;
    internal Task Completion { get { lock (_gate) return _completion; } }
    internal void Request()
    {
        lock (_gate)
        {
            if (_requested) return;
            _requested = true;
            _completion = source.CancelAsync();
        }
    }
}
