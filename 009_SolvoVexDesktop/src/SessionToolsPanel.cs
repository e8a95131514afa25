/*
 * Provides a bordered WinForms side panel for an authenticated session, with a read-only clipboard
 * preview, a list of received files and four action buttons, all laid out in one nine-row table.
 * The host subscribes to the four Func<Task> events, which are raised from button clicks, and
 * pushes state in through the public setters. Each setter routes its change through RunUi, so it
 * may be called from any thread and does nothing once the panel is disposed. The buttons stay
 * hidden until SetCapabilities supplies matching flags, and ResetPanel hides them again.
 */
using System.Drawing;
using System.Windows.Forms;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>
/// Bounded text-clipboard and operator-file workflow inside an authenticated session.
/// </summary>
internal sealed class SessionToolsPanel : Panel
{
    /// <summary>
    /// Shared palette for the action buttons, section labels and list text; every control reads
    /// these static colours.
    /// </summary>
    private static readonly Color Primary = Color.FromArgb(18, 96, 220);
    private static readonly Color Secondary = Color.FromArgb(48, 62, 84);
    private static readonly Color TextPrimary = Color.FromArgb(25, 35, 52);
    private static readonly Color TextSecondary = Color.FromArgb(74, 86, 105);
    private static readonly Color SoftBlue = Color.FromArgb(232, 240, 253);

    private readonly Button _sendFile;
    private readonly Button _saveFile;
    private readonly Button _sendClipboard;
    private readonly Button _applyClipboard;
    private readonly TextBox _clipboardPreview;
    private readonly Label _status;
    private readonly ListBox _files;
    /// <summary>
    /// Because the events are Func&lt;Task&gt;, a click awaits the subscriber's task, and with
    /// several subscribers only the last delegate's task is the one awaited.
    /// </summary>
    public event Func<Task>? SendFileRequested;
    public event Func<Task>? SaveFileRequested;
    public event Func<Task>? SendClipboardRequested;
    public event Func<Task>? ApplyClipboardRequested;
    /// <summary>
    /// Returns whatever object was passed to AddFile, or null when nothing is selected or the list
    /// has been cleared.
    /// </summary>
    public object? SelectedFile => _files.SelectedItem;

    public SessionToolsPanel()
    {
        _sendFile = ActionButton("Datei senden", Primary);
        _saveFile = ActionButton("Auswahl speichern", Secondary);
        _sendClipboard = ActionButton("Clipboard senden", Primary);
        _applyClipboard = ActionButton("Clipboard übernehmen", Secondary);
        _clipboardPreview = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            Text = UiLanguage.Text("sessionTools.noClipboard", Array.Empty<object>()),
            ForeColor = TextSecondary,
            BackColor = Color.FromArgb(247, 249, 252),
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = ScrollBars.Vertical,
            TabStop = false
        };
        _status = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = UiLanguage.Text("sessionTools.waiting", Array.Empty<object>()),
            ForeColor = Color.FromArgb(25, 73, 145),
            BackColor = SoftBlue,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 8, 0)
        };
        _files = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            BackColor = Color.White,
            ForeColor = TextPrimary
        };
        BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Padding = new Padding(16);
        MinimumSize = new Size(330, 400);
        BuildLayout();
        // All four buttons start hidden, so no action is offered before a session reports its
        // capabilities.
        SetActionVisibility(RemoteCapability.None);
        _sendFile.Click += async (_, _) => await InvokeAsync(SendFileRequested);
        _saveFile.Click += async (_, _) => await InvokeAsync(SaveFileRequested);
        _sendClipboard.Click += async (_, _) => await InvokeAsync(SendClipboardRequested);
        _applyClipboard.Click += async (_, _) => await InvokeAsync(ApplyClipboardRequested);
        // Reading Handle forces the window handle to exist now, which RunUi needs: without a
        // handle InvokeRequired reports false on any thread and BeginInvoke cannot post.
        _ = Handle;
        // Ignore is called on the status label before Apply on the whole panel, and ApplyLanguage
        // repeats this same order.
        UiLanguage.Ignore(_status);
        UiLanguage.Apply(this);
    }

    private void BuildLayout()
    {
        // Rows from top to bottom hold the title, status, clipboard heading, the 60-pixel preview,
        // clipboard buttons, files heading, the file list (which takes all remaining height), file
        // buttons and a 4-pixel spacer that holds no control.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = Color.White };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
        table.Controls.Add(new Label
        {
            Text = "Sitzungswerkzeuge",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 14F),
            ForeColor = TextPrimary,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        table.Controls.Add(_status, 0, 1);
        table.Controls.Add(SectionLabel("ZWISCHENABLAGE"), 0, 2);
        table.Controls.Add(_clipboardPreview, 0, 3);
        table.Controls.Add(ButtonRow(_sendClipboard, _applyClipboard), 0, 4);
        table.Controls.Add(SectionLabel("EMPFANGENE DATEIEN"), 0, 5);
        table.Controls.Add(_files, 0, 6);
        table.Controls.Add(ButtonRow(_sendFile, _saveFile), 0, 7);
        Controls.Add(table);
    }

    /// <summary>
    /// Updates controls after the sole client session has been authenticated.
    /// </summary>
    public void SetCapabilities(RemoteCapability capabilities) => RunUi(() =>
    {
        // Visibility is set before the status changes, so the buttons and the ready text appear in
        // the same UI pass.
        SetActionVisibility(capabilities);
        _status.Text = UiLanguage.Text("sessionTools.dataReady", Array.Empty<object>());
    });

    /// <summary>
    /// Displays a concise stage name, transfer count or failure reason.
    /// </summary>
    public void SetStatus(string text) => RunUi(() => _status.Text = text);

    /// <summary>
    /// Displays a bounded textual clipboard preview.
    /// </summary>
    public void SetClipboardPreview(string text) => RunUi(() =>
    {
        // Caps the preview at 4000 characters: a 5000-character text shows its first 4000 plus an
        // ellipsis, 4001 in total, and a text of exactly 4000 is shown unchanged.
        _clipboardPreview.Text = text.Length > 4000 ? text[..4000] + "…" : text;
        // Places the caret at the start with nothing selected, so the box shows the beginning of
        // the new text.
        _clipboardPreview.SelectionStart = 0;
        _clipboardPreview.SelectionLength = 0;
    });

    /// <summary>
    /// Adds one ready operator-owned file and selects it for saving.
    /// </summary>
    public void AddFile(object file) => RunUi(() =>
    {
        // The list accepts duplicates, and because setting SelectedItem looks up the first
        // matching entry, re-adding the same object selects its earlier entry.
        _files.Items.Add(file);
        _files.SelectedItem = file;
    });

    /// <summary>
    /// Clears user-interface data without closing the rendering surface.
    /// </summary>
    public void ResetPanel() => RunUi(() =>
    {
        // Hiding the actions and clearing the list returns the panel to its constructed state, and
        // SelectedFile becomes null.
        SetActionVisibility(RemoteCapability.None);
        _files.Items.Clear();
        _clipboardPreview.Text = UiLanguage.Text("sessionTools.noClipboard", Array.Empty<object>());
        _status.Text = UiLanguage.Text("sessionTools.waiting", Array.Empty<object>());
    });

    /// <summary>
    /// Reapplies translated labels after an explicit language change.
    /// </summary>
    public void ApplyLanguage() => RunUi(() =>
    {
        UiLanguage.Ignore(_status);
        UiLanguage.Apply(this);
    });

    private void SetActionVisibility(RemoteCapability capabilities)
    {
        // Each flag is tested on its own: None hides all four buttons, and a value carrying both
        // FileTransfer and Clipboard shows all four.
        _sendFile.Visible = _saveFile.Visible = capabilities.HasFlag(RemoteCapability.FileTransfer);
        _sendClipboard.Visible = _applyClipboard.Visible = capabilities.HasFlag(RemoteCapability.Clipboard);
    }

    private static Label SectionLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI Semibold", 9F),
        ForeColor = TextSecondary,
        TextAlign = ContentAlignment.BottomLeft,
        Padding = new Padding(0, 0, 0, 5)
    };

    /// <summary>
    /// WrapContents is false, so a row keeps its buttons on one line; hidden buttons take no space
    /// in the flow.
    /// </summary>
    private static FlowLayoutPanel ButtonRow(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 7, 0, 0),
            BackColor = Color.White
        };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// Creates a plain-text action button using the Operator-Client visual system.
    /// </summary>
    private static Button ActionButton(string text, Color color)
    {
        // AutoSize lets each button widen to fit its text, whatever language is applied.
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            BackColor = color,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9F),
            Padding = new Padding(10, 5, 10, 5),
            Margin = new Padding(0, 0, 8, 0)
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private static async Task InvokeAsync(Func<Task>? action)
    {
        // With no subscriber the event field is null, and the click does nothing.
        if (action is not null)
        {
            await action();
        }
    }

    private void RunUi(Action action)
    {
        // Calls that arrive after disposal are silently dropped instead of touching disposed
        // controls.
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            // BeginInvoke queues the action and returns at once, so the caller continues before
            // the control changes; queued updates run in the order they were posted.
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }
}
