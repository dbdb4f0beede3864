using System.Reflection;
using Avalonia.Headless.XUnit;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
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
        var settings = new MemorySettings();
        var display = Nothing.Of<IDisplayService>();
        var platform = Nothing.Of<IPlatformIntegration>();
        var recording = new RecordingService(null!, null!, null!, null!, settings, NullLogger<RecordingService>.Instance);
        var capture = new CaptureCoordinator(recording, null!, display, null!, platform, settings, null!, null!, null!,
            NullLogger<CaptureCoordinator>.Instance);
        var vm = new RecordViewModel(capture, display, settings, recording, platform, Nothing.Of<IMediaDeviceService>())
        {
            IsAllDisplaysSource = true,
        };

        var choosing = vm.ChooseAreaCommand.ExecuteAsync(null);

        // Start checks all displays before the area, so a flag left on would record every screen.
        Assert.True(vm.IsRegionSource);
        Assert.False(vm.IsAllDisplaysSource);
        // The headless host has no main window to anchor the area selector to.
        await Assert.ThrowsAsync<InvalidOperationException>(() => choosing);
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
