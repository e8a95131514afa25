/*
 * Shows a file manager panel in a resizable window. The panel is wrapped in a WpfState that serves
 * as the DataContext and is disposed when the window closes. Row, path and list handlers find the
 * pane through the sender's own DataContext and run that pane's commands. Cancel reaches the panel
 * only while the state reports it is busy.
 */
namespace SolvoVex.Desktop.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
public partial class FileManagerWindow : Window
{
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(FileManagerWindow), new(false));
    public bool IsCompact { get => (bool)GetValue(IsCompactProperty); private set => SetValue(IsCompactProperty, value); }
    readonly System.Action _cancel;
    internal FileManagerWindow(FileManagerPanel panel, System.Action cancel = null)
    {
        // The panel's copy is cancelled before the caller's callback runs. A null callback only
        // skips the second step.
        _cancel = () =>
        {
            panel.CancelCopy();
            cancel?.Invoke();
        };
        InitializeComponent(); DataContext = new FileManagerPanel.WpfState(panel); DialogWindows.Prepare(this);
        CancelTransfer.Visibility = Visibility.Visible;
        // For example, a width of 759.5 sets IsCompact to true, while 760 sets it to false.
        SizeChanged += (_, _) => IsCompact = ActualWidth < 760;
        // This disposes the WpfState created in the constructor, since DataContext is never
        // replaced here.
        Closed += (_, _) => ((IDisposable)DataContext).Dispose();
    }
    void CloseClick(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Clicks made while the state is not busy do nothing, so the panel and the callback are never
    /// cancelled when idle.
    /// </summary>
    void CancelClick(object sender, RoutedEventArgs e) { if (DataContext is FileManagerPanel.WpfState state && state.IsBusy) _cancel?.Invoke(); }
    void PathKeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter && (sender as FrameworkElement)?.DataContext is FileManagerPanel.WpfPane pane) { pane.Navigate.Execute(null); e.Handled = true; } }
    void RowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { if ((sender as FrameworkElement)?.DataContext is FileManagerPanel.WpfPane pane) pane.Open.Execute(null); }
    void ListKeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter && (sender as FrameworkElement)?.DataContext is FileManagerPanel.WpfPane pane) { pane.Open.Execute(null); e.Handled = true; } }
    void RowsSelected(object sender, SelectionChangedEventArgs e) { if (sender is DataGrid grid && grid.DataContext is FileManagerPanel.WpfPane pane) pane.SetSelection(grid.SelectedItems.OfType<FileManagerPanel.WpfFileRow>()); }
    /// <summary>
    /// The pane is marked active before Update, so the state is refreshed with the newly focused
    /// pane. PaneMouseDown routes clicks through this same path.
    /// </summary>
    void PaneFocused(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: FileManagerPanel.WpfPane pane }) { pane.MarkActive(); ((FileManagerPanel.WpfState)DataContext).Update(); } }
    void PaneMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => PaneFocused(sender, e);
}
