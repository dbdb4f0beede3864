/*
 * Runs two headless UI tests against the shared host fixture, each awaiting StartAsync before it
 * fetches any service with Get. The first toggles the start-with-system setting on the settings
 * view model and checks the autostart desktop entry under the fixture's home folder, including the
 * case where that folder disappears. The second renders a line of text into a PNG, opens it in the
 * annotation editor, presses its Copy text button and checks the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CaptureStudio.App.Editor;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Settings;
using CaptureStudio.Tests.App.Host;
using SkiaSharp;
using Xunit;

namespace CaptureStudio.Tests.App.Linux;

/// <summary>The desktop's jobs the X11 stand-in does for the program: start at login and reading text.</summary>
[Collection("Host")]
public sealed class DesktopTests(HostFixture host)
{
    [AvaloniaFact]
    public async Task StartWithTheSystemMakesAndRemovesTheAutostartEntry()
    {
        await host.StartAsync();
        var vm = host.Get<SettingsViewModel>();
        var entry = Path.Combine(host.Home, ".config/autostart/CaptureStudio.desktop");

        vm.StartWithSystem = true;
        // Assert.Contains on the array of lines needs one whole line to match exactly, so the
        // quoting of the process path and the --tray argument must be exactly as written.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --tray", File.ReadAllLines(entry));
        vm.StartWithSystem = false;
        Assert.False(File.Exists(entry));

        // With the folder gone meanwhile, turning it off is still stored as off.
        vm.StartWithSystem = true;
        // Removes the autostart folder recursively, entry and all, so turning the setting off next
        // finds no file to delete.
        Directory.Delete(Path.GetDirectoryName(entry)!, true);
        vm.StartWithSystem = false;
        // Reads the store rather than the view model, so this checks what was stored.
        Assert.False(host.Get<ISettingsStore>().Current.StartWithSystem);
    }

    [AvaloniaFact]
    public async Task ImageEditorCopiesTheTextOfALine()
    {
        await host.StartAsync();
        var path = Path.Combine(host.Home, "line.png");
        // The using block closes the PNG file at its closing brace, before the editor opens it.
        using (var bitmap = new SKBitmap(480, 60))
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 28))
        using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        using (var file = File.Create(path))
        {
            canvas.Clear(SKColors.White);
            // Baseline at y = 40 with a 28-point font keeps the glyphs inside the 60-pixel-high
            // bitmap.
            canvas.DrawText("Hello from the screen", 12, 40, font, ink);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        var windows = new List<Window>();
        // The class handler records every window that opens anywhere; disposing the subscription
        // at the end of the method removes it.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => windows.Add(w));
        await host.Get<AnnotationEditorService>().OpenAsync(path);
        var editor = windows[0];
        // Single throws unless exactly one button holds a TextBlock reading "Copy text".
        var copyText = editor.GetVisualDescendants().OfType<Button>()
            .Single(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Copy text"));
        Assert.True(copyText.IsVisible);

        copyText.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The second window is the notice that must read "Text copied".
        await HostFixture.Until(() => windows.Count > 1);
        Assert.Contains(windows[1].GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Text copied");
        // Exact comparison: the recognised text must be the whole drawn line with nothing added.
        Assert.Equal("Hello from the screen", await editor.Clipboard!.GetTextAsync());
        editor.Close();
    }
}
