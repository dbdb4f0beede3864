using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CaptureStudio.Core.Settings;
using static CaptureStudio.App.Platform.Windows.NativeMethods;

namespace CaptureStudio.App.Platform.Windows;

/// <summary>
/// Global shortcuts through RegisterHotKey on a message-only window. The window is made on the UI
/// thread, whose Avalonia message loop delivers its WM_HOTKEY; RegisterHotKey only binds keys to a
/// window of the calling thread, so registration happens there too.
/// </summary>
internal sealed class WindowsHotkeys : IGlobalHotkeys
{
    private const string ClassName = "CaptureStudio.Hotkeys";

    /// <summary>Held in a field so the collector never frees what Windows still calls.</summary>
    private readonly WndProc _procedure;
    private readonly Dictionary<int, Action> _actions = new();

    /// <summary>The window class is registered here, so there is one of these: the platform integration's.</summary>
    public WindowsHotkeys()
    {
        _procedure = OnMessage;
        var instance = GetModuleHandle(null);
        var wndClass = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = _procedure,
            hInstance = instance,
            lpszClassName = ClassName
        };
        if (RegisterClassEx(ref wndClass) == 0) throw new Win32Exception();

        Handle = CreateWindowEx(0, ClassName, string.Empty, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
        if (Handle == IntPtr.Zero) throw new Win32Exception();
    }

    /// <summary>The message-only window; it also owns the clipboard while an image is put there.</summary>
    public IntPtr Handle { get; }

    public bool Register(int id, Hotkey key, Action action)
    {
        // A cleared shortcut is not a conflict: there is simply nothing to bind.
        if (!key.IsAssigned) return true;
        // HotkeyModifiers uses the MOD_ALT/MOD_CONTROL/MOD_SHIFT/MOD_WIN values, and VirtualKey is
        // already a Win32 VK code. MOD_NOREPEAT keeps a held combination from firing again and again.
        if (!RegisterHotKey(Handle, id, (uint)key.Modifiers | MOD_NOREPEAT, (uint)key.VirtualKey)) return false;
        _actions[id] = action;
        return true;
    }

    public void UnregisterAll()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(Handle, id);
        _actions.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        DestroyWindow(Handle);
    }

    private IntPtr OnMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg != WM_HOTKEY) return DefWindowProc(hWnd, msg, wParam, lParam);
        // Posted rather than run inside the window procedure, so an action that opens windows or
        // awaits does so from the dispatcher like any other UI work.
        if (_actions.TryGetValue((int)wParam, out var action)) Dispatcher.UIThread.Post(action);
        return IntPtr.Zero;
    }
}
