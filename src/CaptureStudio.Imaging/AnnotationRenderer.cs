using System.Runtime.InteropServices;
using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using SkiaSharp;

namespace CaptureStudio.Imaging;

/// <summary>
/// Rasterises an <see cref="AnnotationDocument"/> over the captured pixels using
/// SkiaSharp, producing a new <see cref="CapturedImage"/> that is what gets
/// copied, saved or written to the clipboard.
///
/// Pixel effects (redaction, blur, spotlight, magnifier) sample the already
/// annotated bitmap, so they cover marks drawn underneath them exactly as they
/// appear — the same order the user built them.
/// </summary>
public static class AnnotationRenderer
{
    /// <param name="forExport">True for the saved or copied image, cropped and framed; false for the
    /// editor's live view, which draws the crop dimming and the frame itself over the full image.</param>
    public static CapturedImage Render(CapturedImage source, AnnotationDocument document, bool forExport = false)
    {
        // Annotation geometry is in this image's pixel coordinates, so a different size would
        // misplace every mark.
        if (source.Width != document.ImageWidth || source.Height != document.ImageHeight)
        {
            throw new ArgumentException("The document was made for an image of a different size.", nameof(document));
        }

        using var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        // One bulk copy; the bitmap shares CapturedImage's pixel layout.
        Marshal.Copy(source.Pixels, 0, bitmap.GetPixels(), source.Pixels.Length);

        using (var canvas = new SKCanvas(bitmap))
        {
            foreach (var annotation in document.Items)
            {
                Draw(canvas, bitmap, annotation);
            }
        }

        // All marks are drawn before cropping, so a mark partly outside the crop is cut at its
        // edge.
        var image = ToCapturedImage(bitmap);

        // The crop is interactive and never changes the document's annotation
        // geometry, so the same document can be exported cropped or uncropped.
        if (forExport && document.Crop is { } crop)
        {
            image = Crop(image, crop);
        }
        // The frame pads the cropped result, and like the crop it is left out when forExport is
        // false.
        if (forExport && document.Frame is { } frame)
        {
            image = ApplyFrame(image, frame);
        }

        return image;
    }

    public static void Draw(SKCanvas canvas, SKBitmap bitmap, Annotation a)
    {
        // Opacity is held to 0.05–1, so no mark becomes fully invisible. Anything from 0.999 up
        // counts as opaque and skips the layer.
        var opacity = (float)Math.Clamp(a.Opacity, 0.05, 1);
        // Each mark is drawn into an offscreen layer and composited once at its opacity, so where
        // its fill, stroke, head or shadow overlap they do not darken each other. Pixelate and
        // Blur never take this path and ignore opacity.
        var layered = opacity < 0.999f && a.Kind is not (AnnotationKind.Pixelate or AnnotationKind.Blur);
        if (layered)
        {
            // The layer paint's alpha sets the mark's opacity: 0.5 gives 128.
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) };
            canvas.SaveLayer(paint);
        }
        // The finally keeps Restore paired with SaveLayer even if a mark throws while drawing.
        try
        {
            DrawMark(canvas, bitmap, a);
        }
        finally
        {
            if (layered)
            {
                canvas.Restore();
            }
        }
    }

    private static void DrawMark(SKCanvas canvas, SKBitmap bitmap, Annotation a)
    {
        var color = new SKColor(a.Color);
        var box = a.Bounds;
        var rect = new SKRect((float)box.X, (float)box.Y, (float)box.Right, (float)box.Bottom);
        var size = (float)Math.Max(1, a.Size);

        switch (a.Kind)
        {
            case AnnotationKind.Rectangle:
                using (var path = new SKPath()) { path.AddRoundRect(rect, size * 1.2f, size * 1.2f); FillAndStroke(canvas, path, a, color, size); }
                break;

            case AnnotationKind.Ellipse:
                using (var path = new SKPath()) { path.AddOval(rect); FillAndStroke(canvas, path, a, color, size); }
                break;

            case AnnotationKind.Highlight:
                // Multiply darkens rather than covers, so dark text under the marker stays dark.
                // Alpha 102 is 40%, and Size is not used.
                using (var paint = new SKPaint
                {
                    Color = color.WithAlpha(102),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    BlendMode = SKBlendMode.Multiply
                })
                {
                    canvas.DrawRoundRect(rect, 2, 2, paint);
                }
                break;

            case AnnotationKind.Arrow:
            case AnnotationKind.Line:
                DrawArrow(canvas, a, color, size);
                break;

            case AnnotationKind.Pen:
                DrawPen(canvas, a, color, size);
                break;

            case AnnotationKind.Text:
                DrawText(canvas, a);
                break;

            case AnnotationKind.Callout:
                DrawCallout(canvas, a, color);
                break;

            case AnnotationKind.Step:
                DrawStep(canvas, a, color);
                break;

            case AnnotationKind.Pixelate:
                Pixelate(canvas, bitmap, rect, Math.Max(2, (int)Math.Round(size)));
                break;

            case AnnotationKind.Blur:
                Blur(canvas, bitmap, rect, Math.Max(1, size));
                break;

            case AnnotationKind.Spotlight:
                Spotlight(canvas, bitmap, rect, a);
                break;

            case AnnotationKind.Magnify:
                Magnify(canvas, bitmap, rect, a, color);
                break;
        }
    }

    /// <summary>A round stroking pen, optionally dashed.</summary>
    private static SKPaint Stroke(SKColor color, float width, bool dashed = false)
    {
        // Round caps would reach half a width into each gap, shrinking it from 2w to w, so dashed
        // strokes use butt caps. For example, width 4 gives 12 on and 8 off.
        return new SKPaint
        {
            Color = color,
            StrokeWidth = width,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = dashed ? SKStrokeCap.Butt : SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = dashed ? SKPathEffect.CreateDash([width * 3, width * 2], 0) : null
        };
    }

    /// <summary>
    /// The drop shadow shared by the shape marks. A blurred paint of the same
    /// shape, translated by <see cref="ShadowOffset"/> so the mark lifts off the
    /// screenshot instead of sitting flat — it is what makes them look composed
    /// rather than drawn.
    /// </summary>
    private static SKPaint ShadowPaint(float size, SKPaintStyle style, float strokeWidth = 0)
    {
        return new SKPaint
        {
            Color = new SKColor(0, 0, 0, 0x66),
            IsAntialias = true,
            Style = style,
            StrokeWidth = strokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(2, size * 1.2f))
        };
    }

    /// <summary>
    /// Size 5 gives an offset of 4. Small strokes still get 2 px.
    /// </summary>
    private static float ShadowOffset(float size) => Math.Max(2, size * 0.8f);

    private static void FillAndStroke(SKCanvas canvas, SKPath path, Annotation a, SKColor color, float size)
    {
        if (a.Shadow)
        {
            var offset = ShadowOffset(size);
            canvas.Save();
            canvas.Translate(offset, offset);
            // An unfilled shape casts a shadow only from its outline; a filled one casts it from
            // the whole shape.
            using var shadow = ShadowPaint(size, a.Fill == 0 ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill, size);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        if (a.Fill != 0)
        {
            using var fill = new SKPaint
            {
                Color = new SKColor(a.Fill),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            canvas.DrawPath(path, fill);
        }

        using var stroke = Stroke(color, size, a.Dashed);
        canvas.DrawPath(path, stroke);
    }

    private static void DrawArrow(SKCanvas canvas, Annotation a, SKColor color, float width)
    {
        var start = new SKPoint((float)a.X1, (float)a.Y1);
        var end = new SKPoint((float)a.X2, (float)a.Y2);
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // Under one pixel there is no usable direction, and at length 0 the unit vector below
        // would divide by zero.
        if (length < 1)
        {
            return;
        }

        // A Line never gets heads, whatever Heads holds.
        var heads = a.Kind == AnnotationKind.Line ? ArrowHeads.None : a.Heads;
        var ux = dx / length;
        var uy = dy / length;

        // Head far enough back that the shaft still runs into it cleanly at any
        // weight — a fixed length turns a thin arrow into an all-head triangle.
        var head = MathF.Min(length * (heads == ArrowHeads.Both ? 0.4f : 0.6f),
            MathF.Max(12, width * 4.5f));

        // Stop the shaft at the head's *base* rather than its tip. With a round
        // cap the disc already sits centred on the point, and a butt cap only
        // moves the rectangle from one shape edge to the other — a flat seam
        // straight across the middle of the head either way. Ending at the base
        // hides the round cap inside the filled head instead.
        var shaftStart = heads == ArrowHeads.Both
            ? new SKPoint(start.X + ux * head * 0.8f, start.Y + uy * head * 0.8f) : start;
        var shaftEnd = heads == ArrowHeads.None
            ? end : new SKPoint(end.X - ux * head * 0.8f, end.Y - uy * head * 0.8f);

        using var shaft = new SKPath();
        shaft.MoveTo(shaftStart);
        shaft.LineTo(shaftEnd);

        using var headPath = new SKPath();
        if (heads != ArrowHeads.None)
        {
            AddHead(headPath, end, ux, uy, head);
        }
        if (heads == ArrowHeads.Both)
        {
            AddHead(headPath, start, -ux, -uy, head);
        }

        if (a.Shadow)
        {
            var offset = ShadowOffset(width);
            canvas.Save();
            canvas.Translate(offset, offset);
            using (var shadow = ShadowPaint(width, SKPaintStyle.Stroke, width))
            using (var filled = ShadowPaint(width, SKPaintStyle.Fill))
            {
                canvas.DrawPath(shaft, shadow);
                canvas.DrawPath(headPath, filled);
            }
            canvas.Restore();
        }

        using (var stroke = Stroke(color, width, a.Dashed))
        {
            canvas.DrawPath(shaft, stroke);
        }

        using var headFill = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var headEdge = new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1, width * 0.35f),
            StrokeJoin = SKStrokeJoin.Round
        };
        canvas.DrawPath(headPath, headFill);
        // A thin round-joined outline over the fill softens the head's corners and grows it by
        // half that width on every side.
        canvas.DrawPath(headPath, headEdge);
    }

    private static void AddHead(SKPath path, SKPoint tip, float ux, float uy, float head)
    {
        // The barbs reach back the full head length and 0.55 of it to each side. The notch at 0.72
        // gives the swept-back shape, and (-uy, ux) is the perpendicular to the shaft.
        var half = head * 0.55f;
        var back = new SKPoint(tip.X - ux * head, tip.Y - uy * head);
        path.MoveTo(tip);
        path.LineTo(back.X - uy * half, back.Y + ux * half);
        path.LineTo(tip.X - ux * head * 0.72f, tip.Y - uy * head * 0.72f);
        path.LineTo(back.X + uy * half, back.Y - ux * half);
        path.Close();
    }

    private static void DrawPen(SKCanvas canvas, Annotation a, SKColor color, float width)
    {
        var points = a.Points;
        if (points is null || points.Count == 0)
        {
            return;
        }

        // Quadratic segments between midpoints make a freehand stroke smooth
        // rather than faceted, which a straight polyline is not at this density.
        using var path = SmoothPath(points);

        if (a.Shadow)
        {
            var offset = ShadowOffset(width);
            canvas.Save();
            canvas.Translate(offset, offset);
            using var shadow = ShadowPaint(width, SKPaintStyle.Stroke, width);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        using var stroke = Stroke(color, width, a.Dashed);
        canvas.DrawPath(path, stroke);
    }

    public static SKPath SmoothPath(IReadOnlyList<PointD> points)
    {
        // Needs at least one point, since points[0] throws on an empty list. The caller owns the
        // returned path.
        var path = new SKPath();
        path.MoveTo((float)points[0].X, (float)points[0].Y);
        if (points.Count == 1)
        {
            // A click without a drag still has to leave a mark.
            path.LineTo((float)points[0].X + 0.01f, (float)points[0].Y);
            return path;
        }

        // Each inner point serves as a control point, and the curve passes through the midpoints
        // between neighbours. With two points the loop does not run and the path is a straight
        // line.
        for (var i = 1; i < points.Count - 1; i++)
        {
            var mid = new SKPoint((float)((points[i].X + points[i + 1].X) / 2), (float)((points[i].Y + points[i + 1].Y) / 2));
            path.QuadTo((float)points[i].X, (float)points[i].Y, mid.X, mid.Y);
        }
        // Ends exactly on the last sample, which the midpoint curves stop short of.
        path.LineTo((float)points[^1].X, (float)points[^1].Y);
        return path;
    }

    /// <summary>
    /// The typeface for annotation text. The family is user-chosen but not
    /// guaranteed to exist, in which case this falls back to Segoe UI and then
    /// to the platform default — never to a silent empty run.
    /// </summary>
    public static SKTypeface Typeface(Annotation a)
    {
        var style = new SKFontStyle(
            a.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            a.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        // The caller owns the returned typeface and disposes it.
        return SKTypeface.FromFamilyName(a.FontFamily, style)
          ?? SKTypeface.FromFamilyName("Segoe UI", style)
          ?? SKTypeface.Default;
    }

    /// <summary>
    /// The text a <see cref="Annotation"/> of kind <see cref="AnnotationKind.Text"/>
    /// or <see cref="AnnotationKind.Callout"/> occupies once wrapped — every line
    /// with its width, the vertical pitch, and the block's cap height to its baseline.
    /// Shared by the renderer, the box-fitting preview and the editor so they agree
    /// on where the glyphs land.
    /// </summary>
    public static TextLayout Layout(Annotation a, float fontSize, float wrapWidth = 0)
    {
        using var typeface = Typeface(a);
        using var font = new SKFont(typeface, fontSize, 1f, 0f);

        // CRLF is normalised first so that splitting on '\n' leaves no stray '\r' to measure or
        // draw.
        var text = (a.Text ?? string.Empty).Replace("\r\n", "\n");
        List<string> lines = wrapWidth > 0 ? OverlayGraphics.Wrap(text, font, wrapWidth) : [.. text.Split('\n')];
        using var measure = new SKPaint(font);
        var measured = lines.Select(line => (Text: line, Width: measure.MeasureText(line))).ToList();

        var lineHeight = font.Spacing;
        var width = measured.Count == 0 ? 0 : measured.Max(m => m.Width);
        // Skia reports ascent as negative above the baseline, hence the negation. The height
        // always covers at least one line.
        return new TextLayout(measured, lineHeight, -font.Metrics.Ascent, width, lineHeight * Math.Max(1, measured.Count));
    }

    /// <summary>The block drawn for <paramref name="a"/>, aligned at its anchor point.</summary>
    public static SKRect TextBlock(Annotation a, TextLayout layout)
    {
        // X1 is the block's left edge, centre or right edge, according to Align.
        var left = a.Align switch
        {
            TextAlign.Center => (float)a.X1 - layout.Width / 2,
            TextAlign.Right => (float)a.X1 - layout.Width,
            _ => (float)a.X1
        };
        return SKRect.Create(left, (float)a.Y1, layout.Width, layout.Height);
    }

    public sealed record TextLayout(IReadOnlyList<(string Text, float Width)> Lines, float LineHeight,
        float Ascent, float Width, float Height);

    /// <summary>Space around the glyphs, matching the backing box.</summary>
    public static float TextPadding(float fontSize) => fontSize * 0.35f;

    private static void DrawText(SKCanvas canvas, Annotation a)
    {
        var fontSize = (float)Math.Max(4, a.Size);
        var layout = Layout(a, fontSize);
        var block = TextBlock(a, layout);

        if (a.Fill != 0)
        {
            var pad = TextPadding(fontSize);
            // At font size 20 the pad is 7: 7 px at the sides and 4.2 px above and below.
            var backing = SKRect.Create(block.Left - pad, block.Top - pad * 0.6f, block.Width + pad * 2, block.Height + pad * 1.2f);
            if (a.Shadow)
            {
                using var shadow = ShadowPaint(fontSize / 6, SKPaintStyle.Fill);
                canvas.DrawRoundRect(SKRect.Create(backing.Left + 3, backing.Top + 4, backing.Width, backing.Height), pad, pad, shadow);
            }
            using var fill = new SKPaint { Color = new SKColor(a.Fill), IsAntialias = true };
            canvas.DrawRoundRect(backing, pad, pad, fill);
        }

        // Glyph shadows are drawn only without a backing box, because the box casts its own.
        DrawLines(canvas, a, layout, block, new SKColor(a.Color), fontSize, a.Outline, a.Shadow && a.Fill == 0);
    }

    private static void DrawLines(SKCanvas canvas, Annotation a, TextLayout layout,
        SKRect block, SKColor color, float fontSize, bool outline, bool shadow)
    {
        using var typeface = Typeface(a);
        using var font = new SKFont(typeface, fontSize, 1f, 0f)
        {
            Subpixel = true,
            Edging = SKFontEdging.SubpixelAntialias
        };
        using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint
        {
            Color = new SKColor(a.OutlineColor),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(2, fontSize / 7),
            StrokeJoin = SKStrokeJoin.Round
        };
        using var shade = ShadowPaint(fontSize / 10, SKPaintStyle.Fill);

        // The first baseline sits one ascent below the block's top.
        var baseline = block.Top + layout.Ascent;
        foreach (var line in layout.Lines)
        {
            var x = a.Align switch
            {
                TextAlign.Center => block.Left + (block.Width - line.Width) / 2,
                TextAlign.Right => block.Right - line.Width,
                _ => block.Left
            };
            if (shadow)
            {
                canvas.DrawText(line.Text, x + fontSize * 0.06f, baseline + fontSize * 0.08f, font, shade);
            }
            if (outline)
            {
                // The outline goes down before the fill, so the fill covers its inner half and
                // only the outer edge shows.
                canvas.DrawText(line.Text, x, baseline, font, stroke);
            }
            canvas.DrawText(line.Text, x, baseline, font, paint);
            baseline += layout.LineHeight;
        }
    }

    /// <summary>The bubble's outline for <paramref name="a"/>.</summary>
    public static SKPath CalloutPath(Annotation a)
    {
        var box = a.Bounds;
        var rect = new SKRect((float)box.X, (float)box.Y, (float)box.Right, (float)box.Bottom);
        // A 200×60 bubble at size 20 gets min(15, 16) = 15.
        var corner = MathF.Min(MathF.Min(rect.Width, rect.Height) * 0.25f, (float)Math.Max(6, a.Size * 0.8));
        return BubblePath.Build(rect, corner, new SKPoint((float)a.TailX, (float)a.TailY));
    }

    private static void DrawCallout(SKCanvas canvas, Annotation a, SKColor border)
    {
        var fontSize = (float)Math.Max(6, a.Size);
        var strokeWidth = Math.Max(2, fontSize / 9);
        // Built once: the shadow and the body must both trace the exact outline
        // the user sees, including the tail's direction.
        using var path = CalloutPath(a);

        if (a.Shadow)
        {
            canvas.Save();
            canvas.Translate(fontSize * 0.12f, fontSize * 0.18f);
            using var shadow = ShadowPaint(fontSize / 4, SKPaintStyle.Fill);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        using (var fill = new SKPaint
        {
            Color = new SKColor(a.Fill == 0 ? 0xFFFFFFFF : a.Fill),
            IsAntialias = true
        })
        {
            canvas.DrawPath(path, fill);
        }

        using (var pen = Stroke(border, strokeWidth, a.Dashed))
        {
            canvas.DrawPath(path, pen);
        }

        var box = a.Bounds;
        var inset = fontSize * 0.6f;
        var textBox = new SKRect((float)box.X + inset, (float)box.Y + inset, (float)box.Right - inset, (float)box.Bottom - inset);
        if (textBox.Width < 4 || string.IsNullOrWhiteSpace(a.Text))
        {
            return;
        }

        // Clipped to the text box rather than the body: the body keeps a full
        // corner radius at its widest so a wide, short bubble cannot send text
        // squeezing into the curves.
        var layout = Layout(a, fontSize, textBox.Width);
        // Text is centred vertically. When it is taller than the box, it starts at the top and the
        // clip cuts off the bottom.
        var baseline = textBox.Top + Math.Max(0, (textBox.Height - layout.Height) / 2);
        // The block spans the whole text box, so Align places lines within the bubble rather than
        // around X1.
        var block = SKRect.Create(textBox.Left, baseline, textBox.Width, layout.Height);

        canvas.Save();
        canvas.ClipRect(textBox, SKClipOperation.Intersect);
        DrawLines(canvas, a, layout, block, new SKColor(a.TextColor), fontSize, false, false);
        canvas.Restore();
    }

    private static void DrawStep(SKCanvas canvas, Annotation a, SKColor color)
    {
        var radius = (float)Math.Max(6, a.Size);
        var centre = new SKPoint((float)a.X1, (float)a.Y1);

        if (a.Shadow)
        {
            using var shadow = ShadowPaint(radius / 5, SKPaintStyle.Fill);
            canvas.DrawCircle(centre.X + radius * 0.08f, centre.Y + radius * 0.14f, radius, shadow);
        }

        using (var fill = new SKPaint { Color = color, IsAntialias = true })
        {
            canvas.DrawCircle(centre, radius, fill);
        }

        using (var ring = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.5f, radius * 0.12f)
        })
        {
            // Inset by half the stroke so the ring lies inside the circle's edge.
            canvas.DrawCircle(centre, radius - ring.StrokeWidth / 2, ring);
        }

        var label = a.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var typeface = Typeface(a with { Bold = true, Italic = false });
        // Labels of two or more digits use a smaller font to stay inside the circle.
        using var font = new SKFont(typeface, radius * (label.Length > 1 ? 0.95f : 1.15f), 1f, 0f);
        // A set fill colours the digits; otherwise they contrast with the circle colour.
        var ink = new SKColor(a.Fill == 0 ? Contrast(a.Color) : a.Fill);
        using var paint = new SKPaint { Color = ink, IsAntialias = true };
        var bounds = new SKRect();
        using (var measure = new SKPaint(font))
        {
            measure.MeasureText(label, ref bounds);
        }

        // Centred on the optical cap-height so "1" and "12" sit at the same spot.
        canvas.DrawText(label, centre.X - bounds.MidX, centre.Y - bounds.MidY, font, paint);
    }

    /// <summary>White on a dark fill, near-black on a light one.</summary>
    public static uint Contrast(uint argb)
    {
        var r = (argb >> 16) & 0xFF;
        var g = (argb >> 8) & 0xFF;
        var b = argb & 0xFF;
        // Pure yellow scores about 225 and gets near-black ink, while pure blue scores about 29
        // and gets white.
        var luminance = 0.299 * r + 0.587 * g + 0.114 * b;
        return luminance > 160 ? 0xFF111827u : 0xFFFFFFFFu;
    }

    private static void Pixelate(SKCanvas canvas, SKBitmap bitmap, SKRect rect, int block)
    {
        // Pending drawing has to reach the bitmap before its pixels are read, or the effect would
        // sample the image without the latest marks.
        canvas.Flush();
        // The area is clipped to the bitmap, so a mark entirely off it does nothing.
        var area = SKRectI.Intersect(SKRectI.Round(rect), new SKRectI(0, 0, bitmap.Width, bitmap.Height));
        if (area.Width < 1 || area.Height < 1)
        {
            return;
        }

        using var region = new SKBitmap();
        if (!bitmap.ExtractSubset(region, area))
        {
            return;
        }

        // Shrink then grow with nearest-neighbour: real pixelation, not a blur.
        var small = new SKImageInfo(Math.Max(1, area.Width / block), Math.Max(1, area.Height / block),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using var shrunk = region.Resize(small, SKFilterQuality.Medium);
        if (shrunk is null)
        {
            return;
        }

        // Nearest-neighbour on the way up keeps hard square edges, while the medium filter on the
        // way down averages each block.
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
        canvas.DrawBitmap(shrunk, new SKRect(area.Left, area.Top, area.Right, area.Bottom), paint);
    }

    /// <summary>
    /// Returns null when the area cannot be extracted; callers then skip the effect.
    /// </summary>
    private static SKImage? Snapshot(SKCanvas canvas, SKBitmap bitmap, SKRectI area)
    {
        canvas.Flush();
        using var region = new SKBitmap();
        // The copy detaches from the bitmap's memory before the filter reads it. FromBitmap takes
        // its own copy of a mutable bitmap's pixels, so this one is released on return.
        using var copy = bitmap.ExtractSubset(region, area) ? region.Copy() : null;
        return copy is null ? null : SKImage.FromBitmap(copy);
    }

    private static void Blur(SKCanvas canvas, SKBitmap bitmap, SKRect rect, float radius)
    {
        var area = SKRectI.Intersect(SKRectI.Round(rect), new SKRectI(0, 0, bitmap.Width, bitmap.Height));
        if (area.Width < 1 || area.Height < 1)
        {
            return;
        }

        using var snapshot = Snapshot(canvas, bitmap, area);
        if (snapshot is null)
        {
            return;
        }

        var sigma = Math.Max(2f, radius);
        // Clamp extends the edge pixels outward, so the blur does not pull in transparency and
        // darken the border. The clip below keeps the blur's spread inside the area.
        using var filter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
        using var paint = new SKPaint { ImageFilter = filter };
        canvas.Save();
        canvas.ClipRect(new SKRect(area.Left, area.Top, area.Right, area.Bottom), SKClipOperation.Intersect);
        canvas.DrawImage(snapshot, area.Left, area.Top, paint);
        canvas.Restore();
    }

    private static void Spotlight(SKCanvas canvas, SKBitmap bitmap, SKRect rect, Annotation a)
    {
        // A strength above 1 falls back to 0.6. Otherwise it is held to 0.1–0.95, so 0.5 shades
        // the outside at alpha 128.
        var darken = (byte)Math.Round(Math.Clamp(a.Strength > 1 ? 0.6 : a.Strength, 0.1, 0.95) * 255);

        // Darken everything outside the spotlight with one even-odd path: the
        // whole image minus the rounded rectangle.
        var radius = MathF.Min(rect.Width, rect.Height) * 0.08f;
        using var cut = new SKPath();
        // Even-odd turns the inner rounded rectangle into a hole in the full-image rectangle.
        cut.FillType = SKPathFillType.EvenOdd;
        cut.AddRect(new SKRect(0, 0, bitmap.Width, bitmap.Height));
        cut.AddRoundRect(rect, radius, radius);

        using var shade = new SKPaint { Color = new SKColor(0, 0, 0, darken), IsAntialias = true };
        canvas.DrawPath(cut, shade);
    }

    private static void Magnify(SKCanvas canvas, SKBitmap bitmap, SKRect rect, Annotation a, SKColor ring)
    {
        // Zoom is held to 1.25–6. Lenses under 4 px radius are skipped.
        var zoom = (float)Math.Clamp(a.Strength, 1.25, 6);
        var radius = MathF.Min(rect.Width, rect.Height) / 2;
        if (radius < 4)
        {
            return;
        }

        var centre = new SKPoint(rect.MidX, rect.MidY);
        // Sample a smaller disc around the centre and scale it back up inside
        // the ring — a true zoom inside the chosen circle, not a bigger crop.
        var source = radius / zoom;
        // Near an image edge the sampled square is clipped. The rectangle below scales each side
        // about the centre separately, so the clipped pixels still land in the right place. Any
        // part of the lens with no source pixels keeps the image underneath.
        var region = SKRectI.Intersect(SKRectI.Round(new SKRect(centre.X - source, centre.Y - source,
            centre.X + source, centre.Y + source)), new SKRectI(0, 0, bitmap.Width, bitmap.Height));
        if (region.Width < 1 || region.Height < 1)
        {
            return;
        }

        // The snapshot is taken before the lens shadow is drawn, so the lens never magnifies its
        // own shadow.
        using var snapshot = Snapshot(canvas, bitmap, region);
        if (snapshot is null)
        {
            return;
        }

        if (a.Shadow)
        {
            using var shadow = ShadowPaint(radius / 8, SKPaintStyle.Fill);
            // The shadow goes down before the lens clip and drops slightly, so it shows below the
            // ring.
            canvas.DrawCircle(centre.X, centre.Y + radius * 0.06f, radius, shadow);
        }

        using var lens = new SKPath();
        lens.AddCircle(centre.X, centre.Y, radius);
        canvas.Save();
        canvas.ClipPath(lens, SKClipOperation.Intersect, true);

        // Scale about the lens centre.
        var magnified = new SKRect(centre.X - (centre.X - region.Left) * zoom,
            centre.Y - (centre.Y - region.Top) * zoom,
            centre.X + (region.Right - centre.X) * zoom,
            centre.Y + (region.Bottom - centre.Y) * zoom);
        using var paint = new SKPaint
        {
            FilterQuality = SKFilterQuality.High,
            IsAntialias = true
        };
        canvas.DrawImage(snapshot, magnified, paint);
        canvas.Restore();

        using var border = Stroke(ring, Math.Max(2, (float)a.Size));
        canvas.DrawCircle(centre, radius, border);
    }

    /// <summary>
    /// Pads the annotated image with a gradient background and a soft shadow,
    /// turning a frameless capture into something share-ready. The padding is
    /// derived from the image's own size so small shots are not swamped and
    /// large ones get breathing room.
    /// </summary>
    public static CapturedImage ApplyFrame(CapturedImage image, ImageFrame frame)
    {
        // A 1000×600 image at padding 0.05 gets 50 px per side, giving 1100×700. Padding is capped
        // at 30% of the longer side.
        var pad = (int)Math.Round(Math.Max(image.Width, image.Height) * Math.Clamp(frame.Padding, 0, 0.3));
        var width = image.Width + pad * 2;
        var height = image.Height + pad * 2;
        // The corner radius scales with the shorter side: 0.02 of 600 is 12 px, capped at 10%.
        var corner = (float)(Math.Min(image.Width, image.Height) * Math.Clamp(frame.CornerRadius, 0, 0.1));

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var background = surface.Canvas;

        // No colours gives white and one gives a flat fill. More run as a diagonal gradient from
        // top left to bottom right.
        var colours = frame.Background.Count == 0 ? new[] { SKColors.White } : frame.Background.Select(c => new SKColor(c)).ToArray();
        using (var paint = new SKPaint { IsAntialias = true })
        {
            if (colours.Length > 1)
            {
                paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
                    colours, SKShaderTileMode.Clamp);
            }
            else
            {
                paint.Color = colours[0];
            }
            background.DrawRect(0, 0, width, height, paint);
        }

        var target = SKRect.Create(pad, pad, image.Width, image.Height);

        if (frame.Shadow && pad > 0)
        {
            var blur = MathF.Max(4, pad * 0.35f);
            using var shadow = new SKPaint
            {
                Color = new SKColor(0, 0, 0, 112),
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur)
            };
            // The shadow drops by 0.6 of its blur so it shows mostly below the image.
            background.DrawRoundRect(SKRect.Create(target.Left, target.Top + blur * 0.6f, target.Width, target.Height),
                corner, corner, shadow);
        }

        using (var picture = ToSkImage(image))
        {
            background.Save();
            using (var rounded = new SKPath())
            {
                rounded.AddRoundRect(target, corner, corner);
                background.ClipPath(rounded, SKClipOperation.Intersect, true);
            }
            using var smooth = new SKPaint { FilterQuality = SKFilterQuality.High };
            background.DrawImage(picture, target, smooth);
            background.Restore();
        }

        background.Flush();
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var pixels = new byte[info.BytesSize];
        // Pinned so the GC cannot move the buffer while Skia writes into it.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            surface.ReadPixels(info, pin.AddrOfPinnedObject(), info.RowBytes, 0, 0);
        }
        finally
        {
            pin.Free();
        }

        // Every pixel here has alpha 255, so reading it back as opaque loses nothing.
        return new CapturedImage(width, height, pixels);
    }

    /// <summary>Copies the captured pixels into an SKImage.</summary>
    internal static SKImage ToSkImage(CapturedImage image)
    {
        var info = new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var data = SKData.CreateCopy(image.Pixels);
        return SKImage.FromPixels(info, data, image.Stride);
    }

    internal static CapturedImage ToCapturedImage(SKBitmap bitmap)
    {
        var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // The buffer is tightly packed at width × 4 bytes per row, in the same BGRA layout the
        // render started from.
        var pixels = new byte[info.BytesSize];
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var peek = bitmap.PeekPixels();
            if (!peek.ReadPixels(info, pin.AddrOfPinnedObject(), info.RowBytes, 0, 0))
            {
                throw new InvalidOperationException("Annotated image could not be read back.");
            }
        }
        finally
        {
            pin.Free();
        }

        return new CapturedImage(bitmap.Width, bitmap.Height, pixels);
    }

    public static CapturedImage Crop(CapturedImage image, PixelRect crop)
    {
        // The crop is clipped to the image, and one that misses it entirely returns the image
        // unchanged.
        var area = crop.Intersect(new PixelRect(0, 0, image.Width, image.Height));
        if (area.IsEmpty)
        {
            return image;
        }

        // Output rows are packed at width × 4, while source rows step by Stride.
        var output = new byte[area.Width * area.Height * 4];
        for (var y = 0; y < area.Height; y++)
        {
            Buffer.BlockCopy(image.Pixels, (area.Y + y) * image.Stride + area.X * 4,
                output, y * area.Width * 4, area.Width * 4);
        }

        return new CapturedImage(area.Width, area.Height, output);
    }
}
