/*
 * Lets a PasswordBox's Password take part in two-way binding through the attached Text property. A
 * binding change writes into the box, and each PasswordChanged writes back into Text. The handler
 * is only hooked after the first change of the property.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvoVex.Desktop.Wpf;

public static class PasswordValue
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(PasswordValue), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));
    public static string GetText(DependencyObject source) => (string?)source.GetValue(TextProperty) ?? "";
    public static void SetText(DependencyObject source, string value) => source.SetValue(TextProperty, value);
    private static void Changed(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        if (source is not PasswordBox box) return;
        // Unhooking while writing stops the write from echoing back, and hooking again afterwards
        // keeps exactly one subscription.
        box.PasswordChanged -= PasswordChanged;
        var value = (string?)e.NewValue ?? "";
        if (box.Password != value) box.Password = value;
        box.PasswordChanged += PasswordChanged;
    }
    private static void PasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        // SetCurrentValue updates the value without replacing the binding on Text.
        box.SetCurrentValue(TextProperty, box.Password);
    }
}
