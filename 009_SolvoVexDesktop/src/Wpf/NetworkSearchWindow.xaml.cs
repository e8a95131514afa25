/*
 * Displays the result of a network search once it arrives: SetResult fills the host list and
 * summary, and SetFailure shows only the message. Both hide the progress indicator and do nothing
 * once the Closed event has set IsClosed, so a late search result cannot touch a closed window.
 */
using System.Windows;
using System.Windows.Controls;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;

namespace SolvoVex.Desktop.Wpf;

public sealed partial class NetworkSearchWindow : Window
{
    internal bool IsClosed { get; private set; }

    internal NetworkSearchWindow()
    {
        InitializeComponent();
        DialogWindows.Prepare(this);
        Closed += (_, _) => IsClosed = true;
    }

    internal void SetResult(SolvoVexNetworkSearchResult result)
    {
        if (IsClosed)
            return;
        Progress.Visibility = Visibility.Collapsed;
        Rows.ItemsSource = result.Hosts.Select(host => new HostRow(host)).ToArray();
        // Duration is converted to seconds, e.g. 2500 ms becomes 2.5, and the scanned networks
        // follow on a second line.
        Summary.Text = UiLanguage.Text("networkSearch.completed", result.Hosts.Count, result.AddressesChecked, result.DurationMilliseconds / 1000.0)
                       + "\n" + string.Join(", ", result.ScannedNetworks);
    }

    internal void SetFailure(string message)
    {
        if (IsClosed)
            return;
        Progress.Visibility = Visibility.Collapsed;
        Summary.Text = message;
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Copy.IsEnabled = Rows.SelectedItem is HostRow;

    private void CopyClick(object sender, RoutedEventArgs e)
    {
        // Copies the formatted locator, or the plain address when the host has no locator.
        if (Rows.SelectedItem is HostRow row)
            System.Windows.Clipboard.SetText(string.IsNullOrWhiteSpace(row.Source.Locator) ? row.Address : row.FormattedLocator);
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Row view of a discovered host; a missing computer name shows as "–".
    /// </summary>
    internal sealed record HostRow(SolvoVexDiscoveredHost Source)
    {
        public string ComputerName => Source.ComputerName ?? "–";
        public string Address => Source.Address;
        public string FormattedLocator => HostLocator.Format(Source.Locator);
        public string Version => Source.Version;
    }
}
