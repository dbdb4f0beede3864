using Avalonia.Controls;
using CaptureStudio.Core.Capture;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// What the Record page's small monitor map shows, in virtual-desktop pixels. The display service
/// reports each monitor's bounds but not where its taskbar sits, so only the shape is filled in;
/// the taskbar edge, its extents and the focus point keep their defaults.
/// </summary>
public sealed partial class TaskbarMapViewModel : ObservableObject
{
    [ObservableProperty] private bool _showMap;
    [ObservableProperty] private double _screenW;
    [ObservableProperty] private double _screenH;
    [ObservableProperty] private double _originX;
    [ObservableProperty] private Dock? _edge;
    [ObservableProperty] private double _primaryHLeft;
    [ObservableProperty] private double _primaryHRight;
    [ObservableProperty] private double _primaryVTop;
    [ObservableProperty] private double _primaryVBottom;
    [ObservableProperty] private double _focusX;
    [ObservableProperty] private double _focusY;

    /// <summary>The view reads the taskbar's extents under these shorter names.</summary>
    public double HLeft => PrimaryHLeft;
    public double HRight => PrimaryHRight;
    public double VTop => PrimaryVTop;
    public double VBottom => PrimaryVBottom;

    /// <summary>Shows <paramref name="monitor"/>'s shape; null hides the map.</summary>
    public void Show(MonitorInfo? monitor)
    {
        ShowMap = monitor is not null;
        ScreenW = monitor?.Bounds.Width ?? 0;
        ScreenH = monitor?.Bounds.Height ?? 0;
        OriginX = monitor?.Bounds.X ?? 0;
    }
}
