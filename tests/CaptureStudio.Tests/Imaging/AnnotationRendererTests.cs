/*
 * Renders an AnnotationDocument over a test image with AnnotationRenderer and samples pixels to
 * check that each kind of mark lands where its coordinates say. Crop and frame apply only when
 * forExport is true, so the live view keeps the source size.
 */
using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using CaptureStudio.Imaging;
using Xunit;

namespace CaptureStudio.Tests.Imaging;

public sealed class AnnotationRendererTests
{
    /// <summary>
    /// Colours are compared with Pixels.Near rather than exactly, so smoothed edges still match.
    /// </summary>
    private const uint Red = 0xFFEF4444, Blue = 0xFF2563EB, Green = 0xFF22C55E, Purple = 0xFF7C3AED, Grey = 0xFFD0D0D0;

    /// <summary>Black and white stripes beside a flat grey top band, so a blur shows.</summary>
    private static readonly CapturedImage Source = Pixels.Make(240, 160, (x, y) => y >= 120 && x / 2 % 2 == 0 ? 0xFFFFFFFF : y >= 120 ? 0 : Grey);

    /// <summary>
    /// Builds one mark of each kind plus a crop to 200×150. The blur covers x 100–200 of the
    /// striped band below y 120.
    /// </summary>
    private static AnnotationDocument Document()
    {
        var doc = new AnnotationDocument(240, 160);
        doc.Add(new Annotation { Kind = AnnotationKind.Arrow, X1 = 10, Y1 = 20, X2 = 110, Y2 = 20, Color = Red });
        doc.Add(new Annotation { Kind = AnnotationKind.Rectangle, X1 = 130, Y1 = 10, X2 = 230, Y2 = 60, Color = Blue });
        doc.Add(new Annotation { Kind = AnnotationKind.Text, X1 = 10, Y1 = 60, Text = "Hi", Size = 28, Color = Green, Outline = false });
        // NextStepNumber is read before this Add, so the badge takes the next free number.
        doc.Add(new Annotation { Kind = AnnotationKind.Step, X1 = 180, Y1 = 90, Size = 16, Number = doc.NextStepNumber, Color = Purple });
        doc.Add(new Annotation { Kind = AnnotationKind.Blur, X1 = 100, Y1 = 125, X2 = 200, Y2 = 155, Size = 6 });
        // The crop is stored in the document, and Render applies it only for export.
        doc.SetCrop(new PixelRect(0, 0, 200, 150));
        return doc;
    }

    [Fact]
    public void MarksAreDrawnWhereThePointsSay()
    {
        var image = AnnotationRenderer.Render(Source, Document());

        Assert.True(Pixels.Near(Red, Pixels.At(image, 50, 20)), "arrow shaft");
        Assert.True(Pixels.Near(Blue, Pixels.At(image, 130, 35)), "rectangle edge");
        Assert.True(Pixels.Near(Grey, Pixels.At(image, 180, 35)), "an unfilled rectangle keeps its middle");
        var text = from x in Enumerable.Range(10, 50) from y in Enumerable.Range(60, 35) select Pixels.At(image, x, y);
        Assert.Contains(text, p => Pixels.Near(Green, p));
        // The badge is sampled 12 px above its centre at 180,90, where the disc shows rather than
        // the digit.
        Assert.True(Pixels.Near(Purple, Pixels.At(image, 180, 78)), "step badge above its digit");
        // Blurred stripes turn grey; outside the blur they stay black and white.
        Assert.InRange(Pixels.At(image, 150, 140) & 0xFF, 40u, 215u);
        Assert.Equal(Pixels.At(Source, 50, 140), Pixels.At(image, 50, 140));
    }

    [Fact]
    public void OnlyTheExportIsCroppedAndFramed()
    {
        var doc = Document();
        // Padding 0.05 of the longer crop edge, 200, gives 10 px on each side.
        doc.SetFrame(new ImageFrame { Background = [0xFF0EA5E9], Padding = 0.05 });

        var live = AnnotationRenderer.Render(Source, doc);
        var export = AnnotationRenderer.Render(Source, doc, forExport: true);

        Assert.Equal((240, 160), (live.Width, live.Height));
        // Crop 200×150, then 10 px of frame on every side (5% of the longer edge).
        Assert.Equal((220, 170), (export.Width, export.Height));
        // Pixel 2,2 lies in the border and shows the background exactly. The arrow point at 50,20
        // moves to 60,30 by the 10 px offset.
        Assert.Equal(0xFF0EA5E9, Pixels.At(export, 2, 2));
        Assert.True(Pixels.Near(Red, Pixels.At(export, 60, 30)), "arrow inside the frame");
    }
}
