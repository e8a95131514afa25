/*
 * Wraps a Windows Forms control as a bindable object for WPF. Every property reads through to the
 * control on each access, and kind-specific ones return fixed defaults for other control types.
 * Changes to text, enabled state, check state or combo selection raise PropertyChanged with an
 * empty name, which tells bindings that all properties changed. Dispose removes the same handlers
 * the constructor added.
 */
using System.ComponentModel;
using System.Windows.Forms;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop.Wpf;

internal sealed class ControlValue : INotifyPropertyChanged, IDisposable
{
    private readonly Control _source;
    public event PropertyChangedEventHandler PropertyChanged;

    internal ControlValue(Control source)
    {
        _source = source;
        source.TextChanged += RefreshEvent;
        source.EnabledChanged += RefreshEvent;
        if (source is CheckBox checkBox) checkBox.CheckedChanged += RefreshEvent;
        if (source is ComboBox comboBox) comboBox.SelectedIndexChanged += RefreshEvent;
    }
    /// <summary>
    /// Writes only when the value differs, so an unchanged binding update does not raise
    /// TextChanged and start another refresh.
    /// </summary>
    public string Text { get => _source.Text; set { if (_source.Text != value) _source.Text = value; } }
    public bool Enabled => _source.Enabled;
    public bool ReadOnly => _source is TextBox text && text.ReadOnly;
    /// <summary>
    /// Controls that are not a TextBox report 1024.
    /// </summary>
    public int MaximumLength => _source is TextBox text ? text.MaxLength : 1024;
    public bool Checked { get => _source is CheckBox control && control.Checked; set { if (_source is CheckBox control) control.Checked = value; } }
    /// <summary>
    /// Organization items show their Name, and null items become empty strings.
    /// </summary>
    public string[] Choices => _source is ComboBox combo ? combo.Items.Cast<object>()
        .Select(item => item is OrganizationInfo organization ? organization.Name : item?.ToString() ?? "").ToArray() : [];
    public int Index
    {
        get => _source is ComboBox combo ? combo.SelectedIndex : -1;
        // Values outside 0..Count-1 are ignored, so setting -1 does not clear the selection.
        set { if (_source is ComboBox combo && value >= 0 && value < combo.Items.Count) combo.SelectedIndex = value; }
    }
    private void RefreshEvent(object sender, EventArgs args) => Refresh();
    internal void Refresh() => PropertyChanged?.Invoke(this, new(string.Empty));
    public void Dispose()
    {
        _source.TextChanged -= RefreshEvent;
        _source.EnabledChanged -= RefreshEvent;
        if (_source is CheckBox checkBox) checkBox.CheckedChanged -= RefreshEvent;
        if (_source is ComboBox comboBox) comboBox.SelectedIndexChanged -= RefreshEvent;
    }
}
