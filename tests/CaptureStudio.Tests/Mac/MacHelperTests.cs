using System.Text.Json.Nodes;
using CaptureStudio.Capture.Mac;
using CaptureStudio.Core.Capture;
using Xunit;

namespace CaptureStudio.Tests.Mac;

/// <summary>The "record" config the Mac helper is given for a region.</summary>
public sealed class MacHelperTests
{
    private static readonly MonitorInfo Right = new(2, "Display 2", new PixelRect(1440, 0, 1920, 1080), false, 1);

    [Fact]
    public void RegionIsClippedEvenAndRelativeToItsDisplay()
    {
        var config = JsonNode.Parse(MacHelper.RecordConfig(Options(new PixelRect(1400, 101, 301, 201))))!;

        Assert.Equal(2u, (uint)config["displayId"]!);
        var rect = config["rect"]!;
        Assert.Equal((0, 101, 260, 200), ((int)rect["x"]!, (int)rect["y"]!, (int)rect["width"]!, (int)rect["height"]!));
        Assert.Throws<ArgumentException>(() => MacHelper.RecordConfig(Options(new PixelRect(1400, 0, 100, 100))));
    }

    private static RecordingOptions Options(PixelRect region) => new()
    {
        Target = CaptureTarget.ForRegion(Right, region),
        OutputPath = "out.mp4",
    };
}
