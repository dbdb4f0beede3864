using System.Runtime.InteropServices;
using System.Text;

namespace CaptureStudio.Capture.Windows.Interop;

/// <summary>
/// The Win32 functions, structs and constants the capture backends call. Functions whose failure
/// is reported through <see cref="Marshal.GetLastWin32Error"/> set SetLastError.
/// </summary>
internal static class NativeMethods
{
    /// <summary>Raster operation that copies the source; CAPTUREBLT adds layered windows.</summary>
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>
    /// Added to SRCCOPY so that BitBlt also copies layered windows, which a plain SRCCOPY blit
    /// leaves out.
    /// </summary>
    public const uint CAPTUREBLT = 0x40000000;

    /// <summary>
    /// Read into a RECT. The bounds cover the visible frame and leave out the invisible resize
    /// border.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>Non-zero for windows on another virtual desktop or suspended store apps.</summary>
    public const int DWMWA_CLOAKED = 14;
    /// <summary>
    /// Index for GetWindowLong that reads the extended window style bits.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const uint MONITORINFOF_PRIMARY = 1;
    /// <summary>
    /// With this flag MonitorFromRect returns the nearest monitor rather than zero for a rectangle
    /// outside every display.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const int MDT_EFFECTIVE_DPI = 0;
    /// <summary>
    /// The virtual screen spans every display. Its left and top are negative when a display sits
    /// left of or above the primary one.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;
    /// <summary>
    /// A bit in CURSORINFO.flags; it is clear while the cursor is hidden.
    /// </summary>
    public const int CURSOR_SHOWING = 1;
    public const uint DI_NORMAL = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Right and Bottom are exclusive, so the width is Right - Left. Field order must match the
    /// native struct because the layout is sequential.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// biSize must hold the struct's own size before the header is passed in. A negative biHeight
    /// gives a top-down DIB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    /// <summary>
    /// GetIconInfo creates both bitmaps, and the caller must delete them with DeleteObject.
    /// hbmColor is zero for a monochrome cursor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        /// <summary>
        /// A bool field marshals as a 4-byte BOOL, which keeps the offsets of the later fields
        /// correct.
        /// </summary>
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;CURSORINFO&gt;() before GetCursorInfo is called, or the
        /// call fails.
        /// </summary>
        public int cbSize;
        public int flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;MONITORINFOEX&gt;() before GetMonitorInfo. The
        /// 32-character szDevice makes that size equal the native extended struct.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// A delegate passed to an enumerator must stay referenced until the call returns. Returning
    /// false stops the enumeration.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint rect, nint data);

    // GDI
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetDC(nint hWnd);

    /// <summary>
    /// Must get the same window handle that GetDC was given.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// bits points into memory owned by the returned bitmap and stays valid only until
    /// DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER header, uint usage,
        out nint bits, nint hSection, uint offset);

    /// <summary>
    /// Returns the previously selected object, which has to be selected back in before the DC is
    /// deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool BitBlt(nint hdcDest, int x, int y, int width, int height,
        nint hdcSrc, int srcX, int srcY, uint rop);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Returns the number of bytes written, or 0 on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    public static extern int GetObject(nint obj, int size, out BITMAP bitmap);

    /// <summary>
    /// GDI batches drawing calls, so this flush has to run before DIB bits are read from the CPU.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool GdiFlush();

    // Pointer
    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// The high bit, which makes the short negative, is set while the key is down at the moment of
    /// the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CURSORINFO info);

    /// <summary>
    /// The copy belongs to the caller and must be released with DestroyIcon. The handle in
    /// CURSORINFO is shared and must not be destroyed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint CopyIcon(nint hIcon);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(nint hIcon, out ICONINFO info);

    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(nint hdc, int x, int y, nint hIcon, int width, int height,
        uint step, nint flickerFreeBrush, uint flags);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    // Monitors
    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX info);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromRect(ref RECT rect, uint flags);

    /// <summary>
    /// Returns an HRESULT rather than a BOOL; 0 means success.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    // Windows
    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    /// <summary>
    /// The length leaves out the terminating null, so the buffer for GetWindowText needs length + 1
    /// characters.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hWnd, int index);

    /// <summary>
    /// The return value is the thread id; the process id comes back through the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    /// <summary>
    /// Both overloads bind the same export. size must match the out type: 16 bytes for RECT and 4
    /// for int. A return of 0 (S_OK) means success.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    public static extern int DwmGetWindowAttributeInt(nint hwnd, int attribute, out int value, int size);

    // Direct3D ↔ WinRT
    [DllImport("d3d11.dll")]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
