using System.Windows;
using System.Windows.Interop;
using Point = System.Windows.Point;

namespace SolvoVex.Desktop.Wpf;

/// <summary>
/// Keeps a window inside the work area of the monitor it opens on, and again after a DPI change:
/// first shrunk to the work area, then moved into it (the WPF twin of Form1's
/// FitMainWindowToWorkArea). The name only tells the diagnostics which window was moved.
/// </summary>
internal sealed class WindowPlacement
{
    private readonly Window _window;
    private readonly string _name;

    internal WindowPlacement(Window window, string? name = null)
    {
        _window = window;
        _name = name ?? window.GetType().Name;
        window.Loaded += (_, _) => Fit();
        window.DpiChanged += (_, _) => window.Dispatcher.BeginInvoke(Fit);
    }

    private void Fit()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle == 0 || _window.WindowState != WindowState.Normal ||
            PresentationSource.FromVisual(_window)?.CompositionTarget is not { } target) return;
        var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var topLeft = target.TransformFromDevice.Transform(new Point(area.Left, area.Top));
        var bottomRight = target.TransformFromDevice.Transform(new Point(area.Right, area.Bottom));
        double width = Math.Min(_window.ActualWidth, bottomRight.X - topLeft.X);
        double height = Math.Min(_window.ActualHeight, bottomRight.Y - topLeft.Y);
        // Max after Min: a window wider than the work area keeps its left edge on screen.
        double left = Math.Max(topLeft.X, Math.Min(_window.Left, bottomRight.X - width));
        double top = Math.Max(topLeft.Y, Math.Min(_window.Top, bottomRight.Y - height));
        if (width == _window.ActualWidth && height == _window.ActualHeight && left == _window.Left && top == _window.Top) return;
        _window.Width = width;
        _window.Height = height;
        _window.Left = left;
        _window.Top = top;
        ClientDiagnostics.Event("ui", "window_fitted", ("window", _name));
    }
}
