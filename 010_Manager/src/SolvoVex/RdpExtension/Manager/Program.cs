using System.Windows;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>The Manager's WPF application; it ends when its main window closes.</summary>
internal sealed class App : Application
{
    internal App() => ShutdownMode = ShutdownMode.OnMainWindowClose;
}

internal static class Program
{
    /// <summary>
    /// --admin settings (as the setup starts it) opens the settings window and reads the service's
    /// settings; no switch opens it without reading them. --update-helper &lt;stage&gt; &lt;id&gt;
    /// &lt;Install|Update&gt; [de|en] is the installer ManagerUpdate.HelperStart runs;
    /// --design-self-test and --update-self-test &lt;folder&gt; are the developer self-tests.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ManagerDiagnostics.Initialize();
        try
        {
            switch (args)
            {
                case ["--update-helper", var stage, var managerId, var mode, .. var language] when language.Length <= 1:
                    return ManagerUpdateHelper.RunAsync(stage, managerId, mode, language.FirstOrDefault()).GetAwaiter().GetResult();
                case ["--design-self-test", var output]:
                    return ManagerDesignSelfTest.Run(output);
                case ["--update-self-test", var output]:
                    return ManagerUpdateSelfTest.RunAsync(output).GetAwaiter().GetResult();
                case [] or ["--admin", "settings"]:
                    return new App().Run(new MainWindow(args.Length > 0, EnrollmentCredentialStore.ForCurrentUser()));
                default:
                    Console.Error.WriteLine("Usage: --admin settings | --update-helper <stage> <id> <Install|Update> [de|en]");
                    return 2;
            }
        }
        catch (Exception exception)
        {
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerStartupFailed, exception);
            return 1;
        }
    }
}
