using System.Windows;
using System.Windows.Threading;
using SolvoVex.Localization;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>
/// Installs or updates the extension from a package folder: verify, check the installation,
/// stage, then run the --update-helper from the stage. A package next to this Manager (the setup
/// starts it from the package's Manager folder) is found at once but starts only through the main
/// action.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly bool _english;
    private string? _package;

    public UpdateWindow(bool english)
    {
        _english = english;
        LanguageCatalog.Use(english ? "en" : "de");
        InitializeComponent();
        Title = LanguageCatalog.Text("rdpManager.updateTitle");
        Select.Content = LanguageCatalog.Text("rdpManager.updateSelect");
        Start.Content = LanguageCatalog.Text("rdpManager.updateStart");
        Choose(ManagerUpdate.DetectPackageRoot(AppContext.BaseDirectory));
    }

    internal int StartedOperations { get; private set; }

    internal bool HasDetectedPackage => _package is not null;

    private void Choose(string? package)
    {
        _package = package;
        Start.IsEnabled = package is not null;
        PackageText.Text = package is null ? LanguageCatalog.Text("rdpManager.updateNoPackage") : LanguageCatalog.Text("rdpManager.updateDetected", package);
    }

    /// <summary>Starts the installation of the detected package, and nothing without one.</summary>
    internal void StartFromMainAction(Action start)
    {
        if (!HasDetectedPackage) return;
        StartedOperations++;
        start();
    }

    private void SelectClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) Choose(ManagerUpdate.DetectPackageRoot(dialog.FolderName));
    }

    private void StartClick(object sender, RoutedEventArgs e) => StartFromMainAction(() => _ = InstallAsync(_package!));

    private async Task InstallAsync(string root)
    {
        Start.IsEnabled = Select.IsEnabled = false;
        string? result = null;
        var progress = new Progress<string>(line =>
        {
            Log.AppendText(line + Environment.NewLine);
            Log.ScrollToEnd();
            if (line.StartsWith('{')) result = line;
        });
        try
        {
            var package = await ManagerUpdate.VerifyAsync(root, progress, CancellationToken.None);
            var plan = ManagerUpdate.CheckInstalled(package, progress);
            var stage = await ManagerUpdate.StageAsync(package, progress, CancellationToken.None);
            var exitCode = await ManagerUpdate.RunProcessAsync(ManagerUpdate.HelperStart(stage, Environment.ProcessId, plan.Mode, _english ? "en" : "de"), progress);
            // Progress posts each line to this dispatcher; a Background item runs after all of them.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            var text = result is null ? null
                : ManagerUpdate.SuccessfulResult(exitCode, result) ? "rdpManager.updateSucceeded"
                : ManagerUpdate.BrokerRegistrationPending(exitCode, result) ? "rdpManager.updatePending" : null;
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerUpdateOperation, code: text is null ? "failed" : plan.Change);
            PackageText.Text = LanguageCatalog.Text(text ?? "rdpManager.updateFailed");
        }
        catch (Exception exception)
        {
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerUpdateOperation, exception);
            Log.AppendText(exception.Message + Environment.NewLine);
            PackageText.Text = LanguageCatalog.Text("rdpManager.updateFailed");
        }
        finally
        {
            Select.IsEnabled = true;
        }
    }
}
