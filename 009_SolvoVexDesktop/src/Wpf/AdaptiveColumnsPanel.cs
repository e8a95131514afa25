/*
 * Lays out the visible children in rows of equal-width columns, where the column count is the
 * available width divided by 420 and is capped by the number of children. Measure and arrange each
 * work out the same count from the same width, so they agree on which child sits in which row.
 * Each row is as high as its tallest child, and rows stack downward from the top.
 */
using System.Windows;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;

namespace SolvoVex.Desktop.Wpf;

/// <summary>
/// The main window's cards: side by side in equal columns while each column gets at least
/// MinimumColumnWidth, otherwise fewer columns, down to one card under another. A row is as high
/// as its highest card.
/// </summary>
public sealed class AdaptiveColumnsPanel : Panel
{
    private const double MinimumColumnWidth = 420;

    /// <summary>
    /// Only Collapsed children are skipped, so a Hidden child still takes up a column.
    /// </summary>
    private UIElement[] Visible => InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();

    /// <summary>
    /// Unbounded width puts every child in one row. At width 1000 with 3 children, 1000/420 = 2.38,
    /// which gives 2 columns. At width 300 the result is 0, which is clamped up to 1. Max(count, 1)
    /// keeps the upper bound from falling below 1 when nothing is visible.
    /// </summary>
    private static int Columns(double width, int count) => double.IsInfinity(width)
        ? count
        : Math.Clamp((int)(width / MinimumColumnWidth), 1, Math.Max(count, 1));

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Visible;
        int columns = Columns(availableSize.Width, children.Length);
        // When the width is infinite, columnWidth is infinite too, so each child is measured with
        // no width limit.
        double columnWidth = availableSize.Width / columns, width = 0, height = 0;
        for (int first = 0; first < children.Length; first += columns)
        {
            double rowWidth = 0, rowHeight = 0;
            foreach (var child in children.Skip(first).Take(columns))
            {
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                rowWidth += child.DesiredSize.Width;
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            width = Math.Max(width, rowWidth);
            height += rowHeight;
        }
        // A finite width is claimed in full so the columns fill it, and only an unbounded width
        // falls back to the widest row.
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Visible;
        int columns = Columns(finalSize.Width, children.Length);
        double columnWidth = finalSize.Width / columns, top = 0;
        for (int first = 0; first < children.Length; first += columns)
        {
            var row = children.Skip(first).Take(columns).ToArray();
            // A row is never empty, because first stays below Length. Its height comes from the
            // sizes found during measure.
            double rowHeight = row.Max(child => child.DesiredSize.Height);
            for (int column = 0; column < row.Length; column++)
                row[column].Arrange(new Rect(column * columnWidth, top, columnWidth, rowHeight));
            top += rowHeight;
        }
        return finalSize;
    }
}
