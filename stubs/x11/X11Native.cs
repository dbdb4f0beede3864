// Stands in for the Win32 calls the Windows desktop host makes (user32/gdi32): the few Xlib
// (libX11, libXext's XShape) and libc functions the X11 desktop stand-in uses, with one shared
// connection to the X server named by DISPLAY.
using System.Runtime.InteropServices;
using System.Text;

namespace CaptureStudio.App.Platform.X11;

/// <summary>
/// Declares the Xlib, XShape and libc functions the X11 services call, and keeps one X connection,
/// opened on first use of Shared, that callers take under Gate. Open throws when XOpenDisplay gives
/// no connection. GetLongs and GetTitle read a window property with XGetWindowProperty, copy it
/// into managed memory and free the Xlib buffer in a finally block, giving an empty result when the
/// property is not set. ActiveWindow builds on GetLongs and falls back to the input focus.
/// </summary>
internal static class X11Native
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXext = "libXext.so.6";

    public const int ZPixmap = 2, IsViewable = 2, BadAccess = 10;
    public const int KeyPress = 2, GrabModeAsync = 1, AnyKey = 0;
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;
    public const uint AnyModifier = 1 << 15, Button1Mask = 1 << 8, Button3Mask = 1 << 10;
    public const int ShapeInput = 2, ShapeSet = 0;
    public const short PollIn = 1;
    public const int ClientMessage = 33, RevertToParent = 2;
    public const nint SubstructureNotifyMask = 1 << 19, SubstructureRedirectMask = 1 << 20;

    private static nint _shared;

    /// <summary>Serialises every use of <see cref="Shared"/>: one thread talks on it at a time.</summary>
    public static readonly object Gate = new();

    /// <summary>The connection the display service, screenshots and pointer share; used under <see cref="Gate"/>.</summary>
    public static nint Shared => _shared != 0 ? _shared : _shared = Open();

    /// <summary>The DISPLAY this program runs on, as x11grab takes it.</summary>
    public static string DisplayName => Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";

    /// <summary>
    /// A new connection. Its X errors go to the handler in place: Avalonia's, which records them
    /// and carries on, so a window that goes away while it is read only yields nothing.
    /// </summary>
    public static nint Open()
    {
        var display = XOpenDisplay(null);
        if (display == 0)
            throw new InvalidOperationException($"Cannot connect to the X server at DISPLAY={DisplayName}.");
        return display;
    }

    /// <summary>A window property as an array of longs (XIDs, cardinals); empty when it is not set.</summary>
    public static nint[] GetLongs(nint display, nint window, string property)
    {
        // At most 4096 values are asked for and the bytes left over are ignored, so a longer
        // property comes back cut short. With format 32, Xlib hands each item back as a C long,
        // which nint matches on 64-bit Linux.
        if (XGetWindowProperty(display, window, XInternAtom(display, property, false), 0, 4096, false, 0,
                out _, out var format, out var count, out _, out var data) != 0 || data == 0)
            return [];
        try
        {
            if (format != 32) return [];
            var values = new nint[(int)count];
            Marshal.Copy(data, values, 0, values.Length);
            return values;
        }
        finally
        {
            XFree(data);
        }
    }

    /// <summary>The active window: _NET_ACTIVE_WINDOW from the window manager, else the input focus.</summary>
    public static nint ActiveWindow(nint display)
    {
        var ewmh = GetLongs(display, XDefaultRootWindow(display), "_NET_ACTIVE_WINDOW");
        if (ewmh.Length > 0) return ewmh[0];
        XGetInputFocus(display, out var focus, out _);
        return focus;
    }

    /// <summary>The window's title: _NET_WM_NAME (UTF-8), else WM_NAME; empty when it has none.</summary>
    public static string GetTitle(nint display, nint window)
    {
        if (XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", false), 0, 4096, false,
                XInternAtom(display, "UTF8_STRING", false), out _, out var format, out var count, out _, out var data) == 0 && data != 0)
        {
            try
            {
                if (format == 8 && count > 0)
                {
                    var bytes = new byte[(int)count];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            finally
            {
                XFree(data);
            }
        }
        if (XFetchName(display, window, out var name) == 0 || name == 0) return string.Empty;
        try
        {
            return Marshal.PtrToStringUTF8(name) ?? string.Empty;
        }
        finally
        {
            XFree(name);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int XErrorHandler(nint display, nint errorEvent);

    [StructLayout(LayoutKind.Sequential)]
    public struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public nint visual, root;
        public int c_class, bit_gravity, win_gravity, backing_store;
        public nint backing_planes, backing_pixel;
        public int save_under;
        public nint colormap;
        public int map_installed, map_state;
        public nint all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    /// <summary>XClientMessageEvent with 32-bit data, at the size of the XEvent union XSendEvent reads.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    public struct XClientMessageEvent
    {
        public int type;
        public nint serial;
        public int send_event;
        public nint display, window, message_type;
        public int format;
        public nint data0, data1, data2, data3, data4;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PollFd
    {
        public int fd;
        public short events, revents;
    }

    [DllImport(LibX11)] private static extern nint XOpenDisplay(string? name);
    [DllImport(LibX11)] public static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] public static extern nint XSetErrorHandler(nint handler);
    [DllImport(LibX11)] public static extern nint XDefaultRootWindow(nint display);
    [DllImport(LibX11)] public static extern int XDefaultScreen(nint display);
    [DllImport(LibX11)] public static extern int XDisplayWidth(nint display, int screen);
    [DllImport(LibX11)] public static extern int XDisplayHeight(nint display, int screen);
    [DllImport(LibX11)] public static extern int XConnectionNumber(nint display);
    [DllImport(LibX11)] public static extern int XFree(nint data);
    [DllImport(LibX11)] public static extern int XFlush(nint display);
    [DllImport(LibX11)] public static extern int XSync(nint display, bool discard);
    [DllImport(LibX11)] public static extern int XPending(nint display);
    [DllImport(LibX11)] public static extern int XNextEvent(nint display, nint eventReturn);
    [DllImport(LibX11)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);

    [DllImport(LibX11)]
    public static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length,
        bool delete, nint requestedType, out nint actualType, out int actualFormat, out nuint count, out nuint bytesAfter, out nint data);

    [DllImport(LibX11)] public static extern int XFetchName(nint display, nint window, out nint name);
    [DllImport(LibX11)] public static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);

    [DllImport(LibX11)]
    public static extern bool XTranslateCoordinates(nint display, nint source, nint destination, int x, int y, out int destX, out int destY, out nint child);

    [DllImport(LibX11)]
    public static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);

    [DllImport(LibX11)] public static extern int XGetInputFocus(nint display, out nint focus, out int revertTo);
    [DllImport(LibX11)] public static extern int XSetInputFocus(nint display, nint focus, int revertTo, nint time);

    [DllImport(LibX11)]
    public static extern int XSendEvent(nint display, nint window, bool propagate, nint eventMask, ref XClientMessageEvent message);

    [DllImport(LibX11)]
    public static extern bool XQueryPointer(nint display, nint window, out nint root, out nint child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [DllImport(LibX11)]
    public static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nuint planeMask, int format);

    [DllImport(LibX11)] public static extern int XDestroyImage(nint image);
    [DllImport(LibX11)] public static extern byte XKeysymToKeycode(nint display, nuint keysym);

    [DllImport(LibX11)]
    public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint grabWindow, bool ownerEvents, int pointerMode, int keyboardMode);

    [DllImport(LibX11)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint grabWindow);

    [DllImport(LibXext)]
    public static extern void XShapeCombineRectangles(nint display, nint window, int destKind, int xOffset, int yOffset,
        nint rectangles, int count, int operation, int ordering);

    [DllImport("libc")] public static extern int poll(ref PollFd fds, nuint count, int timeout);
}
