using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JalraVex.Views;

// Wrap panel with uniform cells: every child gets the widest child's size, each
// row holds as many cells as fit with at least MinGap between them, and the
// leftover width is spread evenly between the columns so rows span the full width.
// Measure/arrange-only panel: doesn't participate in hit testing, so a click on
// a cell's Border still routes to that Border's PointerPressed.
public sealed class JustifiedWrapPanel : Panel
{
    private const double MinGap = 12;   // minimum horizontal gap; also sizes columns per row
    private const double RowGap = 0;    // no visible vertical gap

    /// <summary>
    /// Measures every child as a side effect, so both passes call it and take the largest width and
    /// height as the uniform cell size. A panel whose children all measure zero yields (0, 0).
    /// </summary>
    private (double W, double H) MaxChildSize(Size constraint)
    {
        double w = 0, h = 0;
        foreach (var child in Children)
        {
            child.Measure(constraint);
            w = Math.Max(w, child.DesiredSize.Width);
            h = Math.Max(h, child.DesiredSize.Height);
        }
        return (w, h);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0) return default;

        var (childW, childH) = MaxChildSize(new Size(availableSize.Width, double.PositiveInfinity));
        // Returning a zero size here means an unmeasured panel takes no space instead of dividing
        // by a zero cell.
        if (childW <= 0 || childH <= 0) return default; // not yet measurable; retry next pass

        // Columns = how many cell widths fit into the available space with
        // MinGap between them (consistent with ArrangeOverride).
        // Total height = rows × (childH + RowGap).
        int cols = Math.Max(1, (int)Math.Floor((availableSize.Width + MinGap) / (childW + MinGap)));
        // Partial last row still counts, e.g. 10 children in 4 columns gives 3 rows.
        int rows = (int)Math.Ceiling(Children.Count / (double)cols);
        // Claims the full available width; with an infinite width the cells sit in one row.
        if (double.IsInfinity(availableSize.Width))
            return new Size(Children.Count * (childW + MinGap) - MinGap, childH + RowGap);
        return new Size(availableSize.Width, rows * (childH + RowGap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0) return finalSize;

        var (childW, childH) = MaxChildSize(new Size(finalSize.Width, double.PositiveInfinity));
        if (childW <= 0 || childH <= 0) return finalSize;

        // Column count = how many FIXED widths fit into the available width with
        // MinGap between them (max childW+MinGap).
        int cols = Math.Max(1, (int)Math.Floor((finalSize.Width + MinGap) / (childW + MinGap)));

        // Spread the leftover width evenly between the columns so the first and
        // last columns touch the edges; a single column is centered instead.
        double gap = cols > 1 ? (finalSize.Width - cols * childW) / (cols - 1) : 0;

        for (int i = 0; i < Children.Count; i++)
        {
            int col = i % cols;
            int row = i / cols;
            // With a 1000 wide panel and 196 wide cells: cols = floor(1012/208) = 4, gap =
            // (1000-784)/3 = 72, so columns start at 0, 268, 536 and 804.
            double x = cols == 1 ? (finalSize.Width - childW) / 2 : col * (childW + gap);

            // Every child is arranged at the same size, even if it measured smaller.
            Children[i].Arrange(new Rect(x, row * (childH + RowGap), childW, childH));
        }

        return finalSize;
    }
}
