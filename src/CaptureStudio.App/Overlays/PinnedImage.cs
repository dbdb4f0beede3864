/*
 * Opens a floating window showing a captured image at no more than 60% of the working area of the
 * screen nearest the given window. Sizes are worked out in device-independent units by dividing
 * pixel sizes by that window's render scaling. Handlers on the content grid drag the window, close
 * it on double-click or Esc, and resize it on scroll while keeping the image's aspect ratio. The
 * close button is visible only while the pointer is over the image.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Overlays;

/// <summary>A floating window showing a captured image.
/// Drag to move, scroll to resize, double-click (or Esc) to close.</summary>
internal static class PinnedImage
{
    /// <summary>
    /// Border width on each side. It is added to the window size so that the image area alone keeps
    /// the aspect ratio.
    /// </summary>
    private const double Ring = 2;

    public static void Show(CapturedImage image, Window? near)
    {
        var bitmap = ImageHelpers.ToBitmap(image);
        // With no window given, scaling is 1 and the working area falls back to 1600×900.
        double scale = near?.RenderScaling ?? 1;
        var targetScreen = near?.Screens.ScreenFromWindow(near!) ?? near?.Screens.Primary;
        double maxW = (targetScreen?.WorkingArea.Width ?? 1600) / scale * 0.6;
        double maxH = (targetScreen?.WorkingArea.Height ?? 900) / scale * 0.6;
        // Capped at 1 so that small images are never enlarged to fit. Example: a 2560×1440 area at
        // scaling 2 gives maxW 768 and maxH 432. A 3000×1000 image is then 1500×500, so fit =
        // min(1, 0.512, 0.864) = 0.512.
        double fit = Math.Min(1, Math.Min(maxW / (image.Width / scale), maxH / (image.Height / scale)));
        double aspect = (double)image.Width / image.Height;               // image aspect, preserved on resize
        // Continuing the example, w = 1500 × 0.512 = 768, and the window height becomes 768 / 3 +
        // 4. The floor of 80 widens very small images.
        double w = Math.Max(80, image.Width / scale * fit);

        var window = Ui.FloatingWindow(w + Ring * 2, w / aspect + Ring * 2);
        window.ShowActivated = true;
        window.Title = "Pinned screenshot";

        var close = new Button
        {
            Content = new TextBlock { Text = "✕", FontSize = 12 },
            Padding = new Thickness(7, 3),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
            Opacity = 0,
            Background = new SolidColorBrush(Color.FromArgb(192, 15, 23, 42)),
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(6),
        };
        ToolTip.SetTip(close, "Unpin (Esc)");
        close.Click += (_, _) => window.Close();

        var root = new Grid
        {
            Children =
            {
                new Border
                {
                    BorderThickness = new Thickness(Ring),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(224, 56, 189, 248)),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.Uniform },
                },
                close,
            },
        };
        ToolTip.SetTip(root, "Drag to move · scroll to resize · double-click or Esc to close");
        window.Content = root;

        root.PointerEntered += (_, _) => close.Opacity = 1;
        root.PointerExited += (_, _) => close.Opacity = 0;
        // A double left-click closes the window. A single press starts a system move drag.
        root.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(root).Properties.IsLeftButtonPressed)
            {
                if (e.ClickCount == 2) window.Close();
                else window.BeginMoveDrag(e);
            }
        };
        root.PointerWheelChanged += (_, e) =>
        {
            // Each wheel step scales the width by 1.1 or by 1/1.1, kept within 80 to 4000. The
            // height is then recomputed from the width minus the border, so the image area stays
            // at the captured aspect ratio.
            double width = Math.Clamp(window.Width * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), 80, 4000);
            window.Width = width;
            window.Height = (width - Ring * 2) / aspect + Ring * 2;
            e.Handled = true;
        };
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };

        if (targetScreen is not null)
        {
            var area = targetScreen.WorkingArea;
            // Places the top-left corner 20% in from the working area's corner, in physical
            // pixels.
            window.Position = new PixelPoint(area.X + (int)(area.Width * 0.2), area.Y + (int)(area.Height * 0.2));
        }
        window.Show();
        // Activation gives the window keyboard focus, so Esc reaches the KeyDown handler.
        window.Activate();
    }
}
