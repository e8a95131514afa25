/*
 * Answers the updater's status and exit queries by asking the running instance over
 * HostProcessChannel and mapping its state to an exit code.
 */
namespace SolvoVex.Desktop;

internal static class DesktopUpdateControl
{
    internal const string Argument = "--update-control";

    /// <summary>
    /// The updater's exit-early mode, "--update-control ping|state|exit": the process answers with
    /// RunAsync's code and starts nothing else; any other mode is a usage error (64).
    /// </summary>
    internal static bool TryHandleStartup(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A first argument equal to Argument claims the process; exactly one mode must then
        // follow.
        if (args.FirstOrDefault() != Argument) return false;
        exitCode = args.Length != 2 ? 64 : args[1] switch
        {
            "ping" => RunAsync(exit: false, ping: true).GetAwaiter().GetResult(),
            "state" => RunAsync(exit: false).GetAwaiter().GetResult(),
            "exit" => RunAsync(exit: true).GetAwaiter().GetResult(),
            _ => 64,
        };
        return true;
    }

    internal static async Task<int> RunAsync(bool exit, bool ping = false)
    {
        try
        {
            // Exit asks the instance to prepare for an update exit, the other modes ask only for
            // status; the call is cancelled after 5000 ms.
            HostProcessState state = await HostProcessChannel.CallAsync(false, new(exit ? HostProcessCommand.UpdateExit : HostProcessCommand.Status), cancellationTimeoutMilliseconds: 5000);
            if (ping && !state.ApplicationClosing)
            {
                return 13;
            }

            // 10 means busy or unreachable: an update is running, the exit was not prepared, or
            // the channel failed below.
            if (state.UpdateBusy || (exit && !state.UpdateExitPrepared))
            {
                return 10;
            }

            // 11 for an active instance, 12 for an idle one.
            return state.Active ? 11 : 12;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return 10;
        }
    }
}
