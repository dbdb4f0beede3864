/*
 * Draws one cursor style inside its bounds, placing the hotspot so the glyph sits near the centre.
 * Changing Style, CursorScale or Colour invalidates the visual. The painting itself lives in the
 * public static Draw, which takes the hotspot and scale as arguments. Draw renders Circle as a
 * filled ring, System as a fixed white arrow, and every other style as a shadowed arrow in colours
 * from CursorShapes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Controls;

/// <summary>Draws a preview of a cursor style.</summary>
public sealed class CursorPreview : Control
{
    private CursorStyle _style;
    private double _scale = 1;
    private uint _colour = 0xFF2563EB;

    public CursorStyle Style
    {
        get => _style;
        set { _style = value; InvalidateVisual(); }
    }

    public double CursorScale
    {
        get => _scale;
        set { _scale = value; InvalidateVisual(); }
    }

    public uint Colour
    {
        get => _colour;
        set { _colour = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        var s = _scale;
        // The ball is drawn centred on its hotspot; the arrow's hotspot is
        // its tip, so the arrow's glyph leans up and to the left of it.
        var point = _style == CursorStyle.Circle
            ? new Point(Bounds.Width / 2, Bounds.Height / 2)
            : new Point((Bounds.Width - 13.6 * s) / 2, (Bounds.Height - 21.4 * s) / 2);
        // For arrows the hotspot is shifted up-left by half of a 13.6 by 21.4 box times the scale;
        // for example, a width of 64 at s = 1.6 gives x = (64 − 21.76) / 2 = 21.12.
        Draw(context, point, _style, s, _colour);
    }

    public static void Draw(DrawingContext context, Point hotspot, CursorStyle style, double s, uint colour)
    {
        if (style == CursorStyle.Circle)
        {
            var (fill, outline) = CursorShapes.Colours(style, colour);
            // Radius and pen width both grow with s; at s = 1.6 the radius is 14.4.
            var radius = 9 * s;
            context.DrawEllipse(new SolidColorBrush(Color.FromUInt32(fill)),
                new Pen(new SolidColorBrush(Color.FromUInt32(outline)), 1.6 * s), hotspot, radius, radius);
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var arrow = CursorShapes.Arrow;
            // Each arrow point is scaled by s and offset from the hotspot, so the path's origin
            // lands on the hotspot.
            ctx.BeginFigure(hotspot + new Point(arrow[0].X * s, arrow[0].Y * s), true);
            foreach (var p in arrow.Skip(1)) ctx.LineTo(hotspot + new Point(p.X * s, p.Y * s));
            // Passing true closes the path back to its first point.
            ctx.EndFigure(true);
        }
        // The system style ignores the colour and draws a plain white arrow with a black edge and
        // no shadow.
        if (style == CursorStyle.System)
        {
            context.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.4 * s) { LineJoin = PenLineJoin.Round }, geometry);
            return;
        }
        var (fillColour, ring) = CursorShapes.Colours(style, colour);
        // The shadow is the same geometry shifted by (1.2s, 1.6s) in translucent black with no
        // pen, drawn first so the arrow covers it.
        using (context.PushTransform(Matrix.CreateTranslation(1.2 * s, 1.6 * s)))
            context.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0)), null, geometry);
        // Outlined gets a 2.4s edge; the other arrow styles get 1.6s.
        var thick = style == CursorStyle.Outlined ? 2.4 * s : 1.6 * s;
        context.DrawGeometry(
            fillColour == 0 ? null : new SolidColorBrush(Color.FromUInt32(fillColour)),
            new Pen(new SolidColorBrush(Color.FromUInt32(ring)), thick) { LineJoin = PenLineJoin.Round },
            geometry);
    }
}
