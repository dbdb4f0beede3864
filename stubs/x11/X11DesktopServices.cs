// Stands in for the Windows and macOS capture registrations (AddWindowsCapture in 006, AddMacCapture
// in 005) and their platform integrations: the whole X11 desktop host in one call, for AppHost to
// make when the program runs on neither Windows nor macOS.
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace CaptureStudio.App.Platform.X11;

public static class X11DesktopServices
{
    public static IServiceCollection AddX11Desktop(this IServiceCollection services)
    {
        services.AddSingleton<IDisplayService, X11DisplayService>();
        services.AddSingleton<IScreenshotCapturer, X11ScreenshotCapturer>();
        // The screenshot path needs the image encoder, so it is registered with the backends.
        services.AddSingleton<IImageEncoder, SkiaImageEncoder>();
        services.AddSingleton<IScreenRecorder, X11ScreenRecorder>();
        services.AddSingleton<IMediaDeviceService, X11MediaDeviceService>();
        services.AddSingleton<IPlatformIntegration, X11PlatformIntegration>();
        return services;
    }
}
