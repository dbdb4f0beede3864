using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Capture;
using PixelRect = CaptureStudio.Core.Capture.PixelRect;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// A red frame with corner brackets around a captured region, shown while recording so it is obvious
/// exactly what is being recorded. The frame is drawn in narrow windows on the screen just outside the
/// region, each excluded from capture, plus a REC pill that shows the region's size.
/// </summary>
internal sealed class RegionFrame
{
    private const double Band = 10;
    private const double Line = 1.5;
    private const double Bracket = 4;
    private const double BracketLength = 26;
    private static readonly Color Red = Color.Parse("#EF4444");
    private static readonly IBrush LineBrush = new SolidColorBrush(Color.FromArgb(230, Red.R, Red.G, Red.B));
    private static readonly IBrush BracketBrush = new SolidColorBrush(Red);
    private static readonly IBrush Halo = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));
    private readonly DispatcherTimer _timer;
    private readonly List<Window> _windows = new();

    public RegionFrame(
        Avalonia.Platform.Screen screen,
        MonitorInfo monitor,
        PixelRect region,
        IPlatformIntegration platform,
        Func<bool>? isPaused = null)
    {
        // The region is in capture pixels; map it onto the screen's desktop coordinates.
        var ratio = (double)screen.Bounds.Width / monitor.Bounds.Width;
        var scale = screen.Scaling;
        var x = screen.Bounds.X + (region.X - monitor.Bounds.X) * ratio;
        var y = screen.Bounds.Y + (region.Y - monitor.Bounds.Y) * ratio;
        var width = region.Width * ratio;
        var height = region.Height * ratio;

        // Band sizes are in device-independent units inside the canvas but the windows are placed
        // in desktop pixels, so each value is multiplied or divided by the screen scaling as it
        // crosses over.
        var band = Band * scale;
        var widthInDips = width / scale;
        var heightInDips = height / scale;
        // Top and bottom bands span the region's width plus both side bands so the corners are
        // covered; side bands span only the region's height and sit between them.
        Add(screen, platform, new Rect(x - band, y - band, width + 2 * band, band), canvas =>
        {
            Bar(canvas, 8.5, 8.5, widthInDips + 3, Line);
            Bar(canvas, 6, 6, BracketLength, Bracket, bold: true);
            // Right bracket ends at Band + widthInDips + Bracket, four units into the right band,
            // matching the left bracket that starts six units in.
            Bar(canvas, Band + widthInDips + Bracket - BracketLength, 6, BracketLength, Bracket, bold: true);
        });
        Add(screen, platform, new Rect(x - band, y + height, width + 2 * band, band), canvas =>
        {
            Bar(canvas, 8.5, 0, widthInDips + 3, Line);
            Bar(canvas, 6, 0, BracketLength, Bracket, bold: true);
            Bar(canvas, Band + widthInDips + Bracket - BracketLength, 0, BracketLength, Bracket, bold: true);
        });
        Add(screen, platform, new Rect(x - band, y, band, height), canvas =>
        {
            Bar(canvas, 8.5, 0, Line, heightInDips);
            Bar(canvas, 6, 0, Bracket, 22, bold: true);
            // Lower bracket is placed to end Bracket units short of the band's end so it meets the
            // bottom band's bracket at the corner.
            Bar(canvas, 6, heightInDips - BracketLength + Bracket, Bracket, 22, bold: true);
        });
        Add(screen, platform, new Rect(x + width, y, band, height), canvas =>
        {
            Bar(canvas, 0, 0, Line, heightInDips);
            Bar(canvas, 0, 0, Bracket, 22, bold: true);
            Bar(canvas, 0, heightInDips - BracketLength + Bracket, Bracket, 22, bold: true);
        });

        var dot = new Ellipse { Width = 8, Height = 8, Fill = BracketBrush, VerticalAlignment = VerticalAlignment.Center };
        var status = new TextBlock
        {
            Text = "REC",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var pill = new Border
        {
            Background = Ui.PanelBrush,
            BorderBrush = Ui.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    dot,
                    status,
                    new TextBlock
                    {
                        Text = $"{region.Width} × {region.Height}",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.Parse("#C3CAE0")),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        var pillWindow = Ui.FloatingWindow(150, 24);
        pillWindow.SizeToContent = SizeToContent.WidthAndHeight;
        pillWindow.Content = pill;
        // Just above the frame's top-left corner if there is room, else just inside it.
        var pillTop = y - band - BracketLength * scale - 2 * scale >= screen.Bounds.Y
            ? y - band - BracketLength * scale - 2 * scale
            : y + 8 * scale;
        // When moved inside, it also shifts right past the band and eight units so it clears the
        // left bracket; the Math.Max keeps it from starting left of the screen.
        var pillLeft = Math.Max(screen.Bounds.X, x - band + (y - band - BracketLength * scale - 2 * scale >= screen.Bounds.Y ? 0 : 8 * scale + band));
        pillWindow.Position = new PixelPoint((int)Math.Round(pillLeft), (int)Math.Round(pillTop));
        pillWindow.Show();
        platform.ExcludeFromCapture(pillWindow);
        _windows.Add(pillWindow);

        // While paused show PAUSED with a dimmed dot; while recording the dot pulses.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            // Without a callback the pill always reads REC.
            var paused = isPaused?.Invoke() ?? false;
            status.Text = paused ? "PAUSED" : "REC";
            // Toggles between 1 and 0.4 each 500 ms tick, giving a one-second pulse.
            dot.Opacity = paused ? 0.35 : dot.Opacity > 0.9 ? 0.4 : 1;
        });
        _timer.Start();
    }

    public void Close()
    {
        // Closing clears the list, so a second Close closes nothing twice.
        _timer?.Stop();
        foreach (var window in _windows)
        {
            window.Close();
        }

        _windows.Clear();
    }

    private static void Bar(
        Canvas canvas, double x, double y, double width, double height, bool bold = false)
    {
        // Dark halo behind the bar, so the red reads against bright content.
        var halo = new Rectangle
        {
            Width = width + 2,
            Height = height + 2,
            Fill = Halo,
            RadiusX = bold ? Line : 0,
            RadiusY = bold ? Line : 0,
        };
        Canvas.SetLeft(halo, x - 1);
        Canvas.SetTop(halo, y - 1);
        var bar = new Rectangle
        {
            Width = width,
            Height = height,
            Fill = bold ? BracketBrush : LineBrush,
            RadiusX = bold ? 1 : 0,
            RadiusY = bold ? 1 : 0,
        };
        Canvas.SetLeft(bar, x);
        Canvas.SetTop(bar, y);
        canvas.Children.Add(halo);
        canvas.Children.Add(bar);
    }

    /// <summary>
    /// Makes an overlay window over the on-screen part of a band, with the frame drawn in the band's
    /// own coordinates and clipped to the window.
    /// </summary>
    private void Add(
        Avalonia.Platform.Screen screen,
        IPlatformIntegration platform,
        Rect band,
        Action<Canvas> draw)
    {
        // The part of this band that lies on the screen.
        var bounds = screen.Bounds;
        var left = Math.Max(bounds.X, band.X);
        var top = Math.Max(bounds.Y, band.Y);
        var right = Math.Min(bounds.Right, band.Right);
        var bottom = Math.Min(bounds.Bottom, band.Bottom);
        // A band that falls entirely off this screen, or leaves less than one pixel, gets no
        // window at all, e.g. a region flush with the screen's top edge.
        if (right - left < 1 || bottom - top < 1)
        {
            return;
        }

        var scale = screen.Scaling;
        var canvas = new Canvas
        {
            Width = band.Width / scale,
            Height = band.Height / scale,
            RenderTransform = new global::Avalonia.Media.TranslateTransform((band.X - left) / scale, (band.Y - top) / scale),
            RenderTransformOrigin = RelativePoint.TopLeft,
        };
        draw(canvas);
        var window = Ui.FloatingWindow((right - left) / scale, (bottom - top) / scale);
        // Minimums are cleared because a band is only a few units thick and a default minimum
        // would enlarge it over the recorded area.
        window.MinWidth = 0;
        window.MinHeight = 0;
        window.Content = new Panel
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,
            Children = { canvas },
        };
        window.Position = new PixelPoint((int)Math.Round(left), (int)Math.Round(top));
        window.Show();
        platform.ExcludeFromCapture(window);
        _windows.Add(window);
    }
}
