/*
 * Decodes an image file on a worker thread and, if that succeeds, opens and activates an
 * annotation editor window for it, handing over the injected screenshot, encoder, platform, toast
 * and logging services; if reading or decoding throws, it logs a warning, shows an error toast and
 * opens no window.
 */
using Avalonia.Controls;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Services;
using CaptureStudio.Imaging;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Editor;

/// <summary>
/// Opens an image in the annotation window.
/// </summary>
public sealed class AnnotationEditorService
{
    private readonly ScreenshotService _screenshots;
    private readonly IImageEncoder _encoder;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;
    private readonly ILogger<AnnotationEditorService> _logger;

    public AnnotationEditorService(ScreenshotService screenshots, IImageEncoder encoder,
        IPlatformIntegration platform, ToastService toasts, ILogger<AnnotationEditorService> logger)
    {
        _screenshots = screenshots;
        _encoder = encoder;
        _platform = platform;
        _toasts = toasts;
        _logger = logger;
    }

    /// <summary>Opens the editor for the image at a path. The file is decoded off the UI thread.</summary>
    public async Task OpenAsync(string path)
    {
        CapturedImage image;
        try
        {
            // Both the file read and the decode run inside Task.Run, so a failure in either one
            // lands in the catch below.
            image = await Task.Run(() => SkiaImageEncoder.Decode(File.ReadAllBytes(path)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Path} for annotation", path);
            _toasts.Error("Could not open image", ex.Message);
            return;
        }
        // Reached only after a successful decode; the window gets the original path along with the
        // decoded image.
        var window = new AnnotationEditorWindow(path, image, _screenshots, _encoder, _platform, _toasts, _logger);
        window.Show();
        window.Activate();
    }
}
