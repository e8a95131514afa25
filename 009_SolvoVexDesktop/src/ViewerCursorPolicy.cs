using System.Drawing;

namespace SolvoVex.Desktop;

/// <summary>
/// Whether the viewer composites the remote pointer. While the operator controls the pointer and
/// the local mouse is over the image, the local cursor is the pointer, so the remote one is not
/// drawn a second time.
/// </summary>
internal static class ViewerCursorPolicy
{
    internal static bool DrawRemote(bool remoteVisible, bool canControlPointer, Rectangle image, Point localPointer)
        => remoteVisible && !(canControlPointer && image.Contains(localPointer));
}
