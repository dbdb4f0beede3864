using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// The small building blocks the overlays, the editor and the dialogs share, so every floating
/// window and panel looks and behaves alike.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// The overlays float over other programs' windows in either theme, so their panels keep one
    /// dark look rather than following the theme brushes.
    /// </summary>
    public static IBrush PanelBrush { get; } = new SolidColorBrush(Color.FromArgb(0xF0, 0x0F, 0x17, 0x2A));

    public static IBrush PanelBorder { get; } = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// A borderless, always-on-top, transparent window with no taskbar entry that does not take
    /// focus when shown. A SizeToContent set afterwards takes over the sides it names, so the size
    /// given here is then only a first guess; a NaN side is left to the content from the start.
    /// </summary>
    public static Window FloatingWindow(double width, double height)
    {
        var window = new Window
        {
            Width = width,
            Height = height,
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            CanResize = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // An explicit Width or Height would otherwise keep pinning that side.
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property != Window.SizeToContentProperty) return;
            if (window.SizeToContent.HasFlag(SizeToContent.Width)) window.ClearValue(Layoutable.WidthProperty);
            if (window.SizeToContent.HasFlag(SizeToContent.Height)) window.ClearValue(Layoutable.HeightProperty);
        };
        return window;
    }

    /// <summary>An icon from the theme's Icon.* geometries, following theme changes.</summary>
    public static Control Icon(string resourceKey, double size) =>
        new PathIcon { Width = size, Height = size }.Themed(PathIcon.DataProperty, resourceKey);

    /// <summary>
    /// Where a window of the given size (in DIPs) goes inside the screen's working area, aligned
    /// as asked and kept the margin (in DIPs) from the edges it is aligned to.
    /// </summary>
    public static PixelPoint Place(Avalonia.Platform.Screen screen, Size size, HorizontalAlignment horizontal,
        VerticalAlignment vertical, double margin)
    {
        // The working area is in device pixels, so the window size and margin are scaled to
        // match.
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        double width = size.Width * scale, height = size.Height * scale, gap = margin * scale;
        double x = horizontal switch
        {
            HorizontalAlignment.Left => area.X + gap,
            HorizontalAlignment.Right => area.Right - width - gap,
            _ => area.X + (area.Width - width) / 2,
        };
        double y = vertical switch
        {
            VerticalAlignment.Top => area.Y + gap,
            VerticalAlignment.Bottom => area.Bottom - height - gap,
            _ => area.Y + (area.Height - height) / 2,
        };
        return new PixelPoint((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>
    /// Binds a property to a theme resource, so it changes with the theme; returns the control so
    /// calls chain inside initialisers.
    /// </summary>
    public static T Themed<T>(this T control, AvaloniaProperty property, string resourceKey) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(resourceKey));
        return control;
    }
}
