using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Editing;
using CaptureStudio.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaptureStudio.App.ViewModels;

/// <summary>
/// The Templates page: the built-in and custom branding templates, an editor for the selected
/// one's look, cards, watermark and lower third, and a preview drawn as the export draws it.
/// </summary>
public sealed partial class TemplatesViewModel : ObservableObject
{
    /// <summary>The preview is drawn at a 16:9 size; every overlay scales with the frame height.</summary>
    private const int PreviewWidth = 960, PreviewHeight = 540;

    private readonly TemplateStore _store;
    private readonly DialogService _dialogs;
    private readonly EditorViewModel _editor;

    /// <summary>Set while the fields are filled from a template, so the preview is drawn once at the end.</summary>
    private bool _loading;

    public TemplatesViewModel(TemplateStore store, DialogService dialogs, EditorViewModel editor)
    {
        _store = store;
        _dialogs = dialogs;
        _editor = editor;
        _selectedWatermarkCorner = WatermarkCorners[3];
        _selectedPreviewPart = PreviewParts[0];
        Reload(null);
    }

    public ObservableCollection<VideoTemplate> Templates { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DeleteCommand))]
    private VideoTemplate? _selectedTemplate;

    /// <summary>Built-ins are read-only: they can be previewed and duplicated, never saved or deleted.</summary>
    public bool IsEditable => SelectedTemplate is { IsBuiltIn: false };

    public IReadOnlyList<string> PreviewParts { get; } = ["Intro", "Outro", "Watermark", "Lower third"];

    [ObservableProperty] private string _selectedPreviewPart;
    [ObservableProperty] private Bitmap? _previewImage;

    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _backgroundColor = string.Empty;
    [ObservableProperty] private string _gradientColor = string.Empty;
    [ObservableProperty] private string _accentColor = string.Empty;
    [ObservableProperty] private string _textColor = string.Empty;

    [ObservableProperty] private bool _introEnabled;
    [ObservableProperty] private string _introTitle = string.Empty;
    [ObservableProperty] private string _introSubtitle = string.Empty;
    [ObservableProperty] private double _introSeconds;

    [ObservableProperty] private bool _outroEnabled;
    [ObservableProperty] private string _outroTitle = string.Empty;
    [ObservableProperty] private string _outroSubtitle = string.Empty;
    [ObservableProperty] private double _outroSeconds;

    public IReadOnlyList<Choice<OverlayCorner>> WatermarkCorners { get; } =
    [
        new(OverlayCorner.TopLeft, "Top left"), new(OverlayCorner.TopRight, "Top right"),
        new(OverlayCorner.BottomLeft, "Bottom left"), new(OverlayCorner.BottomRight, "Bottom right"),
    ];

    [ObservableProperty] private bool _watermarkEnabled;
    [ObservableProperty] private string _watermarkText = string.Empty;
    [ObservableProperty] private Choice<OverlayCorner> _selectedWatermarkCorner;
    [ObservableProperty] private double _watermarkOpacity;

    /// <summary>The chosen logo; when there is none the watermark shows its text.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogoLabel))]
    private string? _logoPath;

    public string LogoLabel => LogoPath is null ? "No logo chosen" : Path.GetFileName(LogoPath);

    [ObservableProperty] private bool _lowerThirdEnabled;
    [ObservableProperty] private string _lowerThirdName = string.Empty;
    [ObservableProperty] private string _lowerThirdRole = string.Empty;
    [ObservableProperty] private double _lowerThirdStart;
    [ObservableProperty] private double _lowerThirdSeconds;

    [RelayCommand]
    private Task NewTemplate() => PersistAsync(new VideoTemplate());

    /// <summary>A custom copy of what the fields show, so a built-in becomes a starting point.</summary>
    [RelayCommand]
    private Task Duplicate()
    {
        var copy = Build(new VideoTemplate());
        copy.Name = EditName + " (copy)";
        return PersistAsync(copy);
    }

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private Task Save() => PersistAsync(Build(SelectedTemplate!));

    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task Delete()
    {
        var template = SelectedTemplate!;
        if (!await _dialogs.ConfirmAsync("Delete template?",
                $"“{template.Name}” will be permanently deleted. Videos that use it export without a template.", "Delete", destructive: true))
            return;
        _store.Delete(template.Id);
        Reload(null);
        _editor.LoadTemplates();
    }

    [RelayCommand]
    private async Task ChooseLogo()
    {
        // A cancelled picker keeps the current logo.
        if (await _dialogs.PickImageAsync("Choose a logo for the watermark") is { } path)
            LogoPath = path;
    }

    [RelayCommand]
    private void ClearLogo() => LogoPath = null;

    partial void OnSelectedTemplateChanged(VideoTemplate? value)
    {
        // The list clears while it reloads, which leaves nothing selected for a moment.
        if (value is null) return;
        _loading = true;
        EditName = value.Name;
        BackgroundColor = value.Background;
        GradientColor = value.BackgroundEnd;
        AccentColor = value.Accent;
        TextColor = value.TextColor;

        // A part the template lacks shows its defaults, switched off.
        var intro = value.Intro ?? new TitleCard();
        IntroEnabled = value.Intro is not null;
        IntroTitle = intro.Title;
        IntroSubtitle = intro.Subtitle;
        IntroSeconds = intro.Seconds;

        var outro = value.Outro ?? new TitleCard();
        OutroEnabled = value.Outro is not null;
        OutroTitle = outro.Title;
        OutroSubtitle = outro.Subtitle;
        OutroSeconds = outro.Seconds;

        var mark = value.Watermark ?? new Watermark();
        WatermarkEnabled = value.Watermark is not null;
        WatermarkText = mark.Text ?? string.Empty;
        SelectedWatermarkCorner = WatermarkCorners.First(c => c.Value == mark.Corner);
        WatermarkOpacity = mark.Opacity;
        LogoPath = mark.ImagePath;

        var lower = value.LowerThird ?? new LowerThird();
        LowerThirdEnabled = value.LowerThird is not null;
        LowerThirdName = lower.Name;
        LowerThirdRole = lower.Role;
        LowerThirdStart = lower.StartSeconds;
        LowerThirdSeconds = lower.Seconds;
        _loading = false;
    }

    /// <summary>Any change to a field or to the part shown redraws the preview.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_loading && e.PropertyName is not (nameof(PreviewImage) or nameof(IsEditable) or nameof(LogoLabel)))
            RenderPreview();
    }

    private void RenderPreview()
    {
        if (SelectedTemplate is not { } selected) return;
        // A part is previewed even while it is switched off, so it can be set up before it is used.
        var template = Build(selected);
        var png = SelectedPreviewPart switch
        {
            "Outro" => OverlayGraphics.Card(OutroCard(), template, PreviewWidth, PreviewHeight),
            "Watermark" => OverlayGraphics.WatermarkImage(Mark(), PreviewWidth, PreviewHeight),
            "Lower third" => OverlayGraphics.LowerThirdImage(Lower(), template, PreviewWidth, PreviewHeight),
            _ => OverlayGraphics.Card(IntroCard(), template, PreviewWidth, PreviewHeight),
        };
        using var stream = new MemoryStream(png);
        PreviewImage = new Bitmap(stream);
    }

    /// <summary>
    /// The fields written into a template with the target's id and built-in flag, so the store
    /// still refuses a built-in one.
    /// </summary>
    private VideoTemplate Build(VideoTemplate target) => new()
    {
        Id = target.Id,
        IsBuiltIn = target.IsBuiltIn,
        Name = EditName,
        Background = BackgroundColor,
        BackgroundEnd = GradientColor,
        Accent = AccentColor,
        TextColor = TextColor,
        Intro = IntroEnabled ? IntroCard() : null,
        Outro = OutroEnabled ? OutroCard() : null,
        Watermark = WatermarkEnabled ? Mark() : null,
        LowerThird = LowerThirdEnabled ? Lower() : null,
    };

    private TitleCard IntroCard() => new() { Title = IntroTitle, Subtitle = IntroSubtitle, Seconds = IntroSeconds };

    private TitleCard OutroCard() => new() { Title = OutroTitle, Subtitle = OutroSubtitle, Seconds = OutroSeconds };

    private Watermark Mark() => new()
    {
        Text = WatermarkText, ImagePath = LogoPath, Corner = SelectedWatermarkCorner.Value, Opacity = WatermarkOpacity,
    };

    private LowerThird Lower() => new()
    {
        Name = LowerThirdName, Role = LowerThirdRole, StartSeconds = LowerThirdStart, Seconds = LowerThirdSeconds,
    };

    /// <summary>Writes the template, selects it and gives the editor's template list the change.</summary>
    private async Task PersistAsync(VideoTemplate template)
    {
        try
        {
            _store.Save(template);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.ShowMessageAsync("The template could not be saved", ex.Message);
            return;
        }
        Reload(template.Id);
        _editor.LoadTemplates();
    }

    /// <summary>Reads the templates again and selects the one with this id, or the first.</summary>
    private void Reload(string? selectId)
    {
        Templates.Clear();
        foreach (var template in _store.LoadAll())
            Templates.Add(template);
        SelectedTemplate = Templates.FirstOrDefault(t => t.Id == selectId) ?? Templates[0];
    }
}
