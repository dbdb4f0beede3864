/*
 * Avalonia control that lays the annotations over the picture area and lets the user select and
 * drag them. Annotation coordinates are normalized 0..1 against PictureRect. Render draws them by
 * rasterizing every item with OverlayGraphics into a cached bitmap, then draws selection chrome
 * for the selected item. A press hit-tests the items and stores the drag state (mode, id, press
 * point, original coordinates). Each move turns the pointer offset into normalized deltas and
 * raises Moved or TailMoved. A release or a lost capture resets the mode, which ends the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.Core.Editing;
using CaptureStudio.Imaging;
using SkiaSharp;

namespace CaptureStudio.App.Editor;

/// <summary>Draws the annotations over the picture and lets the user select and drag them.</summary>
public sealed class AnnotationLayer : Control
{
    /// <summary>Annotations drawn over the picture.</summary>
    public static readonly StyledProperty<IReadOnlyList<VideoAnnotation>> ItemsProperty =
        AvaloniaProperty.Register<AnnotationLayer, IReadOnlyList<VideoAnnotation>>(nameof(Items), Array.Empty<VideoAnnotation>());

    /// <summary>Id of the selected annotation.</summary>
    public static readonly StyledProperty<Guid?> SelectedIdProperty =
        AvaloniaProperty.Register<AnnotationLayer, Guid?>(nameof(SelectedId), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>Area of the control covered by the picture.</summary>
    public static readonly StyledProperty<Rect> PictureRectProperty =
        AvaloniaProperty.Register<AnnotationLayer, Rect>(nameof(PictureRect));

    /// <summary>Whether annotations can be selected and dragged.</summary>
    public static readonly StyledProperty<bool> IsEditableProperty =
        AvaloniaProperty.Register<AnnotationLayer, bool>(nameof(IsEditable), true);

    /// <summary>
    /// Handles are drawn with this radius, and HitTest accepts presses up to HandleRadius + 3, so 9
    /// px from a handle centre.
    /// </summary>
    private const double HandleRadius = 6d;
    /// <summary>
    /// Used only for arrows: a press hits an arrow when it is within 8 px plus half the stroke
    /// width of the segment.
    /// </summary>
    private const double HitSlop = 8d;

    public IReadOnlyList<VideoAnnotation> Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public Guid? SelectedId
    {
        get => GetValue(SelectedIdProperty);
        set => SetValue(SelectedIdProperty, value);
    }

    public Rect PictureRect
    {
        get => GetValue(PictureRectProperty);
        set => SetValue(PictureRectProperty, value);
    }

    public bool IsEditable
    {
        get => GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }

    /// <summary>Drag: id, normalized 0..1 coordinates, whether this is the first move of the drag.</summary>
    public event Action<Guid, double, double, double, double, bool>? Moved;
    /// <summary>
    /// Id, normalized tail X and Y, and the first-move flag. During a body drag of a bubble it is
    /// always raised with false.
    /// </summary>
    public event Action<Guid, double, double, bool>? TailMoved;
    /// <summary>
    /// Raised on a double click over a Text, Bubble or Step annotation, and no drag starts.
    /// </summary>
    public event Action<Guid>? TextEditRequested;

    static AnnotationLayer()
    {
        // A change to any of these properties invalidates the visual, so Render runs again.
        AffectsRender<AnnotationLayer>(ItemsProperty, SelectedIdProperty, PictureRectProperty, IsEditableProperty);
    }

    public override void Render(DrawingContext context)
    {
        var rect = PictureRect;
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // An empty picture area draws nothing beyond the transparent fill.
        if (rect.Width <= 0 || rect.Height <= 0) return;

        // Annotations are rasterized with the same renderer that draws them into the output.
        if (Picture(rect) is { } picture)
            context.DrawImage(picture, new Rect(picture.Size), rect);

        // Chrome is drawn only when editing is on and an item's id matches SelectedId. A null
        // SelectedId matches no item.
        if (!IsEditable || Items.FirstOrDefault(a => a.Id == SelectedId) is not { } active) return;

        var (p1, p2) = Points(active, rect);
        var ring = new Pen(Brushes.White, 1, new DashStyle(new[] { 3d, 3d }, 0));
        // A Step gets a square around its centre. Other kinds get the box spanned by their two
        // points, normalized so that reversed points still give a positive size.
        var selection = active.Kind == AnnotationKind.Step
            ? StepRect(active, rect)
            : new Rect(p1, p2).Normalize();
        // A dark translucent 3 px stroke sits under the white dashed ring.
        context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(128, 0, 0, 0), 1), 3), selection.Inflate(4));
        context.DrawRectangle(null, ring, selection.Inflate(4));

        // Steps get no endpoint handles, matching HitTest, which skips Steps when checking
        // handles.
        foreach (var p in active.Kind == AnnotationKind.Step ? Array.Empty<Point>() : new[] { p1, p2 })
        {
            context.DrawEllipse(
                Brushes.White,
                new Pen(Brushes.Black, 1),
                p,
                HandleRadius,
                HandleRadius);
        }

        // Only a bubble shows its tail handle, in its own fill colour.
        if (active.Kind == AnnotationKind.Bubble)
            context.DrawEllipse(new SolidColorBrush(Color.Parse("#22D3EE")), new Pen(Brushes.White, 1.5), TailPoint(active, rect), HandleRadius, HandleRadius);
    }

    // ---- Drag ----

    private DragMode _mode;
    private Guid _dragId;
    private Point _dragStart;
    /// <summary>
    /// Normalized coordinates at press time. Each move is computed from the press point and this
    /// origin, not step by step, so a clamp at an edge loses nothing once the pointer comes back.
    /// </summary>
    private (double X1, double Y1, double X2, double Y2) _origin;
    private bool _firstMove;
    private (double X, double Y) _tailOrigin;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left-button press on an editable layer selects or drags.
        if (!IsEditable || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var pos = e.GetPosition(this);
        var (a, mode) = HitTest(pos);
        if (a is null) return;
        // Selection changes before the double-click check, so a double click also selects the
        // item.
        SelectedId = a.Id;

        // Double click on an annotation with text opens the text editor.
        if (e.ClickCount == 2 && a.Kind is AnnotationKind.Text or AnnotationKind.Bubble or AnnotationKind.Step)
        {
            TextEditRequested?.Invoke(a.Id);
            e.Handled = true;
            return;
        }

        _mode = mode;
        _dragId = a.Id;
        _dragStart = pos;
        _origin = (a.X1, a.Y1, a.X2, a.Y2);
        _tailOrigin = (a.TailX, a.TailY);
        _firstMove = true;
        // Capturing keeps move and release events coming while the pointer is outside the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var rect = PictureRect;
        // With no drag in progress, a move only updates the hover cursor.
        if (_mode == DragMode.None || rect.Width <= 0)
        {
            UpdateCursor(e.GetPosition(this));
            return;
        }
        var pos = e.GetPosition(this);
        // Example: with a 400 px wide picture, a 100 px move to the right gives dx = 0.25.
        var dx = (pos.X - _dragStart.X) / rect.Width;
        var dy = (pos.Y - _dragStart.Y) / rect.Height;

        var (ox1, oy1, ox2, oy2) = _origin;
        double x1 = ox1, y1 = oy1, x2 = ox2, y2 = oy2;

        if (_mode == DragMode.Tail)
        {
            // The tail moves alone. Its endpoints are untouched and Moved is not raised.
            TailMoved?.Invoke(_dragId, Clamp(_tailOrigin.X + dx), Clamp(_tailOrigin.Y + dy), _firstMove);
            _firstMove = false;
            e.Handled = true;
            return;
        }

        switch (_mode)
        {
            // Each endpoint is clamped on its own, so dragging a handle past the edge pins it at 0
            // or 1 while the other end stays put.
            case DragMode.Start: x1 = Clamp(ox1 + dx); y1 = Clamp(oy1 + dy); break;
            case DragMode.End: x2 = Clamp(ox2 + dx); y2 = Clamp(oy2 + dy); break;
            default:
                // Move the whole annotation, keeping it inside the picture.
                dx = System.Math.Clamp(dx, -System.Math.Min(x1, x2), 1 - System.Math.Max(x1, x2));
                dy = System.Math.Clamp(dy, -System.Math.Min(y1, y2), 1 - System.Math.Max(y1, y2));
                x1 += dx; y1 += dy; x2 += dx; y2 += dy;
                // A bubble's tail follows the body by the same clamped delta. The first-move flag
                // rides on the Moved call below.
                if (Items.FirstOrDefault(a => a.Id == _dragId) is { Kind: AnnotationKind.Bubble })
                    TailMoved?.Invoke(_dragId, Clamp(_tailOrigin.X + dx), Clamp(_tailOrigin.Y + dy), false);
                break;
        }
        // The flag is true only on the first event after a press.
        Moved?.Invoke(_dragId, x1, y1, x2, y2, _firstMove);
        _firstMove = false;
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release ends the drag only if one is active. Otherwise the event is left unhandled.
        if (_mode != DragMode.None)
        {
            _mode = DragMode.None;
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A capture lost mid-drag (a window switch, a focus change) brings no release, so the drag ends
    /// here rather than following the pointer with no button held.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // The mode is reset without a capture release, since capture is already gone.
        _mode = DragMode.None;
    }

    private static double Clamp(double v) => System.Math.Clamp(v, 0d, 1d);

    private void UpdateCursor(Point p)
    {
        var (a, mode) = IsEditable ? HitTest(p) : (null, DragMode.None);
        // SizeAll over a body, Hand over an endpoint or tail handle, the default cursor elsewhere.
        Cursor = a is null ? null : new Cursor(mode == DragMode.Body ? StandardCursorType.SizeAll : StandardCursorType.Hand);
    }

    private (VideoAnnotation? Item, DragMode Mode) HitTest(Point p)
    {
        var r = PictureRect;
        if (r.Width <= 0) return (null, DragMode.None);
        // The selected item comes first, then the rest by descending Start, so overlapping items
        // resolve in that order.
        var candidates = Items.OrderByDescending(a => a.Id == SelectedId).ThenByDescending(a => a.Start).ToList();
        // The tail handle of a selected bubble is checked before anything else.
        if (candidates.FirstOrDefault(a => a.Id == SelectedId && a.Kind == AnnotationKind.Bubble) is { } callout
            && Distance(p, TailPoint(callout, r)) <= HandleRadius + 3)
        {
            return (callout, DragMode.Tail);
        }
        // Endpoint handles take precedence over bodies.
        foreach (var a in candidates.Where(a => a.Kind != AnnotationKind.Step))
        {
            var (p1, p2) = Points(a, r);
            // The start handle wins over the end handle when both are within reach.
            if (Distance(p, p1) <= HandleRadius + 3) return (a, DragMode.Start);
            if (Distance(p, p2) <= HandleRadius + 3) return (a, DragMode.End);
        }
        // Then the bodies.
        foreach (var a in candidates)
        {
            var (p1, p2) = Points(a, r);
            // Arrows test distance to their segment. Steps test their square and other kinds test
            // their box, each grown by 4 px.
            var didHit = a.Kind switch
            {
                AnnotationKind.Arrow =>
                    DistanceToSegment(p, p1, p2) <= HitSlop + StrokeWidth(a, r) / 2,
                AnnotationKind.Step => StepRect(a, r).Inflate(4).Contains(p),
                _ => new Rect(p1, p2).Normalize().Inflate(4).Contains(p)
            };
            if (didHit) return (a, DragMode.Body);
        }
        return (null, DragMode.None);
    }

    /// <summary>
    /// Example: with PictureRect at (20, 10) and size 400×300, X1 = 0.5 maps to x = 220.
    /// </summary>
    private static (Point P1, Point P2) Points(VideoAnnotation a, Rect r) =>
        (new Point(r.X + a.X1 * r.Width, r.Y + a.Y1 * r.Height), new Point(r.X + a.X2 * r.Width, r.Y + a.Y2 * r.Height));

    /// <summary>
    /// Thickness is a fraction of the picture height, with a floor of 2 px.
    /// </summary>
    private static double StrokeWidth(VideoAnnotation a, Rect r) => Math.Max(2, a.Thickness * r.Height);
    private static Point TailPoint(VideoAnnotation a, Rect r) => new(r.X + a.TailX * r.Width, r.Y + a.TailY * r.Height);
    private static Rect StepRect(VideoAnnotation a, Rect r)
    {
        // size is the half side. Example: a 300 px height and FontSize 0.1 give 0.1 × 300 × 0.9 =
        // 27, so a 54 px square. FontSize is clamped to 0.02..0.15 and size never drops below 10.
        var size = Math.Max(10, Math.Clamp(a.FontSize, .02, .15) * r.Height * .9);
        var c = new Point(r.X + a.X1 * r.Width, r.Y + a.Y1 * r.Height);
        return new Rect(c.X - size, c.Y - size, size * 2, size * 2);
    }

    // ---- Picture: annotations rendered to a bitmap, cached by size and content ----
    private Bitmap? _picture;
    /// <summary>
    /// Pixel width, pixel height and content key of the cached bitmap.
    /// </summary>
    private (int W, int H, string Key)? _pictureKey;

    private Bitmap? Picture(Rect r)
    {
        if (Items.Count == 0) return null;
        // The bitmap is sized in device pixels and then drawn back into the logical rect, so it
        // matches the screen resolution.
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var width = Math.Max(1, (int)Math.Round(r.Width * scale));
        var height = Math.Max(1, (int)Math.Round(r.Height * scale));
        // Every item is serialized to JSON on each render. A change to any serialized property
        // changes the key and forces a redraw.
        var key = string.Join("|", Items.Select(a => System.Text.Json.JsonSerializer.Serialize(a)));
        if (_picture is not null && _pictureKey is { } old && old.W == width && old.H == height && old.Key == key)
            return _picture;

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        foreach (var annotation in Items) OverlayGraphics.DrawAnnotation(surface.Canvas, annotation, width, height, true);
        using var image = surface.Snapshot();
        // The Skia image goes to Avalonia as PNG bytes, which the Bitmap constructor decodes.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // The old bitmap is disposed before the cache is replaced.
        _picture?.Dispose();
        _picture = new Bitmap(data.AsStream());
        _pictureKey = (width, height, key);
        return _picture;
    }

    private static double Distance(Point a, Point b) =>
        System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Distance from a point to a line segment.</summary>
    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A segment shorter than about 0.001 px is treated as a single point, which avoids
        // dividing by near zero.
        if (len2 < 1e-6) return Distance(p, a);
        // t is the projection of p onto the segment, clamped so the nearest point stays between a
        // and b.
        var t = System.Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0d, 1d);
        return Distance(p, new Point(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>
    /// None means no drag is in progress.
    /// </summary>
    private enum DragMode { None, Start, End, Body, Tail }
}
