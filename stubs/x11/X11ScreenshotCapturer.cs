// Stands in for the Windows screenshot capturer (GdiScreenshotCapturer, 006): XGetImage of the X
// root window, turned into tightly packed opaque BGRA.
using System.Runtime.InteropServices;
using CaptureStudio.Core.Capture;
using static CaptureStudio.App.Platform.X11.X11Native;

namespace CaptureStudio.App.Platform.X11;

public sealed class X11ScreenshotCapturer : IScreenshotCapturer
{
    /// <summary>The part of the rectangle off the X screen stays black, so the image has the rectangle's size.</summary>
    public CapturedImage CaptureRect(PixelRect rect)
    {
        var pixels = new byte[rect.Width * rect.Height * 4];
        lock (Gate)
        {
            var display = Shared;
            var screen = XDefaultScreen(display);
            var area = rect.Intersect(new PixelRect(0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen)));
            if (!area.IsEmpty)
            {
                var image = XGetImage(display, XDefaultRootWindow(display), area.X, area.Y, (uint)area.Width, (uint)area.Height, nuint.MaxValue, ZPixmap);
                if (image == 0)
                    throw new InvalidOperationException("The X server returned no image of the screen.");
                try
                {
                    // XImage: int width, height, xoffset, format; char* data; ... bytes_per_line at 44,
                    // bits_per_pixel at 48. A 24- or 32-bit screen holds B, G, R, unused per pixel.
                    if (Marshal.ReadInt32(image, 48) != 32)
                        throw new NotSupportedException("Only 24- and 32-bit X screens can be captured.");
                    var data = Marshal.ReadIntPtr(image, 16);
                    var stride = Marshal.ReadInt32(image, 44);
                    for (var row = 0; row < area.Height; row++)
                        Marshal.Copy(data + row * stride, pixels, ((area.Y - rect.Y + row) * rect.Width + area.X - rect.X) * 4, area.Width * 4);
                }
                finally
                {
                    XDestroyImage(image);
                }
            }
        }
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        return new CapturedImage(rect.Width, rect.Height, pixels);
    }
}
