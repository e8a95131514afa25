using System.ComponentModel;
using System.Diagnostics;

namespace SolvoVex.Desktop;

/// <summary>
/// The host process's side of the split: its launch arguments, and the split viewer it opens from
/// the tray or hides once a session is admitted.
/// </summary>
internal static class HostProcessRuntime
{
    private static readonly string[] HostArguments = ["--host-runtime", "--auto-host", ClientMigrationCoordinator.RestartArgument];

    internal static string[] LaunchArguments { get; set; } = Environment.GetCommandLineArgs()[1..];

    /// <summary>
    /// A running split viewer restores its window for any request but MigrationStatus and
    /// HideViewer; without one, a viewer process is started with this process's arguments less the
    /// host-only ones.
    /// </summary>
    internal static async Task OpenViewerAsync()
    {
        try
        {
            await HostProcessChannel.CallAsync(true, new(HostProcessCommand.Status), CancellationToken.None, 1500);
            return;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException) { }
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var argument in LaunchArguments.Where(argument => !HostArguments.Contains(argument, StringComparer.OrdinalIgnoreCase)))
                start.ArgumentList.Add(argument);
            using var _ = Process.Start(start);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            ClientDiagnostics.Exception("host_process", "viewer_start_failed", exception);
        }
    }

    internal static async Task HideViewerAsync()
    {
        try { await HostProcessChannel.CallAsync(true, new(HostProcessCommand.HideViewer), CancellationToken.None, 1500); }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException) { }
    }
}
