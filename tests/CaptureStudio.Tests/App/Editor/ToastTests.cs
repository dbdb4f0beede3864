using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using Xunit;

namespace CaptureStudio.Tests.App.Editor;

/// <summary>The toast the editor and the recorder report through.</summary>
public sealed class ToastTests
{
    /// <summary>Answers every platform call with its default; the toast only asks to be kept out of captures.</summary>
    public class NoPlatform : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    [AvaloniaFact]
    public void FitsItsTextAndSitsInTheBottomRightCorner()
    {
        Window? toast = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => toast = w);

        new ToastService(DispatchProxy.Create<IPlatformIntegration, NoPlatform>()).Error("Could not save", "Disk full.");
        Dispatcher.UIThread.RunJobs();

        var area = toast!.Screens.Primary!.WorkingArea;
        // A one-line error is shorter than the 130 the card starts from, and its bottom-right
        // corner sits 16 from the working area's.
        Assert.InRange(toast.ClientSize.Height, 40, 110);
        Assert.Equal(area.Right - 16, toast.Position.X + (int)toast.ClientSize.Width);
        Assert.Equal(area.Bottom - 16, toast.Position.Y + (int)Math.Round(toast.ClientSize.Height));
        toast.Close();
    }
}
