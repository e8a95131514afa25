/*
 * WPF dialogs and helpers for the desktop client: a tabbed session report, a settings window used
 * for onboarding, a device picker over saved targets or a company directory, a reusable async
 * command, and localized text for XAML. Localized labels come from the UiText extension, which
 * binds to the LanguageText indexer; when the language catalog changes, LanguageText tells every
 * indexer binding to refresh. Windows that set text in code also listen on LanguageText.Instance
 * and detach on Closed. Each window calls DialogWindows.Prepare after InitializeComponent.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SolvoVex.Localization;
using SolvoVex.Contracts;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;

namespace SolvoVex.Desktop.Wpf;

/// <summary>One titled section of a session report, shown either as text or as a grid.</summary>
internal sealed record ReportSection(
    string Title,
    string Text,
    string[] Headers,
    string[][] Rows)
{
    /// <summary>
    /// Exactly one of the two views is visible: a section with no headers shows its Text, and any
    /// header at all switches it to the grid.
    /// </summary>
    public Visibility TextVisibility =>
        Headers.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility GridVisibility =>
        Headers.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>Session report with one tab per section.</summary>
public partial class ReportWindow : Window
{
    private readonly string _copyText;

    /// <summary>
    /// The copy text is held apart from the sections, so the Copy button places this exact string
    /// on the clipboard, whichever tab is shown.
    /// </summary>
    internal ReportWindow(
        string title,
        ReportSection[] sections,
        string copyText)
    {
        InitializeComponent();
        Title = title;
        Sections.ItemsSource = sections;
        _copyText = copyText;
        DialogWindows.Prepare(this);
    }

    /// <summary>
    /// Columns are built at runtime because their count depends on the section. Each row is a
    /// string[], so the binding "[index]" reads one cell; three headers give the bindings [0], [1]
    /// and [2]. Clearing first keeps the columns from doubling if Loaded is raised again for the
    /// same grid.
    /// </summary>
    private void GridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || grid.DataContext is not ReportSection section)
            return;
        grid.Columns.Clear();
        // Star widths share the grid width evenly, and no column shrinks below 100.
        for (var index = 0; index < section.Headers.Length; index++)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = section.Headers[index],
                Binding = new Binding($"[{index}]"),
                Width = new DataGridLength(
                    1,
                    DataGridLengthUnitType.Star),
                MinWidth = 100,
            });
    }

    private void CopyClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_copyText);
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Compact first-run onboarding window over the media settings model.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly MediaSettingsDialog.WpfState _model;
    private bool _sync;

    internal SettingsWindow(MediaSettingsDialog.WpfState model)
    {
        _model = model;
        InitializeComponent();
        DataContext = model;
        DialogWindows.Prepare(this);
        // An explicit onboarding step chooses the tab. Without one, tab 0 is used when a viewer
        // session exists, and tab 1 otherwise.
        SettingsTabs.SelectedIndex = model.OnboardingStep ??
            (model.HasViewerSession ? 0 : 1);
        ApplyOnboardingTitle();
        // LanguageText.Instance is a static singleton, so its handlers are removed on Closed to
        // stop the event from holding the window.
        LanguageText.Instance.PropertyChanged += OnboardingLanguageChanged;
        Closed += (_, _) =>
            LanguageText.Instance.PropertyChanged -= OnboardingLanguageChanged;
        model.Password.PropertyChanged += UpdatePasswords;
        model.Confirmation.PropertyChanged += UpdatePasswords;
        Closed += (_, _) =>
        {
            model.Password.PropertyChanged -= UpdatePasswords;
            model.Confirmation.PropertyChanged -= UpdatePasswords;
            // The window owns the model once it is built and disposes it on close, after the
            // password handlers are detached.
            model.Dispose();
        };
        // PasswordBox.Password cannot be data-bound, so the model's current texts are copied into
        // both boxes once here, and again on later model changes.
        UpdatePasswords(null, new System.ComponentModel.PropertyChangedEventArgs(""));
    }

    private void OnboardingLanguageChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e) => ApplyOnboardingTitle();

    private void ApplyOnboardingTitle()
    {
        // A custom title applies only during onboarding. Step 2 gets the unattended-access title
        // and any other step the company sign-in title, in German when the code is "de" and in
        // English otherwise.
        if (_model.OnboardingStep is not { } step) return;
        var code = UiLanguage.CurrentCode;
        Title = step == 2
            ? code == "de" ? "2. Unbeaufsichtigter Zugang (optional)"
                : "2. Unattended access (optional)"
            : code == "de" ? "3. Firmenanmeldung (optional)"
                : "3. Company sign-in (optional)";
    }

    private void UpdatePasswords(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Setting a PasswordBox raises PasswordChanged, which would write back into the model and
        // fire UpdatePasswords again; the _sync flag breaks that loop.
        if (_sync) return;
        _sync = true;
        try
        {
            if (Password.Password != _model.Password.Text)
                Password.Password = _model.Password.Text;
            if (Confirmation.Password != _model.Confirmation.Text)
                Confirmation.Password = _model.Confirmation.Text;
        }
        finally { _sync = false; }
    }

    /// <summary>
    /// Only edits made by the user are pushed into the model; changes made during UpdatePasswords
    /// are skipped.
    /// </summary>
    private void PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!_sync) _model.Password.Text = Password.Password;
    }

    private void ConfirmationChanged(object sender, RoutedEventArgs e)
    {
        if (!_sync) _model.Confirmation.Text = Confirmation.Password;
    }

    private void RevealChanged(object sender, RoutedEventArgs e)
    {
        // Reveal swaps the masked boxes for the plain visible controls, and unchecking swaps them
        // back.
        var visible = ShowPassword.IsChecked == true;
        Password.Visibility = Confirmation.Visibility =
            visible ? Visibility.Collapsed : Visibility.Visible;
        VisiblePassword.Visibility = VisibleConfirmation.Visibility =
            visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Validate signals bad input by throwing. The listed exception types put the message into
    /// ErrorText and keep the window open; other types are not caught here.
    /// </summary>
    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _model.Validate();
            DialogResult = true;
        }
        catch (Exception error) when (error is
            InvalidDataException or IOException or ArgumentException or
            UnauthorizedAccessException)
        {
            ErrorText.Text = error.Message;
        }
    }
}

/// <summary>
/// Device picker over locally saved targets or a company's device directory.
/// </summary>
public partial class TargetPickerWindow : Window
{
    private readonly Form1 _runtime;
    private readonly AccountApiClient _account;
    private readonly CancellationToken _token;
    /// <summary>
    /// The source is cancelled and disposed on close. _token is copied at construction, so handlers
    /// never read _lifetime.Token, which would throw once the source is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Each local or directory load takes a new generation. An async load that finds the number
    /// changed drops its results.
    /// </summary>
    private int _generation;
    private List<DistributionTarget> _items = [];
    /// <summary>
    /// The status is kept as a delegate, so LanguageChanged can evaluate it again in the new
    /// language.
    /// </summary>
    private Func<string> _statusText = () => "";

    private void SetStatus(Func<string> text)
    {
        // After close, status updates are ignored.
        if (_token.IsCancellationRequested) return;
        _statusText = text;
        Status.Text = text();
    }

    private void LanguageChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e) => Status.Text = _statusText();

    internal List<DistributionTarget> SelectedTargets { get; private set; } = [];

    internal TargetPickerWindow(Form1 runtime)
    {
        _token = _lifetime.Token;
        _runtime = runtime;
        _account = new AccountApiClient(runtime.ExtendedBroker);
        InitializeComponent();
        DialogWindows.Prepare(this);
        LanguageText.Instance.PropertyChanged += LanguageChanged;
        Closed += (_, _) =>
            LanguageText.Instance.PropertyChanged -= LanguageChanged;
        // The saved local targets are the first list shown. The event handler is called directly
        // with a dummy argument.
        LoadLocal(this, new RoutedEventArgs());
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
            _account.Dispose();
        };
    }

    private void LoadLocal(object sender, RoutedEventArgs e)
    {
        // Raising the generation makes any directory load still running discard its pages, so it
        // cannot overwrite the local list.
        _generation++;
        _items = _runtime.ExtendedSavedTargets().ToList();
        Filter();
        SetStatus(() => UiLanguage.Text("extended.localCount", _items.Count));
    }

    private void Filter()
    {
        // Rows may not exist yet when the search box first changes. A row matches when its name
        // plus its target contain the search text, ignoring case, and empty text matches every
        // row.
        if (Rows is not null)
            Rows.ItemsSource = _items.Where(x => (x.Name + " " + x.Target)
                .Contains(Search.Text, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
    }

    private void SearchChanged(object sender, TextChangedEventArgs e) => Filter();

    private async Task LoadCompanies()
    {
        var profile = await _account.Profile(_token);
        if (_token.IsCancellationRequested) return;
        Companies.ItemsSource = profile.Organizations;
        // Selecting the first organization raises CompanyChanged, which starts loading its
        // devices; with no organizations nothing is selected.
        Companies.SelectedIndex = profile.Organizations.Length == 0 ? -1 : 0;
    }

    private async void LoadDirectory(object sender, RoutedEventArgs e)
    {
        // A cancellation caused by closing the window is swallowed; any other failure is logged
        // and shown as a status.
        try { await LoadCompanies(); }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception error)
        {
            ClientDiagnostics.Exception("target_picker", "directory_failed", error);
            SetStatus(() => UiLanguage.Text("extended.directoryUnavailable"));
        }
    }

    private async void Login(object sender, RoutedEventArgs e)
    {
        try
        {
            // After a successful login, the company list is reloaded with the new session.
            await AccountLoginWindow.ShowLogin(_account, _token);
            await LoadCompanies();
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception error)
        {
            ClientDiagnostics.Exception("target_picker", "login_failed", error);
            SetStatus(() => UiLanguage.Text("extended.loginFailed"));
        }
    }

    private async void CompanyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Companies.SelectedItem is not OrganizationInfo organization) return;
        var generation = ++_generation;
        _items = [];
        Filter();
        SetStatus(() => UiLanguage.Text("extended.loadingDevices"));
        try
        {
            var found = new List<DistributionTarget>();
            var offset = 0;
            while (true)
            {
                // Devices are fetched in pages of 100, starting at the current offset.
                var page = await _account.Directory(organization.Id,
                    new("", offset, 100, null), _token);
                // This check runs after every await, so a newer load or a closed window stops the
                // loop before the state is touched.
                if (generation != _generation || _token.IsCancellationRequested) return;
                found.AddRange(page.Devices.Select(x => new DistributionTarget
                {
                    Name = x.DeviceNote + " · " + x.ComputerName,
                    Target = x.HostLocator,
                    Broker = _runtime.ExtendedBroker,
                }));
                // Paging stops on an empty page, when Total is reached, or at 10000 devices. With
                // Total 250, pages of 100, 100 and 50 give 250, and the loop stops after the third
                // page.
                if (page.Devices.Length == 0 || found.Count >= page.Total || found.Count >= 10000)
                    break;
                offset += 100;
            }
            _items = found;
            Filter();
            SetStatus(() => UiLanguage.Text("extended.deviceCount", found.Count));
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception error)
        {
            ClientDiagnostics.Exception("target_picker", "devices_failed", error);
            // A failure message is shown only if this load is still the current one.
            if (generation == _generation)
                SetStatus(() => UiLanguage.Text("extended.devicesFailed"));
        }
    }

    private void Choose(object sender, RoutedEventArgs e)
    {
        // With nothing selected the window stays open, and SelectedTargets is left empty.
        SelectedTargets = Rows.SelectedItems.Cast<DistributionTarget>().ToList();
        if (SelectedTargets.Count > 0)
            DialogResult = true;
    }
}

/// <summary>Minimal reusable async command for WPF controls.</summary>
internal sealed class UiCommand : System.Windows.Input.ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _enabled;
    /// <summary>
    /// While an action runs, CanExecute returns false, which disables bound controls and blocks a
    /// second run at the same time.
    /// </summary>
    private bool _running;
    public UiCommand(Func<Task> execute, Func<bool>? enabled = null)
    {
        _execute = execute;
        _enabled = enabled;
    }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running && (_enabled?.Invoke() ?? true);
    /// <summary>
    /// Execute is async void, so exceptions are caught here, logged and shown as a message box,
    /// never rethrown. The finally block clears the running flag and refreshes the enabled state
    /// again.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        Refresh();
        try { await _execute(); }
        catch (Exception error)
        {
            ClientDiagnostics.Exception("wpf", "action_failed", error);
            MessageBox.Show(UiLanguage.Text("account.failed"), "Link2View");
        }
        finally { _running = false; Refresh(); }
    }
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Wraps a synchronous action as an already completed task, so it gets the same error handling.
    /// </summary>
    public static UiCommand From(Action execute, Func<bool>? enabled = null) =>
        new(() =>
        {
            execute();
            return Task.CompletedTask;
        }, enabled);
}

/// <summary>Markup extension binding a localized UI text by its key.</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
public sealed class UiText : System.Windows.Markup.MarkupExtension
{
    public UiText(string key) => Key = key;
    public string Key { get; set; }
    /// <summary>
    /// The extension binds one way to the indexer "[Key]" of LanguageText, so the text updates
    /// whenever that object reports an indexer change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]")
        {
            Source = LanguageText.Instance,
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}

internal sealed class LanguageText : System.ComponentModel.INotifyPropertyChanged
{
    internal static LanguageText Instance { get; } = new();
    private LanguageText()
    {
        // Catalog changes may arrive on another thread. They are sent to the UI dispatcher when
        // off it, and refreshed directly when there is no application or the caller is already on
        // the UI thread.
        LanguageCatalog.Changed += () =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(Refresh);
            else
                Refresh();
        };
    }
    public string this[string key] => UiLanguage.Text(key);
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// "Item[]" is the property name WPF uses for indexer changes, so one event refreshes every key
    /// bound through UiText.
    /// </summary>
    internal void Refresh() => PropertyChanged?.Invoke(this,
        new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
}
