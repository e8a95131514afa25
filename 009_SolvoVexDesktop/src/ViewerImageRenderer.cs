using System.Drawing;
using System.Drawing.Drawing2D;

namespace SolvoVex.Desktop;

/// <summary>
/// Draws the remote image into its rectangle: pixel for pixel when unscaled, smoothed when scaled.
/// </summary>
internal static class ViewerImageRenderer
{
    internal static void Draw(Graphics graphics, Image image, Rectangle target)
    {
        if (target.IsEmpty) return;
        var unscaled = target.Size == image.Size;
        graphics.CompositingMode = CompositingMode.SourceCopy;
        graphics.InterpolationMode = unscaled ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = unscaled ? PixelOffsetMode.None : PixelOffsetMode.Half;
        graphics.DrawImage(image, target);
    }
}
