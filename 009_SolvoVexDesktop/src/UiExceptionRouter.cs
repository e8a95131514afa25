/*
 * Forwards unhandled Windows Forms UI-thread exceptions to diagnostics logging and to Faulted
 * subscribers. The ThreadException handler is installed once per thread on the first subscription
 * or explicit initialization.
 */
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal static class UiExceptionRouter
{
    /// <summary>
    /// Thread-static, so the installed flag and the subscriber list are kept separately for each
    /// thread.
    /// </summary>
    [ThreadStatic]
    private static bool _installed;
    [ThreadStatic]
    private static Action<Exception>? _observers;

    internal static void InitializeForCurrentThread()
    {
        if (_installed)
            return;

        Application.ThreadException += (_, args) =>
        {
            ClientDiagnostics.Exception("application", "ui_thread_unhandled", args.Exception);
            _observers?.Invoke(args.Exception);
        };
        _installed = true;
    }

    internal static event Action<Exception> Faulted
    {
        add { InitializeForCurrentThread(); _observers += value; }
        remove { _observers -= value; }
    }
}
