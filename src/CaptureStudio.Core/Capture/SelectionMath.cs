namespace CaptureStudio.Core.Capture;

/// <summary>Which part of a selection rectangle a point grabbed.</summary>
public enum SelectionHandle
{
    None,
    Move,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}

/// <summary>Pure geometry for moving/resizing the recording selection.</summary>
public static class SelectionMath
{
    /// <summary>Which part of <paramref name="r"/> the point grabbed; <see cref="SelectionHandle.None"/> = outside.</summary>
    public static SelectionHandle HitTest(RectD r, double x, double y, double grip)
    {
        var nearLeft = Math.Abs(x - r.X) <= grip;
        var nearRight = Math.Abs(x - r.Right) <= grip;
        var nearTop = Math.Abs(y - r.Y) <= grip;
        var nearBottom = Math.Abs(y - r.Bottom) <= grip;
        var insideX = x >= r.X - grip && x <= r.Right + grip;
        var insideY = y >= r.Y - grip && y <= r.Bottom + grip;

        // Corners: combine both axes so diagonal resizing wins over edge resizing.
        if (nearTop && nearLeft)
        {
            return SelectionHandle.TopLeft;
        }

        if (nearTop && nearRight)
        {
            return SelectionHandle.TopRight;
        }

        if (nearBottom && nearLeft)
        {
            return SelectionHandle.BottomLeft;
        }

        if (nearBottom && nearRight)
        {
            return SelectionHandle.BottomRight;
        }

        // insideX widens the span by grip so an edge grab just past a corner's reach still hits.
        if (nearTop && insideX)
        {
            return SelectionHandle.Top;
        }

        if (nearBottom && insideX)
        {
            return SelectionHandle.Bottom;
        }

        if (nearLeft && insideY)
        {
            return SelectionHandle.Left;
        }

        if (nearRight && insideY)
        {
            return SelectionHandle.Right;
        }

        // Only points outside every grip zone reach here, so Move covers the inner area.
        return r.Contains(x, y) ? SelectionHandle.Move : SelectionHandle.None;
    }

    /// <summary>Shift the rectangle by a drag delta, keeping it inside <paramref name="bounds"/> (same size, pinned at the edge).</summary>
    public static RectD Move(RectD r, double dx, double dy, RectD bounds) => r with
    {
        X = Math.Clamp(r.X + dx, bounds.X, Math.Max(bounds.X, bounds.Right - r.Width)),
        Y = Math.Clamp(r.Y + dy, bounds.Y, Math.Max(bounds.Y, bounds.Bottom - r.Height)),
    };

    /// <summary>
    /// Grow/shrink by a handle drag, keeping the rectangle inside <paramref name="bounds"/> and honouring
    /// <paramref name="aspect"/> (when set) by letting the free axis drive. The anchored side stays put while resizing.
    /// </summary>
    public static RectD Resize(RectD start, SelectionHandle handle, double dx, double dy, RectD bounds, double? aspect, double min)
    {
        if (handle is SelectionHandle.None or SelectionHandle.Move)
        {
            return start;
        }

        var left = start.X;
        var top = start.Y;
        var right = start.Right;
        var bottom = start.Bottom;
        var movesLeft = handle is SelectionHandle.TopLeft or SelectionHandle.Left or SelectionHandle.BottomLeft;
        var movesRight = handle is SelectionHandle.TopRight or SelectionHandle.Right or SelectionHandle.BottomRight;
        var movesTop = handle is SelectionHandle.TopLeft or SelectionHandle.Top or SelectionHandle.TopRight;
        var movesBottom = handle is SelectionHandle.BottomRight or SelectionHandle.Bottom or SelectionHandle.BottomLeft;

        if (movesLeft)
        {
            // Left is clamped before right so right can use the updated left; each dragged edge
            // keeps at least min from the opposite one.
            left = Math.Clamp(left + dx, bounds.X, right - min);
        }

        if (movesRight)
        {
            right = Math.Clamp(right + dx, left + min, bounds.Right);
        }

        if (movesTop)
        {
            top = Math.Clamp(top + dy, bounds.Y, bottom - min);
        }

        if (movesBottom)
        {
            bottom = Math.Clamp(bottom + dy, top + min, bounds.Bottom);
        }

        var rect = new RectD(left, top, right - left, bottom - top);
        // A null, zero or negative aspect leaves the free-form resize unchanged.
        if (aspect is null or <= 0)
        {
            return rect;
        }

        var a = aspect.Value;
        // Top and Bottom drags only change height, so height drives width there; every other
        // handle lets width drive.
        var width = handle is SelectionHandle.Top or SelectionHandle.Bottom ? rect.Height * a : rect.Width;
        var height = width / a;

        // The side opposite the dragged handle stays fixed; an edge handle keeps the other axis centred.
        var anchorX = movesLeft ? start.Right : movesRight ? start.X : start.CenterX;
        var anchorY = movesTop ? start.Bottom : movesBottom ? start.Y : start.CenterY;
        var horizontal = movesLeft ? -1 : movesRight ? 1 : 0;
        var vertical = movesTop ? -1 : movesBottom ? 1 : 0;
        // A centred axis gets twice the distance to the nearer bound, so both halves fit.
        var roomX = horizontal switch
        {
            -1 => anchorX - bounds.X,
            1 => bounds.Right - anchorX,
            _ => 2 * Math.Min(anchorX - bounds.X, bounds.Right - anchorX),
        };

        var roomY = vertical switch
        {
            -1 => anchorY - bounds.Y,
            1 => bounds.Bottom - anchorY,
            _ => 2 * Math.Min(anchorY - bounds.Y, bounds.Bottom - anchorY),
        };

        // Scale never exceeds 1, so fitting only shrinks and the aspect ratio is kept.
        var scale = Math.Min(1, Math.Min(roomX / width, roomY / height));
        width *= scale;
        height *= scale;
        // Growing back to min is capped by roomX and roomY, so near a bound the result may be
        // smaller than min or lose the exact ratio.
        if (width < min || height < min)
        {
            var grow = Math.Max(min / width, min / height);
            width = Math.Min(width * grow, roomX);
            height = Math.Min(height * grow, roomY);
        }

        var x = horizontal switch
        {
            -1 => anchorX - width,
            1 => anchorX,
            _ => anchorX - width / 2,
        };

        var y = vertical switch
        {
            -1 => anchorY - height,
            1 => anchorY,
            _ => anchorY - height / 2,
        };

        return new RectD(x, y, width, height);
    }

    /// <summary>
    /// Largest rectangle with <paramref name="aspect"/> = width/height fitting inside <paramref name="r"/>,
    /// centred on the selection centre and then fitted into <paramref name="bounds"/>.
    /// </summary>
    public static RectD FitAspect(RectD r, double aspect, RectD bounds)
    {
        var width = r.Width;
        // Starts from full width; if that is too tall, height is limited instead, e.g. 400×400 at
        // aspect 2 gives 400×200.
        var height = width / aspect;
        if (height > r.Height)
        {
            height = r.Height;
            width = height * aspect;
        }

        return Centered(r.CenterX, r.CenterY, width, height, bounds);
    }

    /// <summary>A <paramref name="width"/> × <paramref name="height"/> rectangle centred on (<paramref name="cx"/>, <paramref name="cy"/>), shrunk to fit <paramref name="bounds"/> and then clamped in.</summary>
    public static RectD Centered(double cx, double cy, double width, double height, RectD bounds)
    {
        // Shrinking first keeps the clamp bounds ordered, since width and height then never exceed
        // the bounds.
        var scale = Math.Min(1, Math.Min(bounds.Width / width, bounds.Height / height));
        width *= scale;
        height *= scale;
        var x = Math.Clamp(cx - width / 2, bounds.X, bounds.Right - width);
        var y = Math.Clamp(cy - height / 2, bounds.Y, bounds.Bottom - height);
        return new RectD(x, y, width, height);
    }
}
