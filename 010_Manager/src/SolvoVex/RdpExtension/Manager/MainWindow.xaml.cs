/*
 * Runs the extension's settings window, in which every service action goes through RunAsync.
 * RunAsync sends a versioned request over ExtensionPipeClient, shows any settings and status that
 * come back, and reports the response code or the failure in StatusText. _settings holds the last
 * settings shown, and the form's fields are laid over it when values are entered. Enrollment and
 * rename sign in with a fresh in-memory token store for each action. A credential store, when one
 * is given, remembers, loads and deletes the sign-in by broker URL.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>
/// The extension's settings window: the service's settings, device enrollment and maintenance,
/// each through the service pipe. With administrative true (started with --admin settings) it
/// reads the service's settings when it opens; the design self-test passes false and no store.
/// </summary>
public partial class MainWindow : Window
{
    private readonly bool _administrative;
    /// <summary>
    /// When this is null, the window never remembers, loads or deletes a sign-in.
    /// </summary>
    private readonly EnrollmentCredentialStore? _credentials;
    /// <summary>
    /// The record starts at its defaults until the service answers. Entered copies it with "with",
    /// so any fields the form does not show survive a save.
    /// </summary>
    private ExtensionSettings _settings = new();

    internal MainWindow(bool administrative, EnrollmentCredentialStore? credentials)
    {
        _administrative = administrative;
        _credentials = credentials;
        InitializeComponent();
        // Index 0 is German and index 1 is English, so any current language other than "de" shows
        // English.
        LanguagePicker.SelectedIndex = LanguageCatalog.CurrentCode == "de" ? 0 : 1;
        ApplyLanguage();
        Show(_settings);
        // Only an administrative window asks the service for its settings, and only after the
        // window has loaded.
        Loaded += async (_, _) => { if (_administrative) await RefreshAsync(); };
    }

    internal static bool IsCurrentAdministrator()
    {
        // This returns false on other platforms before WindowsIdentity is touched.
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// This depends on the picker items being in the same order that the constructor assumes.
    /// </summary>
    private bool English => LanguagePicker.SelectedIndex == 1;

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // The check skips changes that arrive while the window is still being built or while
        // nothing is selected.
        if (!IsInitialized || LanguagePicker.SelectedIndex < 0) return;
        LanguageCatalog.Use(English ? "en" : "de");
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        static string T(string key) => LanguageCatalog.Text("rdpManager." + key);
        Title = T("title");
        LanguageLabel.Content = T("language");
        SettingsTab.Header = T("tabSettings");
        EnrollmentTab.Header = T("tabEnrollment");
        MaintenanceTab.Header = T("tabMaintenance");
        BrokerLabel.Content = T("broker");
        CompanyLabel.Content = T("company");
        PortLabel.Content = T("port");
        ServerIdentityLabel.Content = T("serverIdentity");
        AllowWindowsLogon.Content = T("allowWindowsLogon");
        AllowDirectTransport.Content = T("allowDirect");
        EmailLabel.Content = T("email");
        PasswordLabel.Content = T("password");
        RememberLogin.Content = T("remember");
        DeviceNameLabel.Content = T("deviceName");
        // The tooltip and the name screen readers announce are the button's visible text.
        foreach (var (button, key) in new[] { (Save, "save"), (Probe, "probe"), (Pause, "pause"), (Enroll, "enroll"), (RenameDevice, "rename"),
            (ForgetLogin, "forget"), (Refresh, "refresh"), (Update, "update"), (Export, "export") })
        {
            button.Content = T(key);
            button.ToolTip = T(key);
            AutomationProperties.SetName(button, T(key));
        }
    }

    private void Show(ExtensionSettings settings)
    {
        _settings = settings;
        Broker.Text = settings.BrokerUrl;
        Company.Text = settings.CompanyId;
        // Invariant culture writes the port with no group separators, so the value parses back in
        // Entered.
        Port.Text = settings.RdpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ServerIdentity.Text = settings.ServerIdentity;
        DeviceName.Text = settings.DeviceName;
        AllowWindowsLogon.IsChecked = settings.AllowWindowsLogon;
        AllowDirectTransport.IsChecked = settings.AllowDirectTransport;
    }

    private void Show(ExtensionStatus? status)
    {
        if (status is not null)
            ServiceStatus.Text = LanguageCatalog.Text("rdpManager.status", status.State, status.ActiveConnections, status.Path);
    }

    /// <summary>The settings as entered, or null after telling the user that the port is invalid.</summary>
    private ExtensionSettings? Entered()
    {
        // NumberStyles.None rejects signs, separators and inner spaces, while Trim removes only
        // the outer whitespace. "3389" passes, but "+3389", "0" and "70000" all fail.
        if (!int.TryParse(Port.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            StatusText.Text = LanguageCatalog.Text("rdpManager.portInvalid");
            return null;
        }
        return _settings with
        {
            BrokerUrl = Broker.Text.Trim(), CompanyId = Company.Text.Trim(), RdpPort = port, ServerIdentity = ServerIdentity.Text.Trim(),
            AllowWindowsLogon = AllowWindowsLogon.IsChecked == true, AllowDirectTransport = AllowDirectTransport.IsChecked == true,
            DeviceName = DeviceName.Text
        };
    }

    private void ShowCode(string code) => StatusText.Text = LanguageCatalog.Text("rdpManager.code", code);

    /// <summary>
    /// Runs one service action and shows its code; a failure is shown and logged under the given
    /// event without its message text.
    /// </summary>
    private async Task RunAsync(ManagerDiagnosticEvent failure, Func<CancellationToken, Task<ExtensionResponse>> action)
    {
        // The working text stays until the action finishes, because each step below overwrites it.
        StatusText.Text = LanguageCatalog.Text("rdpManager.working");
        try
        {
            // Passing CancellationToken.None means nothing in this window can cancel a running
            // action.
            var response = await action(CancellationToken.None);
            // Settings returned by the service replace both _settings and the fields. Probe strips
            // its settings so that its entries stay in place.
            if (response.Settings is not null) Show(response.Settings);
            Show(response.Status);
            // Only "Ok" shows the done text, and any other code is shown as it is.
            if (response.Code == "Ok") StatusText.Text = LanguageCatalog.Text("rdpManager.done");
            else ShowCode(response.Code);
        }
        catch (Exception exception) when (exception is EnrollmentInterruptedException or EnrollmentInputException)
        {
            ManagerDiagnostics.Record(failure, exception);
            // Both exception types carry a Code, and that code is shown just as a service code
            // would be.
            ShowCode(exception is EnrollmentInterruptedException interrupted ? interrupted.Code : ((EnrollmentInputException)exception).Code);
        }
        catch (Exception exception)
        {
            ManagerDiagnostics.Record(failure, exception);
            // The user sees the login error, or otherwise only the exception's type name and never
            // its message.
            StatusText.Text = LanguageCatalog.Text("rdpManager.error", exception is AccountLoginException login ? login.Error : exception.GetType().Name);
        }
    }

    /// <summary>
    /// Every request carries the protocol version along with the command name.
    /// </summary>
    private static Task<ExtensionResponse> CommandAsync(string command, ExtensionSettings? settings, CancellationToken ct) =>
        ExtensionPipeClient.CallAsync(new ExtensionRequest(ExtensionProtocol.Version, command, settings), ct);

    private async Task RefreshAsync()
    {
        await RunAsync(ManagerDiagnosticEvent.ManagerRefreshFailed, async ct =>
        {
            var configuration = await CommandAsync("Configuration", null, ct);
            // This is recorded whenever the call returns without throwing, whatever its code.
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerRefreshCompleted);
            return configuration;
        });
        // A remembered sign-in for this broker fills the enrollment fields.
        try
        {
            // This runs after the refresh, so it looks up the broker the service just returned.
            // Storage failures of the listed kinds leave the fields as they were.
            if (_credentials?.Load(_settings.BrokerUrl) is { } remembered)
            {
                Email.Text = remembered.Email;
                Enrollment.Password = remembered.Password;
                RememberLogin.IsChecked = true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException) { }
    }

    /// <summary>
    /// The handlers are async void, which lets the UI keep running while the pipe call is awaited.
    /// </summary>
    private async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        // An invalid port stops the save here, before any call to the service is made.
        if (Entered() is not { } settings) return;
        await RunAsync(ManagerDiagnosticEvent.ManagerSaveFailed, ct => CommandAsync("Configure", settings, ct));
    }

    private async void PauseClick(object sender, RoutedEventArgs e) =>
        await RunAsync(ManagerDiagnosticEvent.ManagerPauseFailed, ct => CommandAsync("Pause", null, ct));

    private async void ProbeClick(object sender, RoutedEventArgs e)
    {
        if (Entered() is not { } settings) return;
        await RunAsync(ManagerDiagnosticEvent.ManagerProbeFailed, async ct =>
        {
            var response = await CommandAsync("Probe", settings, ct);
            if (response.Code == "Ok") ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerProbeSucceeded);
            // Removing Settings stops RunAsync from overwriting the form with the service's values
            // after a probe.
            return response with { Settings = null };
        });
    }

    /// <summary>
    /// Signs in at the broker with the entered account; the profile read is the AccountProfile
    /// stage. The access token stays in memory for this one action.
    /// </summary>
    private (Func<CancellationToken, Task<ManagementProfile>> Authenticate, Func<string> AccessToken, IDisposable Account) SignIn(string broker)
    {
        // A new store is made for each call, so the tokens last only as long as this one action.
        var tokens = new MemoryTokenStore();
        var account = new AccountSessionClient(broker, tokens);
        // Email and password are read once, when SignIn is called, and the delegate uses those
        // copies.
        var (email, password) = (Email.Text.Trim(), Enrollment.Password);
        return (async ct =>
        {
            await account.Login(email, password, null, ct);
            return await EnrollmentInterruptedException.Run(EnrollmentStage.AccountProfile, account.Profile, ct);
        }, () => tokens.Load()?.AccessToken ?? "", account);
    }

    private async void EnrollClick(object sender, RoutedEventArgs e)
    {
        if (Entered() is not { } settings) return;
        await RunAsync(ManagerDiagnosticEvent.ManagerEnrollmentFailed, async ct =>
        {
            // Signing in happens inside the action, and the account is disposed whether the
            // enrollment returns or throws.
            var (authenticate, token, account) = SignIn(settings.BrokerUrl);
            using (account)
            {
                // Enrollment uses the settings typed into the form, not the last ones the service
                // returned.
                var (_, response) = await EnrollmentWorkflow.EnrollAsync(settings, authenticate, ExtensionPipeClient.CallAsync, token, ct);
                ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerEnrollmentFinished, code: response.Code);
                // The sign-in is remembered only after the enrollment succeeds.
                if (response.Code == "Ok") RememberSignIn(settings.BrokerUrl);
                return response;
            }
        });
    }

    private async void RenameDeviceClick(object sender, RoutedEventArgs e)
    {
        // The new name is read from the form, but the broker and other settings come from
        // _settings, the last ones shown.
        var name = DeviceName.Text;
        await RunAsync(ManagerDiagnosticEvent.ManagerRenameDeviceFailed, async ct =>
        {
            var (authenticate, token, account) = SignIn(_settings.BrokerUrl);
            using (account)
            {
                var response = await EnrollmentWorkflow.RenameAsync(_settings, name, authenticate, ExtensionPipeClient.CallAsync, token, ct);
                ManagerDiagnostics.Record(response.Code == "Ok" ? ManagerDiagnosticEvent.ManagerRenameDeviceApplied : ManagerDiagnosticEvent.ManagerRenameDeviceRejected, code: response.Code);
                return response;
            }
        });
    }

    private void RememberSignIn(string broker)
    {
        // Nothing is stored when the box is unchecked or when there is no store.
        if (RememberLogin.IsChecked != true || _credentials is null) return;
        // Storage failures of the listed kinds are ignored, because the enrollment has already
        // succeeded by then.
        try { _credentials.Save(broker, new EnrollmentCredentials(Email.Text.Trim(), Enrollment.Password)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException) { }
    }

    private void ForgetLoginClick(object sender, RoutedEventArgs e)
    {
        // The password and the checkbox are cleared even when there is no store, while the email
        // stays.
        Enrollment.Password = "";
        RememberLogin.IsChecked = false;
        if (_credentials is null) return;
        try
        {
            // This deletes the entry for the broker currently typed, which can differ from the
            // broker a sign-in was saved under.
            _credentials.Delete(Broker.Text.Trim());
            StatusText.Text = LanguageCatalog.Text("rdpManager.forgotten");
        }
        catch (Exception exception)
        {
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerCredentialRemovalFailed, exception);
            StatusText.Text = LanguageCatalog.Text("rdpManager.error", exception.GetType().Name);
        }
    }

    /// <summary>
    /// The update window is modal and owned by this window, and it opens in the chosen language.
    /// </summary>
    private void UpdateClick(object sender, RoutedEventArgs e) => new UpdateWindow(English) { Owner = this }.ShowDialog();

    private async void ExportClick(object sender, RoutedEventArgs e)
    {
        // Because OverwritePrompt is false, choosing an existing file asks for no confirmation.
        var dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".json", Filter = "JSON|*.json", FileName = "rdp-extension-diagnostics.json", OverwritePrompt = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            await ManagerDiagnosticExport.ExportAsync(dialog.FileName, CancellationToken.None);
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerDiagnosticExportCompleted);
            StatusText.Text = LanguageCatalog.Text("rdpManager.exported", dialog.FileName);
        }
        catch (Exception exception)
        {
            ManagerDiagnostics.Record(ManagerDiagnosticEvent.ManagerDiagnosticExportFailed, exception);
            // As elsewhere, only the exception's type name reaches the status line.
            StatusText.Text = LanguageCatalog.Text("rdpManager.error", exception.GetType().Name);
        }
    }

    /// <summary>Holds one sign-in's tokens for the length of one enrollment or rename.</summary>
    private sealed class MemoryTokenStore : IAccountTokenStore, IDisposable
    {
        /// <summary>
        /// This holds whatever Save last received, and stays null until a login saves tokens.
        /// </summary>
        private AccountTokens? _tokens;
        // One action uses the store at a time, so acquiring it has nothing to wait for.
        public Task<IDisposable> AcquireAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult<IDisposable>(this);
        /// <summary>
        /// Disposing does nothing, so disposing the handle that AcquireAsync returns releases
        /// nothing.
        /// </summary>
        public void Dispose() { }
        public AccountTokens? Load() => _tokens;
        public void Save(AccountTokens? tokens) => _tokens = tokens;
    }
}
