/*
 * Runs an editor for a single screenshot. The marks live in an AnnotationDocument, the user draws
 * them on an AnnotationCanvas, and AnnotationRenderer composites them onto the source image. The
 * tool rail, the options panel and the keyboard shortcuts send their changes through ApplyStyle or
 * straight to document calls. Each document change sets the dirty flag and queues a coalesced
 * background re-render. Slider drags and arrow-key nudges go in as previews, and a 450 ms timer
 * commits them once input pauses. While the user types, a floating TextBox sits over the canvas,
 * and exports, closing and tool switches commit that text and any preview first.
 */
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CaptureStudio.App.Controls;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Services;
using CaptureStudio.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Editor;

/// <summary>
/// A full-window editor for one saved screenshot.
///
/// The image underneath the marks is re-rendered in the background, coalesced, whenever a
/// mark changes. The picture is never written back to the original file: "Save copy" adds a
/// brand new screenshot to the library, and Copy/Save as export the finished image on demand.
/// </summary>
internal sealed partial class AnnotationEditorWindow : Window
{
    /// <summary>
    /// Path of the screenshot being edited. It feeds the title and the suggested output names, and
    /// Save as uses it to refuse a target that resolves to this same file.
    /// </summary>
    private readonly string _sourcePath;
    private readonly CapturedImage _source;
    private readonly ScreenshotService _screenshots;
    private readonly IImageEncoder _encoder;
    private readonly IPlatformIntegration _platform;
    private readonly ToastService _toasts;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the marks, crop and frame in source-image pixels. It is created with the source's
    /// width and height.
    /// </summary>
    private readonly AnnotationDocument _document;
    private readonly AnnotationCanvas _canvas;
    /// <summary>
    /// Overlay above the canvas that holds the floating text editor while text is typed. Children
    /// are placed in view coordinates, not image coordinates.
    /// </summary>
    private readonly Canvas _textLayer = new();
    private readonly ScrollViewer _scroller;
    private readonly TextBlock _status = new() { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _zoomText = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 46, TextAlignment = TextAlignment.Center, FontSize = 12 };
    /// <summary>
    /// Rail buttons paired with their tools, so SelectTool can restyle the active one and reset the
    /// rest.
    /// </summary>
    private readonly List<(Button Button, EditorTool Tool)> _toolButtons = [];
    /// <summary>
    /// Per-tool template mark: the look the next mark of that tool will get. Select and Crop have
    /// no entry, so they carry no style options.
    /// </summary>
    private readonly Dictionary<EditorTool, Annotation> _styles = [];
    private readonly Button _undo;
    private Button _clearAll;
    private readonly Button _redo;
    /// <summary>
    /// Size unit in image pixels. It keeps default thicknesses, nudges and duplicate offsets in
    /// proportion to the image, and it is fixed for the life of the window.
    /// </summary>
    private readonly double _unit;
    /// <summary>
    /// Debounce timer for previews. Each transient change restarts it, and it commits 450 ms after
    /// the last restart.
    /// </summary>
    private readonly DispatcherTimer _commitTimer;
    /// <summary>
    /// Set by every document change and cleared by a successful save. Together with HasChanges it
    /// decides whether closing asks first.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Set only after the discard dialog is confirmed, so the follow-up Close gets through
    /// OnClosing.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// While true, the change handlers of the panel controls ignore their events. Refresh sets it
    /// while it copies a mark's values into the controls.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while RequestRender's loop is running; a second call then only sets _renderAgain.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Asks the running render loop for one more pass because the document changed during the
    /// current one.
    /// </summary>
    private bool _renderAgain;
    /// <summary>
    /// The TextBox open for typing, or null. While it is set, OnKeyDown leaves keys to the box.
    /// </summary>
    private TextBox? _activeText;
    /// <summary>
    /// Image-space point where a brand-new text mark will be placed when the box is committed.
    /// </summary>
    private Point _activeTextImagePoint;
    /// <summary>
    /// Index of the existing mark being edited in the text box, or -1 when the box holds new text.
    /// </summary>
    private int _editingIndex = -1;
    private readonly TextBlock _panelTitle = new() { Classes = { "h3" } };
    private readonly TextBlock _panelHint = new() { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly ColorButton _color = new("Colour", false, true);
    private readonly TextBlock _colorLabel = new() { Classes = { "label" } };
    private readonly WrapPanel _quickColors = new();
    private readonly ColorButton _fill = new("Fill", true, true);
    private readonly TextBlock _fillLabel = new() { Classes = { "label" } };
    private readonly ColorButton _textColor = new("Text colour", false, true);
    private readonly Slider _width = Slider(1, 30);
    private readonly TextBlock _widthLabel = new() { Classes = { "label" } };
    private readonly NumericUpDown _fontSize = new() { Minimum = 6, Maximum = 600, Increment = 2, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Slider _amount = Slider(0, 100);
    private readonly TextBlock _amountLabel = new() { Classes = { "label" } };
    private readonly Slider _opacity = Slider(10, 100);
    private readonly ToggleSwitch _shadow = new() { Content = "Shadow" };
    private readonly ToggleSwitch _dashed = new() { Content = "Dashed line" };
    private readonly ToggleSwitch _outline = new() { Content = "Outline round letters" };
    private readonly ColorButton _outlineColor = new("Outline colour", false, true);
    private readonly ComboBox _heads = new() { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "Arrow at the end", "Arrows at both ends", "No arrowheads" } };
    private readonly ComboBox _textStyle = new() { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = TextStyles.Select(s => s.Name).ToArray(), PlaceholderText = "Title, heading, normal…" };
    private readonly ComboBox _font = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ToggleButton _bold = new() { Content = new TextBlock { Text = "B", FontWeight = FontWeight.Bold }, Classes = { "ghost" }, Width = 34 };
    private readonly ToggleButton _italic = new() { Content = new TextBlock { Text = "I", FontStyle = FontStyle.Italic, FontFamily = new FontFamily("Georgia") }, Classes = { "ghost" }, Width = 34 };
    /// <summary>
    /// Alignment toggles paired with their values; SyncAlign keeps exactly one of them checked.
    /// </summary>
    private readonly List<(ToggleButton Button, TextAlign Align)> _align = [];
    /// <summary>
    /// Option rows by key, filled by Row as BuildPanel builds the panel.
    /// </summary>
    private readonly Dictionary<string, Control> _rows = [];
    private readonly StackPanel _arrange = new() { Spacing = 6 };
    private readonly ToggleSwitch _frameShadow = new() { Content = "Shadow under the image" };
    private readonly Slider _framePadding = Slider(0, 30);
    private readonly Slider _frameCorners = Slider(0, 10);
    private readonly WrapPanel _framePresets = new();
    private readonly StackPanel _frameOptions = new() { Spacing = 8 };
    private readonly Button _clearCrop = new()
    {
        Content = "Remove crop",
        Classes = { "secondary" },
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Colour stops of the current background frame; null means no frame.
    /// </summary>
    private uint[]? _frameColors;
    /// <summary>
    /// Border and padding of the text box in screen pixels. Their sum is the inset PlaceTextBox
    /// uses so the typed text, not the box edge, lands on the anchor.
    /// </summary>
    private const double TextBoxBorder = 1.5;
    private const double TextBoxPad = 6;

    /// <summary>
    /// Sets up the services, creates the document at the source size, wires the canvas and document
    /// events and docks the four bars around the scrolling canvas. The first composite only comes
    /// from RequestRender after the first document change; until then the canvas shows the plain
    /// source.
    /// </summary>
    public AnnotationEditorWindow(string sourcePath, CapturedImage source,
        ScreenshotService screenshots, IImageEncoder encoder, IPlatformIntegration platform,
        ToastService toasts, ILogger logger)
    {
        _sourcePath = sourcePath;
        _source = source;
        _screenshots = screenshots;
        _encoder = encoder;
        _platform = platform;
        _toasts = toasts;
        _logger = logger;
        _document = new AnnotationDocument(source.Width, source.Height);
        // Larger side divided by 1000, with 1.2 as the floor. For a 4000×3000 image _unit is 4;
        // for 800×600 the 0.8 is raised to 1.2.
        _unit = Math.Max(1.2, Math.Max(source.Width, source.Height) / 1000.0);
        // Background priority, so the commit only runs once input and layout work queued ahead of
        // it are done.
        _commitTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(450), DispatcherPriority.Background,
            (_, _) => CommitTransient());

        Title = $"Annotate — {Path.GetFileName(sourcePath)} — Melvoro CaptureStudio";
        Width = 1320;
        Height = 860;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (AppWindows.Main?.Icon is { } icon) Icon = icon;
        this.Themed(BackgroundProperty, "Brush.AppBg");

        // Fills _styles before anything below reads it, including SelectTool and the canvas
        // lookups through StyleFor.
        DefaultStyles();

        // The canvas gets StyleFor as its Template, so it can look up the current per-tool style.
        _canvas = new AnnotationCanvas(_document) { Template = StyleFor };
        _canvas.TextRequested += BeginText;
        _canvas.EditTextRequested += EditText;
        // Changing the selection commits any open text before the panel reloads, so a box never
        // stays open for a mark that is no longer selected.
        _canvas.SelectionChanged += () => { CommitText(); RefreshPanel(); };
        _canvas.ZoomRequested += StepZoom;
        // The text box is positioned from the current view scale. A resize would leave it at a
        // stale spot, so the box is committed instead.
        _canvas.SizeChanged += (_, _) => { CommitText(); UpdateZoomText(); };
        // Every document change, including undo and redo, goes through here.
        _document.Changed += (_, _) => { _dirty = true; UpdateState(); RequestRender(); };

        _undo = IconButton("Icon.Undo", "Undo (Ctrl+Z)", () => _document.Undo());
        _redo = IconButton("Icon.Redo", "Redo (Ctrl+Y)", () => _document.Redo());

        // Scrollbars stay disabled while the view is fitted (zoom null). SetZoom turns them on for
        // explicit zoom levels.
        _scroller = new ScrollViewer
        {
            Content = new Panel { Children = { _canvas, _textLayer } },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var body = new Border { Child = _scroller }.Themed(Border.BackgroundProperty, "Brush.AppBg");

        // A DockPanel gives the space left over to its last child, so body is added after the four
        // docked bars and fills the middle.
        var layout = new DockPanel();
        var top = BuildTopBar();
        var tools = BuildToolRail();
        var panel = BuildPanel();
        var footer = BuildFooter();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(tools, Dock.Left);
        DockPanel.SetDock(panel, Dock.Right);
        layout.Children.Add(top);
        layout.Children.Add(footer);
        layout.Children.Add(tools);
        layout.Children.Add(panel);
        layout.Children.Add(body);
        Content = layout;

        // Arrow is the starting tool. SelectTool also highlights its rail button and fills the
        // options panel.
        SelectTool(EditorTool.Arrow);
        UpdateState();
        UpdateZoomText();
        _canvas.Composite = source.ToBitmap();

        // Focusing the canvas makes shortcuts and single-letter tool keys work as soon as the
        // window opens.
        Opened += (_, _) => _canvas.Focus();
    }

    // ---- Styling --------------------------------------------------------------------

    private void DefaultStyles()
    {
        // Default sizes are multiples of _unit. With u = 4 an arrow is 16 px thick and default
        // text is 104 px, so marks keep their proportion on large images.
        var u = _unit;
        _styles[EditorTool.Arrow] = new Annotation { Kind = AnnotationKind.Arrow, Color = 0xFFEF4444, Size = 4 * u, Shadow = true };
        _styles[EditorTool.Line] = new Annotation { Kind = AnnotationKind.Line, Color = 0xFFEF4444, Size = 4 * u, Shadow = true };
        _styles[EditorTool.Rectangle] = new Annotation { Kind = AnnotationKind.Rectangle, Color = 0xFFEF4444, Size = 3 * u, Shadow = true };
        _styles[EditorTool.Ellipse] = new Annotation { Kind = AnnotationKind.Ellipse, Color = 0xFFEF4444, Size = 3 * u, Shadow = true };
        _styles[EditorTool.Highlight] = new Annotation { Kind = AnnotationKind.Highlight, Color = 0xFFFDE047, Size = 4 * u };
        _styles[EditorTool.Pen] = new Annotation { Kind = AnnotationKind.Pen, Color = 0xFFEF4444, Size = 3.5 * u, Shadow = false };
        _styles[EditorTool.Text] = new Annotation
        {
            Kind = AnnotationKind.Text, Color = 0xFFFFFFFF, Size = 26 * u, Bold = true,
            Outline = true, OutlineColor = 0xD0000000, Shadow = true
        };
        _styles[EditorTool.Callout] = new Annotation
        {
            Kind = AnnotationKind.Callout, Color = 0xFFEF4444, Fill = 0xFFFFFFFF,
            TextColor = 0xFF111827, Size = 18 * u, Bold = false, Shadow = true, Outline = false
        };
        _styles[EditorTool.Step] = new Annotation { Kind = AnnotationKind.Step, Color = 0xFFEF4444, Size = 16 * u, Shadow = true };
        _styles[EditorTool.Blur] = new Annotation { Kind = AnnotationKind.Blur, Size = 10 * u };
        _styles[EditorTool.Pixelate] = new Annotation { Kind = AnnotationKind.Pixelate, Size = 12 * u };
        _styles[EditorTool.Spotlight] = new Annotation { Kind = AnnotationKind.Spotlight, Strength = 0.6 };
        _styles[EditorTool.Magnify] = new Annotation { Kind = AnnotationKind.Magnify, Color = 0xFFFFFFFF, Size = 4 * u, Strength = 2, Shadow = true };
    }

    /// <summary>
    /// Maps a mark back to the tool whose template it shares. Any kind not listed, Magnify
    /// included, falls through to Magnify.
    /// </summary>
    private static EditorTool ToolFor(AnnotationKind kind) => kind switch
    {
        AnnotationKind.Arrow => EditorTool.Arrow,
        AnnotationKind.Line => EditorTool.Line,
        AnnotationKind.Pen => EditorTool.Pen,
        AnnotationKind.Rectangle => EditorTool.Rectangle,
        AnnotationKind.Ellipse => EditorTool.Ellipse,
        AnnotationKind.Highlight => EditorTool.Highlight,
        AnnotationKind.Text => EditorTool.Text,
        AnnotationKind.Callout => EditorTool.Callout,
        AnnotationKind.Step => EditorTool.Step,
        AnnotationKind.Blur => EditorTool.Blur,
        AnnotationKind.Pixelate => EditorTool.Pixelate,
        AnnotationKind.Spotlight => EditorTool.Spotlight,
        _ => EditorTool.Magnify
    };

    /// <summary>
    /// Tools without an entry, such as Select and Crop, borrow the arrow style instead of throwing
    /// on a missing key.
    /// </summary>
    private Annotation StyleFor(EditorTool tool) =>
        _styles.TryGetValue(tool, out var style) ? style : _styles[EditorTool.Arrow];

    /// <summary>
    /// Source of values for the options panel: the selected mark first, then the active tool's
    /// template, else null for tools with no style.
    /// </summary>
    private Annotation? Current => _canvas.Selected ?? (_styles.TryGetValue(_canvas.Tool, out var s) ? s : null);

    /// <summary>
    /// Applies a style change either to the selected mark (and the tool's future marks) or,
    /// with nothing selected, to whatever the next mark for that tool will look like.
    /// </summary>
    private void ApplyStyle(Func<Annotation, Annotation> change, bool transient = false)
    {
        // The panel controls still raise change events while Refresh is filling them. Returning
        // here stops those events from rewriting the mark being shown.
        if (_loading) return;
        var selected = _canvas.Selected;
        if (selected is not null)
        {
            // The owning tool's template is changed too, so the next mark of that kind matches the
            // one just edited.
            var owner = ToolFor(selected.Kind);
            _styles[owner] = change(_styles[owner]);
            var updated = change(selected);
            // Transient changes show as a preview and restart the timer. Dragging the width slider
            // through ten values gives ten previews and a single commit 450 ms after the last
            // move.
            if (transient)
            {
                _document.Preview(_canvas.SelectedIndex, updated);
                _commitTimer.Stop();
                _commitTimer.Start();
            }
            else
            {
                // A discrete change first commits any preview still waiting on the timer, so it is
                // not left open underneath the replacement.
                CommitTransient();
                _document.Replace(_canvas.SelectedIndex, updated);
            }
        }
        else if (_styles.ContainsKey(_canvas.Tool))
        {
            // With nothing selected only the tool's template changes. Select and Crop have no
            // entry, so the change is dropped for them.
            _styles[_canvas.Tool] = change(_styles[_canvas.Tool]);
        }

        // The text currently being typed should take on the new look straight away.
        if (_activeText is { } box && _canvas.Selected is null)
            StyleTextBox(box, StyleFor(EditorTool.Text));
    }

    /// <summary>
    /// Stopping first keeps the timer from firing again for a preview that is being committed now.
    /// Callers use this before any structural edit, export or close.
    /// </summary>
    private void CommitTransient()
    {
        _commitTimer.Stop();
        _document.CommitPreview();
    }

    /// <summary>
    /// Reflects the selected mark (or the tool's defaults) in the options panel, without
    /// feeding those values back into the mark that is being shown.
    /// </summary>
    private void Refresh(Action set)
    {
        // The previous value is restored rather than false, so a Refresh nested inside another
        // keeps the outer guard in place.
        var was = _loading;
        _loading = true;
        try { set(); }
        finally { _loading = was; }
    }

    private void SyncAlign(TextAlign align)
    {
        // Only the toggle whose value matches is checked; the other two are cleared.
        foreach (var (button, value) in _align) button.IsChecked = value == align;
    }

    /// <summary>A single 0-100 "amount" that means strongest-blur / biggest-blocks / darkest-spotlight.</summary>
    private double ToAmount(Annotation a) => a.Kind switch
    {
        AnnotationKind.Blur => Math.Clamp(a.Size / _unit / 40 * 100, 0, 100),
        AnnotationKind.Pixelate => Math.Clamp(a.Size / _unit / 40 * 100, 0, 100),
        AnnotationKind.Step => Math.Clamp((a.Size / _unit - 6) / 54 * 100, 0, 100),
        AnnotationKind.Spotlight => Math.Clamp((a.Strength - 0.10) / 0.85 * 100, 0, 100),
        AnnotationKind.Magnify => Math.Clamp((a.Strength - 1.25) / 4.75 * 100, 0, 100),
        _ => 50
    };

    /// <summary>
    /// Inverse of ToAmount. Blur and pixelate map 0..100 to 2u..40u, with 2u as the floor, so an
    /// amount of 0 is stored as 2u and reads back as 5. Step maps to 6u..60u, spotlight to
    /// 0.10..0.95 and magnify to 1.25..6; other kinds come back unchanged.
    /// </summary>
    private Annotation FromAmount(Annotation a, double v) => a.Kind switch
    {
        AnnotationKind.Blur => a with { Size = Math.Max(2, v / 100 * 40) * _unit },
        AnnotationKind.Pixelate => a with { Size = Math.Max(2, v / 100 * 40) * _unit },
        AnnotationKind.Step => a with { Size = (6 + v / 100 * 54) * _unit },
        AnnotationKind.Spotlight => a with { Strength = 0.10 + v / 100 * 0.85 },
        AnnotationKind.Magnify => a with { Strength = 1.25 + v / 100 * 4.75 },
        _ => a
    };

    /// <summary>
    /// The five tools gated behind the advanced-annotations feature.
    /// </summary>
    private static bool IsProTool(EditorTool tool) =>
        tool is EditorTool.Spotlight or EditorTool.Magnify
            or EditorTool.Blur or EditorTool.Pixelate or EditorTool.Callout;

    /// <summary>
    /// The advanced tools are locked unless the licence includes advanced annotations.
    /// </summary>
    private static bool ToolLocked(EditorTool tool) =>
        IsProTool(tool) && ProGate.Current?.Has("annotations.advanced") == false;

    /// <summary>
    /// Switching tools commits typed text and pending previews, deselects for every drawing tool,
    /// restyles the rail and reloads the panel. A locked tool returns before any of this, so the
    /// current tool stays as it was.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        // Locked tools are never selected: the paywall takes over instead.
        if (ToolLocked(tool))
        {
            // Reached only when ToolLocked saw a non-null Current whose Has returned false. With a
            // null Current, null == false is false and no tool is locked. The returned task is not
            // awaited.
            ProGate.Current.RequireAsync("annotations.advanced",
                ToolList.First(t => t.Tool == tool).Name);
            return;
        }

        CommitText();
        CommitTransient();
        _canvas.Tool = tool;
        // Drawing tools start with nothing selected, so the panel shows the tool's template and
        // not a stale mark.
        if (tool != EditorTool.Select) _canvas.Select(-1);
        foreach (var (button, t) in _toolButtons)
        {
            // The active tool gets the "primary" class and every other rail button gets "ghost".
            button.Classes.Set("primary", t == tool);
            button.Classes.Set("ghost", t != tool);
        }
        _canvas.Cursor = new Cursor(tool switch
        {
            EditorTool.Select => StandardCursorType.Arrow,
            EditorTool.Text => StandardCursorType.Ibeam,
            _ => StandardCursorType.Cross
        });
        RefreshPanel();
        UpdateState();
    }

    // ---- Zoom -----------------------------------------------------------------------

    /// <summary>
    /// Steps to the next zoom level from the current (or fitted) scale. A zoom of 1 means
    /// one image pixel per screen pixel.
    /// </summary>
    private void StepZoom(int direction)
    {
        // A fitted view has no zoom of its own, so the fit scale for the current viewport is the
        // starting point.
        var current = _canvas.Zoom ?? _canvas.FitScale(_scroller.Bounds.Size);
        // Relies on ZoomSteps being ascending. From a fitted 0.6, stepping in gives 0.67 and
        // stepping out gives 0.50. The 0.001 tolerance moves 0.67 on to 0.75 instead of staying
        // put. At 8 or 0.10 the fallback keeps the end value.
        var next = direction > 0
            ? ZoomSteps.FirstOrDefault(z => z > current + 0.001, ZoomSteps[^1])
            : ZoomSteps.LastOrDefault(z => z < current - 0.001, ZoomSteps[0]);
        SetZoom(next);
    }

    private void SetZoom(double? zoom)
    {
        // The text box is placed in view coordinates, so any open box is committed before the
        // scale changes under it.
        CommitText();
        _canvas.Zoom = zoom;
        // Scrollbars appear only for an explicit zoom. A fitted view never overflows.
        _scroller.HorizontalScrollBarVisibility = zoom is null ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        _scroller.VerticalScrollBarVisibility = zoom is null ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        // Posted at background priority, behind queued higher-priority work such as the layout the
        // new zoom triggers, so the label reads the updated scale.
        Dispatcher.UIThread.Post(UpdateZoomText, DispatcherPriority.Background);
    }

    /// <summary>
    /// Shows the explicit zoom, or the canvas's current scale when fitted. A scale of 0.666 shows
    /// as 67%.
    /// </summary>
    private void UpdateZoomText() => _zoomText.Text = Math.Round((_canvas.Zoom ?? _canvas.Scale) * 100) + "%";

    // ---- Rendering -------------------------------------------------------------------

    /// <summary>
    /// Re-composites the image preview off the UI thread. Several edits in quick succession
    /// are coalesced: only the newest document state is rendered.
    /// </summary>
    private async void RequestRender()
    {
        // While a render is in flight, a new request only sets a flag, and the running loop picks
        // it up.
        if (_rendering)
        {
            _renderAgain = true;
            return;
        }
        _rendering = true;
        try
        {
            // The flag is cleared before each pass, so any number of edits made during one await
            // cause exactly one more pass. Three edits during a render give two renders in total,
            // the last with the newest state.
            do
            {
                _renderAgain = false;
                // The composite is built on a thread-pool thread. The await resumes on the UI
                // thread's context, where the bitmap is handed to the canvas.
                var composite = await Task.Run(() => AnnotationRenderer.Render(_source, _document));
                _canvas.Composite = composite.ToBitmap();
            } while (_renderAgain);
        }
        catch (Exception ex)
        {
            // On failure the canvas keeps the last composite it had.
            _logger.LogError(ex, "Annotation preview failed");
        }
        finally
        {
            _rendering = false;
        }
        // Runs after the loop ends, whether the render succeeded or failed.
        RefreshPanelIfIdle();
    }

    // ---- Text -----------------------------------------------------------------------

    /// <summary>
    /// The on-screen text box is sized in image pixels times the current zoom, so the text
    /// the user types is already the size it will be when the image is exported.
    /// </summary>
    private void StyleTextBox(TextBox box, Annotation style)
    {
        // The font size is the image size times the view scale. 26u text with u = 1.2 is 31.2
        // image px; at scale 0.5 the box uses 15.6 px, and anything below 9 px is shown at 9.
        var scale = _canvas.Scale;
        box.FontSize = Math.Max(9, style.Size * scale);
        box.FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal;
        box.FontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal;
        box.FontFamily = new FontFamily(style.FontFamily);
        box.TextAlignment = style.Align switch
        {
            TextAlign.Center => TextAlignment.Center,
            TextAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
        // Callouts type in TextColor on top of their Fill; other text marks use Color.
        var fore = style.Kind == AnnotationKind.Callout ? style.TextColor : style.Color;
        box.Foreground = new SolidColorBrush(Color.FromUInt32(fore));
        // Callouts get no padding here because EditText sets their padding from the bubble's size.
        box.Padding = new Thickness(style.Kind == AnnotationKind.Callout ? 0 : TextBoxPad);
        box.LineHeight = double.NaN;
        // When Contrast returns 0xFF111827 for the foreground, the box gets a translucent black
        // backing; otherwise it gets a translucent white one.
        var contrast = AnnotationRenderer.Contrast(fore) == 0xFF111827;
        // A callout Fill of 0 is shown as opaque white.
        box.Background = style.Kind == AnnotationKind.Callout
            ? new SolidColorBrush(Color.FromUInt32(style.Fill == 0 ? 0xFFFFFFFF : style.Fill))
            : new SolidColorBrush(contrast ? Color.FromArgb(0x99, 0, 0, 0) : Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        // The caret takes the same brush as the text.
        box.CaretBrush = box.Foreground;
    }

    /// <summary>
    /// A multi-line text editor that puts the words where they will eventually appear.
    ///
    /// Enter commits, Shift+Enter gives a new line, Esc cancels; clicking elsewhere commits.
    /// </summary>
    private TextBox NewTextBox(Annotation style, string text)
    {
        // MinHeight 0 lets the box shrink to a single line. Callout text wraps within the bubble's
        // width, while plain text grows sideways.
        var box = new TextBox
        {
            MinWidth = 60,
            MinHeight = 0,
            AcceptsReturn = true,
            TextWrapping = style.Kind == AnnotationKind.Callout ? TextWrapping.Wrap : TextWrapping.NoWrap,
            BorderThickness = new Thickness(TextBoxBorder),
            BorderBrush = new SolidColorBrush(Color.Parse("#22D3EE")),
            CornerRadius = new CornerRadius(4),
            Text = text,
            Watermark = "Type, then Enter"
        };
        StyleTextBox(box, style);
        ToolTip.SetTip(box, "Enter to place · Shift+Enter for a new line · Esc to cancel");

        // Handled in the tunnel phase, so Enter is caught before the TextBox, which accepts
        // returns, inserts a line break. Shift+Enter is not handled here and becomes a new line.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                CommitText();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelText();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Moving focus anywhere else commits what was typed.
        box.LostFocus += (_, _) => CommitText();
        return box;
    }

    /// <summary>
    /// Places the box so that its text lines up with the anchor: centred on it, ending at it,
    /// or starting just up and to the left of it, following the alignment.
    /// </summary>
    private Control PlaceTextBox(TextBox box, Annotation style, Point anchorImage)
    {
        // The anchor is converted from image to view coordinates using the current zoom.
        var at = _canvas.ToView(anchorImage);
        const double inset = TextBoxBorder + TextBoxPad;
        box.HorizontalAlignment = style.Align switch
        {
            TextAlign.Center => HorizontalAlignment.Center,
            TextAlign.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Left
        };
        box.VerticalAlignment = VerticalAlignment.Top;
        // The box sits in a 4000 px wide panel so that its own HorizontalAlignment can centre it
        // on the anchor or end it there without knowing the box's width.
        var wide = new Panel { Width = 4000 };
        wide.Children.Add(box);
        // With the inset of 7.5 and an anchor at view x 500: left alignment puts the panel at
        // 492.5, so the text starts at 500. Centre puts the panel at −1500 with the box centred on
        // 500. Right makes the panel end at 507.5, so the text ends at 500.
        var left = style.Align switch
        {
            TextAlign.Center => at.X - 2000,
            TextAlign.Right => at.X - 4000 + inset,
            _ => at.X - inset
        };
        Canvas.SetLeft(wide, left);
        // Lifting the panel by the inset puts the top of the first line of text, not the box
        // border, on the anchor.
        Canvas.SetTop(wide, at.Y - inset);
        return wide;
    }

    private void BeginText(Point imagePoint, Point viewPoint)
    {
        // Any box already open is committed first, so at most one text box exists at a time.
        CommitText();
        var style = StyleFor(EditorTool.Text);
        var box = NewTextBox(style, string.Empty);
        _textLayer.Children.Add(PlaceTextBox(box, style, imagePoint));
        _activeText = box;
        _activeTextImagePoint = imagePoint;
        // −1 tells CommitText to add a new mark rather than replace one.
        _editingIndex = -1;
        // Focus is posted to the dispatcher so it runs after the box has been added to the layer.
        Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Default);
    }

    private void EditText(int index)
    {
        CommitText();
        // Runs after any open box is committed; an index outside the list does nothing.
        if (index < 0 || index >= _document.Items.Count) return;
        var annotation = _document.Items[index];
        var box = NewTextBox(annotation, annotation.Text ?? string.Empty);
        Control parent;
        if (annotation.Kind == AnnotationKind.Callout)
        {
            var bounds = annotation.Bounds;
            var v1 = _canvas.ToView(new Point(bounds.X, bounds.Y));
            var v2 = _canvas.ToView(new Point(bounds.Right, bounds.Bottom));
            box.Width = Math.Max(80, v2.X - v1.X);
            box.MinHeight = Math.Max(30, v2.Y - v1.Y);
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Padding = new Thickness(Math.Max(4, Math.Min(bounds.Width, bounds.Height) * 0.12 * _canvas.Scale));
            Canvas.SetLeft(box, v1.X);
            Canvas.SetTop(box, v1.Y);
            parent = box;
            // Previews the callout without its words so the rendered text doesn't show behind the
            // box. CommitText or CancelText ends this preview.
            _document.Preview(index, annotation with { Text = string.Empty });
        }
        else
        {
            parent = PlaceTextBox(box, annotation, new Point(annotation.X1, annotation.Y1));
            // Other text marks are hidden through zero opacity while edited, and the box sits on
            // the mark's anchor point.
            _document.Preview(index, annotation with { Opacity = 0 });
        }
        _textLayer.Children.Add(parent);
        _activeText = box;
        _editingIndex = index;
        // Selecting all lets the first keystroke replace the old text.
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Default);
    }

    private void CommitText()
    {
        // Index and text are read before RemoveTextBox clears the editing fields.
        var box = _activeText;
        if (box is null) return;
        // Trailing spaces and newlines are dropped; leading ones are kept.
        var text = (box.Text ?? string.Empty).TrimEnd();
        var index = _editingIndex;
        RemoveTextBox();
        // Ending the preview restores the mark as it was before editing, and the new text then
        // goes in as a real change.
        _document.CancelPreview();
        if (index >= 0 && index < _document.Items.Count)
        {
            var existing = _document.Items[index];
            // A callout is removed only when both the typed text and its stored text are blank. A
            // callout that had text and was cleared is kept with empty text.
            if (existing.Kind == AnnotationKind.Callout && string.IsNullOrWhiteSpace(text) &&
                string.IsNullOrWhiteSpace(existing.Text))
            {
                _document.RemoveAt(index);
            }
            else
            {
                _document.Replace(index, existing with { Text = text });
            }
        }
        else if (!string.IsNullOrWhiteSpace(text))
        {
            var style = StyleFor(EditorTool.Text);
            _document.Add(style with { X1 = _activeTextImagePoint.X, Y1 = _activeTextImagePoint.Y, Text = text });
            // The new mark is appended last, so selecting the last index selects it.
            _canvas.Select(_document.Items.Count - 1);
        }
    }

    /// <summary>
    /// Esc. A text block that existed before (just made editable again) simply closes with
    /// its original words; one that was only being typed, or a callout that was blanked, is
    /// gone.
    /// </summary>
    private void CancelText()
    {
        var index = _editingIndex;
        RemoveTextBox();
        // Ending the preview brings back the mark's own text or opacity, discarding whatever was
        // typed.
        _document.CancelPreview();
        // Only a callout whose stored text is blank is removed. Any other mark stays as it was
        // before editing.
        if (index >= 0 && index < _document.Items.Count && _document.Items[index] is { } existing &&
            existing.Kind == AnnotationKind.Callout && string.IsNullOrWhiteSpace(existing.Text))
        {
            _document.RemoveAt(index);
        }
    }

    private void RemoveTextBox()
    {
        if (_activeText is { } box)
        {
            // _activeText is cleared before focus moves. The box's LostFocus handler then calls
            // CommitText, which finds no box and returns at once instead of committing twice.
            _activeText = null;
            _editingIndex = -1;
            // Boxes from PlaceTextBox sit inside a wrapper panel, so the wrapper is removed.
            // Callout boxes are direct children of the layer and are removed themselves.
            _textLayer.Children.Remove(box.Parent is Control wrapper && !Equals(wrapper, _textLayer) ? wrapper : box);
            // Focus goes back to the canvas so shortcuts work again.
            _canvas.Focus();
        }
    }

    // ---- Marks ----------------------------------------------------------------------

    private void Reorder(bool toFront)
    {
        if (_canvas.SelectedIndex < 0) return;
        CommitTransient();
        // Reorder returns the mark's new index, and reselecting it keeps the selection on the same
        // mark.
        _canvas.Select(_document.Reorder(_canvas.SelectedIndex, toFront));
    }

    private void Duplicate()
    {
        if (_canvas.Selected is not { } selected) return;
        CommitTransient();
        // The copy is shifted by 16u right and down: with u = 4 that is 64 image px, enough to
        // tell it apart from the original.
        var offset = 16 * _unit;
        var copy = selected.Offset(offset, offset);
        // Step copies take the document's next number instead of repeating the original's.
        if (copy.Kind == AnnotationKind.Step) copy = copy with { Number = _document.NextStepNumber };
        _document.Add(copy);
        _canvas.Select(_document.Items.Count - 1);
    }

    private void ClearAll()
    {
        CommitTransient();
        // Deselecting first means the canvas holds no index into the list that is about to be
        // cleared.
        _canvas.Select(-1);
        _document.Clear();
    }

    private void DeleteSelected()
    {
        if (_canvas.SelectedIndex < 0) return;
        CommitTransient();
        // The index is captured before Select(−1) resets SelectedIndex.
        var index = _canvas.SelectedIndex;
        _canvas.Select(-1);
        _document.RemoveAt(index);
    }

    private void Nudge(double dx, double dy)
    {
        if (_canvas.Selected is { } selected)
        {
            // Nudges are previews on the debounce timer like slider drags, so a burst of arrow
            // presses is committed once, 450 ms after the last.
            _document.Preview(_canvas.SelectedIndex, selected.Offset(dx, dy));
            _commitTimer.Stop();
            _commitTimer.Start();
        }
    }

    // ---- Output ---------------------------------------------------------------------

    /// <summary>The composite at export resolution.</summary>
    private CapturedImage RenderFinal() => AnnotationRenderer.Render(_source, _document, forExport: true);

    /// <summary>
    /// Makes sure the open text box and any pending preview are in the document before an export
    /// reads it.
    /// </summary>
    private void PrepareOutput()
    {
        CommitText();
        CommitTransient();
    }

    /// <summary>
    /// OCR does all the work: the screenshot itself is never written anywhere, and the text is
    /// only copied on request. The button is hidden on platforms without a recogniser, so there
    /// is never an "unavailable" state to explain.
    /// </summary>
    private async Task CopyTextAsync()
    {
        try
        {
            // Text is read from the untouched source, so marks, crop and frame have no effect on
            // the result.
            var text = await _platform.RecognizeTextAsync(_source);
            if (string.IsNullOrWhiteSpace(text))
            {
                _toasts.Show("No text found", "CaptureStudio could not find readable text in this image.");
                return;
            }
            if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
            // Lines are counted by newline characters: "File\nEdit" reports 2 lines.
            var lines = text.Split('\n').Length;
            _toasts.Show("Text copied", $"{lines} line{(lines == 1 ? string.Empty : "s")} of text are ready to paste.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading text from the image failed");
            _toasts.Error("Could not read the text", ex.Message);
        }
    }

    private void CopyToClipboard()
    {
        PrepareOutput();
        try
        {
            // Rendering at export resolution happens synchronously on the UI thread here, unlike
            // the save paths.
            _platform.CopyImage(RenderFinal(), _encoder);
            _toasts.Show("Copied to clipboard", "The finished image is ready to paste.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Copying the annotated image failed");
            _toasts.Error("Could not copy", ex.Message);
        }
    }

    private async Task SaveCopyAsync()
    {
        PrepareOutput();
        try
        {
            // The export-resolution render runs on a thread-pool thread.
            var rendered = await Task.Run(RenderFinal);
            // The new screenshot's base name is the source's name without extension plus "
            // (annotated)".
            var name = FileSystemHelper.SanitizeFileName(Path.GetFileNameWithoutExtension(_sourcePath) + " (annotated)", "Untitled", 80);
            var saved = await _screenshots.SaveAsync(rendered, "Annotated: " + Path.GetFileName(_sourcePath), baseName: name);
            // A successful save clears the dirty flag, so closing afterwards doesn't ask.
            _dirty = false;
            // Broadcast so any listener on the default messenger can pick up the new screenshot.
            WeakReferenceMessenger.Default.Send(new ScreenshotsChangedMessage());
            var path = saved.Record.FilePath;
            // The toast carries a 240 px thumbnail and actions to open the file or show it in its
            // folder.
            _toasts.Show("Annotated copy saved",
                $"{Path.GetFileName(path)}  ·  {rendered.Width} × {rendered.Height}",
                _encoder.CreateThumbnail(rendered, 240).ToBitmap(),
                new ToastAction("Open", () => _platform.OpenWithDefaultApp(path)),
                new ToastAction("Show in folder", () => _platform.RevealInFileManager(path)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the annotated copy failed");
            _toasts.Error("Could not save", ex.Message);
        }
    }

    private async Task SaveAsAsync()
    {
        PrepareOutput();
        try
        {
            var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the finished image",
                SuggestedFileName = Path.GetFileNameWithoutExtension(_sourcePath) + " (annotated).png",
                DefaultExtension = "png",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } },
                    new FilePickerFileType("JPEG image") { Patterns = new[] { "*.jpg", "*.jpeg" } },
                    new FilePickerFileType("WebP image") { Patterns = new[] { "*.webp" } }
                }
            });
            var path = picked?.TryGetLocalPath();
            // A cancelled picker, or a pick with no local path, returns without doing anything.
            if (path is null) return;
            // Full paths are compared case-insensitively, so a relative or differently cased
            // spelling of the source is still caught.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(_sourcePath), StringComparison.OrdinalIgnoreCase))
            {
                _toasts.Error("Choose another name", "The original screenshot is never overwritten. Pick a new file name.");
                return;
            }
            // The format follows the chosen extension; anything not JPEG or WebP is written as
            // PNG.
            var format = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => ImageFormat.Jpg,
                ".webp" => ImageFormat.Webp,
                _ => ImageFormat.Png
            };
            var rendered = await Task.Run(RenderFinal);
            // The file is created or truncated and encoded with quality 92 off the UI thread.
            await Task.Run(() =>
            {
                using var file = File.Create(path);
                _encoder.Encode(rendered, format, 92, file);
            });
            _dirty = false;
            _toasts.Show("Image saved", $"{Path.GetFileName(path)}  ·  {rendered.Width} × {rendered.Height}",
                _encoder.CreateThumbnail(rendered, 240).ToBitmap(),
                new ToastAction("Open", () => _platform.OpenWithDefaultApp(path)),
                new ToastAction("Show in folder", () => _platform.RevealInFileManager(path)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save as failed");
            _toasts.Error("Could not save", ex.Message);
        }
    }

    // ---- Keyboard -------------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by a child are skipped, and so is everything while a text box is
        // open, where the keys belong to the typing.
        if (e.Handled || _activeText is not null) return;
        // Meta is accepted alongside Control, so Command works as the modifier on macOS.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Nudge step in image pixels: with u = 4, an arrow key moves 4 px, or 40 px with Shift.
        var nudge = (shift ? 10 : 1) * _unit;

        // Guarded cases are tried from the top, so Ctrl+Shift+Z reaches Redo and Ctrl+Shift+S
        // reaches Save as before the plain Ctrl+Z and Ctrl+S cases.
        switch (e.Key)
        {
            case Key.Z when ctrl && shift:
            case Key.Y when ctrl:
                _document.Redo();
                break;
            case Key.Z when ctrl:
                _document.Undo();
                break;
            case Key.C when ctrl:
                CopyToClipboard();
                break;
            case Key.S when ctrl && shift:
                _ = SaveAsAsync();
                break;
            case Key.S when ctrl:
                _ = SaveCopyAsync();
                break;
            case Key.D when ctrl:
                Duplicate();
                break;
            case Key.OemCloseBrackets when ctrl:
                Reorder(true);
                break;
            case Key.OemOpenBrackets when ctrl:
                Reorder(false);
                break;
            // The when guard applies to the whole or-pattern, so both D0 and NumPad0 need Ctrl.
            case Key.D0 or Key.NumPad0 when ctrl:
                SetZoom(null);
                break;
            case Key.D1 or Key.NumPad1 when ctrl:
                SetZoom(1);
                break;
            case Key.OemPlus or Key.Add when ctrl:
                StepZoom(1);
                break;
            case Key.OemMinus or Key.Subtract when ctrl:
                StepZoom(-1);
                break;
            // Delete, Back, Escape and the arrow keys act only with a selection; without one they
            // fall through to default.
            case Key.Delete or Key.Back when _canvas.SelectedIndex >= 0:
                DeleteSelected();
                break;
            case Key.Escape when _canvas.SelectedIndex >= 0:
                _canvas.Select(-1);
                break;
            case Key.Left when _canvas.SelectedIndex >= 0:
                Nudge(-nudge, 0);
                break;
            case Key.Right when _canvas.SelectedIndex >= 0:
                Nudge(nudge, 0);
                break;
            case Key.Up when _canvas.SelectedIndex >= 0:
                Nudge(0, -nudge);
                break;
            case Key.Down when _canvas.SelectedIndex >= 0:
                Nudge(0, nudge);
                break;
            // Enter reopens the selected text or callout for editing.
            case Key.Enter when _canvas.Selected?.Kind is AnnotationKind.Text or AnnotationKind.Callout:
                EditText(_canvas.SelectedIndex);
                break;
            default:
                // Letter keys without Ctrl pick tools: C alone selects Crop while Ctrl+C copies,
                // and S alone selects Spotlight while Ctrl+S saves.
                if (!ctrl)
                {
                    var tool = ToolList.FirstOrDefault(t => t.Key == e.Key);
                    if (tool is not null)
                    {
                        SelectTool(tool.Tool);
                        break;
                    }
                }
                // Keys that match nothing return without being marked handled, so they keep
                // routing.
                return;
        }
        e.Handled = true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Open text and previews are committed first so they count toward HasChanges.
        CommitText();
        CommitTransient();
        // Asks only when the window is dirty since the last save, the document reports changes,
        // and the user hasn't already chosen to discard.
        if (_dirty && _document.HasChanges && !_closeConfirmed)
        {
            // The close is cancelled now and the dialog runs asynchronously; a confirmed discard
            // closes the window again.
            e.Cancel = true;
            _ = ConfirmCloseAsync();
        }
        base.OnClosing(e);
    }

    private async Task ConfirmCloseAsync()
    {
        var dialog = new DialogWindow("Discard your annotations?",
            "You haven't saved a copy of this image. Close without saving?",
            confirmText: "Discard", cancelText: "Keep editing", danger: true);
        await dialog.ShowDialog(this);
        if (dialog.Confirmed)
        {
            // Set before Close, so the OnClosing that Close triggers lets the window go.
            _closeConfirmed = true;
            Close();
        }
    }

    // ---- Tiny UI helpers --------------------------------------------------------------

    private static readonly ToolInfo[] ToolList =
    [
        new(EditorTool.Select, "Select", "Icon.Select", Key.V, "Select, move and resize marks (V)"),
        new(EditorTool.Arrow, "Arrow", "Icon.ArrowTool", Key.A, "Arrow (A) · Shift snaps to 45°"),
        new(EditorTool.Line, "Line", "Icon.Line", Key.L, "Line (L) · Shift snaps to 45°"),
        new(EditorTool.Rectangle, "Rectangle", "Icon.Rect", Key.R, "Rectangle (R) · Shift for a square"),
        new(EditorTool.Ellipse, "Ellipse", "Icon.Ellipse", Key.E, "Ellipse (E) · Shift for a circle"),
        new(EditorTool.Highlight, "Highlighter", "Icon.Highlighter", Key.H, "Highlighter (H)"),
        new(EditorTool.Pen, "Pen", "Icon.Edit", Key.P, "Freehand pen (P)"),
        new(EditorTool.Text, "Text", "Icon.Text", Key.T, "Text (T) · click where it goes"),
        new(EditorTool.Callout, "Callout", "Icon.Callout", Key.K, "Speech bubble (K) · drag the box, then type; drag the tail's dot to point it"),
        new(EditorTool.Step, "Step", "Icon.Step", Key.N, "Numbered step (N) · click to place 1, 2, 3…"),
        new(EditorTool.Blur, "Blur", "Icon.Blur", Key.B, "Blur (B) · hides private details in the saved copy"),
        new(EditorTool.Pixelate, "Pixelate", "Icon.Pixelate", Key.X, "Pixelate (X) · hides private details in the saved copy"),
        new(EditorTool.Spotlight, "Spotlight", "Icon.Spotlight", Key.S, "Spotlight (S) · dims everything outside the area"),
        new(EditorTool.Magnify, "Magnifier", "Icon.Magnify", Key.M, "Magnifier (M) · enlarges the middle of the area"),
        new(EditorTool.Crop, "Crop", "Icon.Region", Key.C, "Crop (C) · drag the area to keep")
    ];

    /// <summary>The gradient backgrounds offered for the image frame.</summary>
    private static readonly (string Name, uint[] Colors)[] FramePresets =
    [
        ("Ocean", [0xFF0EA5E9, 0xFF6366F1]),
        ("Sunset", [0xFFF97316, 0xFFEC4899]),
        ("Aurora", [0xFF22D3EE, 0xFF8B5CF6]),
        ("Forest", [0xFF10B981, 0xFF065F46]),
        ("Candy", [0xFFF472B6, 0xFFA78BFA]),
        ("Midnight", [0xFF1E293B, 0xFF0F172A]),
        ("Paper", [0xFFF8FAFC, 0xFFE2E8F0]),
        ("Brand", [0xFF0A0F1F, 0xFF3B2A8C])
    ];

    /// <summary>Typographic presets: friendly multipliers the eventual point size is built from.</summary>
    private static readonly (string Name, double Factor, bool Bold)[] TextStyles =
    [
        ("Title", 2.2, true),
        ("Heading", 1.6, true),
        ("Subheading", 1.25, true),
        ("Normal", 1, false),
        ("Caption", 0.75, false)
    ];

    /// <summary>
    /// Preferred fonts, shown first in the picker in this order; system fonts follow
    /// alphabetically.
    /// </summary>
    private static readonly string[] Fonts =
        ["Segoe UI", "Inter", "Arial", "Calibri", "Verdana", "Georgia",
         "Times New Roman", "Consolas", "Courier New", "Impact", "Comic Sans MS", "Trebuchet MS"];

    /// <summary>The zoom steps; 1 is one image pixel per screen pixel.</summary>
    private static readonly double[] ZoomSteps = [0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 1, 1.25, 1.5, 2, 3, 4, 6, 8];

    /// <summary>
    /// One rail entry. Key is matched against key presses without Ctrl in OnKeyDown, Name feeds the
    /// automation name and the paywall prompt, and Tip becomes the tooltip.
    /// </summary>
    private sealed record ToolInfo(EditorTool Tool, string Name, string Icon, Key Key, string Tip);

    /// <summary>
    /// Stretching slider with a fixed range, used for the width, amount, opacity and frame
    /// controls.
    /// </summary>
    private static Slider Slider(double min, double max) => new()
    {
        Minimum = min,
        Maximum = max,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>A ghost toolbar button with an (optionally labelled) icon and a tooltip.</summary>
    private static Button IconButton(string icon, string tip, Action action, string? label = null)
    {
        Control content;
        if (label is not null)
        {
            content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Ui.Icon(icon, 15), new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } }
            };
        }
        else content = Ui.Icon(icon, 17);
        // Ghost style with compact padding; the click simply runs the given action.
        var button = new Button { Content = content, Classes = { "ghost" }, Padding = new Thickness(8, 6) };
        ToolTip.SetTip(button, tip);
        // Screen readers get the label when there is one, otherwise the tooltip text.
        AutomationProperties.SetName(button, label ?? tip);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A vertical divider is a 1 px wide rule for horizontal bars; a horizontal one is a 1 px high
    /// rule for stacked panels.
    /// </summary>
    private static Control Divider(Orientation o = Orientation.Vertical)
    {
        var rule = o == Orientation.Vertical
            ? new Border { Width = 1, Margin = new Thickness(4, 6) }
            : new Border { Height = 1, Margin = new Thickness(0, 6) };
        return rule.Themed(Border.BackgroundProperty, "Brush.Border");
    }

    private Control BuildTopBar()
    {
        // The zoom buttons reuse IconButton for the tooltip, automation name and click handler,
        // then swap the icon for a plain − or + glyph.
        var zoomOut = IconButton("Icon.Compress", "Zoom out (Ctrl+−)", () => StepZoom(-1));
        zoomOut.Content = new TextBlock { Text = "−", FontSize = 18, Margin = new Thickness(4, -3, 4, 0) };
        var zoomIn = IconButton("Icon.Expand", "Zoom in (Ctrl+=)", () => StepZoom(1));
        zoomIn.Content = new TextBlock { Text = "+", FontSize = 18, Margin = new Thickness(4, -3, 4, 0) };
        var fit = new Button
        {
            Content = "Fit",
            Classes = { "ghost" },
            Padding = new Thickness(10, 6),
            FontSize = 12
        };
        ToolTip.SetTip(fit, "Fit to window (Ctrl+0)");
        fit.Click += (_, _) => SetZoom(null);
        var actual = new Button
        {
            Content = "100%",
            Classes = { "ghost" },
            Padding = new Thickness(10, 6),
            FontSize = 12
        };
        ToolTip.SetTip(actual, "Actual size (Ctrl+1)");
        actual.Click += (_, _) => SetZoom(1);

        var copy = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Ui.Icon("Icon.Copy", 14), new TextBlock { Text = "Copy" } }
            },
            Classes = { "secondary" }
        };
        ToolTip.SetTip(copy, "Copy the finished image (Ctrl+C)");
        copy.Click += (_, _) => CopyToClipboard();

        var saveAs = new Button { Content = "Save as…", Classes = { "secondary" } };
        ToolTip.SetTip(saveAs, "Save the finished image to a file you choose: PNG, JPEG or WebP (Ctrl+Shift+S)");
        saveAs.Click += (_, _) => _ = SaveAsAsync();
        var save = new Button { Content = "Save copy", Classes = { "primary" } };
        ToolTip.SetTip(save, "Save as a new screenshot in your library (Ctrl+S)");
        save.Click += (_, _) => _ = SaveCopyAsync();

        // Kept in a field, unlike the other toolbar buttons.
        _clearAll = IconButton("Icon.Delete", "Remove every mark, the crop and the frame (Ctrl+Z brings them back)", ClearAll, "Clear all");
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                _undo, _redo, _clearAll,
                Divider(),
                zoomOut, _zoomText, zoomIn, fit, actual
            }
        };
        // Only where the machine can read text at all: no unavailable state to explain.
        var copyText = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Ui.Icon("Icon.Text", 14), new TextBlock { Text = "Copy text" } }
            },
            Classes = { "ghost" }
        };
        ToolTip.SetTip(copyText, "Read the text in the image and copy it (on this computer; nothing is uploaded)");
        copyText.Click += (_, _) => _ = CopyTextAsync();
        // Hidden entirely when the platform reports it cannot recognise text.
        copyText.IsVisible = _platform.CanRecognizeText;

        var pin = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Ui.Icon("Icon.Pin", 14), new TextBlock { Text = "Pin" } }
            },
            Classes = { "ghost" }
        };
        ToolTip.SetTip(pin, "Keep the finished image on top of every window while you work");
        // The finished image is rendered synchronously after committing pending edits, then pinned
        // with this window passed along.
        pin.Click += (_, _) =>
        {
            PrepareOutput();
            PinnedImage.Show(RenderFinal(), this);
        };
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { copyText, pin, Divider(), copy, saveAs, save }
        };
        // The right-hand group is docked first, so the toolbar, as the last child, takes the
        // remaining width.
        DockPanel.SetDock(right, Dock.Right);
        return new Border
        {
            Child = new DockPanel
            {
                Margin = new Thickness(12, 8),
                Children = { right, toolbar }
            },
            BorderThickness = new Thickness(0, 0, 0, 1)
        }.Themed(Border.BackgroundProperty, "Brush.Surface")
            .Themed(Border.BorderBrushProperty, "Brush.Border");
    }

    private Control BuildToolRail()
    {
        var rail = new StackPanel { Spacing = 2, Margin = new Thickness(6, 8) };
        foreach (var info in ToolList)
        {
            Layoutable content;
            // Locked tools get an 11 px badge over the top-right corner of their 18 px icon.
            if (ToolLocked(info.Tool))
            {
                // Locked tools show a small star badge over their icon.
                content = new Panel { Width = 24, Height = 24, Children =
                {
                    new Panel { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { Ui.Icon(info.Icon, 18) } },
                    new Border
                    {
                        Width = 11, Height = 11, CornerRadius = new CornerRadius(6),
                        Background = new SolidColorBrush(Color.Parse("#f59e0b")),
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, -3, -4, 0),
                        Child = new PathIcon { Width = 7, Height = 7, Foreground = Brushes.White }
                            .Themed(PathIcon.DataProperty, "Icon.Star")
                    }
                } };
            }
            else content = Ui.Icon(info.Icon, 18);

            var button = new Button
            {
                Content = content,
                Classes = { "ghost" },
                Width = 40,
                Height = 38,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Locked tools also mark their tooltip with " · Pro".
            ToolTip.SetTip(button, ToolLocked(info.Tool) ? info.Tip + " · Pro" : info.Tip);
            ToolTip.SetPlacement(button, PlacementMode.Right);
            AutomationProperties.SetName(button, info.Name);
            button.Click += (_, _) => SelectTool(info.Tool);
            _toolButtons.Add((button, info.Tool));
            rail.Children.Add(button);
            // Dividers after these four split the rail into groups: Select; Arrow to Pen; Text to
            // Step; Blur to Magnify; Crop.
            if (info.Tool is EditorTool.Select or EditorTool.Pen or EditorTool.Step or EditorTool.Magnify)
                rail.Children.Add(Divider(Orientation.Horizontal));
        }
        return new Border { Child = new ScrollViewer { Content = rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            BorderThickness = new Thickness(0, 0, 1, 0) }
            .Themed(Border.BackgroundProperty, "Brush.Surface")
            .Themed(Border.BorderBrushProperty, "Brush.Border");
    }

    /// <summary>A group of options, kept by key so its visibility can be toggled.</summary>
    private Control Row(string key, params Control[] children)
    {
        var panel = new StackPanel { Spacing = 6 };
        foreach (var child in children) panel.Children.Add(child);
        // Keys should be unique, since a later Row with the same key replaces the earlier entry.
        _rows[key] = panel;
        return panel;
    }

    private static Control Labelled(Control label, Control control, Control? trailing = null)
    {
        // The label fills the left column and the control takes its natural width on the right.
        // The optional trailing control goes underneath.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(label);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        if (trailing is null) return grid;
        return new StackPanel { Spacing = 4, Children = { grid, trailing } };
    }

    private Control BuildPanel()
    {
        // Colour changes apply right away as discrete edits, not previews.
        _color.ValueChanged += c => ApplyStyle(a => a with { Color = c });

        uint[] presets = [0xFFEF4444, 0xFFF59E0B, 0xFFFDE047, 0xFF22C55E, 0xFF22D3EE,
            0xFF3B82F6, 0xFF8B5CF6, 0xFFEC4899, 0xFFFFFFFF, 0xFF111827];
        foreach (var preset in presets)
        {
            var button = new Button
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 5, 5),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromUInt32(preset)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x70, 0x80, 0x80, 0x90))
            };
            ToolTip.SetTip(button, ColorMath.ToHex(preset));
            AutomationProperties.SetName(button, "Colour " + ColorMath.ToHex(preset));
            button.Click += (_, _) =>
            {
                // Sets the colour button's shown value and applies the colour to the mark or
                // template.
                _color.Value = preset;
                ApplyStyle(a => a with { Color = preset });
            };
            _quickColors.Children.Add(button);
        }

        _fill.ValueChanged += c => ApplyStyle(a => a with { Fill = c });
        _textColor.ValueChanged += c => ApplyStyle(a => a with { TextColor = c });
        _outlineColor.ValueChanged += c => ApplyStyle(a => a with { OutlineColor = c });

        // The slider runs 1..30 in units of _unit: a value of 5 with u = 4 gives a 20 px stroke.
        _width.ValueChanged += (_, e) => ApplyStyle(b => b with { Size = e.NewValue * _unit }, transient: true);
        // Font size is taken as raw image pixels, not scaled by _unit; an empty value is ignored.
        _fontSize.ValueChanged += (_, e) => { if (e.NewValue is { } v) ApplyStyle(b => b with { Size = (double)v }, transient: true); };
        _amount.ValueChanged += (_, e) => ApplyStyle(b => FromAmount(b, e.NewValue), transient: true);
        // The 10..100 slider becomes an opacity of 0.1..1.0.
        _opacity.ValueChanged += (_, e) => ApplyStyle(b => b with { Opacity = e.NewValue / 100 }, transient: true);
        _shadow.IsCheckedChanged += (_, _) => ApplyStyle(c => c with { Shadow = _shadow.IsChecked == true });
        _dashed.IsCheckedChanged += (_, _) => ApplyStyle(c => c with { Dashed = _dashed.IsChecked == true });
        _outline.IsCheckedChanged += (_, _) => ApplyStyle(c => c with { Outline = _outline.IsChecked == true });
        // The picker index maps to ArrowHeads by position, and −1 (nothing picked) is clamped to
        // 0.
        _heads.SelectionChanged += (_, _) => ApplyStyle(c => c with { Heads = (ArrowHeads)Math.Max(0, _heads.SelectedIndex) });
        _textStyle.SelectionChanged += OnStyleChanged;

        // Preferred fonts rank by their list position and every other font ranks 100, so Arial
        // comes third and installed extras follow alphabetically. Distinct drops names that appear
        // in both lists.
        _font.ItemsSource = Fonts.Concat(FontManager.Current.SystemFonts.Select(f => f.Name))
            .Distinct().OrderBy(n => Array.IndexOf(Fonts, n) is var i && i < 0 ? 100 : i).ThenBy(n => n).ToList();
        _font.SelectionChanged += (_, _) =>
        {
            if (_font.SelectedItem is string family) ApplyStyle(c => c with { FontFamily = family });
        };
        _bold.IsCheckedChanged += (_, _) => ApplyStyle(c => c with { Bold = _bold.IsChecked == true });
        _italic.IsCheckedChanged += (_, _) => ApplyStyle(c => c with { Italic = _italic.IsChecked == true });
        ToolTip.SetTip(_bold, "Bold");
        ToolTip.SetTip(_italic, "Italic");

        var align = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var alignments = new[]
        {
            (TextAlign.Left, "Icon.AlignLeft", "Align left"),
            (TextAlign.Center, "Icon.AlignCenter", "Centre"),
            (TextAlign.Right, "Icon.AlignRight", "Align right")
        };
        foreach (var (value, icon, tip) in alignments)
        {
            var button = new ToggleButton
            {
                Content = Ui.Icon(icon, 15),
                Classes = { "ghost" },
                Width = 34
            };
            ToolTip.SetTip(button, tip);
            AutomationProperties.SetName(button, tip);
            // After the style change, the toggles are re-synced under Refresh so exactly one stays
            // checked without firing another change.
            button.Click += (_, _) => { ApplyStyle(c => c with { Align = value }); Refresh(() => SyncAlign(value)); };
            _align.Add((button, value));
            align.Children.Add(button);
        }
        var alignRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _bold, _italic, Divider(), align } };

        _arrange.Children.Add(new TextBlock { Text = "Arrange", Classes = { "label" } });
        // Two-column grid holding the four arrange buttons as a 2×2 block.
        var arrangeRow = new UniformGrid { Columns = 2, Children = { } };
        _arrange.Children.Add(arrangeRow);
        var frontButton = IconButton("Icon.Expand", "Bring to front (Ctrl+])", () => Reorder(true), "Bring to front");
        var backButton = IconButton("Icon.Compress", "Send to back (Ctrl+[)", () => Reorder(false), "Send to back");
        var duplicateButton = IconButton("Icon.Copy", "Duplicate (Ctrl+D)", Duplicate, "Duplicate");
        var deleteButton = IconButton("Icon.Delete", "Delete (Del)", DeleteSelected, "Delete");
        foreach (var b in new[] { frontButton, backButton, duplicateButton, deleteButton })
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
        arrangeRow.Children.Add(frontButton);
        arrangeRow.Children.Add(backButton);
        arrangeRow.Children.Add(duplicateButton);
        arrangeRow.Children.Add(deleteButton);

        // The "None" chip comes first and clears the frame.
        _framePresets.Children.Add(FrameChip("None", null));
        foreach (var (name, colors) in FramePresets)
            _framePresets.Children.Add(FrameChip(name, colors));
        var custom = new ColorButton("Custom background", false, true);
        // A custom colour makes a single-stop frame background.
        custom.ValueChanged += c => SetFrame([c]);
        _framePresets.Children.Add(custom);
        // Starting values are set before the handlers are attached, so they don't push a frame
        // into the document.
        _framePadding.Value = 6;
        _frameCorners.Value = 2;
        _frameShadow.IsChecked = true;
        _framePadding.ValueChanged += (_, _) => UpdateFrame();
        _frameCorners.ValueChanged += (_, _) => UpdateFrame();
        _frameShadow.IsCheckedChanged += (_, _) => UpdateFrame();
        _frameOptions.Children.Add(new TextBlock { Text = "Padding", Classes = { "label" } });
        _frameOptions.Children.Add(_framePadding);
        _frameOptions.Children.Add(new TextBlock { Text = "Rounded corners", Classes = { "label" } });
        _frameOptions.Children.Add(_frameCorners);
        _frameOptions.Children.Add(_frameShadow);
        // Removing the crop is a document change like any other and goes through the usual
        // re-render.
        _clearCrop.Click += (_, _) => _document.SetCrop(null);

        var content = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(16, 14, 16, 16),
            Children =
            {
                new StackPanel { Spacing = 2, Children = { _panelTitle, _panelHint } },
                Row("color", Labelled(_colorLabel, _color), _quickColors),
                Row("fill", Labelled(_fillLabel, _fill)),
                Row("textColor", Labelled(new TextBlock { Text = "Text colour", Classes = { "label" } }, _textColor)),
                Row("textStyle", new TextBlock { Text = "Style", Classes = { "label" } }, _textStyle),
                Row("font", new TextBlock { Text = "Font", Classes = { "label" } }, _font, alignRow),
                Row("fontSize", Labelled(new TextBlock { Text = "Size (px)", Classes = { "label" } }, _fontSize)),
                Row("width", _widthLabel, _width),
                Row("amount", _amountLabel, _amount),
                Row("heads", new TextBlock { Text = "Arrowheads", Classes = { "label" } }, _heads),
                Row("opacity", new TextBlock { Text = "Opacity", Classes = { "label" } }, _opacity),
                Row("outline", _outline, Labelled(new TextBlock { Text = "Outline colour", Classes = { "label" } }, _outlineColor)),
                Row("dashed", _dashed),
                Row("shadow", _shadow),
                _arrange,
                Divider(Orientation.Horizontal),
                new TextBlock { Text = "Image", Classes = { "h3" } },
                new TextBlock { Text = "Background frame", Classes = { "label" } },
                _framePresets,
                _frameOptions,
                _clearCrop
            }
        };

        _fontSize.Width = 110;
        return new Border { Child = new ScrollViewer { Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Width = 290,
            BorderThickness = new Thickness(1, 0, 0, 0) }
            .Themed(Border.BackgroundProperty, "Brush.Surface")
            .Themed(Border.BorderBrushProperty, "Brush.Border");
    }

    /// <summary>
    /// A preset chip shows its first and last colours as a diagonal gradient; the "None" chip is
    /// transparent with a label.
    /// </summary>
    private Control FrameChip(string name, uint[]? colors)
    {
        var button = new Button
        {
            Width = 38,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x70, 0x80, 0x80, 0x90)),
            Background = colors is null ? Brushes.Transparent : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromUInt32(colors[0]), 0),
                    new GradientStop(Color.FromUInt32(colors[^1]), 1)
                }
            },
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = colors is null
                ? new TextBlock { Text = "None", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : null
        };
        ToolTip.SetTip(button, colors is null ? "No frame" : name + " background");
        AutomationProperties.SetName(button, colors is null ? "No frame" : name + " background");
        button.Click += (_, _) => SetFrame(colors);
        return button;
    }

    private void SetFrame(uint[]? colors)
    {
        // Stores the chosen stops and pushes the frame, or its removal, to the document.
        _frameColors = colors;
        UpdateFrame();
    }

    private void UpdateFrame()
    {
        // Skipped while the panel is being filled from a mark, like every other option handler.
        if (_loading) return;
        // Padding, corner and shadow options show only while a frame is set.
        _frameOptions.IsVisible = _frameColors is not null;
        // Slider values are stored as fractions: padding 6 becomes 0.06 and corners 2 become 0.02.
        _document.SetFrame(_frameColors is null ? null : new ImageFrame
        {
            Background = _frameColors,
            Padding = _framePadding.Value / 100,
            CornerRadius = _frameCorners.Value / 100,
            Shadow = _frameShadow.IsChecked == true
        });
    }

    private Control BuildFooter()
    {
        var note = new TextBlock
        {
            Text = "The original file is never changed: Save copy adds a new screenshot.",
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center
        };
        // The note docks right, and the status text, as the last child, fills the rest of the
        // footer.
        DockPanel.SetDock(note, Dock.Right);
        var footer = new DockPanel
        {
            Margin = new Thickness(16, 6),
            Children = { note, _status }
        };
        return new Border { Child = footer, BorderThickness = new Thickness(0, 1, 0, 0) }
            .Themed(Border.BackgroundProperty, "Brush.Surface")
            .Themed(Border.BorderBrushProperty, "Brush.Border");
    }

    private void OnStyleChanged(object? sender, SelectionChangedEventArgs e)
    {
        var index = _textStyle.SelectedIndex;
        // Ignores −1, which the picker reports when its selection is cleared.
        if (index < 0 || index >= TextStyles.Length) return;
        var (_, factor, bold) = TextStyles[index];
        // A callout starts from a smaller base size than plain text.
        var baseSize = (Current?.Kind == AnnotationKind.Callout ? 18 : 22) * _unit;
        // The size is rounded to whole pixels. Heading on plain text with u = 1.2 is 22 × 1.2 ×
        // 1.6 = 42.24, stored as 42, with bold set as the preset says.
        ApplyStyle(c => c with { Size = Math.Round(baseSize * factor), Bold = bold });
        // The font-size box is updated under Refresh so the change doesn't feed back as a second
        // style edit.
        Refresh(() => _fontSize.Value = (decimal)Math.Round(baseSize * factor));
    }
}
