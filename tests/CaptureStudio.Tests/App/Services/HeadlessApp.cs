using Avalonia;
using Avalonia.Headless;
using CaptureStudio.Tests.App.Services;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]

namespace CaptureStudio.Tests.App.Services;

/// <summary>The App, with its styles and resources, on Avalonia's headless platform for [AvaloniaFact] tests.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CaptureStudio.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
