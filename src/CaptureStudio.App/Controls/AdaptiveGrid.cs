using Avalonia;
using Avalonia.Controls;

namespace CaptureStudio.App.Controls;

/// <summary>
/// Lays cards out in as many equal columns as fit at <see cref="MinItemWidth"/>, stretching them to
/// fill the row, so the grid reflows as the window is resized. Each row is as tall as its tallest
/// card.
/// </summary>
public sealed class AdaptiveGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(MinItemWidth), 240);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(Spacing));

    static AdaptiveGrid() => AffectsMeasure<AdaptiveGrid>(MinItemWidthProperty, SpacingProperty);

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>
    /// Without a width limit every card keeps its minimum width in a single row.
    /// </summary>
    private (int Columns, double ItemWidth) Columns(double width)
    {
        if (double.IsInfinity(width)) return (Math.Max(1, Children.Count), MinItemWidth);
        var columns = Math.Max(1, (int)((width + Spacing) / (MinItemWidth + Spacing)));
        return (columns, Math.Max(0, (width - Spacing * (columns - 1)) / columns));
    }

    private double[] RowHeights(int columns) =>
        Children.Select((child, i) => (child, i)).GroupBy(c => c.i / columns)
            .Select(row => row.Max(c => c.child.DesiredSize.Height)).ToArray();

    protected override Size MeasureOverride(Size availableSize)
    {
        var (columns, itemWidth) = Columns(availableSize.Width);
        foreach (var child in Children) child.Measure(new Size(itemWidth, double.PositiveInfinity));
        var rows = RowHeights(columns);
        var width = Math.Min(Children.Count, columns) * (itemWidth + Spacing) - Spacing;
        return new Size(Math.Max(0, width), rows.Sum() + Spacing * Math.Max(0, rows.Length - 1));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (columns, itemWidth) = Columns(finalSize.Width);
        var rows = RowHeights(columns);
        double y = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var row = i / columns;
            if (i > 0 && i % columns == 0) y += rows[row - 1] + Spacing;
            Children[i].Arrange(new Rect((itemWidth + Spacing) * (i % columns), y, itemWidth, rows[row]));
        }
        return finalSize;
    }
}
