using System.Windows.Forms;

namespace SolvoVex.Desktop.Wpf;

/// <summary>
/// The desktop's message box, with and without an owner window. An owned box stays in front of its
/// owner and is centred on it.
/// </summary>
internal static class DesktopMessageBox
{
    public static DialogResult Show(IWin32Window? owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        owner is null
            ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
            : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);

    public static DialogResult Show(string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        Show(null, text, caption, buttons, icon, defaultButton);
}
