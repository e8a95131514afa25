/*
 * Builds a modal form from a list of InputField descriptions. Each field works out its label,
 * text, password and checkbox visibility from its secret and check flags and the Reveal toggle.
 * InputDialog runs the caller's validateAndAccept on Accept. A listed I/O or argument exception
 * shows its message and leaves the dialog open. ShowCancelable ties the dialog's lifetime to a
 * CancellationToken.
 */
namespace SolvoVex.Desktop.Wpf;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using SolvoVex.Localization;

internal sealed class InputField : INotifyPropertyChanged
{
    readonly bool _secret;
    readonly bool _check;
    string _value;
    bool _reveal;
    public InputField(string label, string value = "", bool secret = false, bool check = false, int maximumLength = 1024)
    { Label = label; _value = value; _secret = secret; _check = check; MaximumLength = maximumLength; }
    public string Label { get; }
    /// <summary>
    /// The event fires only on a real change, so setting the same text again raises nothing.
    /// </summary>
    public string Value { get => _value; set { if (_value != value) { _value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); } } }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, so all the derived
    /// visibilities are read again.
    /// </summary>
    public bool Reveal { get => _reveal; set { _reveal = value; PropertyChanged?.Invoke(this, new(string.Empty)); } }
    public Visibility RevealVisibility => _secret ? Visibility.Visible : Visibility.Collapsed;
    public bool Checked { get; set; }
    public int MaximumLength { get; }
    public Visibility LabelVisibility => _check ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A secret field that is not revealed hides its text box and shows SecretVisibility instead.
    /// Setting Reveal to true swaps the two. Checkbox fields never show text.
    /// </summary>
    public Visibility TextVisibility => (_secret && !Reveal) || _check ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SecretVisibility => _secret && !Reveal ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CheckVisibility => _check ? Visibility.Visible : Visibility.Collapsed;
}

public partial class InputDialog : Window
{
    readonly System.Action _accept;
    readonly System.Action _browse;
    readonly System.Action _secondary;
    internal InputDialog(string title, string explanation, string accept, InputField[] fields, System.Action validateAndAccept, bool defaultAccept = true, System.Action browse = null, string secondaryLabel = null, System.Action secondary = null)
    {
        // The height is 340 plus 68 per field, capped at 600. For example, three fields give 544,
        // and four give 612, which is capped to 600.
        InitializeComponent(); Height = System.Math.Min(600, 340 + fields.Length * 68); Title = title; Heading.Text = title; Explanation.Text = explanation; Accept.Content = accept;
        Cancel.Content = UiLanguage.Text("common.cancel"); Fields.ItemsSource = fields; _accept = validateAndAccept; _browse = browse;
        Browse.Visibility = browse is null ? Visibility.Collapsed : Visibility.Visible; Browse.Content = UiLanguage.Text("common.browse");
        _secondary = secondary; Secondary.Content = secondaryLabel; Secondary.Visibility = secondary is null ? Visibility.Collapsed : Visibility.Visible;
        DialogWindows.Prepare(this);
        // When defaultAccept is false, Enter triggers Cancel and Cancel gets focus on load.
        // Otherwise focus moves to the first focusable element.
        Accept.IsDefault = defaultAccept; Cancel.IsDefault = !defaultAccept; Loaded += (_, _) => { if (!defaultAccept) Cancel.Focus(); else MoveFocus(new(System.Windows.Input.FocusNavigationDirection.First)); };
    }
    /// <summary>
    /// DialogResult is set only after _accept returns, so a caught exception keeps the dialog open
    /// with its message shown. Exception types not listed propagate.
    /// </summary>
    void AcceptClick(object sender, RoutedEventArgs e) { try { _accept(); DialogResult = true; } catch (Exception exception) when (exception is System.IO.InvalidDataException or System.IO.IOException or System.ArgumentException or System.UnauthorizedAccessException) { ErrorText.Text = exception.Message; } }
    void BrowseClick(object sender, RoutedEventArgs e) => _browse?.Invoke();
    /// <summary>
    /// A PasswordBox does not bind its text, so the secret is copied to its field as it is typed.
    /// </summary>
    void PasswordChanged(object sender, RoutedEventArgs e) { if (sender is System.Windows.Controls.PasswordBox { Tag: InputField field } box) field.Value = box.Password; }
    /// <summary>
    /// The secondary action closes the dialog as accepted, and its exceptions are not caught.
    /// </summary>
    void SecondaryClick(object sender, RoutedEventArgs e) { _secondary?.Invoke(); DialogResult = true; }
    internal bool ShowCancelable(CancellationToken cancellation = default)
    {
        var accepted = false;
        // A token that is already cancelled returns false without showing anything.
        if (cancellation.IsCancellationRequested) return false;
        // The cancel callback can run on any thread, so the close is posted to the Dispatcher.
        // IsVisible skips a dialog that has already closed. The registration is disposed when the
        // method returns.
        using var registration = cancellation.Register(() => Dispatcher.BeginInvoke(new System.Action(() => { if (IsVisible) Close(); })));
        // Cancellation during display yields false even if the user pressed Accept.
        if (ShowDialog() == true && !cancellation.IsCancellationRequested) accepted = true;
        return accepted;
    }
}
