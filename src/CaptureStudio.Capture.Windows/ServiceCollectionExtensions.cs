/*
 * Registers the Windows implementations of the display, screenshot, image-encoding, recording and
 * media-device interfaces as singletons, so a single instance of each is shared for the
 * container's lifetime.
 */
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace CaptureStudio.Capture.Windows;

/// <summary>Wires the Windows capture backends onto the app's DI container (its composition root).</summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsCapture(this IServiceCollection services)
    {
        services.AddSingleton<IDisplayService, WindowsDisplayService>();
        services.AddSingleton<IScreenshotCapturer, GdiScreenshotCapturer>();
        services.AddSingleton<IImageEncoder, SkiaImageEncoder>();
        services.AddSingleton<IScreenRecorder, WgcScreenRecorder>();
        services.AddSingleton<IMediaDeviceService, WindowsMediaDeviceService>();
        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
