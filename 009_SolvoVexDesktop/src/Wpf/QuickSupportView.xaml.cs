/*
 * Fills every label and button caption of the quick-support panel in its constructor. Each caption
 * is a QuickSupportRuntime.Text call with a German and an English string. The buttons' actions and
 * the displayed values are not set here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SolvoVex.Desktop.Wpf;

namespace SolvoVex.Desktop.Wpf;

public partial class QuickSupportView : System.Windows.Controls.UserControl
{
    public QuickSupportView()
    {
        InitializeComponent();
        // The same string pair serves as MainWindow's title in quick-support mode.
        Heading.Text = QuickSupportRuntime.Text("Link2View Schnellhilfe", "Link2View Quick Support");
        Help.Text = QuickSupportRuntime.Text("Geben Sie ID und Kennwort an Ihre Vertrauensperson weiter. Jede Verbindung erfordert zusätzlich Ihre Zustimmung.", "Share the ID and password with someone you trust. Each connection also requires your approval.");
        PasswordLabel.Text = QuickSupportRuntime.Text("Kennwort · neu bei jedem Freigabestart", "Password · new each time sharing starts");
        Copy.Content = QuickSupportRuntime.Text("ID kopieren", "Copy ID");
        Start.Content = QuickSupportRuntime.Text("Freigabe starten", "Start sharing");
        Stop.Content = QuickSupportRuntime.Text("Freigabe beenden", "Stop sharing");
        // Control and Data are the buttons that withdraw input control and file or clipboard
        // rights.
        Control.Content = QuickSupportRuntime.Text("Steuerung widerrufen", "Revoke control");
        Data.Content = QuickSupportRuntime.Text("Dateien/Text widerrufen", "Revoke files/text");
        Notice.Text = QuickSupportRuntime.Text("Schließen beendet die Schnellhilfe vollständig. Kein Autostart, kein fester Zugang. Windows-Sicherheitsdialoge bestätigen Sie vor Ort.", "Closing this window ends Quick Support. No autostart or permanent access. Confirm Windows security prompts locally.");
    }
}
