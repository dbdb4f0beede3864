using System.Runtime.InteropServices;
using CaptureStudio.Capture.Mac.Interop;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Mac;

/// <summary>
/// One-shot screenshot of a rectangle in global display points (the space of
/// <see cref="MacDisplayService"/>'s bounds) through Core Graphics. The image comes back at the
/// displays' backing resolution, e.g. twice the point size on a Retina display; the callers scale
/// by image width over bounds width. Failures throw.
/// </summary>
public sealed class MacScreenshotCapturer : IScreenshotCapturer
{
    private const uint OnScreenOnly = 1;            // kCGWindowListOptionOnScreenOnly
    private const uint NullWindowId = 0;            // kCGNullWindowID: every window, not one
    private const uint ImageDefault = 0;            // kCGWindowImageDefault
    private const uint PremultipliedFirst = 2;      // kCGImageAlphaPremultipliedFirst
    private const uint ByteOrder32Little = 2 << 12; // kCGBitmapByteOrder32Little: BGRA in memory

    public CapturedImage CaptureRect(PixelRect rect)
    {
        var bounds = new MacNative.CGRect
        {
            Origin = new MacNative.CGPoint { X = rect.X, Y = rect.Y },
            Size = new MacNative.CGSize { Width = rect.Width, Height = rect.Height },
        };
        nint image = MacNative.CGWindowListCreateImage(bounds, OnScreenOnly, NullWindowId, ImageDefault);
        if (image == 0)
            throw new InvalidOperationException("Screen capture failed.");

        nint space = 0;
        nint context = 0;
        try
        {
            int width = (int)MacNative.CGImageGetWidth(image);
            int height = (int)MacNative.CGImageGetHeight(image);
            // Drawn into a tightly packed BGRA context of Core Graphics' own, whatever layout the
            // captured image has, then copied out like a DIB section.
            space = MacNative.CGColorSpaceCreateDeviceRGB();
            context = MacNative.CGBitmapContextCreate(0, (nuint)width, (nuint)height, 8, (nuint)(width * 4), space, PremultipliedFirst | ByteOrder32Little);
            if (context == 0)
                throw new InvalidOperationException("Could not allocate a capture bitmap (the area may be too large).");

            MacNative.CGContextDrawImage(context, new MacNative.CGRect { Size = new MacNative.CGSize { Width = width, Height = height } }, image);
            var pixels = new byte[width * height * 4];
            Marshal.Copy(MacNative.CGBitmapContextGetData(context), pixels, 0, pixels.Length);
            return new CapturedImage(width, height, pixels);
        }
        finally
        {
            if (context != 0) MacNative.CFRelease(context);
            if (space != 0) MacNative.CFRelease(space);
            MacNative.CFRelease(image);
        }
    }
}
