/*
 * Renders editor overlays (captions, annotations, watermarks, lower thirds and title cards) with
 * SkiaSharp and returns them as PNG byte arrays. Each public image method makes its own surface,
 * draws on it and hands it to Png. Most use Surface, which starts fully transparent; Card instead
 * paints an opaque gradient over the whole frame. DrawAnnotation is public too, so a caller can
 * draw on its own canvas, and it sends each annotation kind to a private helper. Text goes through
 * Wrap and Measure with the same SKFont, so wrapped lines match drawn widths. Fonts come from
 * Typeface and colours from ParseColor, which falls back to white.
 */
using System.Globalization;
using CaptureStudio.Core.Editing;
using SkiaSharp;

namespace CaptureStudio.Imaging;

/// <summary>
/// Draws the editor's overlays with <b>Skia</b> and writes them as transparent PNGs. Each function
/// sizes its own surface and is pure over its inputs, so the output is reproducible frame for frame.
/// Every size is in output pixels.
/// </summary>
public static class OverlayGraphics
{
    /// <summary>
    /// Typeface tries these families in order. A family counts only if the resolved typeface
    /// reports that exact name, so a platform substitute is skipped.
    /// </summary>
    static readonly string[] FontFamilies = ["Segoe UI", "SF Pro Display", "Helvetica Neue", "Arial"];

    /// <summary>A caption panel: high-contrast text on a dark rounded plate, anchored top, middle
    /// or bottom.</summary>
    public static byte[] Caption(string text, CaptionPosition position, int width, int height)
    {
        using var surface = Surface(width, height);
        var canvas = surface.Canvas;
        // The font is 4.8% of the frame height with a 14px floor; at height 1080 that is 51.84px.
        float size = Math.Max(14f, height * 0.048f);
        using var typeface = Typeface(SKFontStyle.Bold);
        using var font = new SKFont(typeface, size);
        // Captions wrap at 80% of the width. Wrap returns at least one line, so the Max call below
        // has a list to work on.
        var lines = Wrap(text, font, width * 0.8f);
        float lineHeight = size * 1.25f;
        float blockHeight = lines.Count * lineHeight;
        float pad = size * 0.6f;
        float corner = size * 0.35f;
        float longest = lines.Max(l => Measure(font, l));
        // Middle centres the block vertically and Top puts it 8% down. Any other value puts the
        // block's bottom at 92% of the height. For example, at height 1080 with two lines of
        // 51.84px, the block is 129.6 tall and Bottom gives top = 993.6 - 129.6 = 864.
        float top = position switch
        {
            CaptionPosition.Middle => (height - blockHeight) / 2f,
            CaptionPosition.Top => height * 0.08f,
            _ => height * 0.92f - blockHeight,
        };
        // The plate fits the longest line plus pad on each side and reaches corner above and below
        // the text block.
        var plate = new SKRect((width - longest) / 2f - pad, top - corner,
            (width + longest) / 2f + pad, top + blockHeight + corner);

        using (var backing = new SKPaint { Color = new SKColor(0, 0, 0, 176), IsAntialias = true })
            canvas.DrawRoundRect(plate, size * 0.3f, size * 0.3f, backing);

        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            float lineWidth = Measure(font, lines[i]);
            // Each line is centred on its own, with its baseline 0.95 × size below the top of its
            // line slot.
            canvas.DrawText(lines[i], (width - lineWidth) / 2f, top + i * lineHeight + size * 0.95f, font, ink);
        }
        return Png(surface);
    }

    /// <summary>One annotation as its own transparent PNG.</summary>
    public static byte[] Annotation(VideoAnnotation a, int width, int height)
    {
        using var surface = Surface(width, height);
        // Passing preview false means a blur annotation draws nothing here.
        DrawAnnotation(surface.Canvas, a, width, height, false);
        return Png(surface);
    }

    /// <summary>
    /// Draws one annotation onto a canvas at <paramref name="width"/> x <paramref name="height"/> in
    /// video pixels. In a preview a blur region is shown as a frosted grid.
    /// </summary>
    public static void DrawAnnotation(SKCanvas canvas, VideoAnnotation a, int width, int height,
        bool preview = false)
    {
        var colour = ParseColor(a.Color);
        // Thickness is a fraction of the frame height with a 2px floor; 0.004 at height 1080 gives
        // 4.32px.
        float stroke = (float)Math.Max(2, a.Thickness * height);
        // The annotation's coordinates are fractions of the frame: (X1, Y1) is the tail and (X2,
        // Y2) is the tip.
        var tail = new SKPoint((float)(a.X1 * width), (float)(a.Y1 * height));
        var tip = new SKPoint((float)(a.X2 * width), (float)(a.Y2 * height));
        // The box is normalised so the same rectangle comes out whichever corner the two points
        // mark.
        var rect = new SKRect(Math.Min(tail.X, tip.X), Math.Min(tail.Y, tip.Y),
            Math.Max(tail.X, tip.X), Math.Max(tail.Y, tip.Y));

        // The shadow has the same stroke geometry as the main paint, blurred by 0.6 × stroke. Each
        // shape draws it first so it sits underneath.
        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 112), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = stroke, StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, stroke * 0.6f) };
        using var paint = new SKPaint { Color = colour, IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };

        switch (a.Kind)
        {
            case AnnotationKind.Line:
                canvas.DrawLine(tail, tip, shadow);
                canvas.DrawLine(tail, tip, paint);
                break;
            case AnnotationKind.Text:
                DrawTextBox(canvas, a, rect, height);
                break;
            case AnnotationKind.Bubble:
                DrawBubble(canvas, a, rect, width, height, stroke);
                break;
            case AnnotationKind.Step:
                // A step chip is placed only by the tail point, which becomes its centre.
                DrawStep(canvas, a, tail, height);
                break;
            case AnnotationKind.Dim:
                // Darkness rises with Strength: alpha is 40 + Strength × 18, so strength 5 gives
                // alpha 130.
                using (var dim = new SKPaint { Color = new SKColor(0, 0, 0, (byte)(40 + a.Strength * 18)), IsAntialias = true })
                using (var holed = new SKPath())
                {
                    float radius = height * 0.012f;
                    holed.AddRoundRect(rect, radius, radius);
                    canvas.Save();
                    // The Difference clip cuts the rounded box out, so only the area outside it is
                    // darkened. Save and Restore keep the clip from reaching later drawing.
                    canvas.ClipPath(holed, SKClipOperation.Difference, true);
                    canvas.DrawRect(0, 0, width, height, dim);
                    canvas.Restore();
                }
                break;
            case AnnotationKind.Blur:
                // Outside a preview this case draws nothing.
                if (preview)
                    using (var frost = new SKPaint { Color = new SKColor(229, 231, 235, 208), IsAntialias = true })
                    using (var grid = new SKPaint { Color = new SKColor(156, 163, 175, 144), IsAntialias = true, StrokeWidth = 1 })
                    {
                        canvas.DrawRoundRect(rect, 4, 4, frost);
                        // Grid cells are 2% of the frame height, at least 6px, drawn from the
                        // box's left and top edges.
                        float cell = Math.Max(6, height * 0.02f);
                        for (float gx = rect.Left; gx < rect.Right; gx += cell) canvas.DrawLine(gx, rect.Top, gx, rect.Bottom, grid);
                        for (float gy = rect.Top; gy < rect.Bottom; gy += cell) canvas.DrawLine(rect.Left, gy, rect.Right, gy, grid);
                    }
                break;
            case AnnotationKind.Highlight:
                // A highlight is a translucent fill in the annotation colour (alpha 85) with no
                // stroke. Its corner radius equals the stroke width.
                using (var wash = new SKPaint { Color = colour.WithAlpha(85), IsAntialias = true })
                    canvas.DrawRoundRect(rect, stroke, stroke, wash);
                break;
            case AnnotationKind.Rect:
            case AnnotationKind.Ellipse:
                // With no Fill the shape is an outline with a shadow. With a Fill it is filled and
                // then outlined in the stroke colour, with no shadow.
                if (string.IsNullOrEmpty(a.Fill))
                {
                    if (a.Kind == AnnotationKind.Rect)
                    {
                        canvas.DrawRoundRect(rect, stroke, stroke, shadow);
                        canvas.DrawRoundRect(rect, stroke, stroke, paint);
                    }
                    else
                    {
                        canvas.DrawOval(rect, shadow);
                        canvas.DrawOval(rect, paint);
                    }
                }
                else
                {
                    using var fill = new SKPaint { Color = ParseColor(a.Fill), IsAntialias = true };
                    if (a.Kind == AnnotationKind.Rect) canvas.DrawRoundRect(rect, stroke, stroke, fill);
                    else canvas.DrawOval(rect, fill);
                    if (a.Kind == AnnotationKind.Rect) canvas.DrawRoundRect(rect, stroke, stroke, paint);
                    else canvas.DrawOval(rect, paint);
                }
                break;
            // Every kind not listed above is drawn as an arrow: a stroked shaft that stops short
            // of the tip, then a filled triangular head.
            default:
                using (var arrow = ArrowPath(tail, tip, stroke))
                {
                    canvas.DrawPath(arrow, shadow);
                    canvas.DrawPath(arrow, paint);
                    using var head = ArrowHead(tail, tip, stroke);
                    using var fill = new SKPaint { Color = colour, IsAntialias = true, Style = SKPaintStyle.Fill };
                    canvas.DrawPath(head, fill);
                }
                break;
        }
    }

    /// <summary>
    /// FontSize is clamped to 0.02–0.15 of the frame height, with a 10px floor; 0.05 at 1080 gives
    /// 54px. The caller owns both the returned font and the typeface passed out and must dispose
    /// both.
    /// </summary>
    static SKFont Font(VideoAnnotation a, int height, out SKTypeface typeface)
    {
        typeface = Typeface(a.Bold ? SKFontStyle.Bold : SKFontStyle.Normal);
        return new SKFont(typeface, (float)Math.Max(10, Math.Clamp(a.FontSize, 0.02, 0.15) * height));
    }

    static void DrawLinesCentered(SKCanvas canvas, List<string> lines, SKFont font,
        SKRect box, SKColor colour, bool outline)
    {
        float size = font.Size;
        float lineHeight = size * 1.22f;
        // The block is centred on the box's vertical midpoint, so many lines can run past the
        // box's top and bottom.
        float top = box.MidY - lines.Count * lineHeight / 2f;
        using var ink = new SKPaint { Color = colour, IsAntialias = true };
        using var halo = new SKPaint { Color = new SKColor(0, 0, 0, 192), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2, size * 0.12f), StrokeJoin = SKStrokeJoin.Round };
        for (int i = 0; i < lines.Count; i++)
        {
            float width = Measure(font, lines[i]);
            float x = box.MidX - width / 2f;
            // baseline offset within the line box
            float y = top + i * lineHeight + size * 0.95f;
            // The dark halo is stroked first so the coloured fill lands on top of it. The halo's
            // width is 12% of the size, at least 2px.
            if (outline) canvas.DrawText(lines[i], x, y, font, halo);
            canvas.DrawText(lines[i], x, y, font, ink);
        }
    }

    static void DrawTextBox(SKCanvas canvas, VideoAnnotation a, SKRect rect, int height)
    {
        using var font = Font(a, height, out var typeface);
        // Disposes the typeface that Font created, together with the font.
        using var _ = typeface;
        // Wraps to the box width less 0.8 × font size, never narrower than 20px.
        var lines = Wrap(a.Text ?? string.Empty, font, Math.Max(20, rect.Width - font.Size * 0.8f));
        // A plate is drawn only when Fill parses to a colour with alpha above zero. An unparseable
        // Fill parses as opaque white and so still gets a plate. Without a plate the text gets a
        // dark outline so it stays readable.
        bool pill = !string.IsNullOrEmpty(a.Fill) && ParseColor(a.Fill).Alpha > 0;
        if (pill)
        {
            float blockH = lines.Count * font.Size * 1.22f;
            float longest = lines.Count == 0 ? 0 : lines.Max(l => Measure(font, l));
            float p = font.Size * 0.45f;
            // The plate fits the wrapped text centred in the box, not the box itself.
            var plate = new SKRect(rect.MidX - longest / 2 - p, rect.MidY - blockH / 2 - p * 0.6f,
                rect.MidX + longest / 2 + p, rect.MidY + blockH / 2 + p * 0.6f);
            using var paint = new SKPaint { Color = ParseColor(a.Fill), IsAntialias = true };
            canvas.DrawRoundRect(plate, p * 0.8f, p * 0.8f, paint);
        }
        DrawLinesCentered(canvas, lines, font, rect, ParseColor(a.Color), outline: !pill);
    }

    static void DrawBubble(SKCanvas canvas, VideoAnnotation a, SKRect rect, int width, int height,
        float stroke)
    {
        // The bubble's tail points to its own fractional TailX/TailY point, separate from the two
        // box corners.
        var tip = new SKPoint((float)(a.TailX * width), (float)(a.TailY * height));
        // The corner radius is 22% of the shorter side of the box, so it scales with the
        // bubble.
        float corner = Math.Min(rect.Height, rect.Width) * 0.22f;
        using var path = BubblePath.Build(rect, corner, tip);

        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 96), IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, height * 0.008f) };
        // Save and Restore limit the translation to the shadow, so the body and edge drawn next
        // stay in place.
        canvas.Save();
        // The path's shadow is offset down.
        canvas.Translate(0, height * 0.006f);
        canvas.DrawPath(path, shadow);
        canvas.Restore();

        // An empty Fill gives a white body.
        using var body = new SKPaint { Color = string.IsNullOrEmpty(a.Fill) ? SKColors.White : ParseColor(a.Fill),
            IsAntialias = true };
        canvas.DrawPath(path, body);
        using var edge = new SKPaint { Color = ParseColor(a.Color), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1.5f, stroke * 0.6f), StrokeJoin = SKStrokeJoin.Round };
        canvas.DrawPath(path, edge);

        using var font = Font(a, height, out var typeface);
        using var _ = typeface;
        // The text area is inset by half the font size at the sides and 0.3 of it at top and
        // bottom.
        var inner = SKRect.Inflate(rect, -font.Size * 0.5f, -font.Size * 0.3f);
        DrawLinesCentered(canvas, Wrap(a.Text ?? string.Empty, font, Math.Max(20, inner.Width)),
            font, inner, ParseColor(a.TextColor), outline: false);
    }

    static void DrawStep(SKCanvas canvas, VideoAnnotation a, SKPoint centre, int height)
    {
        // The radius follows the same clamped FontSize as Font, scaled by 0.9, with a 10px floor.
        float radius = (float)Math.Max(10, Math.Clamp(a.FontSize, 0.02, 0.15) * height * 0.9);
        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 112), IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.15f) };
        // The blurred shadow disc is shifted down by 8% of the radius.
        canvas.DrawCircle(centre.X, centre.Y + radius * 0.08f, radius, shadow);
        using var fill = new SKPaint { Color = ParseColor(a.Color), IsAntialias = true };
        canvas.DrawCircle(centre, radius, fill);
        using var ring = new SKPaint { Color = SKColors.White, IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1.5f, radius * 0.1f) };
        canvas.DrawCircle(centre, radius, ring);

        // Non-blank Text replaces the step number as the label.
        string label = string.IsNullOrWhiteSpace(a.Text)
            ? a.Number.ToString(CultureInfo.InvariantCulture)
            : a.Text.Trim();
        using var typeface = Typeface(SKFontStyle.Bold);
        // Labels longer than two characters use a smaller font (0.7 × radius instead of 1.05) so
        // they fit in the circle.
        using var font = new SKFont(typeface, radius * (label.Length > 2 ? 0.7f : 1.05f));
        var bg = ParseColor(a.Color);
        // Contrast pick against the chip's own colour.
        bool lightChip = 0.299 * bg.Red + 0.587 * bg.Green + 0.114 * bg.Blue > 186;
        using var contrast = new SKPaint { Color = lightChip ? new SKColor(17, 24, 39) : SKColors.White, IsAntialias = true };
        float width = Measure(font, label);
        // Putting the baseline 0.36 × font size below the centre roughly centres the label
        // vertically.
        canvas.DrawText(label, centre.X - width / 2, centre.Y + font.Size * 0.36f, font, contrast);
    }

    static SKPath ArrowPath(SKPoint tail, SKPoint tip, float stroke)
    {
        // Line to the base of the head so the stroke never pokes through it; the
        // head itself is a filled triangle drawn over the shaft's broad end.
        var path = new SKPath();
        float dx = tip.X - tail.X, dy = tip.Y - tail.Y;
        // The length floor of 1 avoids dividing by zero when tail and tip are the same point.
        float length = MathF.Max(1, MathF.Sqrt(dx * dx + dy * dy));
        // The shaft stops min(0.9 × length, 3.2 × stroke) before the tip. With stroke 4 and length
        // 200 that is 12.8px; with length 10 it is 9px, so some shaft remains.
        float back = MathF.Min(length * 0.9f, stroke * 3.2f);
        path.MoveTo(tail);
        path.LineTo(tip.X - dx / length * back, tip.Y - dy / length * back);
        return path;
    }

    static SKPath ArrowHead(SKPoint tail, SKPoint tip, float stroke)
    {
        float dx = tip.X - tail.X, dy = tip.Y - tail.Y;
        float length = MathF.Max(1, MathF.Sqrt(dx * dx + dy * dy));
        float ux = dx / length, uy = dy / length;
        // The head is 4.2 × stroke long, and its base half-width is 0.6 of that. With stroke 4 the
        // base sits 16.8px back from the tip and is 20.16px wide.
        float size = stroke * 4.2f;
        float bx = tip.X - ux * size, by = tip.Y - uy * size;
        float nx = -uy * size * 0.6f, ny = ux * size * 0.6f;
        var head = new SKPath();
        head.MoveTo(tip);
        head.LineTo(bx - nx, by - ny);
        head.LineTo(bx + nx, by + ny);
        head.Close();
        return head;
    }

    /// <summary>A watermark as its own transparent PNG: an image when one is set (scaled to the
    /// mark), otherwise its text. Overlaid for the whole video.</summary>
    public static byte[] WatermarkImage(Watermark mark, int width, int height)
    {
        using var surface = Surface(width, height);
        var canvas = surface.Canvas;
        // Size is the mark's height as a fraction of the frame height.
        float size = (float)(mark.Size * height);
        float margin = height * 0.03f;
        // Opacity 0–1 becomes a 0–255 alpha.
        byte alpha = (byte)Math.Round(mark.Opacity * 255);

        // Place puts a w × h box in the chosen corner, inset by a margin of 3% of the height. Left
        // corners use the margin as x, top corners as y, and the others measure from the far edge.
        SKRect Place(float w, float h) => SKRect.Create(
            mark.Corner is OverlayCorner.TopLeft or OverlayCorner.BottomLeft ? margin : width - w - margin,
            mark.Corner is OverlayCorner.TopLeft or OverlayCorner.TopRight ? margin : height - h - margin, w, h);

        var path = mark.ImagePath;
        // If there is no path, the file is missing or decoding returns null, the text branch is
        // used instead.
        using var bitmap = path is not null && File.Exists(path) ? SKBitmap.Decode(path) : null;
        if (bitmap is not null)
        {
            // The width keeps the image's aspect ratio at the mark's height. The Max guard avoids
            // dividing by zero.
            float w = size * bitmap.Width / Math.Max(1, bitmap.Height);
            // The paint's alpha makes the whole bitmap fade by the mark's opacity.
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha(alpha), IsAntialias = true,
                FilterQuality = SKFilterQuality.High };
            canvas.DrawBitmap(bitmap, Place(w, size), paint);
        }
        else if (!string.IsNullOrWhiteSpace(mark.Text))
        {
            using var typeface = Typeface(SKFontStyle.Bold);
            using var font = new SKFont(typeface, size * 0.6f);
            // The box is as wide as the measured text and as tall as size.
            var box = Place(Measure(font, mark.Text), size);
            using var shade = new SKPaint { Color = new SKColor(0, 0, 0, (byte)(alpha * 0.6)),
                IsAntialias = true, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 3) };
            using var ink = new SKPaint { Color = SKColors.White.WithAlpha(alpha), IsAntialias = true };
            // The baseline sits 0.75 × size below the box top. The blurred shade is drawn 2px down
            // and right at 60% of the mark's alpha.
            float centreY = box.Top + size * 0.75f;
            canvas.DrawText(mark.Text, box.Left + 2, centreY + 2, font, shade);
            canvas.DrawText(mark.Text, box.Left, centreY, font, ink);
        }
        return Png(surface);
    }

    /// <summary>A lower-third as its own transparent PNG: an accent stripe and a plate behind the
    /// name and role, sitting in the lower part of the frame.</summary>
    public static byte[] LowerThirdImage(LowerThird lower, VideoTemplate template, int width, int height)
    {
        using var surface = Surface(width, height);
        var canvas = surface.Canvas;
        // The name is 4.5% and the role 3% of the frame height.
        float nameSize = height * 0.045f;
        float roleSize = height * 0.03f;
        using var boldTypeface = Typeface(SKFontStyle.Bold);
        using var normalTypeface = Typeface(SKFontStyle.Normal);
        using var nameFont = new SKFont(boldTypeface, nameSize);
        using var roleFont = new SKFont(normalTypeface, roleSize);
        float textWidth = Math.Max(Measure(nameFont, lower.Name), Measure(roleFont, lower.Role));
        float pad = nameSize * 0.6f;
        // The role adds 1.4 × roleSize to the plate only when it is present.
        float blockHeight = nameSize + (string.IsNullOrWhiteSpace(lower.Role) ? 0 : roleSize * 1.4f) + pad * 1.4f;
        float x = width * 0.05f;
        // The plate starts 5% in from the left, and its bottom sits at 86% of the height.
        float y = height * 0.86f - blockHeight;
        // The plate's width adds 0.25 × nameSize so the text can clear the accent stripe, which is
        // 0.18 × nameSize wide.
        var plate = SKRect.Create(x, y, textWidth + pad * 2 + nameSize * 0.25f, blockHeight);
        using (var backing = new SKPaint { Color = ParseColor(template.Background).WithAlpha(230), IsAntialias = true })
            canvas.DrawRoundRect(plate, nameSize * 0.2f, nameSize * 0.2f, backing);
        using (var stripe = new SKPaint { Color = ParseColor(template.Accent), IsAntialias = true })
            canvas.DrawRect(SKRect.Create(plate.Left, plate.Top, nameSize * 0.18f, plate.Height), stripe);
        var textX = plate.Left + nameSize * 0.25f + pad;
        using var ink = new SKPaint { Color = ParseColor(template.TextColor), IsAntialias = true };
        canvas.DrawText(lower.Name, textX, plate.Top + pad * 0.7f + nameSize * 0.95f, nameFont, ink);
        if (!string.IsNullOrWhiteSpace(lower.Role))
        {
            using var dim = new SKPaint { Color = ParseColor(template.TextColor).WithAlpha(192), IsAntialias = true };
            canvas.DrawText(lower.Role, textX, plate.Top + pad * 0.7f + nameSize + roleSize * 1.3f, roleFont, dim);
        }
        return Png(surface);
    }

    /// <summary>A card as its own PNG: gradient ground, title, accent bar, subtitle.</summary>
    public static byte[] Card(TitleCard card, VideoTemplate template, int width, int height)
    {
        // No transparent clear is needed here, because the gradient covers every pixel.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        // The gradient runs diagonally from the top-left to the bottom-right corner, from
        // Background to BackgroundEnd.
        using (var shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
            [ParseColor(template.Background), ParseColor(template.BackgroundEnd)], SKShaderTileMode.Clamp))
        using (var ground = new SKPaint { Shader = shader })
            canvas.DrawRect(0, 0, width, height, ground);

        float titleSize = height * 0.085f;
        float subSize = height * 0.038f;
        using var boldTypeface = Typeface(SKFontStyle.Bold);
        using var normalTypeface = Typeface(SKFontStyle.Normal);
        using var titleFont = new SKFont(boldTypeface, titleSize);
        using var subFont = new SKFont(normalTypeface, subSize);

        var wrapped = Wrap(card.Title, titleFont, width * 0.8f);
        bool hasSubtitle = !string.IsNullOrWhiteSpace(card.Subtitle);
        // At height 1080 a two-line title takes 2 × 91.8 × 1.15 ≈ 211.1, and a subtitle adds 41.04
        // × 2.2 ≈ 90.3. The block is then centred vertically.
        float blockHeight = wrapped.Count * titleSize * 1.15f + (hasSubtitle ? subSize * 2.2f : 0f);
        float top = (height - blockHeight) / 2f;

        // accent bar above the title
        using (var bar = new SKPaint { Color = ParseColor(template.Accent), IsAntialias = true })
        {
            float barWidth = width * 0.06f;
            // The bar is 6% of the width and 0.8% of the height, sitting 0.7 × titleSize above the
            // block top.
            canvas.DrawRoundRect(SKRect.Create((width - barWidth) / 2f, top - titleSize * 0.7f, barWidth, height * 0.008f),
                4, 4, bar);
        }

        using var ink = new SKPaint { Color = ParseColor(template.TextColor), IsAntialias = true };
        foreach (var line in wrapped)
        {
            float w = Measure(titleFont, line);
            // Each baseline is one titleSize below the running top. Top then moves down 1.15 ×
            // titleSize, so after the loop it marks where the subtitle goes.
            canvas.DrawText(line, (width - w) / 2f, top + titleSize, titleFont, ink);
            top += titleSize * 1.15f;
        }
        if (hasSubtitle)
        {
            using var dim = new SKPaint { Color = ParseColor(template.TextColor).WithAlpha(200), IsAntialias = true };
            float w = Measure(subFont, card.Subtitle);
            canvas.DrawText(card.Subtitle, (width - w) / 2f, top + subSize * 1.6f, subFont, dim);
        }
        return Png(surface);
    }

    public static SKColor ParseColor(string hex)
    {
        // A null or blank value gives white.
        if (string.IsNullOrWhiteSpace(hex)) return SKColors.White;
        string h = hex.TrimStart('#');
        // Six digits (RRGGBB) get an opaque FF alpha in front. Eight digits are read as AARRGGBB,
        // the ARGB order the SKColor(uint) constructor expects; "#3B82F6" becomes 0xFF3B82F6.
        if (h.Length == 6) h = "FF" + h;
        // Any other length, or characters that are not hex, fall back to white.
        return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)
            ? new SKColor(v) : SKColors.White;
    }

    // ---------- helpers ----------

    /// <summary>Greedy word wrap, measured with the same font the line will be drawn with.
    /// Words are never split: a single word wider than the box overflows rather than being
    /// broken mid-letter.</summary>
    internal static List<string> Wrap(string text, SKFont font, float maxWidth)
    {
        var lines = new List<string>();
        // Carriage returns are removed so CRLF and LF text split the same way. Each explicit
        // newline starts a new line.
        foreach (var source in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in source.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // An empty current line always takes the word, so a word wider than maxWidth still
                // gets a line of its own.
                if (Measure(font, candidate) <= maxWidth || current.Length == 0)
                    current = candidate;
                else
                {
                    lines.Add(current);
                    current = word;
                }
            }
            lines.Add(current); // preserves an explicit blank line
        }
        return lines.Count == 0 ? [string.Empty] : lines;
    }

    static float Measure(SKFont font, string text)
    {
        // Measures with a temporary paint built from the font and returns the text's advance width
        // in pixels.
        using var paint = new SKPaint(font);
        return paint.MeasureText(text);
    }

    static SKSurface Surface(int width, int height)
    {
        // The surface is premultiplied BGRA, cleared so any pixel left undrawn stays fully
        // transparent in the PNG.
        var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        return surface;
    }

    static SKTypeface Typeface(SKFontStyle style)
    {
        foreach (var family in FontFamilies)
        {
            var typeface = SKTypeface.FromFamilyName(family, style);
            // FromFamilyName can hand back a substitute family. The name check rejects it, and a
            // rejected typeface is disposed before the next family is tried.
            if (typeface is not null && string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return typeface;
            typeface?.Dispose();
        }
        // When no listed family matches, the platform default family is tried in the requested
        // style, then SKTypeface.Default. Callers own the result and dispose it.
        return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
    }

    static byte[] Png(SKSurface surface)
    {
        // The snapshot captures what is on the surface now, so all drawing must be finished before
        // this call.
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
