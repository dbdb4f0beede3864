/*
 * Declares the Win32 constants, structs, callback delegate and user32/kernel32 imports that the
 * Windows platform code calls. WindowsHotkeys fills a WNDCLASSEX with a WndProc, registers it,
 * creates a window under HWND_MESSAGE, and binds keys with RegisterHotKey.
 * WindowsPlatformIntegration copies images to the clipboard in a fixed order: OpenClipboard,
 * EmptyClipboard, GlobalAlloc, GlobalLock, copy, GlobalUnlock, SetClipboardData, then
 * CloseClipboard. If SetClipboardData refuses a block, it calls GlobalFree. The imports marked
 * SetLastError let a following Win32Exception report the real error code.
 */
using System.Runtime.InteropServices;

namespace CaptureStudio.App.Platform.Windows;

/// <summary>The user32 and kernel32 calls the Windows platform integration makes.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// WindowsHotkeys.OnMessage acts only on this message, and its wParam carries the id that was
    /// passed to RegisterHotKey.
    /// </summary>
    public const uint WM_HOTKEY = 0x0312;
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// GetAsyncKeyState sets bit 0x8000 of its result while the button is held down.
    /// </summary>
    public const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// These bits are OR'ed onto the window's current extended style, so the style bits it already
    /// has are kept.
    /// </summary>
    public const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;
    public const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// A CF_DIB block is a 40-byte BITMAPINFOHEADER followed by the pixel rows, which is the layout
    /// ToDib builds.
    /// </summary>
    public const uint CF_DIB = 8;
    /// <summary>
    /// With this flag GlobalAlloc returns a handle rather than an address, so GlobalLock must give
    /// the address before any bytes are copied.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x2;

    /// <summary>The parent that makes a window message-only: never shown, never enumerated.</summary>
    public static readonly IntPtr HWND_MESSAGE = new(-3);

    /// <summary>
    /// The native side calls through this delegate, so the instance passed in WNDCLASSEX must stay
    /// referenced for as long as the window exists.
    /// </summary>
    public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Sequential layout makes the fields match the native struct in order, and the Unicode setting
    /// marshals both strings as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        /// <summary>
        /// The caller must set this to Marshal.SizeOf&lt;WNDCLASSEX&gt;() before calling
        /// RegisterClassEx.
        /// </summary>
        public int cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returns the class atom, or 0 on failure, which is when the caller throws a Win32Exception.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX wndClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// These W entry points read and write a 32-bit value, which is enough for the GWL_EXSTYLE bits
    /// used here.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Returns zero on failure, and in that case the memory block still belongs to the caller.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetClipboardData(uint format, IntPtr data);

    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GlobalFree(IntPtr memory);
}
