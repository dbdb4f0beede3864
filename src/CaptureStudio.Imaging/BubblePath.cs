using System;
using SkiaSharp;

namespace CaptureStudio.Imaging;

/// <summary>
/// Builds the shared speech-bubble outline: a rounded rectangle whose one side grows a tapered
/// wedge that curves to a single point – the speaker's mouth.
/// </summary>
public static class BubblePath
{
    /// <param name="box">The rounded body rect.</param>
    /// <param name="radius">Corner radius; clamped so the corners never overlap.</param>
    /// <param name="tip">The point the wedge converges on, in the same space as <paramref name="box"/>.</param>
    public static SKPath Build(SKRect box, float radius, SKPoint tip)
    {
        var path = new SKPath();
        // Negative radii become 0 and the radius is capped at half the shorter side, so a 100×40
        // box with radius 30 uses 20.
        radius = MathF.Max(0f, MathF.Min(radius, MathF.Min(box.Width, box.Height) / 2f));

        // Boxes under 1 unit wide or high return here, which also keeps the division by the
        // half-extents below away from zero.
        if (box.Width < 1f || box.Height < 1f || box.Contains(tip))
        {
            path.AddRoundRect(box, radius, radius, SKPathDirection.Clockwise);
            return path;
        }

        // Which side faces the tip, given the tip's position relative to the box's centre.
        var rx = (tip.X - box.MidX) / (box.Width / 2f);
        // Dividing by the half-extents makes a wide box compare fairly: on a 200×50 box centred at
        // the origin, a tip at (150, 40) gives rx 1.5 and ry 1.6, so the wedge goes on the bottom.
        // A tie also goes to top or bottom.
        var ry = (tip.Y - box.MidY) / (box.Height / 2f);
        var attached = MathF.Abs(ry) >= MathF.Abs(rx) ? (ry < 0f ? Side.Top : Side.Bottom)
                                                      : (rx > 0f ? Side.Right : Side.Left);

        // Corners and edge directions, both clockwise (top → right → bottom → left).
        SKPoint[] corners =
        {
            new(box.Left, box.Top), new(box.Right, box.Top), new(box.Right, box.Bottom), new(box.Left, box.Bottom),
        };
        // These are each side's clockwise running direction, not outward normals; the wedge
        // offsets along the side with them.
        SKPoint[] directions = { new(1f, 0f), new(0f, 1f), new(-1f, 0f), new(0f, -1f) };
        // Indexed by corner; side i ends at corner (i + 1) % 4, whose arc is drawn after it.
        float[] arcStart = { 180f, 270f, 0f, 90f };    // where each corner's quarter arc begins

        // The path starts just past the top-left arc; the last side's arc returns here before
        // Close.
        path.MoveTo(box.Left + radius, box.Top);

        for (var i = 0; i < 4; i++)
        {
            var start = corners[i];
            var end = corners[(i + 1) % 4];
            var dir = directions[i];
            var span = i % 2 == 0 ? box.Width : box.Height;
            var endCut = new SKPoint(end.X - dir.X * radius, end.Y - dir.Y * radius);

            // Side's member order must match the side index i (Top 0, Right 1, Bottom 2, Left 3).
            if (i == (int)attached)
            {
                float inner = MathF.Min(box.Width, box.Height);

                // The wedge base (2·bh) must leave a straight run on either side of it for the
                // rounded corners. Cap bh to the room actually available, keep a little straight
                // edge at the outer end, and slide the whole wedge toward the tip.
                float sideRun = (span - 2f * radius) / 2f;
                // bh is half the base width, at least 2. With span 200, radius 10 and inner 50:
                // sideRun 90, bh 15, shoulder 26.25.
                float bh = MathF.Max(2f, MathF.Min(inner * 0.30f, sideRun * 0.85f));
                float shoulder = MathF.Max(0f, (sideRun - bh) * 0.35f);

                // The wedge must fit wholly inside this side's straight run; otherwise its base
                // runs past an end and a corner arc spills outside the box. Size it to the room
                // available, then slide it toward the tip within that room.
                float segA = (i % 2 == 0 ? MathF.Min(start.X, end.X) : MathF.Min(start.Y, end.Y)) + radius + bh + shoulder;
                float segB = (i % 2 == 0 ? MathF.Max(start.X, end.X) : MathF.Max(start.Y, end.Y)) - radius - bh - shoulder;
                float midAlong = (segA + segB) / 2f;
                // The wedge moves 65% of the way from the run's middle toward the tip's
                // coordinate.
                float aimed = midAlong + ((i % 2 == 0 ? tip.X : tip.Y) - midAlong) * 0.65f;
                // With no room left (segA > segB) the wedge stays centred on the run.
                float baseAlong = segA <= segB ? Math.Clamp(aimed, segA, segB) : midAlong;

                var baseMid = i % 2 == 0 ? new SKPoint(baseAlong, start.Y) : new SKPoint(start.X, baseAlong);
                // baseM comes first in clockwise order, so the outline runs baseM, tip, baseP
                // without crossing itself.
                var baseM = new SKPoint(baseMid.X - dir.X * bh, baseMid.Y - dir.Y * bh);
                var baseP = new SKPoint(baseMid.X + dir.X * bh, baseMid.Y + dir.Y * bh);

                // Neck: each side of the base leaves along the wall first, and only then curves
                // in to the mouth. The neck length scales with the base width.
                float neck = bh * 0.4f;
                path.LineTo(baseM);
                path.CubicTo(baseM.X + dir.X * neck, baseM.Y + dir.Y * neck,
                             baseM.X + (tip.X - baseM.X) * 0.55f, baseM.Y + (tip.Y - baseM.Y) * 0.55f,
                             tip.X, tip.Y);
                path.CubicTo(baseP.X + (tip.X - baseP.X) * 0.55f, baseP.Y + (tip.Y - baseP.Y) * 0.55f,
                             baseP.X - dir.X * neck, baseP.Y - dir.Y * neck,
                             baseP.X, baseP.Y);
            }

            path.LineTo(endCut);
            if (radius > 0f)
            {
                var arcRect = ((i + 1) % 4) switch
                {
                    1 => new SKRect(box.Right - 2f * radius, box.Top, box.Right, box.Top + 2f * radius),
                    2 => new SKRect(box.Right - 2f * radius, box.Bottom - 2f * radius, box.Right, box.Bottom),
                    3 => new SKRect(box.Left, box.Bottom - 2f * radius, box.Left + 2f * radius, box.Bottom),
                    _ => new SKRect(box.Left, box.Top, box.Left + 2f * radius, box.Top + 2f * radius),
                };
                // forceMoveTo is false so each arc joins the straight edge instead of starting a
                // new contour.
                path.ArcTo(arcRect, arcStart[(i + 1) % 4], 90f, false);
            }
        }

        path.Close();
        return path;
    }

    private enum Side { Top, Right, Bottom, Left }
}
