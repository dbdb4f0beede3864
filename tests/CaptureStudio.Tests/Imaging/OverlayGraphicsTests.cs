using CaptureStudio.Core.Editing;
using CaptureStudio.Imaging;
using SkiaSharp;
using Xunit;

namespace CaptureStudio.Tests.Imaging;

public sealed class OverlayGraphicsTests
{
    /// <summary>
    /// Card and lower third take their style from the first built-in template.
    /// </summary>
    private static readonly VideoTemplate Template = BuiltInTemplates.All[0];

    public static TheoryData<string> Overlays => ["caption", "card", "lower third", "watermark"];

    [Theory]
    [MemberData(nameof(Overlays))]
    public void OverlayIsAPngOfTheAskedSizeWithSomethingOnIt(string overlay)
    {
        var png = overlay switch
        {
            "caption" => OverlayGraphics.Caption("Click Save to finish", CaptionPosition.Middle, 640, 360),
            "card" => OverlayGraphics.Card(new TitleCard { Title = "Welcome", Subtitle = "A short tour" }, Template, 640, 360),
            "lower third" => OverlayGraphics.LowerThirdImage(new LowerThird { Name = "Ada", Role = "Host" }, Template, 640, 360),
            _ => OverlayGraphics.WatermarkImage(new Watermark { Text = "Demo" }, 640, 360),
        };

        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((640, 360), (bitmap.Width, bitmap.Height));
        // At least one pixel is not fully transparent.
        Assert.Contains(bitmap.Pixels, p => p.Alpha > 0);
        // More than one colour, so a flat fill does not pass.
        Assert.True(bitmap.Pixels.Distinct().Count() > 1, "more than one flat colour");
    }
}
