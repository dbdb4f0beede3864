/*
 * Draws a captured screen image dimmed everywhere except a clear hole over the current selection,
 * with resize handles and a size label, and turns pointer input into create, move and resize
 * gestures. A press either hit-tests the existing selection through SelectionMath to begin a move
 * or resize, or starts a new rectangle at the press point. Moves update _selection, and a release
 * ends the gesture, dropping new rectangles below the minimum size. Changes repaint the control
 * and raise Changed, while Started, Released, Cancelled and Confirmed mark gesture milestones.
 * Sizes are kept in DIPs and converted to capture pixels through _scale.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// The fullscreen drawing surface behind the capture overlays: a dimmed backdrop
/// with a highlighted selection and eight resize handles.
/// </summary>
/// <remarks>
/// Coordinates are control-local (DIPs).
/// </remarks>
internal sealed class SelectionSurface : Control
{
    /// <summary>
    /// Hit-test tolerance in DIPs handed to SelectionMath.HitTest; the drawn handle squares have
    /// their own fixed 8-DIP size in Render.
    /// </summary>
    private const double Grip = 8;
    private readonly Bitmap? _background;
    private readonly string _hint;
    /// <summary>
    /// Converts DIPs to capture pixels: the label multiplies by it and MinimumLocal divides by it,
    /// so a 10-pixel minimum at scale 2 becomes 5 DIPs.
    /// </summary>
    private readonly double _scale;
    private readonly int _minimumSize;
    private readonly bool _adjustable;
    private RectD? _selection;
    /// <summary>
    /// Set to the grabbed handle for a move or resize, or None while creating or idle.
    /// </summary>
    private SelectionHandle _drag;
    private bool _creating;
    private Point _dragStart;
    /// <summary>
    /// Selection as it was at press time; move and resize apply the total pointer delta to it
    /// rather than accumulating per-event changes.
    /// </summary>
    private RectD _dragOrigin;

    public SelectionSurface(Bitmap? background, string hint, double scale, int minimumSize, bool adjustable)
    {
        _background = background;
        _hint = hint;
        _scale = scale;
        _minimumSize = minimumSize;
        _adjustable = adjustable;
        Focusable = true;
        Cursor = CrossCursor;
    }

    public event Action? Started;
    public event Action? Released;
    public event Action? Changed;
    public event Action? Cancelled;
    public event Action? Confirmed;

    /// <summary>
    /// Width-to-height ratio enforced while creating and passed to Resize; null leaves the shape
    /// free.
    /// </summary>
    public double? Aspect { get; set; }
    public bool IsDragging => _drag != SelectionHandle.None || _creating;

    /// <summary>The full overlay area in DIPs, origin at the control's top-left.</summary>
    public RectD Area => new(0, 0, Bounds.Width, Bounds.Height);

    public RectD? Selection
    {
        get => _selection;
        // External assignments are stored as given, without clamping, but still repaint and raise
        // Changed.
        set { _selection = value; InvalidateVisual(); Changed?.Invoke(); }
    }

    /// <summary>The minimum capture dimension converted into control-local DIPs.</summary>
    private double MinimumLocal => Math.Max(1, _minimumSize / _scale);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(this);
        // Right-click cancels before any hit test, so no drag state is touched.
        if (point.Properties.IsRightButtonPressed) { Cancelled?.Invoke(); return; }
        Point p = point.Position;

        // Handles are only hit-tested on adjustable surfaces with a selection; otherwise every
        // press starts a new rectangle that replaces the old one.
        SelectionHandle handle = _adjustable && _selection is { } r
            ? SelectionMath.HitTest(r, p.X, p.Y, Grip) : SelectionHandle.None;

        // A double-click inside the selection confirms and returns before the drag setup, so the
        // second click does not also start a move.
        if (_adjustable && e.ClickCount == 2 && handle == SelectionHandle.Move)
        {
            Confirmed?.Invoke();
            return;
        }

        _dragStart = p;
        if (handle != SelectionHandle.None)
        {
            _drag = handle;
            // Safe to unwrap because a handle other than None is only possible when _selection had
            // a value.
            _dragOrigin = _selection!.Value;
        }
        else
        {
            _creating = true;
            _selection = new RectD(p.X, p.Y, 0, 0);
            Started?.Invoke();
        }
        // Capturing the pointer keeps move and release events arriving when the pointer leaves the
        // control mid-drag.
        e.Pointer.Capture(this);
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        Point p = e.GetPosition(this);
        double dx = p.X - _dragStart.X;
        double dy = p.Y - _dragStart.Y;

        if (_creating)
        {
            // Clamp to the area, matching Resize and Move.
            Point cp = ClampToArea(p);
            var raw = RectD.FromPoints(_dragStart.X, _dragStart.Y, cp.X, cp.Y);
            // Height comes from width divided by aspect, capped by the room between the start
            // point and the top or bottom edge, and width is then recomputed so the ratio holds.
            // With aspect 2, a start at (100,100) and the pointer at (300,150) on a 1000×500 area,
            // h = min(100, 400) = 100 and w = 200.
            if (Aspect is { } aspect && raw.Width > 0)
            {
                double h = Math.Min(raw.Width / aspect,
                    cp.Y >= _dragStart.Y ? Bounds.Height - _dragStart.Y : _dragStart.Y);
                double w = h * aspect;
                // Anchors the rectangle at the start point and grows it toward whichever side the
                // pointer is on.
                raw = new RectD(cp.X >= _dragStart.X ? _dragStart.X : _dragStart.X - w,
                                cp.Y >= _dragStart.Y ? _dragStart.Y : _dragStart.Y - h, w, h);
            }
            _selection = raw;
        }
        else if (_drag == SelectionHandle.Move)
        {
            _selection = SelectionMath.Move(_dragOrigin, dx, dy, Area);
        }
        else if (_drag is not SelectionHandle.None)
        {
            _selection = SelectionMath.Resize(_dragOrigin, _drag, dx, dy, Area, Aspect, MinimumLocal);
        }
        else
        {
            // With no gesture active, only the hover cursor changes; there is no repaint and no
            // Changed.
            UpdateHoverCursor(p);
            return;
        }
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        // Copied before the reset because the size check below needs to know whether this was a
        // new rectangle.
        bool creating = _creating;
        _creating = false;
        _drag = SelectionHandle.None;

        // Only newly drawn rectangles are dropped, compared in capture pixels: at scale 1.5 with
        // minimum 10, a 6-DIP width gives 9 pixels and is discarded without raising Released.
        if (creating && _selection is { } r && (r.Width * _scale < _minimumSize || r.Height * _scale < _minimumSize))
        {
            _selection = null;
            InvalidateVisual();
            Changed?.Invoke();
            return;
        }
        InvalidateVisual();
        // Released fires only when a selection survives the release.
        if (_selection is not null) Released?.Invoke();
        Changed?.Invoke();
        UpdateHoverCursor(e.GetPosition(this));
    }

    public override void Render(DrawingContext context)
    {
        var full = new Rect(Bounds.Size);
        if (_background is not null) context.DrawImage(_background, full);
        // A zero-size selection, as right after a press, renders like no selection: full dim plus
        // the hint.
        if (_selection is RectD r && r.Width > 0 && r.Height > 0)
        {
            var hole = new Rect(r.X, r.Y, r.Width, r.Height);
            // EvenOdd makes the overlap of the two rectangles count as outside, so the dim fills
            // everything except the selection.
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new RectangleGeometry(full));
            group.Children.Add(new RectangleGeometry(hole));
            context.DrawGeometry(Dim, null, group);
            if (_background is null) context.DrawRectangle(HitFill, null, hole);
            context.DrawRectangle(null, Outline, hole);
            // Handles stay hidden while a new rectangle is being drawn.
            if (_adjustable && !_creating)
            {
                foreach ((double hx, double hy) in HandlePoints(r))
                    context.DrawRectangle(HandleFill, HandleEdge, new Rect(hx - 4, hy - 4, 8, 8), 2, 2);
            }
            // The label sits above the selection when there are at least 30 DIPs of room,
            // otherwise just inside its top edge.
            DrawLabel(context, $"{Math.Round(r.Width * _scale)} × {Math.Round(r.Height * _scale)}",
                new Point(r.X, r.Y >= 30 ? r.Y - 28 : r.Y + 6));
        }
        else
        {
            context.DrawRectangle(Dim, null, full);
            // Measured at the same 15-point size used for drawing so the hint can be centred
            // horizontally, 48 DIPs from the top.
            var hint = Format(_hint, 15);
            DrawLabel(context, _hint, new Point((full.Width - hint.Width) / 2 - 12, 48), 15);
        }
    }

    /// <summary>
    /// Corners and edge midpoints, clockwise from top-left.
    /// </summary>
    private static IEnumerable<(double x, double y)> HandlePoints(RectD r)
    {
        yield return (r.X, r.Y); yield return (r.CenterX, r.Y); yield return (r.Right, r.Y);
        yield return (r.Right, r.CenterY); yield return (r.Right, r.Bottom);
        yield return (r.CenterX, r.Bottom); yield return (r.X, r.Bottom); yield return (r.X, r.CenterY);
    }

    private void UpdateHoverCursor(Point p)
    {
        if (!_adjustable || _selection is not { } r) { Cursor = CrossCursor; return; }
        SelectionHandle h = SelectionMath.HitTest(r, p.X, p.Y, Grip);
        // Move maps to the four-way cursor, and edge and corner handles are looked up in
        // HandleCursors.
        Cursor = h is SelectionHandle.None ? CrossCursor : h == SelectionHandle.Move ? MoveCursor : HandleCursors[h];
    }

    /// <summary>Clamps a point to the control's bounds.</summary>
    private Point ClampToArea(Point p) => new(
        Math.Clamp(p.X, 0, Bounds.Width),
        Math.Clamp(p.Y, 0, Bounds.Height));

    /// <summary>
    /// ARGB values; the alpha of 136 leaves the backdrop partly visible under the dim.
    /// </summary>
    private static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(136, 5, 8, 20));
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.Parse("#22D3EE")), 2);
    private static readonly IBrush HandleFill = new SolidColorBrush(Color.Parse("#22D3EE"));
    private static readonly IPen HandleEdge = new Pen(Brushes.White, 1);
    private static readonly IBrush LabelBg = new SolidColorBrush(Color.FromArgb(230, 10, 15, 31));
    private static readonly IBrush HitFill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    private static readonly Cursor CrossCursor = new(StandardCursorType.Cross);
    private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);

    /// <summary>Resize cursor per handle, hoisted out of the mouse-move path.</summary>
    private static readonly Dictionary<SelectionHandle, Cursor> HandleCursors = new()
    {
        [SelectionHandle.TopLeft] = new(StandardCursorType.TopLeftCorner),
        [SelectionHandle.Top] = new(StandardCursorType.TopSide),
        [SelectionHandle.TopRight] = new(StandardCursorType.TopRightCorner),
        [SelectionHandle.Right] = new(StandardCursorType.RightSide),
        [SelectionHandle.BottomRight] = new(StandardCursorType.BottomRightCorner),
        [SelectionHandle.Bottom] = new(StandardCursorType.BottomSide),
        [SelectionHandle.BottomLeft] = new(StandardCursorType.BottomLeftCorner),
        [SelectionHandle.Left] = new(StandardCursorType.LeftSide),
    };

    /// <summary>
    /// Used both to measure text for layout and to draw it, so measurements match the drawn text.
    /// </summary>
    private static FormattedText Format(string text, double size) => new(
        text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface("Inter"), size, Brushes.White);

    private static void DrawLabel(DrawingContext context, string text, Point origin, double size = 12)
    {
        var formatted = Format(text, size);
        // Pads the text by 8 DIPs horizontally and 4 vertically on each side, matching the text
        // offset below.
        var box = new Rect(origin, new Size(formatted.Width + 16, formatted.Height + 8));
        context.DrawRectangle(LabelBg, null, box, 6, 6);
        context.DrawText(formatted, origin + new Point(8, 4));
    }
}
