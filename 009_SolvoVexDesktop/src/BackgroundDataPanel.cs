/*
 * Stands in as a data-session panel with no UI. Event handlers are discarded, no file or dialog
 * owner is ever returned, and every state update is ignored.
 */
using SolvoVex.Client.Core;
using System.Windows.Forms;

namespace SolvoVex.Desktop;

/// <summary>Provides file/text data-peer state without exposing any display, pointer, or keyboard affordance.</summary>
internal sealed class BackgroundDataPanel : IDataSessionPanel
{
    /// <summary>
    /// The accessors store no handler, so these events never fire.
    /// </summary>
    public event Func<Task>? SendFileRequested { add { } remove { } }
    public event Func<Task>? SaveFileRequested { add { } remove { } }
    public event Func<Task>? SendClipboardRequested { add { } remove { } }
    public event Func<Task>? ApplyClipboardRequested { add { } remove { } }

    public object? SelectedFile => null;
    public IWin32Window? DialogOwner => null;

    public void SetCapabilities(SolvoVex.Contracts.RemoteCapability capabilities) { }
    public void SetStatus(string text) { }
    public void SetClipboardPreview(string text) { }
    public void AddFile(object file) { }
    public void ResetPanel() { }
}
