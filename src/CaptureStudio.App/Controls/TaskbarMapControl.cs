using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CaptureStudio.App.Controls;

/// <summary>
/// A small map of one monitor: its shape at its aspect ratio. The values are plain properties that
/// RecordView copies from a TaskbarMapViewModel before it calls InvalidateVisual once. The taskbar
/// values (Edge and its extents) and the focus point are carried for that view model, which has no
/// source for them, so the map draws the shape only.
/// </summary>
public sealed class TaskbarMapControl : Control
{
    // The brushes differ between the dark and light themes.
    public TaskbarMapControl() => ActualThemeVariantChanged += (_, _) => InvalidateVisual();

    public double ScreenW { get; set; }
    public double ScreenH { get; set; }
    public double OriginX { get; set; }
    public Dock? Edge { get; set; }
    public double HLeft { get; set; }
    public double HRight { get; set; }
    public double VTop { get; set; }
    public double VBottom { get; set; }
    public double FocusX { get; set; }
    public double FocusY { get; set; }

    public override void Render(DrawingContext context)
    {
        if (ScreenW <= 0 || ScreenH <= 0) return;
        // The monitor keeps its aspect ratio and is centred in the control's bounds.
        var scale = Math.Min(Bounds.Width / ScreenW, Bounds.Height / ScreenH);
        var size = new Size(ScreenW * scale, ScreenH * scale);
        var rect = new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size).Deflate(1);
        context.DrawRectangle(Brush("Brush.SurfaceStrong"), new Pen(Brush("Brush.Accent"), 2), rect, 4, 4);
    }

    private IBrush? Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;
}
