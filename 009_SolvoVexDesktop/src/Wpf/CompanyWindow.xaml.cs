/*
 * Lets the user pick a company from the signed-in account's profile and browse its device
 * directory in pages of 100, filtered by the search text, and returns the chosen device's locator
 * through SelectedLocator and DialogResult. Every network action goes through Run, which cancels
 * any earlier request, keeps the newest token source in _request, clears the grid and turns
 * failures into status text. _changing stops CompanyChanged from fetching while the code itself
 * replaces the company list, and _offset is the page position that most actions reset to 0. A
 * 30-second timer reloads only while no request is running, and closing the window stops the
 * timer, cancels the request and disposes the account client.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using static SolvoVex.Localization.UiLanguage;

namespace SolvoVex.Desktop.Wpf;

public partial class CompanyWindow : Window
{
    /// <summary>
    /// Set only in Choose, just before DialogResult becomes true; it holds the entry's raw
    /// HostLocator, not the formatted Locator shown in the grid.
    /// </summary>
    internal string SelectedLocator { get; private set; }
    internal sealed record HostRow(DeviceDirectoryEntry Entry)
    {
        public string DeviceNote => Entry.DeviceNote;
        public string ComputerName => Entry.ComputerName;
        public string Locator => HostLocator.Format(Entry.HostLocator);
        public string State => Text(Entry.Online ? "directory.online" : "directory.offline");
        public string ClientVersion => Entry.ClientVersion;
        public bool Online => Entry.Online;
    }

    private readonly AccountApiClient _account;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Token source of the newest request started by Run, or null when none is running; the timer
    /// checks it so a periodic reload never cancels a request in progress.
    /// </summary>
    private System.Threading.CancellationTokenSource _request;
    /// <summary>
    /// _closed makes requests that finish after the window closed drop their results; _changing is
    /// true while code resets Companies, so CompanyChanged does not start a second fetch.
    /// </summary>
    private bool _closed, _changing;
    /// <summary>
    /// First row of the current page; it moves in steps of 100, matching the page size Fetch
    /// requests.
    /// </summary>
    private int _offset;

    internal CompanyWindow(string broker, bool loadOnShow = true)
    {
        _account = new(broker);
        InitializeComponent();
        DialogWindows.Prepare(this);
        // With loadOnShow false, neither the first load nor the timer is started here.
        if (loadOnShow) Loaded += async (_, _) => await Run(LoadCompanies);
        _timer.Tick += async (_, _) => { if (_request is null) await Reload(); };
        if (loadOnShow) _timer.Start();
        // Cancelling _request ends pending awaits with OperationCanceledException, and Run then
        // leaves the status alone because _closed is already set.
        Closed += (_, _) => { _closed = true; _timer.Stop(); _request?.Cancel(); _account.Dispose(); };
    }
    private async Task LoadCompanies(System.Threading.CancellationToken ct)
    {
        var profile = await _account.Profile(ct);
        // Checked after the await because the window may have closed or a newer request may have
        // taken over while the profile loaded.
        if (ct.IsCancellationRequested || _closed) return;
        _changing = true;
        Companies.ItemsSource = profile.Organizations;
        // Selects the first company, or none when the list is empty; _changing keeps
        // CompanyChanged quiet, so Fetch below runs only once.
        Companies.SelectedIndex = profile.Organizations.Length > 0 ? 0 : -1;
        _changing = false;
        if (Companies.SelectedItem is null) { Status.Text = Text("account.noCompany"); return; }
        await Fetch(ct);
    }
    /// <summary>
    /// Does nothing while no company is selected, so the timer, Refresh and paging are no-ops
    /// before a company list exists.
    /// </summary>
    private Task Reload() => Companies.SelectedItem is OrganizationInfo ? Run(Fetch) : Task.CompletedTask;
    private async Task Fetch(System.Threading.CancellationToken ct)
    {
        if (Companies.SelectedItem is not OrganizationInfo company) return;
        Rows.ItemsSource = null; Previous.IsEnabled = Next.IsEnabled = Connect.IsEnabled = false;
        var page = await _account.SolvoVexDirectory(company.Id,
            new DeviceDirectoryQuery(Search.Text, _offset, 100), ct);
        // Drops the page if the selected company changed while it loaded, so rows of one company
        // never show under another.
        if (ct.IsCancellationRequested || _closed || (Companies.SelectedItem as OrganizationInfo)?.Id != company.Id) return;
        Rows.ItemsSource = page.Devices.Select(x => new HostRow(x)).ToArray();
        // Example: offset 100, 100 devices, total 250 gives 200 < 250, so Next is on; at offset
        // 200 with 50 devices, 250 < 250 turns it off.
        Previous.IsEnabled = _offset > 0; Next.IsEnabled = _offset + page.Devices.Length < page.Total;
        Status.Text = Text(page.Total == 0 ? "account.empty" : "directory.count", page.Total);
    }
    private async Task Run(Func<System.Threading.CancellationToken, Task> action)
    {
        _request?.Cancel();
        // The five-minute timeout ends a stalled request with OperationCanceledException, which
        // shows directory.fetchFailed; the using disposes the source when Run returns.
        using var request = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)); _request = request;
        Rows.ItemsSource = null; Previous.IsEnabled = Next.IsEnabled = Connect.IsEnabled = false;
        Status.Text = Text("directory.loading");
        try { await action(request.Token); }
        catch (OperationCanceledException) { if (!_closed && _request == request) Status.Text = Text("directory.fetchFailed"); }
        catch (Exception ex)
        {
            ClientDiagnostics.Exception("account", "request_failed", ex);
            // Only the newest request writes status, so a request cancelled by a newer Run stays
            // silent; 401 maps to account.required and 403 to account.denied.
            if (!_closed && _request == request) Status.Text = Text(ex is CompanyDirectoryUnavailableException ? "account.serverUpdateRequired" :
                ex is System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized } ? "account.required" :
                ex is System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden } ? "account.denied" : "account.failed");
        }
        finally { if (_request == request) _request = null; }
    }
    private async void SignInClick(object sender, RoutedEventArgs e)
    {
        // The sign-in dialog and the company load share one token, so a newer request or closing
        // the window aborts both.
        _offset = 0; await Run(async ct => { await AccountLoginWindow.ShowLogin(_account, ct); await LoadCompanies(ct); });
    }
    private async void SignOutClick(object sender, RoutedEventArgs e)
    {
        _changing = true; Companies.ItemsSource = null; _changing = false; _offset = 0;
        await Run(async ct => await _account.Logout(ct));
        // Written after Run returns, so it replaces whatever status Run set for the logout.
        if (!_closed) Status.Text = Text("account.required");
    }
    private void PortalClick(object sender, RoutedEventArgs e)
    { try { _account.OpenPortal(); } catch (Exception ex) { ClientDiagnostics.Exception("account", "portal_failed", ex); Status.Text = Text("account.failed"); } }
    private async void RefreshClick(object sender, RoutedEventArgs e) { _offset = 0; await Reload(); }
    private async void CompanyChanged(object sender, SelectionChangedEventArgs e)
    { if (!_changing) { _offset = 0; await Reload(); } }
    /// <summary>
    /// Math.Max keeps the offset from going below 0 when already on the first page.
    /// </summary>
    private async void PreviousClick(object sender, RoutedEventArgs e) { _offset = Math.Max(0, _offset - 100); await Reload(); }
    private async void NextClick(object sender, RoutedEventArgs e) { _offset += 100; await Reload(); }
    private async void SearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == Key.Enter) { e.Handled = true; _offset = 0; await Reload(); } }
    private void RowChanged(object sender, SelectionChangedEventArgs e) => Connect.IsEnabled = Rows.SelectedItem is HostRow { Online: true };
    private void ConnectClick(object sender, RoutedEventArgs e) => Choose();
    private void RowDoubleClick(object sender, MouseButtonEventArgs e)
    { if (e.OriginalSource is DependencyObject source && FindRow(source)) Choose(); }
    /// <summary>
    /// Walks up the visual parents of the clicked element, so double-clicks on headers or empty
    /// grid space do not choose a row.
    /// </summary>
    private static bool FindRow(DependencyObject node)
    { for (; node != null; node = VisualTreeHelper.GetParent(node)) if (node is DataGridRow) return true; return false; }
    private void RowsKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == Key.Enter) { e.Handled = true; Choose(); } }
    private void Choose()
    {
        // Connect is enabled for any online row, but only online rows of kind "solvovex" are
        // accepted. For other rows this does nothing.
        if (Rows.SelectedItem is not HostRow { Online: true, Entry.DeviceKind: "solvovex" } row) return;
        SelectedLocator = row.Entry.HostLocator; DialogResult = true;
    }
}
