using Avalonia;
using CaptureStudio.App.Services;

namespace CaptureStudio.App;

internal static class Program
{
    // [STAThread] matters: GDI/Windows primitives and the Avalonia UI require an STA thread.
    [STAThread]
    public static int Main(string[] args)
    {
        // A second launch acts on the running copy instead of starting a new one.
        using var instanceLock = new System.Threading.Mutex(true, "MelvoroLabs.CaptureStudio.SingleInstance", out var primary);
        // A second launch exits with code 0 without starting Avalonia.
        if (!primary)
        {
            // A tray launch does not signal the already-running copy.
            if (!args.Contains("--tray")) SingleInstance.SignalRunningCopy();
            return 0;
        }

        // Blocks until the last window closes and returns the app's exit code.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia's visual designer locates this factory method.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
