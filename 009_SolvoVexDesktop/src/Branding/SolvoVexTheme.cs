/*
 * Shared colours and layout helpers for the WinForms screens, plus controls that take their look
 * from them in their constructors. SolvoVexSurface and SolvoVexBrandMark paint through
 * RoundedRectangle, and SolvoVexCard and SolvoVexStatusPanel inherit the surface's painting and
 * change only its corner radius or fill. The layout controls build TableLayoutPanel rows and
 * columns around labels and fields passed in by the caller. SolvoVexMainViewport resizes its
 * content on every layout pass, so the content fills the window but never shrinks below its
 * MinimumSize.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SolvoVex.Desktop;

namespace SolvoVex.Branding;

/// <summary>
/// The desktop's colours and the window defaults every WinForms screen starts from.
/// </summary>
internal static class SolvoVexTheme
{
    public static readonly Color AppBackground = Color.FromArgb(243, 246, 250);
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceSubtle = Color.FromArgb(247, 249, 252);
    public static readonly Color Border = Color.FromArgb(223, 229, 237);
    public static readonly Color BorderStrong = Color.FromArgb(198, 207, 220);
    public static readonly Color TextPrimary = Color.FromArgb(22, 32, 46);
    public static readonly Color TextSecondary = Color.FromArgb(92, 105, 122);
    public static readonly Color Accent = Color.FromArgb(0, 102, 204);
    public static readonly Color Danger = Color.FromArgb(196, 43, 28);
    public static readonly Color Success = Color.FromArgb(16, 124, 65);
    public static readonly Color SuccessSoft = Color.FromArgb(232, 246, 238);

    /// <summary>
    /// Sets the background, text colour and font on the form, which its child controls pick up
    /// through WinForms ambient properties unless they set their own.
    /// </summary>
    public static void ApplyWindow(Form form)
    {
        form.BackColor = AppBackground;
        form.ForeColor = TextPrimary;
        form.Font = new Font("Segoe UI", 9F);
    }

    /// <summary>A length in 96-DPI pixels, scaled to the control's current DPI.</summary>
    public static float Scale(Control control, float value) => value * control.DeviceDpi / 96f;

    /// <summary>
    /// Builds the outline clockwise from the top-left corner, and the caller disposes the returned
    /// path, as the paint methods here do with using.
    /// </summary>
    internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is twice the radius but no larger than the shorter side, and at
        // least 1. For example, radius 12 on a 100 by 20 rectangle gives min(24, 20) = 20, so each
        // short end becomes a half circle.
        int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        // Each arc sweeps 90 degrees and starts where the previous one ended (180, 270, 0, 90), so
        // AddArc joins them with the straight top, right and bottom edges.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        // Closing the figure adds the left edge, from the last arc back to the first.
        path.CloseFigure();
        return path;
    }
}

/// <summary>A flat button coloured by its style.</summary>
internal class SolvoVexButton : Button
{
    /// <summary>
    /// A style outside Primary, Danger and Ghost falls to the white surface with the strong border.
    /// Ghost sets its border to the app background so the border blends into the window behind it.
    /// </summary>
    public SolvoVexButton(SolvoVexButtonStyle style)
    {
        FlatStyle = FlatStyle.Flat;
        AutoSize = true;
        // With AutoSize on, this padding is added around the text when the button sizes itself.
        Padding = new Padding(12, 4, 12, 4);
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        Cursor = Cursors.Hand;
        (BackColor, ForeColor, FlatAppearance.BorderColor) = style switch
        {
            SolvoVexButtonStyle.Primary => (SolvoVexTheme.Accent, Color.White, SolvoVexTheme.Accent),
            SolvoVexButtonStyle.Danger => (SolvoVexTheme.Danger, Color.White, SolvoVexTheme.Danger),
            SolvoVexButtonStyle.Ghost => (Color.Transparent, SolvoVexTheme.TextPrimary, SolvoVexTheme.AppBackground),
            _ => (SolvoVexTheme.Surface, SolvoVexTheme.TextPrimary, SolvoVexTheme.BorderStrong),
        };
    }
}

/// <summary>A square button showing one Segoe MDL2 Assets glyph.</summary>
internal class SolvoVexIconButton : Button
{
    public SolvoVexIconButton(string glyph)
    {
        Text = glyph;
        Font = new Font("Segoe MDL2 Assets", 12F);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = SolvoVexTheme.Border;
        BackColor = SolvoVexTheme.Surface;
        ForeColor = SolvoVexTheme.TextPrimary;
        // The fixed size fits one glyph at the 12-point icon font.
        Size = new Size(40, 36);
        Cursor = Cursors.Hand;
    }
}

/// <summary>
/// A list view with the theme's colours and no border; double buffering draws each repaint off
/// screen before showing it, which reduces flicker.
/// </summary>
internal class SolvoVexListView : ListView
{
    public SolvoVexListView()
    {
        DoubleBuffered = true;
        BorderStyle = BorderStyle.None;
        BackColor = SolvoVexTheme.Surface;
        ForeColor = SolvoVexTheme.TextPrimary;
    }
}

/// <summary>A panel painted as a rounded rectangle with a border.</summary>
internal class SolvoVexSurface : Panel
{
    public SolvoVexSurface()
    {
        DoubleBuffered = true;
        // The rounded outline depends on the whole size. Without ResizeRedraw, a resize would
        // repaint only the newly exposed area and leave the old border drawn inside the panel.
        ResizeRedraw = true;
        // A transparent back colour lets the parent show through the corners that fall outside the
        // rounded path.
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Hidden keeps the designer from writing these properties into generated code, so the defaults
    /// here always apply.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color FillColor { get; set; } = SolvoVexTheme.Surface;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BorderColor { get; set; } = SolvoVexTheme.Border;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CornerRadius { get; set; } = 12;

    protected override void OnPaint(PaintEventArgs e)
    {
        // base.OnPaint raises the Paint event before the fill, so anything Paint handlers draw on
        // the panel itself is painted over. Child controls are separate windows and are not
        // affected.
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the one-pixel pen's right and bottom edges inside the
        // client area.
        using var path = SolvoVexTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), CornerRadius);
        using var fill = new SolidBrush(FillColor);
        e.Graphics.FillPath(fill, path);
        using var pen = new Pen(BorderColor);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>One of the main window's two cards.</summary>
internal class SolvoVexCard : SolvoVexSurface
{
    public SolvoVexCard()
    {
        Dock = DockStyle.Fill;
        // Cards use a larger radius than the 12 a plain surface starts with.
        CornerRadius = 16;
        Margin = Padding.Empty;
    }
}

/// <summary>The white band across the main window's top.</summary>
internal class SolvoVexHeaderPanel : Panel
{
    public SolvoVexHeaderPanel()
    {
        Dock = DockStyle.Top;
        BackColor = SolvoVexTheme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(SolvoVexTheme.Border);
        // Draws a one-pixel rule along the bottom row as the header's lower border.
        e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}

/// <summary>The product's mark beside its name in the header.</summary>
internal class SolvoVexBrandMark : Control
{
    private static readonly Font GlyphFont = new("Segoe MDL2 Assets", 18F);

    public SolvoVexBrandMark()
    {
        // WinForms allows a transparent BackColor only when SupportsTransparentBackColor is set.
        // UserPaint with AllPaintingInWmPaint makes the control draw everything in OnPaint without
        // a separate background erase.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Size = new Size(48, 48);
        Margin = new Padding(0, 2, 12, 0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // base.OnPaint is not called, so no Paint event is raised and the control's look comes
        // only from this method.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = SolvoVexTheme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        using var fill = new SolidBrush(SolvoVexTheme.Accent);
        e.Graphics.FillPath(fill, path);
        // The glyph is centred in the whole client rectangle, over the accent square.
        TextRenderer.DrawText(e.Graphics, "\uE8AF", GlyphFont, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>A small rounded label with a soft fill.</summary>
internal class SolvoVexPill : Label
{
    public SolvoVexPill()
    {
        AutoSize = true;
        // Anchor None centres the pill inside its layout cell instead of stretching it.
        Anchor = AnchorStyles.None;
        Padding = new Padding(10, 5, 10, 5);
        Margin = new Padding(8, 0, 8, 0);
        ForeColor = SolvoVexTheme.Success;
        BackColor = SolvoVexTheme.SuccessSoft;
        Font = new Font("Segoe UI", 9F, FontStyle.Bold);
    }
}

/// <summary>A card's heading: a glyph, a title and a subtitle.</summary>
internal class SolvoVexSectionHeader : TableLayoutPanel
{
    public SolvoVexSectionHeader(string glyph, string title, string subtitle)
    {
        AutoSize = true;
        BackColor = Color.Transparent;
        ColumnCount = 2;
        RowCount = 2;
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The first column takes the icon's width, and the text column takes all the remaining
        // width.
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var icon = new Label { Text = glyph, AutoSize = true, Font = new Font("Segoe MDL2 Assets", 16F), ForeColor = SolvoVexTheme.Accent, Margin = new Padding(0, 2, 10, 0) };
        Controls.Add(icon, 0, 0);
        // The icon spans both rows, so it sits beside the title and the subtitle together.
        SetRowSpan(icon, 2);
        Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = SolvoVexTheme.TextPrimary, Margin = Padding.Empty }, 1, 0);
        Controls.Add(new Label { Text = subtitle, AutoSize = true, Font = new Font("Segoe UI", 9F), ForeColor = SolvoVexTheme.TextSecondary, Margin = new Padding(0, 2, 0, 0) }, 1, 1);
    }
}

/// <summary>A caption above one input whose row is fieldHeight pixels high.</summary>
internal class SolvoVexLabeledField : TableLayoutPanel
{
    public SolvoVexLabeledField(string label, Control field, int fieldHeight)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.Transparent;
        Margin = Padding.Empty;
        ColumnCount = 1;
        RowCount = 2;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The field row has a fixed height of fieldHeight, and the docked field below fills it.
        RowStyles.Add(new RowStyle(SizeType.Absolute, fieldHeight));
        Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = SolvoVexTheme.TextSecondary, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) }, 0, 0);
        field.Dock = DockStyle.Fill;
        Controls.Add(field, 0, 1);
    }
}

/// <summary>A session's status line with its performance line below.</summary>
internal class SolvoVexStatusPanel : SolvoVexSurface
{
    public SolvoVexStatusPanel(Label status, Label performance)
    {
        FillColor = SolvoVexTheme.SurfaceSubtle;
        Padding = new Padding(12, 8, 12, 8);
        // Docked to fill inside the panel's padding, so the two labels stay 12 and 8 pixels clear
        // of the rounded border.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        status.ForeColor = SolvoVexTheme.TextPrimary;
        performance.ForeColor = SolvoVexTheme.TextSecondary;
        layout.Controls.Add(status, 0, 0);
        layout.Controls.Add(performance, 0, 1);
        Controls.Add(layout);
    }
}

/// <summary>
/// Holds the main layout: it grows with the window but never below the layout's minimum size,
/// and scrolls when the window is smaller than that.
/// </summary>
internal class SolvoVexMainViewport : Panel
{
    private readonly Control _content;

    public SolvoVexMainViewport(Control content)
    {
        _content = content;
        AutoScroll = true;
        BackColor = SolvoVexTheme.AppBackground;
        // The content is kept at the origin so that AutoScroll measures its size from the
        // top-left.
        content.Location = Point.Empty;
        Controls.Add(content);
    }

    /// <summary>
    /// After the base layout, the content takes the larger of the client size and its MinimumSize
    /// on each axis. For example, an 800 by 600 client with a 1000 by 500 minimum gives 1000 by
    /// 600, and AutoScroll then shows a horizontal scroll bar.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        _content.Size = new Size(
            Math.Max(ClientSize.Width, _content.MinimumSize.Width),
            Math.Max(ClientSize.Height, _content.MinimumSize.Height));
    }
}
