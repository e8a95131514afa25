using System.Drawing;
using SolvoVex.Contracts;
namespace SolvoVex.Client.Core;
/// <summary>
/// Fit is zero and therefore the default scale mode.
/// </summary>
public enum ViewerScaleMode { Fit, Center }

/// <summary>
/// Where the remote image lies in the viewer control for a scale mode: Fit scales it to the control
/// keeping its aspect ratio, Center shows it unscaled in the middle. Remote coordinates are
/// normalised to 0..65535 across the image.
/// </summary>
public static class ViewerScaleGeometry
{
    public static Rectangle ImageRectangle(Size target, Size source, ViewerScaleMode mode)
    {
        if (source.Width <= 0 || source.Height <= 0 || target.Width <= 0 || target.Height <= 0)
            return Rectangle.Empty;
        if (mode == ViewerScaleMode.Center)
            return new Rectangle((target.Width - source.Width) / 2, (target.Height - source.Height) / 2,
                source.Width, source.Height);
        var scale = Math.Min(target.Width / (double)source.Width, target.Height / (double)source.Height);
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        return new Rectangle((target.Width - width) / 2, (target.Height - height) / 2, width, height);
    }

    /// <summary>A control point to normalised image coordinates; false outside the image.</summary>
    public static bool TryNormalize(Size target, Size source, Point point, ViewerScaleMode mode, out int x, out int y)
    {
        x = y = 0;
        var image = ImageRectangle(target, source, mode);
        if (image.IsEmpty || !image.Contains(point)) return false;
        x = (int)((long)(point.X - image.X) * 65535 / Math.Max(1, image.Width - 1));
        y = (int)((long)(point.Y - image.Y) * 65535 / Math.Max(1, image.Height - 1));
        return true;
    }
}
