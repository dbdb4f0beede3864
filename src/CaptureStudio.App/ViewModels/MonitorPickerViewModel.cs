using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.ViewModels;

/// <summary>The monitor picker's list: the Record page's monitors, and picking one selects it there.</summary>
public sealed class MonitorPickerViewModel
{
    private readonly RecordViewModel _record;

    public MonitorPickerViewModel(RecordViewModel record) => _record = record;

    public IReadOnlyList<MonitorInfo> Monitors => _record.Monitors;

    public MonitorInfo? Selected => _record.SelectedMonitor;

    public void Pick(MonitorInfo monitor) => _record.SelectedMonitor = monitor;
}
