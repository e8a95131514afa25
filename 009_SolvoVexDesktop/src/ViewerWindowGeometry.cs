using System.Drawing;

namespace SolvoVex.Desktop;

/// <summary>Bounds of the windowed viewer on its screen's working area.</summary>
internal static class ViewerWindowGeometry
{
    /// <summary>Smallest windowed viewer client area at 96 DPI.</summary>
    private static readonly Size MinimumClient = new(640, 400);

    /// <summary>
    /// Large enough to show the remote image unscaled below the toolbar, within the working area,
    /// and centred on it.
    /// </summary>
    internal static Rectangle InitialBounds(Size image, Size frame, int toolbarHeight, Rectangle workingArea, int dpi)
    {
        var scale = Math.Max(96, dpi) / 96d;
        var width = Math.Max(image.Width, (int)(MinimumClient.Width * scale)) + frame.Width;
        var height = Math.Max(image.Height, (int)(MinimumClient.Height * scale)) + toolbarHeight + frame.Height;
        var size = new Size(Math.Min(width, workingArea.Width), Math.Min(height, workingArea.Height));
        return new Rectangle(workingArea.X + (workingArea.Width - size.Width) / 2,
            workingArea.Y + (workingArea.Height - size.Height) / 2, size.Width, size.Height);
    }

    /// <summary>No larger than the working area and moved inside it.</summary>
    internal static Rectangle ClampBounds(Rectangle bounds, Rectangle workingArea)
    {
        var width = Math.Min(bounds.Width, workingArea.Width);
        var height = Math.Min(bounds.Height, workingArea.Height);
        var x = Math.Clamp(bounds.X, workingArea.Left, workingArea.Right - width);
        var y = Math.Clamp(bounds.Y, workingArea.Top, workingArea.Bottom - height);
        return new Rectangle(x, y, width, height);
    }
}
