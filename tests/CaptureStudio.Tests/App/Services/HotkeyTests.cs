/*
 * Checks how HotkeyText.Format turns a Hotkey into readable text, and how a HotkeyEntry row sets
 * and clears one HotkeySettings slot. The entry reaches that slot only through the getter and
 * setter lambdas it is given. After each edit it raises Changed once and PropertyChanged for
 * DisplayText.
 */
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Settings;
using Xunit;

namespace CaptureStudio.Tests.App.Services;

/// <summary>How shortcuts read, and the settings rows that set and clear them.</summary>
public sealed class HotkeyTests
{
    /// <summary>
    /// Each row's expected text names its key code. A key of 0 counts as unassigned, so Control
    /// with key 0 still reads Not set.
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x52, "Ctrl+Shift+R")]
    [InlineData(HotkeyModifiers.Alt, 0x77, "Alt+F8")]
    [InlineData(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x2C, "Ctrl+Alt+PrtSc")]
    [InlineData(HotkeyModifiers.None, 0x35, "5")]
    [InlineData(HotkeyModifiers.Control, 0, "Not set")]
    public void FormatsAShortcutAsItReads(HotkeyModifiers modifiers, int key, string expected)
        => Assert.Equal(expected, HotkeyText.Format(new Hotkey(modifiers, key)));

    [Fact]
    public void AnEntryAssignsAndClearsTheStoredShortcut()
    {
        var settings = new HotkeySettings();
        // The entry reads and writes settings only through these two lambdas, so the later checks
        // on settings.ScreenshotRegion show that the setter ran.
        var entry = new HotkeyEntry(HotkeyAction.ScreenshotRegion, "Screenshot: region",
            () => settings.ScreenshotRegion, v => settings.ScreenshotRegion = v);
        var changes = 0;
        var shown = new List<string?>();
        entry.Changed += (_, _) => changes++;
        entry.PropertyChanged += (_, e) => shown.Add(e.PropertyName);

        entry.Assign(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x53);
        Assert.Equal(new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x53), settings.ScreenshotRegion);
        Assert.Equal("Ctrl+Shift+S", entry.DisplayText);

        entry.ClearCommand.Execute(null);
        Assert.False(settings.ScreenshotRegion.IsAssigned);
        Assert.Equal("Not set", entry.DisplayText);
        // Two edits, assign then clear, give two Changed events and two DisplayText notifications,
        // and no other property is announced.
        Assert.Equal(2, changes);
        Assert.Equal([nameof(HotkeyEntry.DisplayText), nameof(HotkeyEntry.DisplayText)], shown);
    }
}
