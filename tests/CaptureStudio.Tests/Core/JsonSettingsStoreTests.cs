/*
 * Checks JsonSettingsStore against a real settings.json in a temporary folder. Saved values come
 * back in a new store, and a missing file gives defaults without writing anything. A damaged file
 * is set aside as settings.json.corrupt, and out-of-range hand edits are brought back into range.
 * Open builds a fresh store each time, so what it reads comes from disk.
 */
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Settings;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>settings.json: what is saved comes back, and a bad file never stops the app.</summary>
public sealed class JsonSettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, deleted in Dispose.
    /// </summary>
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private JsonSettingsStore Open() => new(_dir.File("settings.json"), NullLogger<JsonSettingsStore>.Instance);

    [Fact]
    public async Task SavedChangeIsReadBackByANewStore()
    {
        var store = Open();
        var changed = 0;
        store.Changed += (_, _) => changed++;
        // Current is changed in place, and only SaveAsync writes the file and raises Changed,
        // once.
        store.Current.Theme = AppTheme.Dark;
        store.Current.Recording.FrameRate = 60;
        // A negative x must survive the round trip unchanged.
        store.Current.Recording.LastRegion = new PixelRect(-10, 20, 640, 480);
        store.Current.Hotkeys.ScreenshotRegion = new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x53);

        await store.SaveAsync();

        var again = Open().Current;
        Assert.Equal(1, changed);
        Assert.Equal(AppTheme.Dark, again.Theme);
        Assert.Equal(60, again.Recording.FrameRate);
        Assert.Equal(new PixelRect(-10, 20, 640, 480), again.Recording.LastRegion);
        Assert.Equal(store.Current.Hotkeys.ScreenshotRegion, again.Hotkeys.ScreenshotRegion);
    }

    [Fact]
    public void MissingFileGivesDefaultsAndWritesNothing()
    {
        var settings = Open().Current;

        Assert.Equal(30, settings.Recording.FrameRate);
        Assert.Equal(ImageFormat.Png, settings.Screenshot.Format);
        Assert.False(settings.Hotkeys.StartStopRecording.IsAssigned);
        // Only opening must leave the folder empty, with no file created.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir.Path));
    }

    [Fact]
    public void DamagedFileGivesDefaultsAndIsKeptAsCorrupt()
    {
        // The text is cut off mid-object, so its dark theme is not applied and the default System
        // stays.
        const string damaged = "{ \"theme\": \"dark\", \"recording\": { ";
        File.WriteAllText(_dir.File("settings.json"), damaged);

        var settings = Open().Current;

        Assert.Equal(AppTheme.System, settings.Theme);
        Assert.Equal(damaged, File.ReadAllText(_dir.File("settings.json.corrupt")));
    }

    [Fact]
    public void HandEditedValuesAreBroughtIntoRange()
    {
        // Each value is out of range. Null hotkeys give unassigned keys and a blank folder gives
        // the default. Frame rate 1000 is held at 240, quality 9 gives Standard, webcam size 2
        // gives 0.5 and JPEG quality 0 is raised to 1.
        File.WriteAllText(_dir.File("settings.json"),
            """{ "hotkeys": null, "projectsDirectory": " ", "recording": { "frameRate": 1000, "quality": 9, "webcamSize": 2 }, "screenshot": { "jpegQuality": 0 } }""");

        var settings = Open().Current;

        Assert.Equal(Hotkey.None, settings.Hotkeys.PauseResumeRecording);
        Assert.Equal(AppSettings.DefaultProjectsDirectory, settings.ProjectsDirectory);
        Assert.Equal(240, settings.Recording.FrameRate);
        Assert.Equal(VideoQuality.Standard, settings.Recording.Quality);
        Assert.Equal(0.5, settings.Recording.WebcamSize);
        Assert.Equal(1, settings.Screenshot.JpegQuality);
    }
}
