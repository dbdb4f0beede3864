using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CaptureStudio.App.Controls;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.App.Views;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Record;

/// <summary>The Record page's choice of what to record.</summary>
public sealed class RecordViewModelTests
{
    [AvaloniaFact]
    public async Task ChoosingAnAreaTurnsAllDisplaysOff()
    {
        var vm = NewViewModel();
        vm.IsAllDisplaysSource = true;

        var choosing = vm.ChooseAreaCommand.ExecuteAsync(null);

        // Start checks all displays before the area, so a flag left on would record every screen.
        Assert.True(vm.IsRegionSource);
        Assert.False(vm.IsAllDisplaysSource);
        // The headless host has no main window to anchor the area selector to.
        await Assert.ThrowsAsync<InvalidOperationException>(() => choosing);
    }

    /// <summary>With no display to draw on, the area selector ends as cancelled instead of waiting forever.</summary>
    [AvaloniaFact]
    public async Task AnAreaWithNoDisplayToDrawOnIsCancelled()
    {
        var anchor = new Window();
        anchor.Show();

        var selection = RegionSelector.SelectAsync(anchor, [], new RegionSelectorOptions { Hint = "Drag an area" });

        Assert.Null(await selection.WaitAsync(TimeSpan.FromSeconds(10)));
        anchor.Close();
    }

    /// <summary>The page's monitor map keeps following its view model after the page is left and shown again.</summary>
    [AvaloniaFact]
    public void TheMonitorMapFollowsTheViewModelAfterThePageIsShownAgain()
    {
        var vm = NewViewModel();
        var view = new RecordView { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();
        window.Content = null;
        window.Content = view;
        Dispatcher.UIThread.RunJobs();

        vm.TaskbarMap.Show(new MonitorInfo(1, "screen", new PixelRect(0, 0, 1600, 900), true, 1));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(1600, view.FindControl<TaskbarMapControl>("TaskbarMapEdge")!.ScreenW);
        window.Close();
    }

    private static RecordViewModel NewViewModel()
    {
        var settings = new MemorySettings();
        var display = Nothing.Of<IDisplayService>();
        var platform = Nothing.Of<IPlatformIntegration>();
        var recording = new RecordingService(null!, null!, null!, null!, settings, NullLogger<RecordingService>.Instance);
        var capture = new CaptureCoordinator(recording, null!, display, null!, platform, settings, null!, null!, null!,
            NullLogger<CaptureCoordinator>.Instance);
        return new RecordViewModel(capture, display, settings, recording, platform, Nothing.Of<IMediaDeviceService>());
    }

    private sealed class MemorySettings : ISettingsStore
    {
        public AppSettings Current { get; } = new();
        public event EventHandler? Changed { add { } remove { } }
        public Task SaveAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>Any interface, every call answered with nothing: false, zero, null or an empty list.</summary>
    public class Nothing : DispatchProxy
    {
        public static T Of<T>() where T : class => Create<T, Nothing>();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
