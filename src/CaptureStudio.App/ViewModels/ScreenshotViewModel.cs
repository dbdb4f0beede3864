/*
 * Keeps the screenshot page's toolbar choices (delay, format, JPEG quality, clipboard copy) in
 * step with the saved settings. It loads up to 200 history records as item view models and passes
 * per-item actions to the platform, editor, dialog and toast services. The constructor sets the
 * starting choices by writing the backing fields directly, so the generated change hooks, which
 * save settings, do not run during construction. A ScreenshotsChangedMessage triggers a reload.
 * HotkeyEntry shows one hotkey through a getter/setter pair and raises Changed whenever a new key
 * is assigned.
 */
using System.Collections.ObjectModel;
using CaptureStudio.App.Editor;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CaptureStudio.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CaptureStudio.App.ViewModels;

/// <summary>A value/label pair for the toolbar's drop-downs.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Returning Label lets controls that show items through ToString display the readable text
    /// instead of the record's default form.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class ScreenshotViewModel : ObservableObject, IScreenshotActions
{
    private readonly CaptureCoordinator _capture;
    private readonly ScreenshotService _screenshots;
    private readonly ISettingsStore _settings;
    private readonly IPlatformIntegration _platform;
    private readonly IImageEncoder _encoder;
    private readonly DialogService _dialogs;
    private readonly ToastService _toasts;
    private readonly AnnotationEditorService _editor;

    /// <summary>Fired after the history has been reloaded.</summary>
    public event EventHandler? Reloaded;

    // Toolbar choices.

    public IReadOnlyList<Choice<int>> Delays { get; } = new Choice<int>[]
    {
        new(0, "No delay"), new(3, "3 seconds"), new(5, "5 seconds"), new(10, "10 seconds"),
    };

    public IReadOnlyList<Choice<ImageFormat>> Formats { get; } = new Choice<ImageFormat>[]
    {
        new(ImageFormat.Png, "PNG (lossless)"), new(ImageFormat.Jpg, "JPG"), new(ImageFormat.Webp, "WebP"),
    };

    public IReadOnlyList<Choice<int>> JpegQualities { get; } = new Choice<int>[]
    {
        new(70, "70 — smaller"), new(80, "80"), new(90, "90 — recommended"), new(100, "100 — best"),
    };

    public ObservableCollection<ScreenshotItemViewModel> History { get; } = new();

    [ObservableProperty] private Choice<int> _selectedDelay = null!;
    [ObservableProperty] private Choice<ImageFormat> _selectedFormat = null!;
    [ObservableProperty] private Choice<int> _selectedJpegQuality = null!;
    [ObservableProperty] private bool _copyToClipboard;
    [ObservableProperty] private bool _isEmpty = true;

    public ScreenshotViewModel(
        CaptureCoordinator capture,
        ScreenshotService screenshots,
        ISettingsStore settings,
        IPlatformIntegration platform,
        IImageEncoder encoder,
        DialogService dialogs,
        ToastService toasts,
        AnnotationEditorService editor)
    {
        _capture = capture;
        _screenshots = screenshots;
        _settings = settings;
        _platform = platform;
        _encoder = encoder;
        _dialogs = dialogs;
        _toasts = toasts;
        _editor = editor;

        var s = settings.Current.Screenshot;
        // A saved delay that is not in the list, such as 7, falls back to the first choice, "No
        // delay".
        _selectedDelay = Delays.FirstOrDefault(d => d.Value == s.DelaySeconds) ?? Delays[0];
        // The saved format must be one of the three listed formats, because First throws when
        // nothing matches.
        _selectedFormat = Formats.First(f => f.Value == s.Format);
        // An unlisted saved quality, such as 75, falls back to index 2, which is quality 90.
        _selectedJpegQuality = JpegQualities.FirstOrDefault(q => q.Value == s.JpegQuality) ?? JpegQualities[2];
        _copyToClipboard = s.CopyToClipboard;

        // The weak registration does not keep this view model alive. The static lambda gets the
        // view model as its argument instead of capturing it, and it starts a reload without
        // awaiting it.
        WeakReferenceMessenger.Default.Register<ScreenshotViewModel, ScreenshotsChangedMessage>(this, static (vm, _) => vm.LoadAsync());
    }

    /// <summary>
    /// This is true for Jpg and Webp and false only for Png.
    /// </summary>
    public bool ShowQuality => SelectedFormat.Value != ImageFormat.Png;

    public async Task LoadAsync()
    {
        var rows = await _screenshots.GetHistoryAsync(200);
        // The old items are copied before Clear so their thumbnails can still be disposed once the
        // new cards are in place.
        var previous = History.ToList();
        History.Clear();
        foreach (var r in rows) History.Add(new ScreenshotItemViewModel(r, this));
        IsEmpty = History.Count == 0;
        // Listeners are told about the reload before the old thumbnails are disposed, so they can
        // switch to the new items first.
        Reloaded?.Invoke(this, EventArgs.Empty);
        // The old cards' thumbnails are released once the lists showing them (here and on Home)
        // hold the new ones.
        foreach (var item in previous) item.Thumbnail?.Dispose();
    }

    [RelayCommand]
    private Task CaptureRegion() => _capture.CaptureScreenshotAsync(ScreenshotMode.Region);

    [RelayCommand]
    private Task CaptureFullScreen() => _capture.CaptureScreenshotAsync(ScreenshotMode.FullScreen);

    [RelayCommand]
    private Task CaptureActiveWindow() => _capture.CaptureScreenshotAsync(ScreenshotMode.ActiveWindow);

    [RelayCommand]
    private void OpenScreenshotsFolder()
    {
        // Creating the folder first means the file manager always has a folder to open, and the
        // call does nothing if the folder already exists.
        Directory.CreateDirectory(_settings.Current.ScreenshotsDirectory);
        _platform.RevealInFileManager(_settings.Current.ScreenshotsDirectory);
    }

    // ------------------------------------------------------------------ actions over history items

    public void Open(ScreenshotItemViewModel item)
    {
        if (item.Exists) _platform.OpenWithDefaultApp(item.Record.FilePath);
        else _toasts.Error("File not found", "This screenshot was moved or deleted outside CaptureStudio.");
    }

    public void Annotate(ScreenshotItemViewModel item)
    {
        // Opening the editor is not awaited, so this method returns immediately.
        if (item.Exists) _ = _editor.OpenAsync(item.Record.FilePath);
        else _toasts.Error("File not found", "This screenshot was moved or deleted outside CaptureStudio.");
    }

    [RelayCommand]
    private async Task AnnotateImage()
    {
        var path = await _dialogs.PickImageAsync("Choose an image to annotate");
        if (path is not null) await _editor.OpenAsync(path);
    }

    /// <summary>
    /// If the file is gone, the screenshots folder is revealed instead.
    /// </summary>
    public void Reveal(ScreenshotItemViewModel item) =>
        _platform.RevealInFileManager(item.Exists ? item.Record.FilePath : _settings.Current.ScreenshotsDirectory);

    public void Copy(ScreenshotItemViewModel item)
    {
        try
        {
            // The whole file is read and decoded in memory. A missing file or a decode failure is
            // caught below and shown as an error toast.
            var image = SkiaImageEncoder.Decode(File.ReadAllBytes(item.Record.FilePath));
            _platform.CopyImage(image, _encoder);
            _toasts.Show("Copied to clipboard", item.Name);
        }
        catch (Exception ex)
        {
            _toasts.Error("Could not copy", ex.Message);
        }
    }

    public async Task DeleteAsync(ScreenshotItemViewModel item)
    {
        var yes = await _dialogs.ConfirmAsync(
            "Delete screenshot?",
            $"“{item.Name}” will be permanently deleted from disk.",
            confirmText: "Delete", destructive: true);
        if (!yes) return;

        // This removes both the history record and the file on disk, and then LoadAsync rebuilds
        // History from storage.
        await _screenshots.DeleteAsync(item.Record, deleteFile: true);
        await LoadAsync();
    }

    // ------------------------------------------------------------------ persistence

    private void Save(Action<AppSettings> change)
    {
        // The change is applied to the live settings object in place, and the save is started
        // without waiting for it.
        change(_settings.Current);
        _ = _settings.SaveAsync();
    }

    partial void OnSelectedDelayChanged(Choice<int> value) => Save(s => s.Screenshot.DelaySeconds = value.Value);

    partial void OnSelectedFormatChanged(Choice<ImageFormat> value)
    {
        // ShowQuality is derived from SelectedFormat, so it has no change notice of its own and
        // must be raised here.
        OnPropertyChanged(nameof(ShowQuality));
        Save(s => s.Screenshot.Format = value.Value);
    }

    partial void OnSelectedJpegQualityChanged(Choice<int> value) => Save(s => s.Screenshot.JpegQuality = value.Value);

    partial void OnCopyToClipboardChanged(bool value) => Save(s => s.Screenshot.CopyToClipboard = value);
}

/// <summary>One configurable hotkey, as shown in Settings.</summary>
public sealed partial class HotkeyEntry : ObservableObject
{
    /// <summary>
    /// The entry holds no hotkey itself. Every read and write goes through these delegates, so the
    /// hotkey's owner keeps the real value.
    /// </summary>
    private readonly Func<Hotkey> _get;
    private readonly Action<Hotkey> _set;

    public HotkeyEntry(int id, string label, Func<Hotkey> get, Action<Hotkey> set)
    {
        Id = id;
        Label = label;
        _get = get;
        _set = set;
    }

    public int Id { get; }
    public string Label { get; }
    /// <summary>
    /// This is formatted again on each read from the current value returned by the getter.
    /// </summary>
    public string DisplayText => HotkeyText.Format(_get());

    [ObservableProperty] private bool _hasConflict;

    public event EventHandler? Changed;

    /// <summary>
    /// The new hotkey is written through the setter first, then the display text is refreshed, then
    /// listeners such as conflict checks are notified.
    /// </summary>
    public void Assign(HotkeyModifiers modifiers, int virtualKey)
    {
        _set(new Hotkey(modifiers, virtualKey));
        OnPropertyChanged(nameof(DisplayText));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clearing assigns no modifiers and virtual key 0.
    /// </summary>
    [RelayCommand]
    private void Clear() => Assign(HotkeyModifiers.None, 0);
}
