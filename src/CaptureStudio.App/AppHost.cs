/*
 * Builds the application's dependency-injection host: it creates the data directory, configures
 * the global Serilog logger, then registers storage, capture, media, licensing and view-model
 * services as singletons, each built lazily on first resolution. Several factories pass lambdas
 * rather than values, so the current settings are read at call time instead of being frozen when
 * the service is created. The platform branch picks one capture implementation for the running OS,
 * and licensing and update checking read embedded key files through ReadAsset.
 */
using CaptureStudio.App.Editor;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Platform.Mac;
using CaptureStudio.App.Platform.Windows;
using CaptureStudio.App.Platform.X11;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Capture.Mac;
using CaptureStudio.Capture.Windows;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CaptureStudio.Core.Updates;
using CaptureStudio.Data;
using CaptureStudio.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace CaptureStudio.App;

/// <summary>
/// Composition root. Core/Data are framework-agnostic, so the App project wires services +
/// ViewModels together and is the single host for the Generic Host.
/// </summary>
public static class AppHost
{
    /// <summary>
    /// Logger setup and directory creation happen here, before the host exists, so anything
    /// resolved later can log and write to disk.
    /// </summary>
    public static IHost Build()
    {
        // CreateDirectory does nothing when the folder already exists, so repeated launches are
        // harmless.
        Directory.CreateDirectory(AppPaths.DataDirectory);

        // The date is inserted into the file name on each daily roll, each file is capped at 1024
        // * 1024 * 1024 bytes (1 GiB), and only the newest 14 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogsDirectory, "capturestudio-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            // We drive Serilog ourselves — skip the default providers to avoid duplicate output
            // while keeping the host.
            DisableDefaults = true
        });
        var services = builder.Services;

        // Routes Microsoft.Extensions.Logging ILogger<T> requests to the static Log.Logger
        // configured above, which is why the factories below can resolve typed loggers.
        services.AddSerilog();

        services.AddSingleton<ISettingsStore>(sp =>
            new JsonSettingsStore(AppPaths.SettingsFile, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<JsonSettingsStore>>()));
        services.AddSingleton(sp =>
            new LibraryDatabase(AppPaths.DatabaseFile, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LibraryDatabase>>()));
        services.AddSingleton<IProjectRepository, SqliteProjectRepository>();
        services.AddSingleton<IScreenshotRepository, SqliteScreenshotRepository>();
        // The projects-directory delegate re-reads ISettingsStore.Current on each call, so a
        // changed setting reaches ProjectService without rebuilding it.
        services.AddSingleton<IProjectService>(sp =>
            new ProjectService(
                sp.GetRequiredService<IProjectRepository>(),
                () => sp.GetRequiredService<ISettingsStore>().Current.ProjectsDirectory,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ProjectService>>()));
        services.AddSingleton(sp =>
        {
            // ActivatorUtilities fills the constructor from the container; the camera gate is then
            // attached as a delegate, so the licence is checked each time the camera is queried
            // rather than once here.
            var recording = ActivatorUtilities.CreateInstance<RecordingService>(sp);
            var licence = sp.GetRequiredService<LicenceService>();
            recording.CameraAllowed = () => licence.IsEnabled("recording.camera");
            return recording;
        });
        // Thumbnails go to a fixed app-path directory, while everything else, including the
        // repository and encoder, comes from the container.
        services.AddSingleton(sp =>
            new ScreenshotService(
                sp.GetRequiredService<CaptureStudio.Core.Capture.IScreenshotCapturer>(),
                sp.GetRequiredService<CaptureStudio.Core.Capture.IImageEncoder>(),
                sp.GetRequiredService<IScreenshotRepository>(),
                sp.GetRequiredService<ISettingsStore>(),
                AppPaths.ScreenshotThumbnailsDirectory,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScreenshotService>>()));

        // A single platform port behind one seam, chosen by the system the app runs on.
        if (OperatingSystem.IsWindows()) { services.AddWindowsCapture(); services.AddSingleton<IPlatformIntegration, WindowsPlatformIntegration>(); }
        else if (OperatingSystem.IsMacOS()) { services.AddMacCapture(); services.AddSingleton<IPlatformIntegration, MacPlatformIntegration>(); }
        else services.AddX11Desktop();

        services.AddSingleton<ThemeService>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<CaptureCoordinator>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<HotkeyManager>();
        services.AddSingleton<AnnotationEditorService>();
        // TemplateStore takes only a path, so a plain factory ignoring the provider is enough.
        services.AddSingleton(_ => new TemplateStore(AppPaths.TemplatesDirectory));
        services.AddSingleton<EditExportService>();

        // The ONE shared media toolkit instance.
        services.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<ISettingsStore>();
            var toolkit = new MediaToolkit(
                () => settings.Current.Media.FfmpegPath, AppPaths.ToolsDirectory,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
            // ParallelJobs is read once when the toolkit is first resolved; zero or a negative
            // value leaves the queue's own default in place.
            if (settings.Current.Media.ParallelJobs > 0) toolkit.Queue.MaxParallel = settings.Current.Media.ParallelJobs;
            return toolkit;
        });

        // Licensing (public keys embedded), the licence lifecycle sync, the Pro gate and the
        // update checker.
        services.AddSingleton(sp =>
        {
            // The licence store and the machine secret both come from the platform integration, so
            // this registration depends on one being present for the running OS.
            var platform = sp.GetRequiredService<IPlatformIntegration>();
            // Assets are read as whole strings at construction; the machine secret is turned into
            // a device code by DeviceIdentity.CodeFor before being passed in.
            return new LicenceService(ReadAsset("Licensing/public.pem"), ReadAsset("Licensing/entitlements.lic"),
                platform.LicenceStore, DeviceIdentity.CodeFor(platform.MachineSecret),
                null, ReadAsset("Licensing/server-public-key.txt"));
        });
        services.AddSingleton<LicenceSync>();
        services.AddSingleton<ProGate>();
        // The update checker owns its own HttpClient with a 20-second timeout and reuses the same
        // embedded public key as licensing.
        services.AddSingleton(_ => new UpdateChecker(new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            ReadAsset("Licensing/public.pem")));

        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<RecordViewModel>();
        services.AddSingleton<ScreenshotViewModel>();
        services.AddSingleton<ProjectsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        // The media pages.
        services.AddSingleton<FfmpegSetupViewModel>();
        services.AddSingleton<MediaQueueViewModel>();
        services.AddSingleton<ConverterViewModel>();
        services.AddSingleton<EditorViewModel>();
        services.AddSingleton<TemplatesViewModel>();
        services.AddSingleton<CompressorViewModel>();
        services.AddSingleton<LicenceViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<UpdatesViewModel>();

        // Build only constructs the host; no singleton above is created until something resolves
        // it.
        return builder.Build();
    }

    private static string ReadAsset(string relative)
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri($"avares://CaptureStudio/Assets/{relative}"));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
