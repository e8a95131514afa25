/*
 * Parents dialogs to the WPF window the user is working in. Enabled holds when the runtime is
 * attached or the main window is a MainWindow. Active takes the last active window in
 * Application.Windows, falling back to the main window. Prepare gives a new window that owner and
 * its Topmost setting, and NativeOwner hands the same window's handle to Forms dialogs.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using static SolvoVex.Localization.UiLanguage;
using Application = System.Windows.Application;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace SolvoVex.Desktop.Wpf;

internal static class DialogWindows
{
    internal static bool Enabled => DesktopApplication.RuntimeAttached || Application.Current?.MainWindow is MainWindow;
    internal static Window Active => Application.Current?.Windows.Cast<Window>()
        .LastOrDefault(window => window.IsActive)
        ?? Application.Current?.MainWindow;

    private sealed record NativeWindowOwner(IntPtr Handle) : IWin32Window;

    /// <summary>
    /// Uses the active window's handle only when it is loaded, because an unloaded window may not
    /// have one yet; otherwise the fallback is returned.
    /// </summary>
    internal static IWin32Window NativeOwner(IWin32Window fallback) => Enabled && Active is { IsLoaded: true } active
        ? new NativeWindowOwner(new WindowInteropHelper(active).Handle)
        : fallback;

    internal static WindowPlacement Prepare(Window window)
    {
        window.Closed += (_, _) =>
        {
            // Clears MainWindow when this window closes, so Active and Enabled never see a closed
            // window as the main one.
            if (Application.Current?.MainWindow == window) Application.Current.MainWindow = null;
        };
        // A window is never made its own owner, and only a loaded owner is used.
        if (Active is { } owner && !ReferenceEquals(owner, window) && owner.IsLoaded)
        {
            window.Owner = owner;
            window.Topmost = owner.Topmost;
        }
        return new(window, null);
    }

    /// <summary>
    /// Shows an InputDialog with the given title, text and accept label, which ct can cancel, and
    /// returns what ShowCancelable returns.
    /// </summary>
    internal static bool Confirm(string title, string explanation, string accept, System.Threading.CancellationToken ct = default) => new InputDialog(
        title,
        explanation,
        accept,
        [],
        delegate { },
        false).ShowCancelable(ct);
}
