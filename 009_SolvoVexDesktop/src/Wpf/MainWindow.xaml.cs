/*
 * Shows either the normal connection screen or, in quick-support mode, a QuickSupportView in place
 * of the whole content, and ties its lifetime to the runtime object passed in. Loaded starts the
 * runtime, and closing normally leaves a tray icon behind. ExitAsync stops the runtime, closes the
 * window and shuts the application down. The _exit and _closeToTray flags decide which of these
 * paths Closing takes. Closed detaches the model, the saved-connections grid and the window from
 * the runtime.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoVex.Branding;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;

namespace SolvoVex.Desktop.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Defaults to true and is recomputed on every resize: height 800 gives true, height 900 gives
    /// false.
    /// </summary>
    public static readonly DependencyProperty CompactLayoutProperty = DependencyProperty.Register(nameof(CompactLayout), typeof(bool), typeof(MainWindow), new PropertyMetadata(true));
    public bool CompactLayout { get => (bool)GetValue(CompactLayoutProperty); private set => SetValue(CompactLayoutProperty, value); }
    /// <summary>
    /// Set once by ExitAsync; after that Restore does nothing and OnClosing lets the close through.
    /// </summary>
    private readonly Form1 _runtime; private bool _exit;
    /// <summary>
    /// Set before the tray icon is shown, so it is shown once and CloseToTray skips it.
    /// </summary>
    private bool _closeToTray;
    internal MainWindow(Form1 runtime)
    {
        _runtime = runtime;
        InitializeComponent();
        // The model comes from the runtime and is disposed in Closed if it is disposable.
        DataContext = runtime.CreateWpfModel(this);
        if (QuickSupportRuntime.Enabled)
        {
            // Replacing Content hides the normal controls, which is why Loaded does not focus
            // TargetInput in this mode.
            Content = new QuickSupportView();
            Title = QuickSupportRuntime.Text("Link2View Schnellhilfe", "Link2View Quick Support");
            MinWidth = 340;
            MinHeight = 300;
            Width = 530;
            Height = 450;
        }
        // Appended after the quick-support title swap, so both titles carry the version.
        Title += " · " + ProductVersionDisplay.Text;
        Icon = Imaging.CreateBitmapSourceFromHIcon(ProductIcon.Shared.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        new WindowPlacement(this);
        SizeChanged += (_,_) => CompactLayout = ActualHeight < 850;
        // Async lambda: focus is set first, then the runtime start is awaited on the UI thread.
        Loaded += async (_,_) => { if (!QuickSupportRuntime.Enabled) TargetInput.Focus(); await runtime.StartWpfAsync(); };
        Closing += OnClosing;
        // Teardown order: dispose the model, unhook the grid's handlers, bindings and style,
        // remove it from its panel, then detach the window from the runtime.
        Closed += (_, _) =>
        {
            (DataContext as IDisposable)?.Dispose();
            DataContext = null;
            SavedGrid.ItemsSource = null;
            SavedGrid.MouseDoubleClick -= SavedDoubleClick;
            SavedGrid.KeyDown -= SavedKeyDown;
            SavedGrid.Columns.Clear();
            BindingOperations.ClearAllBindings(SavedGrid);
            SavedGrid.DataContext = null;
            SavedGrid.Style = null;
            if (SavedGrid.Parent is Panel panel) panel.Children.Remove(SavedGrid);
            ClosedAutomationRoot.Detach(SavedGrid);
            _runtime.DetachWpfWindow(this);
            Content = null;
        };
    }
    internal void CloseToTray()
    {
        // Setting the flag first makes OnClosing return before it shows the tray icon.
        _closeToTray = true;
        Close();
    }
    internal void Restore() { if (_exit) return; Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }
    internal async Task ExitAsync()
    {
        // Repeated calls return at once; _exit is set before the await, so the later Close passes
        // OnClosing unchanged.
        if (_exit) return;
        _exit = true;
        await _runtime.StopWpfAsync();
        Close();
        Application.Current.Shutdown();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exit || _runtime.WpfClosing) return;
        if (QuickSupportRuntime.Enabled)
        {
            // In quick-support mode a close request becomes a full exit; the cancelled close is
            // replaced by ExitAsync's own Close.
            e.Cancel = true;
            _ = ExitAsync();
            return;
        }
        // Owned windows are released so they are not closed along with this window.
        foreach (var owned in OwnedWindows.Cast<Window>().ToArray()) owned.Owner = null;
        if (_closeToTray) return;
        _closeToTray = true;
        _runtime.ShowWpfTrayIcon();
    }
    private void TargetKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is Form1.WpfMainModel model) { model.Connect.Execute(null); e.Handled = true; }
    }
    private void SecurityInfoClick(object sender, RoutedEventArgs e) => MessageBox.Show(this, SolvoVex.Localization.UiLanguage.Text("desktop.consentInfo"), (DataContext as Form1.WpfMainModel)?.SecurityTitle ?? "Link2View", MessageBoxButton.OK, MessageBoxImage.Information);
    private void SavedDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var original = e.OriginalSource as DependencyObject;
        while (original != null && original is not DataGridRow) original = original is System.Windows.Documents.Run run ? run.Parent : VisualTreeHelper.GetParent(original);
        // Double-clicks outside a row, such as on a header, end with original null and connect
        // nothing.
        if (original != null && DataContext is Form1.WpfMainModel model && model.SelectedConnection != null) model.Connect.Execute(null);
    }

    private void SavedKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not Form1.WpfMainModel model) return;
        // Enter connects to the selected entry and Delete removes it; either key is marked
        // handled.
        if (e.Key == Key.Enter) { model.Connect.Execute(null); e.Handled = true; }
        if (e.Key == Key.Delete) { model.Remove.Execute(null); e.Handled = true; }
    }
}
