/*
 * Turns a stored shortcut into readable text, or "Not set" when it is unassigned. The modifiers
 * always come in the same order, Ctrl, Alt, Shift, then Win/Cmd, followed by the key name, all
 * joined with "+".
 */
using CaptureStudio.Core.Settings;

namespace CaptureStudio.App.Services;

/// <summary>A shortcut as people read it, e.g. "Ctrl+Shift+R".</summary>
public static class HotkeyText
{
    public static string Format(Hotkey hotkey)
    {
        if (!hotkey.IsAssigned) return "Not set";

        // Control|Shift with key 0x52 becomes "Ctrl+Shift+R", whatever order the flags were set
        // in.
        var parts = new List<string>();
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        // The same flag is labelled "Cmd" on macOS and "Win" everywhere else.
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Cmd)) parts.Add(OperatingSystem.IsMacOS() ? "Cmd" : "Win");
        // Letters and digits map to their own character, 0x70–0x87 to F1–F24, 0x60–0x69 to "Num
        // 0"–"Num 9", and an unlisted code such as 0xFF to "Key FF".
        parts.Add(KeyName(hotkey.VirtualKey));
        return string.Join("+", parts);
    }

    /// <summary>The name of a Windows virtual-key code, the form every shortcut is stored in.</summary>
    private static string KeyName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2C => "PrtSc",
        0x2D => "Insert",
        0x2E => "Delete",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => $"Key {vk:X2}"
    };
}
