/*
 * Defines a panel for file and clipboard transfer. The panel raises async request events and
 * exposes its selected file and dialog owner, and the caller gives it capabilities, status, a
 * clipboard preview and file entries.
 */
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop
{
    internal interface IDataSessionPanel { event System.Func<System.Threading.Tasks.Task> SendFileRequested; event System.Func<System.Threading.Tasks.Task> SaveFileRequested; event System.Func<System.Threading.Tasks.Task> SendClipboardRequested; event System.Func<System.Threading.Tasks.Task> ApplyClipboardRequested; object SelectedFile { get; } System.Windows.Forms.IWin32Window DialogOwner { get; } void SetCapabilities(SolvoVex.Contracts.RemoteCapability capabilities); void SetStatus(string text); void SetClipboardPreview(string text); void AddFile(object file); void ResetPanel(); }
}
