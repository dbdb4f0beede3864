/*
 * Takes a one-off screenshot of a screen rectangle with GDI and returns it as a byte array of
 * 32-bit pixels. The screen is copied with BitBlt into a top-down DIB section selected into a
 * memory device context, then the pixels are copied out and their alpha set to fully opaque. Every
 * GDI handle is released in finally, whether the capture succeeds or throws.
 */
using System.Runtime.InteropServices;
using CaptureStudio.Capture.Windows.Interop;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// One-shot screenshot of a virtual-screen rectangle through GDI BitBlt.
/// With CAPTUREBLT, GDI includes layered windows in the copy.
/// Failures throw.
/// </summary>
public sealed class GdiScreenshotCapturer : IScreenshotCapturer
{
    public CapturedImage CaptureRect(PixelRect rect)
    {
        if (rect.IsEmpty)
            throw new ArgumentException("Capture rectangle is empty.", nameof(rect));

        // Handle 0 asks for the device context of the whole screen.
        nint screenDc = NativeMethods.GetDC(0);
        if (screenDc == 0)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Could not access the screen.");

        nint memoryDc = 0;
        nint bitmap = 0;
        try
        {
            memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
            var header = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = rect.Width,
                biHeight = -rect.Height, // top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0 // BI_RGB
            };
            // bits receives a pointer to the DIB's pixel memory, which stays valid only until the
            // bitmap is deleted in finally.
            bitmap = NativeMethods.CreateDIBSection(memoryDc, ref header, 0, out var bits, 0, 0);
            if (bitmap == 0 || bits == 0)
                throw new System.ComponentModel.Win32Exception("Could not allocate a capture bitmap (the area may be too large).");

            nint previous = NativeMethods.SelectObject(memoryDc, bitmap);
            bool ok = NativeMethods.BitBlt(memoryDc, 0, 0, rect.Width, rect.Height,
                screenDc, rect.X, rect.Y, NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);
            // The previous object is selected back before the check, so the bitmap is no longer
            // selected into the DC when both are deleted.
            NativeMethods.SelectObject(memoryDc, previous);
            if (!ok)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Screen capture failed.");

            // Four bytes per pixel, e.g. 1920×1080 gives 8,294,400 bytes.
            var pixels = new byte[rect.Width * rect.Height * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            // GDI leaves alpha at zero; opaque-ify so a saved PNG isn't invisible.
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            return new CapturedImage(rect.Width, rect.Height, pixels);
        }
        finally
        {
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            if (memoryDc != 0) NativeMethods.DeleteDC(memoryDc);
            NativeMethods.ReleaseDC(0, screenDc);
        }
    }
}
