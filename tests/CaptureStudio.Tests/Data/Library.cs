/*
 * Joins the project and screenshot services over one SQLite library file, a settings store and
 * project and screenshot folders, all under a fresh temp folder removed on Dispose. ProjectService
 * reads the projects folder through a lambda, so later settings changes reach it. TestCapturer
 * stands in for screen capture.
 */
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CaptureStudio.Data;
using CaptureStudio.Imaging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaptureStudio.Tests.Data;

/// <summary>
/// The library services joined as AppHost joins them, on a real SQLite file in a temporary folder.
/// </summary>
internal sealed class Library : IDisposable
{
    public Library()
    {
        // Both repositories below share this one database.
        var database = new LibraryDatabase(Path.Combine(Root, "library.db"), NullLogger<LibraryDatabase>.Instance);
        Settings = new JsonSettingsStore(Path.Combine(Root, "settings.json"), NullLogger<JsonSettingsStore>.Instance);
        // The folders are pointed into Root before the services are built, so tests touch nothing
        // outside it.
        Settings.Current.ProjectsDirectory = Path.Combine(Root, "Projects");
        Settings.Current.ScreenshotsDirectory = Path.Combine(Root, "Screenshots");
        Projects = new ProjectService(new SqliteProjectRepository(database), () => Settings.Current.ProjectsDirectory,
            NullLogger<ProjectService>.Instance);
        Screenshots = new ScreenshotService(new TestCapturer(), new SkiaImageEncoder(), new SqliteScreenshotRepository(database),
            Settings, Path.Combine(Root, "thumbnails"), NullLogger<ScreenshotService>.Instance);
    }

    /// <summary>
    /// The property initialiser runs before the constructor body, so Root already exists when the
    /// constructor combines paths with it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("capturestudio-data-").FullName;
    public JsonSettingsStore Settings { get; }
    public ProjectService Projects { get; }
    public ScreenshotService Screenshots { get; }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Stands in for the screen: a flat colour of the asked size.</summary>
    private sealed class TestCapturer : IScreenshotCapturer
    {
        /// <summary>
        /// Every byte is 0xC0, width × height × 4 of them, so a 64×48 rect gives 12288 bytes.
        /// </summary>
        public CapturedImage CaptureRect(PixelRect rect) =>
            new(rect.Width, rect.Height, Enumerable.Repeat((byte)0xC0, rect.Width * rect.Height * 4).ToArray());
    }
}
