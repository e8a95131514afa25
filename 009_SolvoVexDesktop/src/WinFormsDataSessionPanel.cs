/*
 * Adapts a WinForms SessionToolsPanel to IDataSessionPanel by forwarding every event subscription,
 * property and method directly to the wrapped panel.
 */
using System.Windows.Forms;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed class WinFormsDataSessionPanel(SessionToolsPanel panel) : IDataSessionPanel
{
    /// <summary>
    /// Add and remove pass straight through, so handlers live on the panel and are raised by it.
    /// This wrapper keeps no handler list of its own.
    /// </summary>
    public event Func<Task>? SendFileRequested { add => panel.SendFileRequested += value; remove => panel.SendFileRequested -= value; }
    public event Func<Task>? SaveFileRequested { add => panel.SaveFileRequested += value; remove => panel.SaveFileRequested -= value; }
    public event Func<Task>? SendClipboardRequested { add => panel.SendClipboardRequested += value; remove => panel.SendClipboardRequested -= value; }
    public event Func<Task>? ApplyClipboardRequested { add => panel.ApplyClipboardRequested += value; remove => panel.ApplyClipboardRequested -= value; }
    public object? SelectedFile => panel.SelectedFile;
    /// <summary>
    /// FindForm returns null while the panel is not placed on a form, so DialogOwner is null until
    /// then.
    /// </summary>
    public IWin32Window? DialogOwner => panel.FindForm();

    public void SetCapabilities(RemoteCapability capabilities) => panel.SetCapabilities(capabilities);
    public void SetStatus(string text) => panel.SetStatus(text);
    public void SetClipboardPreview(string text) => panel.SetClipboardPreview(text);
    public void AddFile(object file) => panel.AddFile(file);
    public void ResetPanel() => panel.ResetPanel();
}
