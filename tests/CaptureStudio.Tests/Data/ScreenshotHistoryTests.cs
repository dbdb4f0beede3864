/*
 * Runs ScreenshotService on a Library. A capture saves an image file, a thumbnail and a history
 * row, in the format set in the current settings. DeleteAsync removes the row and the thumbnail,
 * and deletes the image only when asked.
 */
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Xunit;

namespace CaptureStudio.Tests.Data;

public sealed class ScreenshotHistoryTests : IDisposable
{
    private readonly Library _library = new();

    public void Dispose() => _library.Dispose();

    [Fact]
    public async Task ScreenshotIsSavedListedAndDeletedWithAndWithoutItsFile()
    {
        var screenshots = _library.Screenshots;
        // The first capture uses the default PNG format, and its region starts left of 0.
        var png = (await screenshots.CaptureAsync(new PixelRect(-40, 0, 64, 48), "Primary display")).Record;
        _library.Settings.Current.Screenshot.Format = ImageFormat.Jpg;
        var jpg = (await screenshots.CaptureAsync(new PixelRect(0, 0, 30, 20), "Region")).Record;

        var history = await screenshots.GetHistoryAsync();
        // History equals the returned records, newest first.
        Assert.Equal([jpg, png], history);
        Assert.Equal(".jpg", Path.GetExtension(jpg.FilePath));
        var saved = SkiaImageEncoder.Decode(File.ReadAllBytes(png.FilePath));
        // SizeBytes must match the file on disk, and decoding gives back the 64×48 asked for.
        Assert.Equal((64, 48, new FileInfo(png.FilePath).Length), (saved.Width, saved.Height, png.SizeBytes));
        Assert.True(File.Exists(png.ThumbnailPath));

        await screenshots.DeleteAsync(jpg, deleteFile: false);
        Assert.True(File.Exists(jpg.FilePath));
        Assert.False(File.Exists(jpg.ThumbnailPath));
        await screenshots.DeleteAsync(png, deleteFile: true);
        Assert.False(File.Exists(png.FilePath));
        Assert.Empty(await screenshots.GetHistoryAsync());
    }
}
