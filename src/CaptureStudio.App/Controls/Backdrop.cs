using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CaptureStudio.App.Controls;

/// <summary>
/// The main window's bottom layer: a soft glow of the accent colour from the top-left corner, which
/// the translucent sidebar shows through.
/// </summary>
public sealed class Backdrop : Control
{
    public Backdrop()
    {
        IsHitTestVisible = false;
        // The accent differs between the dark and light themes.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (!this.TryFindResource("Brush.Accent", ActualThemeVariant, out var value) || value is not ISolidColorBrush accent) return;
        var corner = new RelativePoint(0, 0, RelativeUnit.Relative);
        var glow = new RadialGradientBrush
        {
            Center = corner,
            GradientOrigin = corner,
            RadiusX = new RelativeScalar(0.8, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.8, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0x30, accent.Color.R, accent.Color.G, accent.Color.B), 0),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        context.DrawRectangle(glow, null, new Rect(Bounds.Size));
    }
}
