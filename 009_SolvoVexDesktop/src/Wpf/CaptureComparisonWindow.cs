/*
 * Builds a two-column window that captures the primary screen once through the DXGI source and
 * once through the GDI source. Each column shows a caption with the source name, frame size and
 * capture time above the image. If a source fails, its column shows the innermost exception
 * message instead and the failure is logged. The pixel conversion locks the GDI+ bitmap as 32-bit
 * ARGB and builds a frozen WPF BitmapSource from the locked buffer.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoVex.Client.Core;
using Image = System.Windows.Controls.Image;
using Screen = System.Windows.Forms.Screen;

namespace SolvoVex.Desktop.Wpf;

/// <summary>
/// The extended window's "Compare capture": one frame of the primary monitor through desktop
/// duplication and one through GDI, side by side with each source's size and time, so a capture
/// fault can be told from a transport one. A source that fails shows its error instead.
/// </summary>
internal sealed class CaptureComparisonWindow : Window
{
    internal CaptureComparisonWindow()
    {
        Title = "Link2View – Capture";
        Width = 1100;
        Height = 480;
        // The instance is not kept, because its constructor hooks the window's Loaded and
        // DpiChanged events and those handlers hold it.
        new WindowPlacement(this);
        var screen = Screen.PrimaryScreen!;
        var columns = new UniformGrid { Columns = 2 };
        // Passing factories instead of sources means a constructor that throws is caught inside
        // Capture and only affects that column.
        columns.Children.Add(Capture(() => new DxgiScreenCaptureSource(screen)));
        columns.Children.Add(Capture(() => new GdiScreenCaptureSource(screen)));
        Content = columns;
    }

    private static UIElement Capture(Func<IScreenCaptureSource> create)
    {
        var panel = new DockPanel { Margin = new Thickness(8) };
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(caption, Dock.Top);
        panel.Children.Add(caption);
        try
        {
            using var source = create();
            // The stopwatch starts after the source is created, so the time shown covers only the
            // Capture call.
            var watch = Stopwatch.StartNew();
            using var frame = source.Capture();
            caption.Text = $"{source.Name} · {frame.Bitmap.Width}×{frame.Bitmap.Height} · {watch.Elapsed.TotalMilliseconds:F1} ms";
            // The image is built while the frame is still alive, because both the frame and the
            // source are disposed when the try block ends.
            panel.Children.Add(new Image { Source = ToBitmapSource(frame.Bitmap), Stretch = Stretch.Uniform });
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost message, which is what the caption shows.
            caption.Text = exception.GetBaseException().Message;
            ClientDiagnostics.Exception("capture", "comparison_failed", exception);
        }
        return panel;
    }

    private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        // Asking for Format32bppArgb gives the byte order that WPF's Bgra32 reads, whatever format
        // the bitmap is stored in.
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(data.Width, data.Height, 96, 96, PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * data.Height, data.Stride);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            source.Freeze();
            return source;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
