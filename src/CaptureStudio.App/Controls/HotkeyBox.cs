using Avalonia.Controls;
using Avalonia.Input;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Settings;

namespace CaptureStudio.App.Controls;

/// <summary>
/// A read-only box showing a shortcut; with the box focused, pressing a key combination assigns it
/// to the row's <see cref="HotkeyEntry"/> (its DataContext). Only the keys the shortcuts are shown
/// and registered with are taken: letters, digits and F1–F24; any other key keeps its usual job,
/// so Tab still moves on.
/// </summary>
public sealed class HotkeyBox : TextBox
{
    public HotkeyBox() => IsReadOnly = true;

    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var modifiers = HotkeyModifiers.None;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) modifiers |= HotkeyModifiers.Control;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) modifiers |= HotkeyModifiers.Shift;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) modifiers |= HotkeyModifiers.Cmd;
        // Win32 virtual-key codes: 'A'–'Z' 0x41–0x5A, '0'–'9' 0x30–0x39, F1–F24 0x70–0x87.
        int? vk = e.Key switch
        {
            >= Key.A and <= Key.Z => 0x41 + (e.Key - Key.A),
            >= Key.D0 and <= Key.D9 => 0x30 + (e.Key - Key.D0),
            >= Key.F1 and <= Key.F24 => 0x70 + (e.Key - Key.F1),
            _ => null,
        };
        if (vk is null || DataContext is not HotkeyEntry entry)
        {
            base.OnKeyDown(e);
            return;
        }
        entry.Assign(modifiers, vk.Value);
        e.Handled = true;
    }
}
