using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>
/// The WinForms twin of Wpf/NetworkSearchWindow: a running search shows a marquee, then the hosts
/// found with a summary, or the failure. Copy puts the selected host's locator, or its address when
/// it has none, on the clipboard.
/// </summary>
internal sealed class SolvoVexNetworkSearchWindow : Form
{
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 6) };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Height = 6 };
    private readonly ListView _rows = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Button _copy = new() { Text = "Copy", AutoSize = true, Enabled = false };

    public SolvoVexNetworkSearchWindow()
    {
        Text = "Link2View";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 420);
        Padding = new Padding(12);
        foreach (var header in (string[])["Computer", "Address", "Locator", "Version"])
            _rows.Columns.Add(header, 170);
        _rows.SelectedIndexChanged += (_, _) => _copy.Enabled = _rows.SelectedItems.Count == 1;
        _copy.Click += (_, _) =>
        {
            if (_rows.SelectedItems.Count == 1 && _rows.SelectedItems[0].Tag is SolvoVexDiscoveredHost host)
                Clipboard.SetText(string.IsNullOrWhiteSpace(host.Locator) ? host.Address : HostLocator.Format(host.Locator));
        };
        Button close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        close.Click += (_, _) => Close();
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.Add(close);
        buttons.Controls.Add(_copy);
        Controls.Add(_rows);
        Controls.Add(buttons);
        Controls.Add(_progress);
        Controls.Add(_summary);
        CancelButton = close;
    }

    internal void SetResult(SolvoVexNetworkSearchResult result)
    {
        _progress.Visible = false;
        _rows.Items.Clear();
        foreach (var host in result.Hosts)
            _rows.Items.Add(new ListViewItem([host.ComputerName ?? "–", host.Address, string.IsNullOrWhiteSpace(host.Locator) ? "" : HostLocator.Format(host.Locator), host.Version]) { Tag = host });
        // Duration is shown in seconds, e.g. 2500 ms gives 2.5.
        _summary.Text = UiLanguage.Text("networkSearch.completed", result.Hosts.Count, result.AddressesChecked, result.DurationMilliseconds / 1000.0)
                        + "\n" + string.Join(", ", result.ScannedNetworks);
    }

    internal void SetFailure(string message)
    {
        _progress.Visible = false;
        _summary.Text = message;
    }
}
