using System.Runtime.InteropServices;
using CaptureStudio.Capture.Windows.Interop;

namespace CaptureStudio.Capture.Windows;

/// <summary>A cursor shape as premultiplied BGRA rows (stride Width × 4) with its hotspot.</summary>
/// <param name="Handle">The HCURSOR it was read from; the same handle is the same shape.</param>
internal sealed record CursorImage(nint Handle, int Width, int Height, int HotX, int HotY, byte[] Pixels);

/// <summary>
/// Reads the system cursor's shape and position. The pixels are read once per cursor handle and
/// kept as managed memory, so the reader holds no GDI handles between calls and needs no disposal.
/// </summary>
internal sealed class CursorReader
{
    private CursorImage? _image;

    /// <summary>The visible cursor with its position in screen pixels, or null when it is hidden.</summary>
    public (CursorImage Image, int X, int Y)? Current()
    {
        var info = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref info)
            || (info.flags & NativeMethods.CURSOR_SHOWING) == 0 || info.hCursor == 0)
            return null;

        if (_image?.Handle != info.hCursor)
            _image = Read(info.hCursor);
        return _image is null ? null : (_image, info.ptScreenPos.X, info.ptScreenPos.Y);
    }

    private static CursorImage? Read(nint cursor)
    {
        // A copy, because the cursor belongs to whichever app set it and may be destroyed mid-read.
        var icon = NativeMethods.CopyIcon(cursor);
        if (icon == 0)
            return null;
        try
        {
            if (!NativeMethods.GetIconInfo(icon, out var iconInfo))
                return null;
            NativeMethods.GetObject(iconInfo.hbmMask, Marshal.SizeOf<NativeMethods.BITMAP>(), out var mask);
            NativeMethods.DeleteObject(iconInfo.hbmMask);
            if (iconInfo.hbmColor != 0)
                NativeMethods.DeleteObject(iconInfo.hbmColor);

            // A monochrome cursor's mask holds the AND and XOR halves stacked, so it is twice as tall.
            int width = mask.bmWidth;
            int height = iconInfo.hbmColor == 0 ? mask.bmHeight / 2 : mask.bmHeight;

            // Drawn once over black and once over white: over black the result is the
            // premultiplied colour, and the difference between the two gives the coverage.
            var onBlack = Render(icon, width, height, 0x00);
            var onWhite = Render(icon, width, height, 0xFF);
            if (onBlack is null || onWhite is null)
                return null;

            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Over white a pixel of coverage a reads 255 × (1 − a) brighter than over black.
                int uncovered = onWhite[i + 1] - onBlack[i + 1];
                if (uncovered < 0)
                {
                    // Inverting pixels (the classic I-beam) have no fixed colour; black reads on the
                    // light backgrounds text usually sits on.
                    pixels[i + 3] = 255;
                    continue;
                }
                pixels[i] = onBlack[i];
                pixels[i + 1] = onBlack[i + 1];
                pixels[i + 2] = onBlack[i + 2];
                pixels[i + 3] = (byte)(255 - uncovered);
            }
            return new CursorImage(cursor, width, height, iconInfo.xHotspot, iconInfo.yHotspot, pixels);
        }
        finally
        {
            NativeMethods.DestroyIcon(icon);
        }
    }

    /// <summary>The icon drawn into a top-down 32-bit bitmap filled with <paramref name="background"/>.</summary>
    private static byte[]? Render(nint icon, int width, int height, byte background)
    {
        nint screenDc = NativeMethods.GetDC(0);
        nint memoryDc = NativeMethods.CreateCompatibleDC(screenDc);
        nint bitmap = 0;
        try
        {
            var header = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height, // top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0 // BI_RGB
            };
            bitmap = NativeMethods.CreateDIBSection(memoryDc, ref header, 0, out var bits, 0, 0);
            if (bitmap == 0 || bits == 0)
                return null;

            var pixels = new byte[width * height * 4];
            Array.Fill(pixels, background);
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            nint previous = NativeMethods.SelectObject(memoryDc, bitmap);
            NativeMethods.DrawIconEx(memoryDc, 0, 0, icon, width, height, 0, 0, NativeMethods.DI_NORMAL);
            NativeMethods.GdiFlush();
            NativeMethods.SelectObject(memoryDc, previous);
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return pixels;
        }
        finally
        {
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            NativeMethods.DeleteDC(memoryDc);
            NativeMethods.ReleaseDC(0, screenDc);
        }
    }
}
