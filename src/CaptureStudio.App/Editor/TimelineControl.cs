/*
 * Draws a recorded timeline whose horizontal axis maps seconds linearly onto the control's width,
 * and lets the user move the playhead. Render stacks a time ruler, a band of clips and three
 * fixed-height lanes for zooms, captions and shapes, all read from an immutable TimelineData.
 * Pointer presses, drags and arrow keys only write Playhead, which binds two-way, and that change
 * triggers a redraw. A press sets _dragging and captures the pointer, moves seek while it is set,
 * and release clears both.
 */
namespace CaptureStudio.App.Editor;

using System;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

/// <summary>
/// Timeline: kept clips (with speed), zoom moments, captions and shapes. Click/drag to position the
/// playhead; arrow keys nudge it. The zoom, caption and shape lanes are read-only here.
/// </summary>
public sealed class TimelineControl : Control
{
    /// <summary>
    /// Data defaults to TimelineData.Empty, whose zero Duration makes Render draw nothing and Seek
    /// do nothing.
    /// </summary>
    public static readonly StyledProperty<TimelineData> DataProperty =
        AvaloniaProperty.Register<TimelineControl, TimelineData>(nameof(Data), TimelineData.Empty);
    /// <summary>
    /// Binds two-way by default, so seeks and key steps flow back to whatever the control is bound
    /// to.
    /// </summary>
    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<TimelineControl, double>(nameof(Playhead), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    // Selected clip (index into Data.Segments) — outlined in the accent so "which clip am I speeding up" is obvious.
    public static readonly StyledProperty<int> SelectedSegmentProperty =
        AvaloniaProperty.Register<TimelineControl, int>(nameof(SelectedSegment), -1);

    /// <summary>
    /// Lane geometry: the ruler takes 0–22 and clips 22–78, then each next block starts after a 6px
    /// gap, giving zoom 84–102, captions 108–126 and shapes 132–150, inside the 158px height set in
    /// the constructor.
    /// </summary>
    private const double RulerHeight = 22;
    private const double SegmentHeight = 56;
    private const double LaneHeight = 18;
    private const double Gap = 6;
    private bool _dragging;

    static TimelineControl()
    {
        // Any change to these properties schedules a redraw.
        AffectsRender<TimelineControl>(DataProperty, PlayheadProperty, SelectedSegmentProperty);
        // Focusable by default so arrow keys reach OnKeyDown without extra setup.
        FocusableProperty.OverrideDefaultValue<TimelineControl>(true);
    }

    public TimelineControl()
    {
        Height = 158;
        Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(this, "Timeline. Click to move the playhead; arrow keys step.");
    }

    public TimelineData Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public double Playhead { get => GetValue(PlayheadProperty); set => SetValue(PlayheadProperty, value); }
    public int SelectedSegment { get => GetValue(SelectedSegmentProperty); set => SetValue(SelectedSegmentProperty, value); }
    /// <summary>
    /// Step for a plain arrow key; Shift+arrow uses a fixed one second instead.
    /// </summary>
    public double StepSeconds { get; set; } = 1.0 / 30;

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var width = bounds.Width;
        var data = Data;
        // Maps seconds to x; at Duration 60 and width 600, t = 15 gives x = 150.
        double X(double t) => t / data.Duration * width;
        var surface = Brush("Brush.SurfaceStrong", Color.FromRgb(0x1e, 0x29, 0x3b));
        var muted = Brush("Brush.TextSecondary", Colors.Gray);
        var accent = Brush("Brush.Accent", Color.FromRgb(0x22, 0xd3, 0xee));

        // Paints the full bounds transparent so empty areas still count for pointer hit testing;
        // it runs before the early return for the same reason.
        context.FillRectangle(Brushes.Transparent, new Rect(bounds.Size));
        // Guards X against dividing by zero Duration and skips drawing when there is no width.
        if (data.Duration <= 0 || width <= 0) return;

        // Time ruler with ticks at a step that keeps ~80px between labels.
        var step = TickStep(data.Duration, width);
        var typeface = new Typeface("Inter", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        var tickPen = new Pen(muted, 1);
        // The 1e-6 tolerance keeps the final tick at Duration despite floating-point drift from
        // repeated addition.
        for (double t = 0; t <= data.Duration + 1e-6; t += step)
        {
            // Rounding plus 0.5 puts a 1px line on a pixel centre so it stays sharp.
            var x = Math.Round(X(t)) + 0.5;
            context.DrawLine(tickPen, new Point(x, 16), new Point(x, RulerHeight));
            var label = new FormattedText(FormatTime(t), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, muted);
            // A label is skipped when it would run past the right edge.
            if (x + label.Width + 2 < width) context.DrawText(label, new Point(x + 2, 2));
        }

        // Segments ("video"), with a "N · 2×" badge when sped up.
        var top = RulerHeight;
        // Neighbouring clips alternate between two tints so their boundaries are visible.
        var tints = new[] { Color.FromRgb(0x25, 0x63, 0xeb), Color.FromRgb(0x4f, 0x46, 0xe5) };
        for (var i = 0; i < data.Segments.Count; i++)
        {
            var (start, end, speed) = data.Segments[i];
            // Insetting 1px on each side leaves a 2px gap between adjacent clips; very short clips
            // still get 2px.
            var rect = new Rect(X(start) + 1, top, Math.Max(2, X(end) - X(start) - 2), SegmentHeight);
            var fill = new SolidColorBrush(tints[i % 2], i == SelectedSegment ? 1.0 : 0.75);
            context.DrawRectangle(fill, i == SelectedSegment ? new Pen(accent, 2) : null, rect, 6, 6);
            // Exact speed 1 shows only the clip number; speed 2 on the third clip reads "3 · 2×",
            // and "0.##" keeps at most two decimals.
            var badge = new FormattedText(speed == 1 ? $"{i + 1}" : $"{i + 1} · {speed.ToString("0.##", CultureInfo.CurrentCulture)}×",
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, Brushes.White);
            // The badge is drawn only when it fits with 6px padding on both sides.
            if (badge.Width + 12 < rect.Width) context.DrawText(badge, new Point(rect.X + 6, rect.Y + 6));
        }

        top += SegmentHeight + Gap;

        // Zoom lane.
        context.FillRectangle(surface, new Rect(0, top, width, LaneHeight));
        var zoomBrush = new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b), 0.85);
        foreach (var (start, end) in data.Zooms)
            context.DrawRectangle(zoomBrush, null, new Rect(X(start), top + 2, Math.Max(3, X(end) - X(start)), LaneHeight - 4), 4, 4);
        DrawLaneLabel(context, "Zoom", top, typeface, muted);
        top += LaneHeight + Gap;

        // Caption lane.
        context.FillRectangle(surface, new Rect(0, top, width, LaneHeight));
        var captionBrush = new SolidColorBrush(Color.FromRgb(0x10, 0xb9, 0x81), 0.85);
        foreach (var (start, end, text) in data.Captions)
        {
            var rect = new Rect(X(start), top + 2, Math.Max(3, X(end) - X(start)), LaneHeight - 4);
            context.DrawRectangle(captionBrush, null, rect, 4, 4);
            // Text is limited to one line trimmed with an ellipsis to the bar's width minus
            // padding; Math.Max avoids a zero or negative width.
            var label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, Brushes.White) { MaxTextWidth = Math.Max(1, rect.Width - 6), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            // Bars 24px wide or less get no text.
            if (rect.Width > 24) context.DrawText(label, new Point(rect.X + 3, rect.Y + 1));
        }
        DrawLaneLabel(context, "Text", top, typeface, muted);
        top += LaneHeight + Gap;

        // Shapes lane — same layout as Zoom/Text (one band per shape).
        context.FillRectangle(surface, new Rect(0, top, width, LaneHeight));
        // Shapes is optional in TimelineData, so null is read as no shapes.
        foreach (var (start, end, color) in data.Shapes ?? Array.Empty<(double Start, double End, string Color)>())
        {
            // The shape's own color when it parses as one; red otherwise.
            var fill = Avalonia.Media.Color.TryParse(color, out var parsed)
                ? parsed : Color.FromRgb(0xef, 0x44, 0x44);
            var shapeBrush = new SolidColorBrush(fill, 0.85);
            context.DrawRectangle(shapeBrush, null, new Rect(X(start), top + 2, Math.Max(3, X(end) - X(start)), LaneHeight - 4), 4, 4);
        }
        DrawLaneLabel(context, "Shapes", top, typeface, muted);

        // Playhead + a soft guide line through the lanes.
        var playheadX = Math.Round(X(Math.Clamp(Playhead, 0, data.Duration))) + 0.5;
        var playhead = new Pen(Brushes.White, 2);
        // A 4px accent line under the 2px white one gives the playhead a coloured halo.
        context.DrawLine(new Pen(accent, 4), new Point(playheadX, LaneHeight), new Point(playheadX, Bounds.Height));
        context.DrawLine(playhead, new Point(playheadX, LaneHeight), new Point(playheadX, Bounds.Height));
        // Focus ring, deflated half a pixel so the 1px dashed border falls on pixel centres inside
        // the bounds.
        if (IsFocused) context.DrawRectangle(null, new Pen(accent, 1, new DashStyle(new double[] { 2, 2}, 0)), new Rect(Bounds.Size).Deflate(0.5));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Focusing on click means arrow keys work right after the user seeks with the mouse.
        Focus();
        _dragging = true;
        // Capture keeps move and release events arriving when the drag leaves the control; Seek
        // then pins x to 0 or Duration.
        e.Pointer.Capture(this);
        Seek(e.GetPosition(this).X);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Seek(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Shift jumps one second; otherwise one StepSeconds.
        var delta = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1.0 : StepSeconds;
        switch (e.Key)
        {
            case Key.Left:
                // Left stops at 0 and Right stops at Duration; Home and End jump straight to those
                // bounds.
                Playhead = Math.Max(0, Playhead - delta);
                // Marking handled stops ancestors from also reacting to the key.
                e.Handled = true;
                break;
            case Key.Right:
                Playhead = Math.Min(Data.Duration, Playhead + delta);
                e.Handled = true;
                break;
            case Key.Home:
                Playhead = 0;
                e.Handled = true;
                break;
            case Key.End:
                Playhead = Data.Duration;
                e.Handled = true;
                break;
        }

        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(Avalonia.Input.GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        // The focus ring depends on IsFocused, which is not a render-affecting property, so focus
        // changes must request the redraw themselves.
        InvalidateVisual();
    }

    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    private void Seek(double x)
    {
        if (Data.Duration <= 0 || Bounds.Width <= 0) return;
        // Converts x to a fraction of the width; x = 300 on a 600px control with Duration 60 gives
        // 30 seconds.
        Playhead = Math.Clamp(x / Bounds.Width, 0, 1) * Data.Duration;
    }

    private void DrawLaneLabel(DrawingContext context, string label, double top, Typeface typeface, Avalonia.Media.IBrush brush)
    {
        var formatted = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 9, brush);
        // Right-aligned 4px from the edge and 3px below the lane's top.
        context.DrawText(formatted, new Point(Bounds.Width - formatted.Width - 4, top + 3));
    }

    private IBrush Brush(string key, Color fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush ? brush : new SolidColorBrush(fallback);

    /// <summary>Nice-number tick spacing: smallest of 0.5…3600s such that ticks are ≥ ~80px apart.</summary>
    internal static double TickStep(double duration, double width)
    {
        // Allows one tick per 80px, at least two; 800px gives 10, and 100 seconds then fails 0.5–5
        // and settles on 10.
        var maxTicks = Math.Max(2, width / 80);
        foreach (var candidate in new[] { 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 })
            if (duration / candidate <= maxTicks) return candidate;
        // Timelines needing wider spacing than an hour get two-hour ticks.
        return 7200;
    }

    internal static string FormatTime(double seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        // At least one hour gives "h:mm:ss" (3725 gives "1:02:05"); fractional values under a
        // minute show tenths (2.5 gives "0:02.5"); everything else is "m:ss" (90 gives "1:30").
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss")
            : seconds < 60 && seconds % 1 != 0
                ? span.ToString(@"m\:ss\.f")
                : span.ToString(@"m\:ss");
    }
}
