// Stands in for the Windows global hotkeys (RegisterHotKey with a message window): XGrabKey on the
// X root window, with a thread reading the key presses and running their actions on the UI thread,
// so a combination pressed anywhere on the display (or sent with `xdotool key`) fires it.
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CaptureStudio.Core.Settings;
using static CaptureStudio.App.Platform.X11.X11Native;

namespace CaptureStudio.App.Platform.X11;

internal sealed class X11Hotkeys : IGlobalHotkeys
{
    /// <summary>Caps Lock and Num Lock are left out of the match, so each key is grabbed with every mix of them.</summary>
    private static readonly uint[] LockVariants = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];

    /// <summary>The error XGrabKey met while <see cref="RecordError"/> stands in for the usual handler.</summary>
    private static int _grabError;
    private static nint _grabbing;
    private static readonly XErrorHandler RecordError = (display, errorEvent) =>
    {
        // XErrorEvent: int type, Display*, XID resourceid, unsigned long serial, then error_code.
        if (display == _grabbing) _grabError = Marshal.ReadByte(errorEvent, 32);
        return 0;
    };

    private readonly nint _display = Open();
    private readonly nint _root;
    private readonly object _gate = new();
    private readonly List<(int KeyCode, uint Mask, Action Action)> _keys = [];
    private readonly Thread _thread;
    private volatile bool _disposed;

    public X11Hotkeys()
    {
        _root = XDefaultRootWindow(_display);
        _thread = new Thread(Listen) { IsBackground = true, Name = "X11 hotkeys" };
        _thread.Start();
    }

    public bool Register(int id, Hotkey key, Action action)
    {
        // HotkeyManager registers every row; a cleared one holds no key and cannot conflict.
        if (!key.IsAssigned) return true;
        lock (_gate)
        {
            var keysym = Keysym(key.VirtualKey);
            int keycode = keysym == 0 ? 0 : XKeysymToKeycode(_display, keysym);
            var mask = Mask(key.Modifiers);
            // A key with no place on this keyboard, or one this program already holds, cannot be had.
            if (keycode == 0 || _keys.Any(k => k.KeyCode == keycode && k.Mask == mask)) return false;

            // A grab another client holds fails later, as an X error: it is caught by syncing with a
            // handler of our own in place, and the usual one is put back straight after.
            _grabbing = _display;
            _grabError = 0;
            var usual = XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(RecordError));
            foreach (var locks in LockVariants)
                XGrabKey(_display, keycode, mask | locks, _root, false, GrabModeAsync, GrabModeAsync);
            XSync(_display, false);
            XSetErrorHandler(usual);
            if (_grabError == BadAccess)
            {
                foreach (var locks in LockVariants) XUngrabKey(_display, keycode, mask | locks, _root);
                XSync(_display, false);
                return false;
            }
            _keys.Add((keycode, mask, action));
            return true;
        }
    }

    public void UnregisterAll()
    {
        lock (_gate)
        {
            XUngrabKey(_display, AnyKey, AnyModifier, _root);
            XSync(_display, false);
            _keys.Clear();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _thread.Join();
        XCloseDisplay(_display);
    }

    private void Listen()
    {
        var xEvent = Marshal.AllocHGlobal(192);
        var poll = new PollFd { fd = XConnectionNumber(_display), events = PollIn };
        while (!_disposed)
        {
            lock (_gate)
            {
                while (XPending(_display) > 0)
                {
                    XNextEvent(_display, xEvent);
                    // XKeyEvent: int type at 0, unsigned int state at 80 and keycode at 84.
                    if (Marshal.ReadInt32(xEvent) != KeyPress) continue;
                    var state = (uint)Marshal.ReadInt32(xEvent, 80) & ~(LockMask | Mod2Mask);
                    var keycode = Marshal.ReadInt32(xEvent, 84);
                    foreach (var key in _keys.Where(k => k.KeyCode == keycode && k.Mask == state))
                        Dispatcher.UIThread.Post(key.Action);
                }
            }
            // Wakes for the next event, or to notice Dispose.
            X11Native.poll(ref poll, 1, 200);
        }
        Marshal.FreeHGlobal(xEvent);
    }

    private static uint Mask(HotkeyModifiers modifiers) =>
        (modifiers.HasFlag(HotkeyModifiers.Control) ? ControlMask : 0)
        | (modifiers.HasFlag(HotkeyModifiers.Alt) ? Mod1Mask : 0)
        | (modifiers.HasFlag(HotkeyModifiers.Shift) ? ShiftMask : 0)
        | (modifiers.HasFlag(HotkeyModifiers.Cmd) ? Mod4Mask : 0);

    /// <summary>The X keysym for a Win32 virtual-key code of the keys HotkeyBox takes, or 0 for any other.</summary>
    private static nuint Keysym(int virtualKey) => virtualKey switch
    {
        >= 0x41 and <= 0x5A => (nuint)(virtualKey + 0x20),          // A–Z: XK_a–XK_z
        >= 0x30 and <= 0x39 => (nuint)virtualKey,                   // 0–9: XK_0–XK_9
        >= 0x70 and <= 0x87 => (nuint)(0xFFBE + virtualKey - 0x70), // F1–F24: XK_F1–XK_F24
        _ => 0
    };
}
