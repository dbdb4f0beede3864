/*
 * A thin front for Toast.Show. Show passes a title, message, optional thumbnail and actions
 * through with the final flag false, while Error sends the title and message with no thumbnail or
 * actions and that flag true.
 */
using Avalonia.Media.Imaging;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;

namespace CaptureStudio.App.Services;

/// <summary>Small confirmations and recoverable errors, always one click away from an exit.</summary>
public sealed class ToastService
{
    private readonly IPlatformIntegration _platform;

    public ToastService(IPlatformIntegration platform)
    {
        _platform = platform;
    }

    public void Show(string title, string message, Bitmap? thumbnail = null, params ToastAction[] actions) =>
        Toast.Show(title, message, thumbnail, actions, _platform, false);

    public void Error(string title, string message) =>
        Toast.Show(title, message, null, [], _platform, true);
}
