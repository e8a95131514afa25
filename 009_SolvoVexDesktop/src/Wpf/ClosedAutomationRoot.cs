using System.Windows;
using System.Windows.Automation.Peers;

namespace SolvoVex.Desktop.Wpf;

/// <summary>
/// Lets go of what UI Automation still holds for an element of a closed window: its peer is told
/// to rebuild its children, which, with the element's items and columns already cleared, drops the
/// item peers and through them the rows' data.
/// </summary>
internal static class ClosedAutomationRoot
{
    internal static void Detach(UIElement element)
    {
        if (UIElementAutomationPeer.FromElement(element) is { } peer) peer.ResetChildrenCache();
    }
}
