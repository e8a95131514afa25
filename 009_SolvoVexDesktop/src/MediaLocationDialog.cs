using System.Drawing;
using System.Windows.Forms;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>The folder chosen for a screenshot or recording, and whether to keep it as the default.</summary>
internal sealed record MediaLocationChoice(string DirectoryPath, bool Remember);

/// <summary>Asks where screenshots or recordings go: a folder, browsable, and a remember box.</summary>
internal sealed class MediaLocationDialog : Form
{
    private readonly TextBox _path = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Remembering is offered as the default.
    /// </summary>
    private readonly CheckBox _remember = new() { AutoSize = true, Checked = true };

    public MediaLocationDialog(string title, string initialDirectory)
    {
        // Only German gets its own wording for the remember box; every other language sees
        // English.
        var german = UiLanguage.CurrentCode == "de";
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        // The 520 by 130 client size scales with the display DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 130);
        _path.Text = initialDirectory;
        _remember.Text = german ? "Als Standardordner merken" : "Remember as default folder";
        var browse = new Button { Text = UiLanguage.Text("common.browse"), AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var folder = new FolderBrowserDialog { InitialDirectory = _path.Text, UseDescriptionForTitle = true, Description = title };
            if (folder.ShowDialog(this) == DialogResult.OK) _path.Text = folder.SelectedPath;
        };
        // The button sets OK on the form before its Click handlers run, so the handler below can
        // reset it to None.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = UiLanguage.Text("common.cancel"), DialogResult = DialogResult.Cancel, AutoSize = true };
        // Only an absolute folder is accepted; anything else keeps the dialog open.
        ok.Click += (_, _) => { if (!Path.IsPathFullyQualified(DirectoryPath)) DialogResult = DialogResult.None; };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.Controls.Add(_path, 0, 0);
        layout.Controls.Add(browse, 1, 0);
        layout.Controls.Add(_remember, 0, 1);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        // In a right-to-left flow the first control added sits at the right, so OK ends up left of
        // Cancel.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 0, 2);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Trimmed, so surrounding spaces neither fail the fully-qualified check nor reach the caller.
    /// </summary>
    public string DirectoryPath => _path.Text.Trim();

    public bool Remember => _remember.Checked;
}
