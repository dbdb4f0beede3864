/*
 * A view model for the recording page. The constructor restores the last recording choices from
 * the settings store into bindable properties. Each later change is written back through Save,
 * which also works out again which preset the settings now match. Choosing a preset works the
 * other way: it applies the preset to the settings and pushes the values back into the properties,
 * with _applyingPreset keeping the two paths from feeding each other. Audio level meters run only
 * while the page is visible and no recording is active, and UpdateMeter restarts them whenever
 * those inputs change. Start turns the source flags into a capture target for CaptureCoordinator,
 * and RecordingService state changes are posted to the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using Avalonia;
using Avalonia.Threading;
using System.Collections.ObjectModel;

namespace CaptureStudio.App.ViewModels;

public sealed partial class RecordViewModel : ObservableObject
{
    public bool SupportsSystemAudio { get; }
    public bool SupportsWebcam { get; }
    public bool SupportsMeters { get; }
    /// <summary>
    /// True only when meters are supported, there is at least one audio input (system audio, or a
    /// microphone entry whose id is not null, so "No microphone" does not count) and no recording
    /// is running.
    /// </summary>
    public bool ShowMeters => SupportsMeters && (RecordSystemAudio || SelectedMicrophone?.Value is not null) && !IsRecording;
    /// <summary>
    /// Hidden on Mac, and also when only one monitor is listed, so Refresh raises it again after
    /// reloading Monitors.
    /// </summary>
    public bool CanRecordAllDisplays => !IsMac && Monitors.Count > 1;
    public ObservableCollection<Choice<string>> Microphones { get; } = [];
    public ObservableCollection<Choice<string>> Cameras { get; } = [];

    public IReadOnlyList<Choice<WebcamCorner>> Corners { get; } =
        [new(WebcamCorner.TopLeft, "Top left"), new(WebcamCorner.TopRight, "Top right"),
         new(WebcamCorner.BottomLeft, "Bottom left"), new(WebcamCorner.BottomRight, "Bottom right")];

    public IReadOnlyList<Choice<WebcamShape>> Shapes { get; } =
        [new(WebcamShape.Circle, "Circle"), new(WebcamShape.Rounded, "Rounded rectangle")];

    public IReadOnlyList<Choice<double>> WebcamSizes { get; } =
        [new(0.15, "Small"), new(0.25, "Medium"), new(0.35, "Large"), new(0.5, "Extra large")];

    /// <summary>
    /// The first entry is always "Custom". Each preset entry's Value is the preset's name, which
    /// Save and OnSelectedPresetChanged use to look it up.
    /// </summary>
    public IReadOnlyList<Choice<string>> Presets { get; } = new[] { new Choice<string>("Custom", "Custom settings") }
        .Concat(RecordingPresets.All.Select(p => new Choice<string>(p.Name, $"{p.Name} — {p.Description}"))).ToArray();

    public bool HasWebcam => SelectedCamera?.Value is not null;

    private readonly CaptureCoordinator _capture;
    private readonly IDisplayService _display;
    private readonly ISettingsStore _settings;
    private readonly RecordingService _recording;
    private readonly IMediaDeviceService _devices;
    private readonly DispatcherTimer _meterTimer;
    /// <summary>
    /// The open meter for the current audio inputs. UpdateMeter disposes and replaces it each time,
    /// and it is null while meters are off.
    /// </summary>
    private IAudioMeter? _meter;
    private bool _pageVisible;

    [ObservableProperty] private bool _isAllDisplaysSource;
    [ObservableProperty] private bool _recordSystemAudio;
    [ObservableProperty] private Choice<string>? _selectedMicrophone;
    [ObservableProperty] private Choice<string>? _selectedCamera;
    [ObservableProperty] private Choice<WebcamCorner> _selectedCorner;
    [ObservableProperty] private Choice<WebcamShape> _selectedShape;
    [ObservableProperty] private Choice<double> _selectedWebcamSize;
    [ObservableProperty] private Choice<string> _selectedPreset;
    [ObservableProperty] private double _systemLevel;
    [ObservableProperty] private double _microphoneLevel;
    [ObservableProperty] private string? _deviceError;
    [ObservableProperty] private bool _isMonitorSource;
    [ObservableProperty] private bool _isWindowSource;
    [ObservableProperty] private bool _isRegionSource;
    [ObservableProperty] private MonitorInfo? _selectedMonitor;
    [ObservableProperty] private WindowInfo? _selectedWindow;
    [ObservableProperty] private Choice<int> _selectedFrameRate;
    [ObservableProperty] private Choice<VideoQuality> _selectedQuality;
    [ObservableProperty] private Choice<int> _selectedCountdown;
    [ObservableProperty] private bool _captureCursor;
    [ObservableProperty] private bool _confirmAreaEachTime;
    [ObservableProperty] private bool _highlightPointer;
    [ObservableProperty] private bool _showClicks;
    [ObservableProperty] private Choice<PointerStyle> _selectedPointerStyle;
    [ObservableProperty] private Choice<double> _selectedCursorSize;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PointerSizeText))]
    private double _pointerSize;

    [ObservableProperty] private bool _showPointerOnScreen;
    [ObservableProperty] private bool _showWebcamPreview;
    [ObservableProperty] private string _areaText = string.Empty;
    [ObservableProperty] private bool _hasArea;

    /// <summary>
    /// Also toggles whether StartCommand and ChooseAreaCommand can execute, through CanStart.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(ChooseAreaCommand))]
    private bool _isRecording;

    /// <summary>
    /// StartStopShortcut is read from settings on every get, so the notification makes the view
    /// pick up a changed hotkey when the page is shown again. The meter then starts or stops to
    /// match visibility.
    /// </summary>
    public void SetPageVisible(bool visible)
    {
        OnPropertyChanged(nameof(StartStopShortcut));
        _pageVisible = visible;
        UpdateMeter();
    }

    public RecordViewModel(CaptureCoordinator capture, IDisplayService display, ISettingsStore settings,
        RecordingService recording, IPlatformIntegration platform, IMediaDeviceService devices)
    {
        // Backing fields below are assigned directly rather than through the generated properties,
        // so none of the On...Changed handlers run and nothing is saved while construction is in
        // progress.
        _capture = capture; _display = display; _settings = settings; _recording = recording; _devices = devices;
        IsMac = platform.IsMac;
        SupportsSystemAudio = devices.SupportsSystemAudio;
        SupportsWebcam = devices.SupportsWebcamOverlay;
        SupportsMeters = devices.SupportsLevelMeters;
        // The timer is created stopped. UpdateMeter starts it, and then it polls ReadMeters every
        // 60 ms at background priority.
        _meterTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Background, (_, _) => ReadMeters());
        var r = settings.Current.Recording;
        _isMonitorSource = r.LastSourceKind == CaptureTargetKind.Monitor;
        _isWindowSource = r.LastSourceKind == CaptureTargetKind.Window;
        _isRegionSource = r.LastSourceKind == CaptureTargetKind.Region;
        // All displays is never restored on Mac. If no flag ends up set, for example a saved
        // AllDisplays on Mac, the next line falls back to Monitor.
        _isAllDisplaysSource = r.LastSourceKind == CaptureTargetKind.AllDisplays && !IsMac;
        _isMonitorSource |= !_isWindowSource && !_isRegionSource && !_isAllDisplaysSource;
        _recordSystemAudio = r.RecordSystemAudio && SupportsSystemAudio;
        // Corners[3] (bottom right) is the fallback when the saved corner is not in the list.
        _selectedCorner = Corners.FirstOrDefault(c => c.Value == r.WebcamCorner) ?? Corners[3];
        _selectedShape = Shapes.FirstOrDefault(c => c.Value == r.WebcamShape) ?? Shapes[0];
        // Picks the nearest size. For a saved 0.3 the distances are 0.15, 0.05, 0.05 and 0.2;
        // OrderBy is stable, so Medium wins the tie over Large.
        _selectedWebcamSize = WebcamSizes.OrderBy(c => Math.Abs(c.Value - r.WebcamSize)).First();
        var match = RecordingPresets.Matching(r);
        _selectedPreset = match is not null ? Presets.First(p => p.Value == match.Name) : Presets[0];
        // FrameRates, Qualities and Countdowns are declared further down, but property
        // initializers run before this body. Index 1 falls back to 30 fps, Standard quality and a
        // 3 second countdown.
        _selectedFrameRate = FrameRates.FirstOrDefault(f => f.Value == r.FrameRate) ?? FrameRates[1];
        _selectedQuality = Qualities.FirstOrDefault(q => q.Value == r.Quality) ?? Qualities[1];
        _selectedCountdown = Countdowns.FirstOrDefault(c => c.Value == r.CountdownSeconds) ?? Countdowns[1];
        _captureCursor = r.CaptureCursor;
        _confirmAreaEachTime = r.ConfirmRegionEachTime;
        _highlightPointer = r.HighlightPointer;
        _showClicks = r.ShowClicks;
        _selectedPointerStyle = PointerStyles.FirstOrDefault(c => c.Value == r.PointerStyle) ?? PointerStyles[0];
        // The nearest cursor scale is chosen, the same way as the webcam size.
        _selectedCursorSize = CursorSizes.OrderBy(c => Math.Abs(c.Value - r.CursorScale)).First();
        _pointerSize = r.PointerSize;
        _showPointerOnScreen = r.ShowPointerOnScreen;
        _showWebcamPreview = r.ShowWebcamPreview;
        WeakReferenceMessenger.Default.Register<RecordingAreaChangedMessage>(this, (_, _) => Dispatcher.UIThread.Post(UpdateArea));
        // Mirrors the service's recording flag on the UI thread and restarts or stops the meter
        // with it.
        _recording.StateChanged += (_, _) => Dispatcher.UIThread.Post(() => { IsRecording = _recording.IsRecording; UpdateMeter(); });
        Refresh();
        LoadMicrophones();
        // Camera loading is not awaited; Cameras fills in once the device query completes.
        _ = LoadCamerasAsync();
    }

    /// <summary>
    /// Entry 0 is always the null-valued "No microphone". Setting SelectedMicrophone runs
    /// OnSelectedMicrophoneChanged, which saves the id. A saved microphone that is no longer
    /// present is therefore replaced by null in the settings.
    /// </summary>
    private void LoadMicrophones()
    {
        Microphones.Clear();
        Microphones.Add(new Choice<string>(null, "No microphone"));
        foreach (var m in _devices.GetMicrophones()) Microphones.Add(new Choice<string>(m.Id, m.Name));
        var id = _settings.Current.Recording.MicrophoneId;
        SelectedMicrophone = Microphones.FirstOrDefault(m => m.Value == id) ?? Microphones[0];
    }

    /// <summary>
    /// Leaves Cameras empty when webcam overlays are unsupported. With a gate that lacks
    /// "recording.camera", the saved id is ignored and "No camera" is chosen. With no gate at all,
    /// the comparison to false fails and the saved id is used.
    /// </summary>
    private async Task LoadCamerasAsync()
    {
        if (!SupportsWebcam) return;
        var cameras = await _devices.GetCamerasAsync();
        Cameras.Clear();
        Cameras.Add(new Choice<string>(null, "No camera"));
        foreach (var c in cameras) Cameras.Add(new Choice<string>(c.Id, c.Name));
        var id = ProGate.Current?.Has("recording.camera") == false ? null : _settings.Current.Recording.WebcamId;
        SelectedCamera = Cameras.FirstOrDefault(c => c.Value == id) ?? Cameras[0];
    }

    [RelayCommand] private async Task RefreshDevices() { LoadMicrophones(); await LoadCamerasAsync(); }

    /// <summary>
    /// Always tears everything down first: old meter disposed, timer stopped, levels zeroed. If the
    /// meter cannot be opened, DeviceError is set and the timer stays stopped.
    /// </summary>
    private void UpdateMeter()
    {
        OnPropertyChanged(nameof(ShowMeters));
        _meter?.Dispose();
        _meter = null;
        _meterTimer.Stop();
        SystemLevel = MicrophoneLevel = 0;
        if (!_pageVisible || !ShowMeters) return;
        try { _meter = _devices.StartMeter(RecordSystemAudio, SelectedMicrophone?.Value); DeviceError = null; _meterTimer.Start(); }
        catch (Exception ex) { DeviceError = "The audio device could not be opened: " + ex.Message; }
    }

    /// <summary>
    /// Polled by the timer. It returns early when no meter is open.
    /// </summary>
    private void ReadMeters()
    {
        if (_meter is null) return;
        // Maps a linear peak to a 0–100 bar on a 60 dB scale. A peak of 0.1 gives -20 dB, which
        // maps to 40/60 × 100 ≈ 66.7. A peak of 1 maps to 100, and anything at or below 0.001 (-60
        // dB) maps to 0.
        static double Scale(float peak)
        {
            if (peak <= 0.001f) return 0;
            var db = 20 * Math.Log10(peak); // -60 dB (silence) .. 0 dB (full scale)
            return Math.Clamp((db + 60) / 60 * 100, 0, 100);
        }
        // A level drops by at most 4 per tick, so a full bar takes 25 ticks (about 1.5 s) to fall
        // to zero.
        SystemLevel = Math.Max(Scale(_meter.ReadSystemPeak()), SystemLevel - 4); // Quick attack, gradual fall.
        MicrophoneLevel = Math.Max(Scale(_meter.ReadMicrophonePeak()), MicrophoneLevel - 4);
    }

    /// <summary>
    /// Applies the change to the live settings object, then stores the name of the preset it now
    /// matches, or "Custom". The guard is set around the SelectedPreset assignment so
    /// OnSelectedPresetChanged returns early instead of reapplying the preset. The save itself is
    /// not awaited.
    /// </summary>
    private void Save(Action<AppSettings> change)
    {
        change(_settings.Current);
        if (!_applyingPreset)
        {
            var match = RecordingPresets.Matching(_settings.Current.Recording);
            _settings.Current.Recording.Preset = match?.Name ?? "Custom";
            _applyingPreset = true;
            SelectedPreset = Presets.First(p => p.Value == _settings.Current.Recording.Preset);
            _applyingPreset = false;
        }
        _ = _settings.SaveAsync();
    }

    /// <summary>
    /// True while a preset is being applied or its selection is being synced, so Save and
    /// OnSelectedPresetChanged do not trigger each other.
    /// </summary>
    private bool _applyingPreset;

    /// <summary>
    /// Returns when the guard is set or when Find returns no preset for the chosen value. Otherwise
    /// it applies the preset and then sets each affected property. Those setters still go through
    /// Save, which saves but skips the preset lookup while the guard is set. The finally block
    /// clears the guard even if a lookup throws.
    /// </summary>
    partial void OnSelectedPresetChanged(Choice<string> value)
    {
        if (_applyingPreset || RecordingPresets.Find(value.Value) is not { } preset) return;
        _applyingPreset = true;
        try
        {
            preset.ApplyTo(_settings.Current.Recording);
            _ = _settings.SaveAsync();
            var r = _settings.Current.Recording;
            SelectedFrameRate = FrameRates.First(f => f.Value == r.FrameRate);
            SelectedQuality = Qualities.First(q => q.Value == r.Quality);
            CaptureCursor = r.CaptureCursor; HighlightPointer = r.HighlightPointer; ShowClicks = r.ShowClicks;
            RecordSystemAudio = r.RecordSystemAudio && SupportsSystemAudio;
            // Microphone fallback order: the preset's id, then an entry whose id is "default",
            // then "No microphone".
            SelectedMicrophone = Microphones.FirstOrDefault(m => m.Value == r.MicrophoneId)
                ?? Microphones.FirstOrDefault(m => m.Value == "default") ?? Microphones[0];
        }
        finally { _applyingPreset = false; }
    }

    public bool IsMac { get; }
    /// <summary>
    /// True on Mac when the device service does not support the webcam overlay.
    /// </summary>
    public bool IsMacFallback => IsMac && !SupportsWebcam;
    public ObservableCollection<MonitorInfo> Monitors { get; } = [];
    public ObservableCollection<WindowInfo> Windows { get; } = [];
    public IReadOnlyList<Choice<int>> FrameRates { get; } = [new(24, "24 fps — cinematic"), new(30, "30 fps — recommended"), new(50, "50 fps"), new(60, "60 fps — smooth motion")];
    public IReadOnlyList<Choice<VideoQuality>> Qualities { get; } = [new(VideoQuality.Low, "Compact"), new(VideoQuality.Standard, "Standard"), new(VideoQuality.High, "High"), new(VideoQuality.Lossless, "Maximum")];
    public IReadOnlyList<Choice<int>> Countdowns { get; } = [new(0, "None"), new(3, "3 seconds"), new(5, "5 seconds"), new(10, "10 seconds")];
    public IReadOnlyList<Choice<PointerStyle>> PointerStyles { get; } =
        [new(PointerStyle.Halo, "Soft halo"), new(PointerStyle.Ring, "Ring"),
         new(PointerStyle.Spotlight, "Spotlight (dims the rest)"), new(PointerStyle.Dot, "Dot")];
    public IReadOnlyList<Choice<double>> CursorSizes { get; } =
        [new(1.0, "Normal"), new(1.25, "125 %"), new(1.5, "150 %"), new(2.0, "200 %"), new(2.5, "250 %"), new(3.0, "300 %")];

    public string StartStopShortcut => HotkeyText.Format(_settings.Current.Hotkeys.StartStopRecording);

    public string PointerSizeText => $"{PointerSize * 100:0} %";

    /// <summary>
    /// The colour and cursor-style properties below have no backing field or change notification.
    /// They read and write the settings directly, and Save syncs the preset selection.
    /// </summary>
    public uint PointerColor
    {
        get => _settings.Current.Recording.PointerColor;
        set => Save(s => s.Recording.PointerColor = value);
    }

    public CursorStyle CursorStyle
    {
        get => _settings.Current.Recording.CursorStyle;
        set => Save(s => s.Recording.CursorStyle = value);
    }

    public uint CursorColor
    {
        get => _settings.Current.Recording.CursorColor;
        set => Save(s => s.Recording.CursorColor = value);
    }

    public uint LeftClickColor
    {
        get => _settings.Current.Recording.LeftClickColor;
        set => Save(s => s.Recording.LeftClickColor = value);
    }

    public uint RightClickColor
    {
        get => _settings.Current.Recording.RightClickColor;
        set => Save(s => s.Recording.RightClickColor = value);
    }

    /// <summary>
    /// Raised by hand in Refresh, because changes to the Windows collection do not notify this
    /// property.
    /// </summary>
    public bool HasNoWindows => Windows.Count == 0;

    /// <summary>
    /// Set by RecordView: opens the monitor picker, or brings the open one to the front.
    /// </summary>
    public Action<RecordViewModel>? FocusPickerRequested { get; set; }

    [RelayCommand] private void PickMonitor() => FocusPickerRequested?.Invoke(this);

    /// <summary>The selected monitor's shape, for the map beside the display choice.</summary>
    public TaskbarMapViewModel TaskbarMap { get; } = new();

    public string MonitorCountText => Monitors.Count == 1 ? "1 display" : $"{Monitors.Count} displays";

    /// <summary>The window the monitor picker belongs to.</summary>
    public Visual? MainWindow => AppWindows.Main;

    /// <summary>
    /// Keeps the taskbar map showing the current monitor, including null when the list is empty.
    /// </summary>
    partial void OnSelectedMonitorChanged(MonitorInfo? value) => TaskbarMap.Show(value);

    /// <summary>
    /// Switches the source to region before the picker opens, so the flags agree with the area
    /// being chosen. The area text is refreshed after the picker returns.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task ChooseArea()
    {
        IsRegionSource = true;
        IsMonitorSource = IsWindowSource = IsAllDisplaysSource = false;
        await _capture.ChooseRecordingAreaAsync();
        UpdateArea();
    }

    /// <summary>
    /// Offsets are shown relative to the monitor's top-left corner. A region at X 2020 on a monitor
    /// whose bounds start at X 1920 is shown at X 100.
    /// </summary>
    private void UpdateArea()
    {
        var area = _capture.SavedRegion();
        HasArea = area is not null;
        AreaText = area is null
            ? "No area chosen yet. Choose one now, or drag it out when you press Start recording."
            : $"{area.Region.Width} × {area.Region.Height} at ({area.Region.X - area.Monitor.Bounds.X}, {area.Region.Y - area.Monitor.Bounds.Y}) on {area.Monitor.DisplayName}";
    }

    /// <summary>
    /// Keeps the current monitor (by DeviceName) and window (by Handle) when they are still listed.
    /// Otherwise it selects the first entry, or null when the list is empty.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        var monitor = SelectedMonitor?.DeviceName;
        Monitors.Clear();
        foreach (var item in _display.GetMonitors()) Monitors.Add(item);
        SelectedMonitor = Monitors.FirstOrDefault(m => m.DeviceName == monitor) ?? Monitors.FirstOrDefault();

        var window = SelectedWindow?.Handle;
        Windows.Clear();
        foreach (var item in _display.GetCapturableWindows()) Windows.Add(item);
        SelectedWindow = Windows.FirstOrDefault(w => w.Handle == window) ?? Windows.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoWindows));
        OnPropertyChanged(nameof(CanRecordAllDisplays));
        OnPropertyChanged(nameof(MonitorCountText));
        UpdateArea();
    }

    /// <summary>
    /// Flag precedence: Window, then All displays, then Monitor whenever Region is not set, and
    /// Region last.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task Start() => IsWindowSource ? _capture.StartRecordingAsync(CaptureTargetKind.Window, window: SelectedWindow) :
        IsAllDisplaysSource ? _capture.StartRecordingAsync(CaptureTargetKind.AllDisplays) :
        !IsRegionSource ? _capture.StartRecordingAsync(CaptureTargetKind.Monitor, SelectedMonitor) :
        _capture.StartRecordingAsync(CaptureTargetKind.Region);

    private bool CanStart() => !IsRecording;

    /// <summary>
    /// A real camera chosen without the "recording.camera" feature is reset by posting a selection
    /// of the first entry ("No camera"). This handler then runs again with the null-valued entry
    /// and saves null. The RequireAsync call is not awaited.
    /// </summary>
    partial void OnSelectedCameraChanged(Choice<string>? value)
    {
        if (value?.Value is not null && ProGate.Current is { } gate && !gate.Has("recording.camera"))
        {
            Dispatcher.UIThread.Post(() => SelectedCamera = Cameras.FirstOrDefault());
            gate.RequireAsync("recording.camera", "The camera");
            return;
        }
        // A null selection, as happens while Cameras is cleared, is not saved.
        if (value is not null) Save(s => s.Recording.WebcamId = value.Value);
        OnPropertyChanged(nameof(HasWebcam));
    }
    partial void OnSelectedCornerChanged(Choice<WebcamCorner> value) => Save(s => s.Recording.WebcamCorner = value.Value);
    partial void OnSelectedShapeChanged(Choice<WebcamShape> value) => Save(s => s.Recording.WebcamShape = value.Value);
    partial void OnSelectedWebcamSizeChanged(Choice<double> value) => Save(s => s.Recording.WebcamSize = value.Value);
    partial void OnSelectedFrameRateChanged(Choice<int> value) => Save(s => s.Recording.FrameRate = value.Value);
    partial void OnSelectedQualityChanged(Choice<VideoQuality> value) => Save(s => s.Recording.Quality = value.Value);
    partial void OnSelectedCountdownChanged(Choice<int> value) => Save(s => s.Recording.CountdownSeconds = value.Value);
    partial void OnCaptureCursorChanged(bool value) => Save(s => s.Recording.CaptureCursor = value);
    partial void OnConfirmAreaEachTimeChanged(bool value) => Save(s => s.Recording.ConfirmRegionEachTime = value);
    partial void OnHighlightPointerChanged(bool value) => Save(s => s.Recording.HighlightPointer = value);
    partial void OnShowClicksChanged(bool value) => Save(s => s.Recording.ShowClicks = value);
    partial void OnSelectedPointerStyleChanged(Choice<PointerStyle> value) => Save(s => s.Recording.PointerStyle = value.Value);
    partial void OnSelectedCursorSizeChanged(Choice<double> value) => Save(s => s.Recording.CursorScale = value.Value);
    /// <summary>
    /// The stored value is clamped to 0.5–3 and rounded to two places, so 1.234 is stored as 1.23
    /// and 4 as 3. The property itself keeps the unclamped value.
    /// </summary>
    partial void OnPointerSizeChanged(double value) => Save(s => s.Recording.PointerSize = Math.Round(Math.Clamp(value, 0.5, 3), 2));
    partial void OnShowPointerOnScreenChanged(bool value) => Save(s => s.Recording.ShowPointerOnScreen = value);
    partial void OnShowWebcamPreviewChanged(bool value) => Save(s => s.Recording.ShowWebcamPreview = value);
    /// <summary>
    /// The meter is restarted because its inputs include system audio.
    /// </summary>
    partial void OnRecordSystemAudioChanged(bool value) { Save(s => s.Recording.RecordSystemAudio = value); UpdateMeter(); }
    /// <summary>
    /// Null selections, as happen while Microphones is cleared, neither save nor restart the meter.
    /// </summary>
    partial void OnSelectedMicrophoneChanged(Choice<string>? value) { if (value is not null) { Save(s => s.Recording.MicrophoneId = value.Value); UpdateMeter(); } }
    /// <summary>
    /// Only the visibility is refreshed here. The StateChanged handler restarts the meter itself.
    /// </summary>
    partial void OnIsRecordingChanged(bool value) => OnPropertyChanged(nameof(ShowMeters));
}
