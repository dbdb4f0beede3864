using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using PixelRect = CaptureStudio.Core.Capture.PixelRect;

namespace CaptureStudio.App.Editor;

/// <summary>
/// The interactive canvas over the editor image. Holds an
/// <see cref="AnnotationDocument"/> and turns pointer gestures into previewed annotations: drag to
/// place for the shape tools, click-to-place for step and text, drag a crop rectangle.
/// Annotations use image coordinates; the canvas maps those to and from view points at the current
/// zoom.
/// </summary>
internal sealed class AnnotationCanvas : Control
{
    /// <summary>Layout padding around the image, in view pixels, so the canvas has room to fit a view.</summary>
    private const double Padding = 24;

    /// <summary>The side of a square handle, in view pixels.</summary>
    private const double HandleSize = 9;

    /// <summary>The tool whose template the next annotation is drawn from.</summary>
    public EditorTool Tool { get; set; } = EditorTool.Arrow;

    /// <summary>The variety each new placement takes (colour, width, font, fill).</summary>
    /// <remarks>Left at a bare default when the document is used standalone, with no editor behind it.</remarks>
    public Func<EditorTool, Annotation> Template { get; set; } = _ => new Annotation { Kind = AnnotationKind.Arrow };

    /// <summary>Raised with an annotation's index when its text should be edited.</summary>
    public event Action<int>? EditTextRequested;

    /// <summary>Asks the editor to zoom (-1 out, 1 in).</summary>
    public event Action<int>? ZoomRequested;

    /// <summary>The selected index, or -1.</summary>
    public int SelectedIndex { get; private set; } = -1;

    /// <summary>The annotation behind <see cref="SelectedIndex"/>, or null.</summary>
    public Annotation? Selected =>
        SelectedIndex >= 0 && SelectedIndex < _document.Items.Count ? _document.Items[SelectedIndex] : null;

    /// <summary>Raised when the selection changes.</summary>
    public event Action? SelectionChanged;

    /// <summary>Raised when the user clicks with the Text tool, with the image point and its view point.</summary>
    public event Action<Point, Point>? TextRequested;

    private readonly AnnotationDocument _document;
    private Bitmap? _composite;
    private Point? _start;
    private Point _current;
    private Annotation? _original;
    private MarkHandle _dragHandle;
    private int _activeIndex = -1;
    private List<PointD>? _penPoints;
    private double? _zoom;

    public AnnotationCanvas(AnnotationDocument document)
    {
        _document = document;
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
        _document.Changed += (_, _) =>
        {
            // Items can shrink under the selection (undo, delete), so an index past the end is
            // dropped rather than left pointing at nothing, and listeners hear of it.
            if (SelectedIndex >= _document.Items.Count) Select(-1);
            InvalidateMeasure();
            InvalidateVisual();
        };
    }

    /// <summary>The flattened preview bitmap, refreshed after every edit.</summary>
    public Bitmap? Composite
    {
        get => _composite;
        set
        {
            _composite = value;
            InvalidateVisual();
        }
    }

    /// <summary>A fixed zoom level, or null to fit. Changing it sizes the canvas to match.</summary>
    public double? Zoom
    {
        get => _zoom;
        set
        {
            // Zoom is held between 0.1 and 8; null means fit, and MeasureOverride then asks for no
            // size so the parent's bounds decide it.
            _zoom = value is { } z ? Math.Clamp(z, 0.1, 8) : null;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>The factor from image pixels to view pixels at the current zoom.</summary>
    public double Scale => ImageRect.Width / _document.ImageWidth;

    /// <summary>
    /// The extra frame at the edge of the image area, in image pixels. A frame is a border of
    /// background around the screenshot, as in a marketing mock-up; it is drawn behind the image and
    /// does not move any annotation, since coordinates are image coordinates.
    /// </summary>
    private double FramePad
    {
        get
        {
            var frame = _document.Frame;
            return frame is null
                ? 0
                : Math.Max(_document.ImageWidth, _document.ImageHeight) * Math.Clamp(frame.Padding, 0, 0.3);
        }
    }

    /// <summary>
    /// The image rectangle, inside the view's padding. Fits the whole image when no zoom is set.
    /// The image fills the rectangle exactly, so image pixels map onto it at one scale.
    /// </summary>
    public Rect ImageRect
    {
        get
        {
            var pad = FramePad;
            double fullW = _document.ImageWidth + 2 * pad;
            double fullH = _document.ImageHeight + 2 * pad;
            // A fixed zoom is used as is; fitting never enlarges past 1, and the available space
            // is floored at 1 so a tiny view still gives a positive factor. Example: a 2000x1000
            // image with no frame in an 1048x548 view fits at min(1000/2000, 500/1000) = 0.5.
            double factor = _zoom ?? Math.Min(1,
                Math.Min(Math.Max(1, Bounds.Width - 2 * Padding) / fullW,
                    Math.Max(1, Bounds.Height - 2 * Padding) / fullH));
            // the whole frame, not just its image, is what is fitted to the view and then zoomed
            double dw = _document.ImageWidth * factor, dh = _document.ImageHeight * factor;
            // The rectangle is centred in the bounds, so when a fixed zoom makes it larger than
            // the view its origin goes negative.
            return new Rect((Bounds.Width - dw) / 2, (Bounds.Height - dh) / 2, dw, dh);
        }
    }

    /// <summary>The scale that fits the image, with its frame, into a viewport.</summary>
    public double FitScale(Size viewport)
    {
        double pad = FramePad;
        return Math.Min(1, Math.Min(
            Math.Max(1, viewport.Width - 2 * Padding) / (_document.ImageWidth + 2 * pad),
            Math.Max(1, viewport.Height - 2 * Padding) / (_document.ImageHeight + 2 * pad)));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With no fixed zoom the canvas takes whatever size it is given and fits into it.
        if (_zoom is not { } zoom) return new Size(0, 0);
        double pad = FramePad;
        // Room for the image, the frame on both sides at the zoom, and the layout padding.
        // Example: 1000x500 image, no frame, zoom 2 gives 2048x1048.
        return new Size((_document.ImageWidth + 2 * pad) * zoom + 2 * Padding,
            (_document.ImageHeight + 2 * pad) * zoom + 2 * Padding);
    }

    /// <summary>Converts a view point to image coordinates, clamped to the image by default.</summary>
    public Point ToImage(Point view, bool clamp = true)
    {
        var r = ImageRect;
        double s = Scale;
        // Unclamped results are needed for hit testing handles that sit on or past the image edge.
        double x = (view.X - r.X) / s;
        double y = (view.Y - r.Y) / s;
        return clamp
            ? new Point(Math.Clamp(x, 0, _document.ImageWidth), Math.Clamp(y, 0, _document.ImageHeight))
            : new Point(x, y);
    }

    /// <summary>Converts an image point to view coordinates.</summary>
    public Point ToView(Point image)
    {
        var r = ImageRect;
        return new Point(r.X + image.X * Scale, r.Y + image.Y * Scale);
    }

    /// <summary>Selects the annotation at an index, or clears the selection when the index is out of range.</summary>
    public void Select(int index)
    {
        int next = index >= 0 && index < _document.Items.Count ? index : -1;
        if (next == SelectedIndex) return;
        SelectedIndex = next;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>How close, in image pixels, counts as grabbing a shape or a handle.</summary>
    private double Tolerance => 6 / Math.Max(0.01, Scale);

    /// <summary>The handle of the selected annotation under a point, if one is within reach.</summary>
    private MarkHandle HandleAt(Point image)
    {
        var selected = Selected;
        if (selected is null) return MarkHandle.None;
        // a generous target: handles are small, and missing one means dragging selects the shape away
        double reach = 12 / Math.Max(0.01, Scale);
        foreach (var (handle, x, y) in AnnotationGeometry.Handles(selected))
            if (Math.Abs(image.X - x) <= reach && Math.Abs(image.Y - y) <= reach) return handle;
        if (AnnotationGeometry.Hit(selected, image.X, image.Y, Tolerance)) return MarkHandle.Body;
        // an empty box still needs a way to grab it, so its empty middle counts
        return selected.Kind is AnnotationKind.Rectangle or AnnotationKind.Highlight
            && AnnotationGeometry.Inflate(selected.Bounds, Tolerance).Contains(image.X, image.Y)
                ? MarkHandle.Body
                : MarkHandle.None;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            ZoomRequested?.Invoke(e.Delta.Y > 0 ? 1 : -1);
            e.Handled = true;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var pointer = e.GetCurrentPoint(this);
        if (!pointer.Properties.IsLeftButtonPressed) return;
        Focus();

        // The unclamped point finds handles and shapes past the edge; the clamped one places new
        // marks so they start inside the image.
        var image = ToImage(pointer.Position, clamp: false);
        var clamped = ToImage(pointer.Position);

        var handle = HandleAt(image);
        // Without Select, holding Alt skips picking an existing shape so a new mark can start on
        // top of one.
        if (handle == MarkHandle.None &&
            (Tool == EditorTool.Select || !e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            int hit = AnnotationGeometry.HitTest(_document.Items, image.X, image.Y, Tolerance);
            // clicking empty canvas deselects, which is the point of the select tool
            if (hit >= 0 || Tool == EditorTool.Select)
            {
                Select(hit);
                handle = Selected is null ? MarkHandle.None : MarkHandle.Body;
            }
        }

        if (handle != MarkHandle.None && Selected is { } selected)
        {
            // A double-click on text or a callout edits its words rather than starting a drag.
            bool text = e.ClickCount == 2 && selected.Kind is AnnotationKind.Text or AnnotationKind.Callout;
            if (text)
            {
                EditTextRequested?.Invoke(SelectedIndex);
                e.Handled = true;
                return;
            }
            _dragHandle = handle;
            // The annotation as it was when the drag began; moves are computed from it and the
            // press point, not accumulated step by step.
            _original = selected;
            _activeIndex = SelectedIndex;
            _start = image;
            _current = image;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.Select) return;
        // A new mark starts unselected, so the old selection does not keep its handles during the
        // draw.
        Select(-1);

        if (Tool == EditorTool.Text)
        {
            TextRequested?.Invoke(clamped, ToView(clamped));
            e.Handled = true;
            return;
        }
        if (Tool == EditorTool.Step)
        {
            var template = Template(EditorTool.Step) with
            {
                X1 = clamped.X, Y1 = clamped.Y, Number = _document.NextStepNumber
            };
            _document.Add(template);
            Select(_document.Items.Count - 1);
            e.Handled = true;
            return;
        }

        _start = clamped;
        _current = clamped;
        _dragHandle = MarkHandle.None;
        _original = null;
        _penPoints = Tool == EditorTool.Pen ? [new PointD(clamped.X, clamped.Y)] : null;
        // The crop is not an annotation; it only draws its outline in Render and is applied on
        // release.
        if (Tool != EditorTool.Crop) _activeIndex = _document.AddPreview(Build(clamped, clamped));
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        // With no press in progress, a move only updates the hover cursor.
        if (_start is not { } start)
        {
            UpdateHoverCursor(ToImage(e.GetPosition(this), clamp: false));
            return;
        }
        // dragging a handle moves that part and leaves the rest where it was
        if (_original is { } original)
        {
            var point = ToImage(e.GetPosition(this), clamp: false);
            _document.Preview(_activeIndex,
                AnnotationGeometry.Drag(original, _dragHandle, point.X - start.X, point.Y - start.Y));
            return;
        }

        _current = ToImage(e.GetPosition(this));
        // Shift constrains the shape; for the pen it changes nothing.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) _current = Constrain(start, _current, Tool);
        if (_penPoints is not null)
        {
            // a point every couple of view pixels: dense enough to move smoothly, sparse enough to stay light
            var last = _penPoints[^1];
            // The gap is summed in x and y and converted from 1.5 view pixels, so density follows
            // the screen, not the image. At Scale 0.5 a point is kept every 3 image pixels.
            if (Math.Abs(last.X - _current.X) + Math.Abs(last.Y - _current.Y) >= 1.5 / Math.Max(0.01, Scale))
                _penPoints.Add(new PointD(_current.X, _current.Y));
        }

        if (Tool == EditorTool.Crop)
        {
            InvalidateVisual();
            return;
        }
        _document.Preview(_activeIndex, Build(start, _current));
    }

    /// <summary>
    /// Constrains a drag for the shape tools: arrows and lines snap to 45-degree angles, boxes and
    /// ellipses stay square. The pen is left alone so a signature can follow the hand freely.
    /// </summary>
    private static Point Constrain(Point start, Point current, EditorTool tool)
    {
        double dx = current.X - start.X, dy = current.Y - start.Y;
        if (tool is EditorTool.Arrow or EditorTool.Line)
        {
            // The angle is rounded to the nearest multiple of 45 degrees and the drag length kept,
            // so the end stays as far from the start.
            double angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            double length = Math.Sqrt(dx * dx + dy * dy);
            return new Point(start.X + Math.Cos(angle) * length, start.Y + Math.Sin(angle) * length);
        }
        if (tool == EditorTool.Pen) return current;
        // Boxes take the shorter side for both, keeping each drag direction's sign.
        double d = Math.Min(Math.Abs(dx), Math.Abs(dy));
        return new Point(start.X + Math.Sign(dx) * d, start.Y + Math.Sign(dy) * d);
    }

    private Annotation Build(Point a, Point b)
    {
        var template = Template(Tool);
        if (Tool == EditorTool.Pen)
            return template with { Points = _penPoints?.ToArray() ?? [new PointD(a.X, a.Y)] };
        var annotation = template with { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y };
        // a callout is only legible when its box sits clear of its arrow, so the arrow drops below
        // the box here; the user drags it back rather than it forever landing behind the middle
        if (Tool == EditorTool.Callout)
        {
            var bounds = annotation.Bounds;
            annotation = annotation with
            {
                TailX = bounds.X - bounds.Width * 0.12,
                TailY = bounds.Bottom + Math.Max(Padding, bounds.Height * 0.45)
            };
        }
        return annotation;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_start is not { } start) return;
        // Capture is released and the drag ended before any early return, so a later move never
        // continues this gesture.
        e.Pointer.Capture(null);
        _start = null;
        if (_original is not null)
        {
            _original = null;
            _document.CommitPreview();
            InvalidateVisual();
            return;
        }
        var end = _current;
        double dragX = Math.Abs(end.X - start.X);
        double dragY = Math.Abs(end.Y - start.Y);
        InvalidateVisual();

        if (Tool == EditorTool.Crop)
        {
            // A crop under 2 image pixels either way is ignored as a click.
            if (dragX >= 2 && dragY >= 2)
            {
                var r = RectD.FromPoints(start.X, start.Y, end.X, end.Y);
                _document.SetCrop(new PixelRect((int)Math.Round(r.X), (int)Math.Round(r.Y),
                    (int)Math.Round(r.Width), (int)Math.Round(r.Height)));
            }
            return;
        }

        // a zero-size shape is almost always an accidental click, not an intended mark
        double threshold = 3 / Math.Max(0.01, Scale);
        bool keep = Tool switch
        {
            EditorTool.Arrow or EditorTool.Line => Math.Sqrt(dragX * dragX + dragY * dragY) >= threshold * 2,
            EditorTool.Pen => _penPoints is { Count: > 1 },
            EditorTool.Callout => dragX >= threshold * 8 && dragY >= threshold * 4,
            _ => dragX >= threshold && dragY >= threshold,
        };
        _penPoints = null;
        if (!keep)
        {
            _document.CancelPreview();
            _activeIndex = -1;
            return;
        }
        _document.CommitPreview();
        Select(_activeIndex);
        // A new callout goes straight to text editing.
        if (Tool == EditorTool.Callout) EditTextRequested?.Invoke(_activeIndex);
    }

    private void UpdateHoverCursor(Point image)
    {
        var handle = HandleAt(image);
        // Hovering over a shape that is not selected still shows it can be grabbed.
        bool over = handle == MarkHandle.None && AnnotationGeometry.HitTest(_document.Items, image.X, image.Y, Tolerance) >= 0;
        Cursor = new Cursor(handle switch
        {
            MarkHandle.Body => StandardCursorType.SizeAll,
            MarkHandle.TopLeft or MarkHandle.BottomRight => StandardCursorType.TopLeftCorner,
            MarkHandle.TopRight or MarkHandle.BottomLeft => StandardCursorType.TopRightCorner,
            MarkHandle.Start or MarkHandle.End or MarkHandle.Tail => StandardCursorType.Hand,
            _ when over => StandardCursorType.SizeAll,
            _ => Tool switch
            {
                EditorTool.Select => StandardCursorType.Arrow,
                EditorTool.Text => StandardCursorType.Ibeam,
                _ => StandardCursorType.Cross,
            },
        });
    }

    private static readonly IBrush CropDim = new SolidColorBrush(Color.FromArgb(160, 5, 8, 20));
    private static readonly IPen CropPen = new Pen(new SolidColorBrush(Color.Parse("#22D3EE")), 1.5,
        new DashStyle([4, 3], 0));

    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#22D3EE"));
    private static readonly IPen SelectionPen = new Pen(Accent, 1.2, new DashStyle([4, 3], 0));
    private static readonly IPen HandlePen = new Pen(Accent, 1.5);
    private static readonly IPen ImageEdge = new Pen(new SolidColorBrush(Color.FromArgb(64, 128, 136, 160)));

    public override void Render(DrawingContext context)
    {
        var image = ImageRect;
        double scale = Scale;

        // The frame and its shadow go down first, behind the screenshot, so the image reads as
        // floating on its background. The screenshot is then drawn over them.
        if (_document.Frame is { } frame)
            DrawFramePreview(context, image, frame, scale);

        // The shadow and the edge belong to the image, so they only run without a frame; with one the
        // screenshot's own rounded edge is the whole divider.
        if (_document.Frame is null)
        {
            context.DrawRectangle(Brushes.White, ImageEdge, new RoundedRect(image),
                new BoxShadows(new BoxShadow
                {
                    Blur = 18,
                    OffsetY = 4,
                    Color = Color.FromArgb(85, 0, 0, 0),
                }));
        }
        if (_composite is not null)
        {
            // The frame's corner radius is measured against its short side, as in the exported image.
            if (_document.Frame is { CornerRadius: > 0 } f)
            {
                // The radius is a fraction of the short side, at most 10%. Example: a 400x300 view
                // rect with 0.05 gives 15.
                double radius = Math.Min(image.Width, image.Height) * Math.Clamp(f.CornerRadius, 0, 0.1);
                using (context.PushClip(new RoundedRect(image, radius)))
                    context.DrawImage(_composite, image);
            }
            else
            {
                context.DrawImage(_composite, image);
            }
        }

        if (_document.Crop is { } crop)
        {
            var kept = new Rect(image.X + crop.X * scale, image.Y + crop.Y * scale,
                crop.Width * scale, crop.Height * scale);
            // cut the hole out so the image shows where it is kept and dims where it is not
            var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
            dim.Children.Add(new RectangleGeometry(image));
            dim.Children.Add(new RectangleGeometry(kept));
            context.DrawGeometry(CropDim, null, dim);
            context.DrawRectangle(null, CropPen, kept);
        }

        if (_start is { } start)
        {
            // While making a new selection the drag is outlined; while editing a shape the shape
            // itself is what the pointer is moving, and a rectangle over the image's corner is noise.
            if (Tool == EditorTool.Crop && _original is null)
                context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.2), CropPen,
                    new Rect(ToView(start), ToView(_current)).Normalize());
        }

        if (Selected is { } selected)
        {
            var b = AnnotationGeometry.Bounds(selected);
            var box = new Rect(ToView(new Point(b.X, b.Y)), ToView(new Point(b.Right, b.Bottom))).Normalize();
            // Grown by 4 view pixels so the dashed outline does not sit on the shape's own edge.
            var grown = box.Inflate(4);
            // arrows and lines are marked by their end handles alone, so only the other shapes get an outline
            if (selected.Kind is not (AnnotationKind.Arrow or AnnotationKind.Line))
                context.DrawRectangle(null, SelectionPen, grown, 3, 3);
            foreach (var (handle, hx, hy) in AnnotationGeometry.Handles(selected))
            {
                var p = ToView(new Point(hx, hy));
                var square = new Rect(p.X - 4.5, p.Y - 4.5, HandleSize, HandleSize);
                if (handle is MarkHandle.Start or MarkHandle.End or MarkHandle.Tail)
                    context.DrawEllipse(Brushes.White, HandlePen, p, 5.5, 5.5);
                else
                    context.DrawRectangle(Brushes.White, HandlePen, square, 2, 2);
            }
        }
    }

    /// <summary>
    /// Draws the frame behind the image: its solid or gradient background over the padded area, and
    /// a drop shadow under the image when the frame asks for one.
    /// </summary>
    private void DrawFramePreview(DrawingContext context, Rect image, ImageFrame frame, double scale)
    {
        double pad = FramePad * scale;
        var whole = image.Inflate(pad);

        IBrush fill = frame.Background.Count switch
        {
            0 => new SolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            1 => new SolidColorBrush(Color.FromUInt32(frame.Background[0])),
            _ => new LinearGradientBrush
            {
                // top-left to bottom-right, the most common gradient direction in mock-ups
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                [
                    .. frame.Background.Select((argb, i) =>
                        new GradientStop(Color.FromUInt32(argb), i / (double)(frame.Background.Count - 1))),
                ],
            },
        };
        context.FillRectangle(fill, whole);

        // A zero pad gives no room for the shadow to show, so it is skipped.
        if (frame.Shadow && pad > 0)
        {
            double radius = Math.Min(image.Width, image.Height) * Math.Clamp(frame.CornerRadius, 0, 0.1);
            context.DrawRectangle(Brushes.Black, null, new RoundedRect(image.Translate(new Vector(0, pad * 0.2)), radius),
                new BoxShadows(new BoxShadow
                {
                    Blur = pad * 0.6,
                    OffsetY = pad * 0.15,
                    Color = Color.FromArgb(0x70, 0, 0, 0),
                }));
        }
    }
}
