using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Editing;
using CaptureStudio.Imaging;
using SkiaSharp;

namespace CaptureStudio.App.Views;

public partial class EditorView : UserControl
{
    private EditorViewModel? _vm;

    // The new-shape colour well is always present; the shape-specific ones are
    // moved into the selection popover while a shape is selected.
    private readonly Controls.ColorButton _newShapeColor = new("Colour for new shapes", allowNone: false, allowAlpha: false);
    private readonly Controls.ColorButton _shapeColor = new("Shape colour", allowNone: false, allowAlpha: true);
    private readonly Controls.ColorButton _shapeFill = new("Background", allowNone: true, allowAlpha: true);
    private readonly Controls.ColorButton _shapeTextColor = new("Text colour", allowNone: false, allowAlpha: false);

    public EditorView()
    {
        InitializeComponent();

        // The list rows are built in code (EditorView.ShapeRow.cs and EditorView.ItemTemplates.cs); each list takes its builder as its item template.
        ShapeList.ItemTemplate = new FuncDataTemplate<AnnotationRow>((_, _) => BuildShapeRow());
        ZoomList.ItemTemplate = new FuncDataTemplate<ZoomRow>((_, _) => ItemTemplates.BuildZoomItem());
        CaptionList.ItemTemplate = new FuncDataTemplate<CaptionRow>((_, _) => ItemTemplates.BuildCaptionItem());

        NewShapeColorHost.Content = _newShapeColor;
        ShapeColorHost.Content = _shapeColor;
        ShapeFillHost.Content = _shapeFill;
        ShapeTextColorHost.Content = _shapeTextColor;

        _newShapeColor.Value = 0xFFEF4444;
        _newShapeColor.ValueChanged += v => { if (_vm is not null) _vm.NewShapeColor = Hex(v); };

        _shapeColor.ValueChanged += v => EditColour("colour", a => a.Color = Hex(v));
        // 0 means "no fill" (transparent).
        _shapeFill.ValueChanged += v => EditColour("fill", a => a.Fill = v == 0 ? string.Empty : Hex(v));
        _shapeTextColor.ValueChanged += v => EditColour("textColour", a => a.TextColor = Hex(v));

        Shapes.TailMoved += (id, x, y, first) => _vm?.MoveAnnotationTail(id, x, y, first);
        // Focusing is posted to the UI queue so it runs after the current input event finishes.
        // Otherwise that event could take the focus back.
        Shapes.TextEditRequested += _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            SelectedTextBox.Focus();
            SelectedTextBox.SelectAll();
        });

        PreviewHost.PointerPressed += OnPreviewPressed;

        // The preview image's bounds depend on its (possibly odd-sized) aspect
        // ratio, and it changes when the canvas or window resizes — re-apply
        // the zoom translate then so the pan stays clamped to where the image
        // actually is.
        PreviewImage.LayoutUpdated += (_, _) => ApplyZoomPreview();
        Shapes.Moved += (id, x1, y1, x2, y2, first) => _vm?.MoveAnnotation(id, x1, y1, x2, y2, first);
        AddHandler(KeyDownEvent, OnShortcut, RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old view model is unhooked first, so a replaced DataContext doesn't keep driving
        // this view or stay alive through it.
        if (_vm is not null) { _vm.PropertyChanged -= OnVmChanged; _vm.SelectedAnnotationChanged -= SyncColours; }
        _vm = DataContext as EditorViewModel;
        if (_vm is not null) { _vm.PropertyChanged += OnVmChanged; _vm.SelectedAnnotationChanged += SyncColours; }
    }

    // #RRGGBB when fully opaque, #AARRGGBB otherwise.
    private static string Hex(uint argb)
        => (argb >> 24) == 0xFF ? $"#{argb & 0xFFFFFF:X6}" : $"#{argb:X8}";

    private static uint Argb(string hex)
    {
        var c = OverlayGraphics.ParseColor(hex);
        // The colour is packed as ARGB to match the uint the colour wells use.
        return ((uint)c.Alpha << 24) | ((uint)c.Red << 16) | ((uint)c.Green << 8) | c.Blue;
    }

    private bool _syncingColours;

    private void EditColour(string property, Action<VideoAnnotation> change)
    {
        // While SyncColours pushes the selection's colours into the wells, their ValueChanged
        // events must not write edits back to the shape.
        if (!_syncingColours) _vm?.EditSelected(property, change);
    }

    private void SyncColours()
    {
        if (_vm?.SelectedAnnotation is not { } a) return;
        _syncingColours = true;
        _shapeColor.Value = Argb(a.Color);
        // An empty fill maps back to 0, the "no fill" value.
        _shapeFill.Value = string.IsNullOrEmpty(a.Fill) ? 0 : Argb(a.Fill);
        _shapeTextColor.Value = Argb(a.TextColor);
        // The flag is cleared only on a normal return. An exception from Argb would leave it set,
        // and later colour edits would then be ignored.
        _syncingColours = false;
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EditorViewModel.PreviewScale):
            case nameof(EditorViewModel.PreviewCenterX):
            case nameof(EditorViewModel.PreviewCenterY):
            case nameof(EditorViewModel.PreviewFrame):
                ApplyZoomPreview();
                break;
            case nameof(EditorViewModel.ActiveCaptionPosition):
                CaptionPreview.VerticalAlignment = _vm.ActiveCaptionPosition switch
                {
                    CaptionPosition.Top => VerticalAlignment.Top,
                    CaptionPosition.Middle => VerticalAlignment.Center,
                    _ => VerticalAlignment.Bottom
                };
                // Lift it off the edge a little.
                CaptionPreview.Margin = _vm.ActiveCaptionPosition == CaptionPosition.Top
                    ? new Thickness(0, 26, 0, 0)
                    : new Thickness(0, 0, 0, 26);
                break;
        }
    }

    // Zoom works by translating/scaling the displayed image rather than
    // re-decoding a cropped frame from the source.
    private void ApplyZoomPreview()
    {
        if (_vm is null) return;
        double z = _vm.PreviewScale;
        // Keep the shapes pinned to the visible frame, in canvas coordinates,
        // so they never drift as the preview is zoomed/panned.
        var fit = ImageRect();
        // The rect is only assigned when it changes. This runs on every LayoutUpdated, and an
        // assignment each time could start another layout pass.
        if (Shapes.PictureRect != fit) Shapes.PictureRect = fit;
        // Scales at or barely above 1 count as unzoomed, so float noise leaves no transform
        // behind. An empty picture rect would give zero-sized views, so it is skipped too.
        if (z <= 1.0001 || fit.Width <= 0) { PreviewImage.RenderTransform = null; return; }

        // PreviewCenterX/Y is where the zoom is centred. Frame it within the
        // actual displayed image — the picture is centred, letterboxed, inside
        // the Image's bounds, so it doesn't start at 0,0.
        double viewW = fit.Width / z, viewH = fit.Height / z;
        // Clamping the left edge to [0, fit.Width - viewW] stops the pan at the picture's edges.
        // Example: width 800, z 2 gives viewW 400; centre 0.9 would put the left at 520, so it
        // clamps to 400 and the right half stays in view.
        double leftInImage = Math.Clamp(_vm.PreviewCenterX * fit.Width - viewW / 2, 0, fit.Width - viewW);
        double topInImage = Math.Clamp(_vm.PreviewCenterY * fit.Height - viewH / 2, 0, fit.Height - viewH);

        PreviewImage.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
        // Applied right to left: shift the picture's visible top-left to the origin, scale by z,
        // then move it back to the picture's offset inside the Image. The zoomed region then fills
        // exactly the letterboxed area. The absolute 0,0 origin keeps the transform from being
        // re-centred.
        PreviewImage.RenderTransform = new MatrixTransform(
            Matrix.CreateTranslation(-(fit.X + leftInImage), -(fit.Y + topInImage))
            * Matrix.CreateScale(z, z)
            * Matrix.CreateTranslation(fit.X, fit.Y));
    }

    /// <summary>The displayed picture's rect inside the Image, which depends on its aspect ratio.</summary>
    private Rect ImageRect()
    {
        if (PreviewImage.Source is not { } src) return default;
        if (PreviewImage.Bounds.Width <= 0) return default;
        var host = PreviewImage.Bounds;
        double scale = Math.Min(host.Width / src.Size.Width, host.Height / src.Size.Height);
        double w = src.Size.Width * scale, h = src.Size.Height * scale;
        // Uniform fit: the smaller ratio wins, and the leftover space is split evenly on both
        // sides. Example: a 1920×1080 source in an 800×600 host scales by 0.4167 to 800×450, at y
        // 75.
        return new Rect((host.Width - w) / 2, (host.Height - h) / 2, w, h);
    }

    private void OnPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null) return;

        var rect = ImageRect();
        if (rect.Width <= 0) return;
        var p = e.GetPosition(PreviewImage);
        double z = _vm.PreviewScale;
        double viewW = rect.Width / z, viewH = rect.Height / z;
        // This must repeat the clamped framing from ApplyZoomPreview, or clicks would land off
        // where the zoomed picture is drawn. At z ≤ 1.0001 no transform is applied, so the offset
        // is zero.
        double left = z > 1.0001 ? Math.Clamp(_vm.PreviewCenterX * rect.Width - viewW / 2, 0, rect.Width - viewW) : 0;
        double top = z > 1.0001 ? Math.Clamp(_vm.PreviewCenterY * rect.Height - viewH / 2, 0, rect.Height - viewH) : 0;
        // The click is mapped back to the unzoomed picture and normalised to 0..1. Example: rect
        // 800 wide at X 0, z 2, left 400; a click at x 200 gives (400 + 100) / 800 = 0.625.
        _vm.PointPreview((left + (p.X - rect.X) / z) / rect.Width, (top + (p.Y - rect.Y) / z) / rect.Height);
        // Focus moves to the timeline so the arrow keys scrub there, rather than being stepped by
        // OnShortcut.
        Timeline.Focus();
    }

    private void OnShortcut(object? sender, KeyEventArgs e)
    {
        if (_vm is null || !_vm.HasVideo || e.Handled) return;
        // Don't hijack letters, space or Delete while typing into a text box,
        // numeric field or dropdown.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox or NumericUpDown or ComboBox) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool handled = true;
        switch (e.Key)
        {
            case Key.S when !ctrl: _vm.SplitCommand.Execute(null); break;
            case Key.Delete or Key.Back: _vm.DeleteSegmentCommand.Execute(null); break;
            case Key.OemOpenBrackets: _vm.TrimStartCommand.Execute(null); break;   // Trim To Start
            case Key.OemCloseBrackets: _vm.TrimEndCommand.Execute(null); break;    // Trim To End
            // Ctrl+Shift+Z must be checked before plain Ctrl+Z, because the first matching case
            // wins. Meta counts as Ctrl.
            case Key.Z when ctrl && e.KeyModifiers.HasFlag(KeyModifiers.Shift): _vm.RedoCommand.Execute(null); break;
            case Key.Z when ctrl: _vm.UndoCommand.Execute(null); break;
            // A bare Z adds a zoom. Ctrl+Z is caught by the cases above.
            case Key.Z when !ctrl: _vm.AddZoomCommand.Execute(null); break;
            case Key.Y when ctrl: _vm.RedoCommand.Execute(null); break;
            case Key.Space: _vm.PlayPauseCommand.Execute(null); break;
            // Arrow keys step a frame only when the timeline isn't focused —
            // there, it scrubs on them, which reads as the same thing.
            case Key.Left when !Timeline.IsFocused: _vm.StepBackCommand.Execute(null); break;
            case Key.Right when !Timeline.IsFocused: _vm.StepForwardCommand.Execute(null); break;
            // Unhandled keys are left unmarked so they keep bubbling to other handlers.
            default: handled = false; break;
        }
        e.Handled = handled;
    }
}
