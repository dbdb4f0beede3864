using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace CaptureStudio.Capture.Mac;

/// <summary>Wires the macOS capture backends onto the app's DI container (its composition root).</summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddMacCapture(this IServiceCollection services)
    {
        // One shared instance of each backend, as on Windows.
        services.AddSingleton<IDisplayService, MacDisplayService>();
        services.AddSingleton<IScreenshotCapturer, MacScreenshotCapturer>();
        // The screenshot path needs the image encoder, so it is registered with the backends.
        services.AddSingleton<IImageEncoder, SkiaImageEncoder>();
        services.AddSingleton<IScreenRecorder, MacScreenRecorder>();
        services.AddSingleton<IMediaDeviceService, MacMediaDeviceService>();
        return services;
    }
}
