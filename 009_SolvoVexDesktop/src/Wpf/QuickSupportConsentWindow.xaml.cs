/*
 * Asks the local user to approve an incoming support connection, listing the rights that the
 * requested capability flags grant. Accepted becomes true only through Allow. Deny, the title-bar
 * close button or any other close leaves it false, so callers can read it after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;

namespace SolvoVex.Desktop.Wpf;

public partial class QuickSupportConsentWindow : Window
{
    internal bool Accepted { get; private set; }
    internal QuickSupportConsentWindow(RemoteCapability capabilities)
    {
        InitializeComponent();
        new WindowPlacement(this);
        Title = "Link2View";
        Prompt.Text = QuickSupportRuntime.Text("Diese Wartungsverbindung zulassen?", "Allow this support connection?");
        // Viewing the screen is always listed; each further right is added only when its flag is
        // set, so Control plus Clipboard gives three lines.
        var rights = new List<string> { QuickSupportRuntime.Text("• Bildschirm ansehen", "• View screen") };
        if (capabilities.HasFlag(RemoteCapability.Control)) rights.Add(QuickSupportRuntime.Text("• Maus und Tastatur bedienen", "• Control mouse and keyboard"));
        if (capabilities.HasFlag(RemoteCapability.Clipboard)) rights.Add(QuickSupportRuntime.Text("• Textzwischenablage übertragen", "• Transfer clipboard text"));
        if (capabilities.HasFlag(RemoteCapability.FileTransfer)) rights.Add(QuickSupportRuntime.Text("• Dateien lesen und ändern", "• Read and change files"));
        Rights.Text = string.Join("\n", rights);
        Notice.Text = QuickSupportRuntime.Text("Erlauben Sie dies nur Ihrer Vertrauensperson. Sie können die Freigabe jederzeit beenden.", "Only allow someone you trust. You can stop sharing at any time.");
        Reject.Content = QuickSupportRuntime.Text("Ablehnen", "Deny");
        Accept.Content = QuickSupportRuntime.Text("Zulassen", "Allow");
        // Focus starts on Deny, so pressing the focused button refuses rather than grants access.
        Loaded += (_, _) => Reject.Focus();
    }
    private void AcceptClick(object sender, RoutedEventArgs e) { Accepted = true; Close(); }
    private void RejectClick(object sender, RoutedEventArgs e) => Close();
}
