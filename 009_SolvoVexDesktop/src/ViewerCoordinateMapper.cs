using System.Drawing;
using System.Windows.Forms;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// The viewer controls' size modes on the client core's scale geometry: Zoom is Fit, CenterImage
/// is Center.
/// </summary>
internal static class ViewerCoordinateMapper
{
    internal static Rectangle ImageRectangle(Size target, Size source, PictureBoxSizeMode mode)
        => ViewerScaleGeometry.ImageRectangle(target, source, ScaleMode(mode));

    internal static bool TryNormalize(Size target, Size source, Point point, PictureBoxSizeMode mode, out int x, out int y)
        => ViewerScaleGeometry.TryNormalize(target, source, point, ScaleMode(mode), out x, out y);

    private static ViewerScaleMode ScaleMode(PictureBoxSizeMode mode)
        => mode == PictureBoxSizeMode.Zoom ? ViewerScaleMode.Fit : ViewerScaleMode.Center;
}
