/*
 * Runs the desktop runtime on a WPF Application. EnsureResources creates the Application if none
 * exists and merges the theme dictionary once. Run then enables Forms interop, installs a
 * dispatcher synchronization context, logs unhandled dispatcher exceptions, passes session ending
 * to the runtime, queues the main window to open, and blocks in the message loop.
 */
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace SolvoVex.Desktop.Wpf;

internal static class DesktopApplication
{
    internal static bool RuntimeAttached { get; set; }

    internal static void EnsureResources()
    {
        // OnExplicitShutdown keeps the application running when its windows close; creating it
        // also sets Application.Current.
        if (Application.Current is null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        // Matched by source suffix so repeated calls do not merge the theme twice.
        if (!dictionaries.Any(x => x.Source?.OriginalString.EndsWith("Wpf/Theme.xaml", StringComparison.Ordinal) ?? false))
            dictionaries.Add(new ResourceDictionary { Source = new Uri("/SolvoVex.Desktop;component/Wpf/Theme.xaml", UriKind.Relative) });
    }

    internal static void Run(Form1 runtime)
    {
        EnsureResources();
        WindowsFormsHost.EnableWindowsFormsInterop();
        System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
        var app = Application.Current;
        app.DispatcherUnhandledException += (_, e) => ClientDiagnostics.Exception("wpf", "unhandled", e.Exception);
        app.SessionEnding += (_, _) => runtime.BeginWpfSessionEnding();
        // Queued rather than called, so the main window opens once app.Run has started the
        // dispatcher loop.
        app.Dispatcher.BeginInvoke(new Action(runtime.OpenWpfMainWindow));
        app.Run();
    }
}
