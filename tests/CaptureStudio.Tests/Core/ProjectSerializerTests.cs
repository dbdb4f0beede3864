/*
 * Checks ProjectSerializer, which writes and reads project.json, and ProjectLayout.Resolve, which
 * turns a media path stored in a project into a full path. A broken document, null, a schema
 * version above the current one and version 0 are each refused with a ProjectFormatException whose
 * message names the cause.
 */
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Projects;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>project.json: what is written is read back, and unreadable files are refused.</summary>
public sealed class ProjectSerializerTests
{
    [Fact]
    public void ProjectRoundTrips()
    {
        var project = new CaptureProject
        {
            Name = "Demo",
            Status = ProjectStatus.Interrupted,
            Media = [new MediaAsset { Kind = MediaKind.ScreenVideo, RelativePath = "media/screen.mp4", Duration = TimeSpan.FromSeconds(12) }],
            Recording = new RecordingInfo { SourceKind = CaptureTargetKind.Region, SourceBounds = new PixelRect(-1920, 0, 800, 600), Duration = TimeSpan.FromSeconds(11) },
            Edit = EditDocument.ForSource(TimeSpan.FromSeconds(11)),
        };

        // The JSON uses camelCase keys and lower-case enum text, and writes no "right" key for the
        // PixelRect.
        var json = ProjectSerializer.Serialize(project);
        var back = ProjectSerializer.Deserialize(json);

        Assert.Contains("\"status\": \"interrupted\"", json);
        Assert.DoesNotContain("\"right\"", json);
        Assert.Equal((project.Id, "Demo", ProjectStatus.Interrupted), (back.Id, back.Name, back.Status));
        Assert.Equal("media/screen.mp4", back.Media.Single().RelativePath);
        Assert.Equal(new PixelRect(-1920, 0, 800, 600), back.Recording!.SourceBounds);
        // back.Duration is 11 s, the recording's length, not the media asset's 12 s.
        Assert.Equal(TimeSpan.FromSeconds(11), back.Duration);
        Assert.Equal(TimeSpan.FromSeconds(11), back.Edit!.Segments.Single().SourceOut);
        // A file with no schemaVersion reads as the current version.
        Assert.Equal(CaptureProject.CurrentSchemaVersion, ProjectSerializer.Deserialize("""{ "name": "Old" }""").SchemaVersion);
    }

    [Theory]
    [InlineData("{ \"name\": ", "not valid")]
    [InlineData("null", "empty")]
    [InlineData("{ \"schemaVersion\": 2 }", "newer version")]
    [InlineData("{ \"schemaVersion\": 0 }", "Unknown")]
    public void UnreadableProjectIsRefused(string json, string message) =>
        Assert.Contains(message, Assert.Throws<ProjectFormatException>(() => ProjectSerializer.Deserialize(json)).Message);

    [Theory]
    [InlineData("../other/screen.mp4")]
    [InlineData("../Proj2/screen.mp4")]
    [InlineData("/etc/passwd")]
    [InlineData("")]
    public void MediaPathOutsideTheFolderIsRefused(string relative)
    {
        // Resolve joins a path that stays inside the folder. It refuses one climbing out, one from
        // the root and the empty string. ../Proj2 shares the prefix Proj with the folder name yet
        // is still refused.
        var folder = Path.Combine(Path.GetTempPath(), "Proj");

        Assert.Equal(Path.Combine(folder, "media", "screen.mp4"), ProjectLayout.Resolve(folder, "media/screen.mp4"));
        Assert.Throws<ProjectFormatException>(() => ProjectLayout.Resolve(folder, relative));
    }
}
