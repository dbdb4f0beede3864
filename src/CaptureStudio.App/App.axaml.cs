/*
 * Starts the desktop app in stages: a splash window shows first, then StartAsync runs later on the
 * UI thread to build and start the host, apply language and theme, scan the project library and
 * load the main view models. It then swaps the splash for the main window, or for the tray alone
 * when started with --tray. Any startup exception replaces this with an error dialog whose closing
 * ends the process with code 1. Shutdown, run on desktop exit, disposes the hotkeys, stops and
 * disposes the host and flushes the log.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using Avalonia.Threading;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Services;
using CaptureStudio.App.Views;
using CaptureStudio.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace CaptureStudio.App;

public class App : Application
{
    /// <summary>
    /// Null until StartAsync builds it; Shutdown sets it back to null so teardown happens once.
    /// </summary>
    private IHost? _host;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Give the icon-only RepeatButtons an accessible name so screen readers announce them.
        Control.LoadedEvent.AddClassHandler<RepeatButton>((button, _) =>
        {
            // Names are filled in only when none is set and the button is one of the two named
            // template parts, so any name already given is kept.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(button)) &&
                button.Name is "PART_IncreaseButton" or "PART_DecreaseButton")
                AutomationProperties.SetName(button,
                    button.Name == "PART_IncreaseButton" ? "Increase" : "Decrease");
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Show a minimal window immediately so the app feels responsive while data loads.
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            // MainWindow is reassigned to the real window before the splash closes, so closing the
            // splash does not end the app.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            splash.Show();

            desktop.Exit += (_, _) => Shutdown();

            // Posting at Background priority lets the splash render before the slow startup work
            // begins.
            Dispatcher.UIThread.Post(() => StartAsync(desktop, splash), DispatcherPriority.Background);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Initialises the host and swaps the splash for the main window.</summary>
    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        try
        {
            _host = AppHost.Build();
            await _host.StartAsync();

            var services = _host.Services;
            // Resolved only so the service gets created now; the instance itself is discarded.
            _ = services.GetRequiredService<ProGate>();
            var logger = services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("Melvoro CaptureStudio starting on {OS}", Environment.OSVersion);

            var settings = services.GetRequiredService<ISettingsStore>();
            // Language and theme are applied before any view model or window below is created.
            Localisation.Apply(settings.Current.Language);
            services.GetRequiredService<ThemeService>().Apply(settings.Current.Theme);

            splash.SetStatus("Checking your library…");
            // The library scan runs on the thread pool so the splash stays responsive.
            var scan = await Task.Run(() => services.GetRequiredService<CaptureStudio.Core.Projects.IProjectService>()
                .ScanLibraryAsync());
            if (scan.Interrupted > 0)
                logger.LogWarning("{Count} recording(s) were interrupted by an earlier exit", scan.Interrupted);

            var vm = services.GetRequiredService<ViewModels.MainWindowViewModel>();
            await services.GetRequiredService<ViewModels.ProjectsViewModel>().LoadAsync();
            await services.GetRequiredService<ViewModels.ScreenshotViewModel>().LoadAsync();

            var platform = services.GetRequiredService<CaptureStudio.App.Platform.IPlatformIntegration>();
            var tray = services.GetRequiredService<TrayService>();
            tray.Apply();

            var window = new MainWindow
            {
                DataContext = vm,
                Capture = services.GetRequiredService<CaptureCoordinator>(),
                Tray = tray
            };
            window.ApplyPlatformChrome(platform.IsMac);
            desktop.MainWindow = window;

            // With --tray and a tray that keeps running, only the splash closes and no window
            // appears; with --tray but no such tray, the window is shown minimized.
            var startInTray = desktop.Args?.Contains("--tray") == true;
            if (startInTray && tray.KeepsRunning)
                splash.Close();
            else { window.Show(); if (startInTray) window.WindowState = WindowState.Minimized; splash.Close(); }

            SingleInstance.Listen(TrayService.ShowMainWindow, tray.Quit);
            // The host takes SIGTERM and Ctrl+C as a request to stop; the app then quits as from the
            // tray, since the host alone would swallow the signal and leave the program running.
            services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping
                .Register(() => Dispatcher.UIThread.Post(tray.Quit));

            services.GetRequiredService<ViewModels.SettingsViewModel>().ApplyHotkeys();
            // Not awaited, so the update check runs alongside the remaining startup.
            services.GetRequiredService<ViewModels.UpdatesViewModel>().CheckOnStartupAsync();
            services.GetRequiredService<LicenceSync>().Start();

            // The interrupted-recordings notice waits until the main window is up, so the dialog
            // has a window to sit on.
            if (scan.Interrupted > 0)
                await services.GetRequiredService<DialogService>().ShowMessageAsync(
                    "Recording interrupted",
                    $"{scan.Interrupted} recording(s) did not finish because CaptureStudio closed unexpectedly. " +
                    $"They are kept in Projects, marked Interrupted. Their video may be incomplete.");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Startup failed");
            // The dialog becomes MainWindow before the splash closes, so the app stays open until
            // the user dismisses it.
            var dialog = new DialogWindow("CaptureStudio could not start",
                ex.Message + "\n\nDetails were written to the log in " + AppPaths.LogsDirectory + ".",
                "Close", null, false);
            dialog.Closed += (_, _) => desktop.Shutdown(1);
            desktop.MainWindow = dialog;
            dialog.Show();
            splash.Close();
        }
    }

    private void Shutdown()
    {
        // Taking a local copy and clearing the field makes any second call return early.
        var host = _host;
        if (host is null) return;
        _host = null;
        try
        {
            // Hotkeys are released before the host stops.
            host.Services.GetService<CaptureStudio.App.Platform.IPlatformIntegration>()?.Hotkeys?.Dispose();
            // Blocks the calling thread for up to three seconds while hosted services stop.
            host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            host.Dispose();
        }
        finally
        {
            // The log is flushed even when stopping or disposing the host throws.
            Log.CloseAndFlush();
        }
    }
}
