using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolvoVex.Desktop.Wpf;

/// <summary>One toolbar button of the viewer window: a Segoe MDL2 glyph, its tooltip and command.</summary>
internal sealed record ViewerAction(string Glyph, string Text, ICommand Command);

/// <summary>
/// The WPF viewer window: a toolbar of actions with a status line above the WinForms viewport.
/// The commands' enabled state and the status are re-read twice a second.
/// </summary>
internal sealed partial class ViewerWindow : Window
{
    private readonly Func<string> _status;
    private readonly Func<bool> _confirmClose;
    private readonly Action _closed;
    private readonly DispatcherTimer _refresh;
    private readonly List<(Button Button, ICommand Command)> _buttons = [];
    private bool _closingForDisconnect;
    private Rect _windowedBounds;
    private WindowState _windowedState;

    /// <param name="confirmClose">Asked before a close the user starts; false keeps the window.</param>
    /// <param name="closed">Runs once the window has closed, with the viewport detached.</param>
    /// <param name="imageSize">The remote image, to size the window for it; empty leaves the default.</param>
    public ViewerWindow(System.Windows.Forms.Control viewport, IReadOnlyList<ViewerAction> actions, Func<string> status,
        Func<bool> confirmClose, Action closed, System.Drawing.Size imageSize)
    {
        InitializeComponent();
        _status = status;
        _confirmClose = confirmClose;
        _closed = closed;
        Host.Child = viewport;
        foreach (var action in actions)
        {
            var button = new Button
            {
                Content = action.Glyph,
                ToolTip = action.Text,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Width = 40,
                Height = 36,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            AutomationProperties.SetName(button, action.Text);
            button.Click += (_, _) => action.Command.Execute(null);
            Toolbar.Children.Add(button);
            _buttons.Add((button, action.Command));
        }
        // Keys typed while the toolbar has focus belong to the toolbar, not the remote computer.
        Bar.GotKeyboardFocus += (_, _) => ToolbarFocused?.Invoke();
        _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) => Refresh(), Dispatcher);
        Refresh();
        if (!imageSize.IsEmpty) FitInitialImage(imageSize);
    }

    public bool Fullscreen { get; private set; }

    public event Action<bool>? FullscreenChanged;

    public event Action? ToolbarFocused;

    /// <summary>Sizes the window to show the image unscaled, within the work area, centred on it.</summary>
    public void FitInitialImage(System.Drawing.Size image)
    {
        if (Fullscreen || image.IsEmpty) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = SystemParameters.WorkArea;
        // The toolbar and the window frame come on top of the image.
        Width = Math.Min(area.Width, Math.Max(MinWidth, image.Width / dpi.DpiScaleX + 16));
        Height = Math.Min(area.Height, Math.Max(MinHeight, image.Height / dpi.DpiScaleY + 36 + 39));
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    /// <summary>Fullscreen hides the frame and covers the screen; the toolbar stays.</summary>
    public void ToggleFullscreen()
    {
        if (!Fullscreen)
        {
            _windowedState = WindowState;
            _windowedBounds = new Rect(Left, Top, Width, Height);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Normal first, so maximising again covers the whole screen without the frame.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
            (Left, Top, Width, Height) = (_windowedBounds.Left, _windowedBounds.Top, _windowedBounds.Width, _windowedBounds.Height);
            WindowState = _windowedState;
        }
        Fullscreen = !Fullscreen;
        FullscreenChanged?.Invoke(Fullscreen);
    }

    /// <summary>Closes without asking: the session has already ended.</summary>
    public void CloseForDisconnect()
    {
        _closingForDisconnect = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _refresh.Start();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel && !_closingForDisconnect && !_confirmClose()) e.Cancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _refresh.Stop();
        // The viewport belongs to the caller, which disposes it in its close handler.
        Host.Child = null;
        Host.Dispose();
        base.OnClosed(e);
        _closed();
    }

    private void Refresh()
    {
        Status.Text = _status();
        foreach (var (button, command) in _buttons) button.IsEnabled = command.CanExecute(null);
    }
}
