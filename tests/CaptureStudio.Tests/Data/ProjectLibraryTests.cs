/*
 * Runs ProjectService end to end on a Library: creating, saving, scanning, listing, renaming,
 * deleting and importing project folders. ScanLibraryAsync reconciles the database with folders on
 * disk. It reports how many projects were indexed, rows removed and projects marked interrupted.
 * GetLibraryAsync lists summaries, newest change first.
 */
using CaptureStudio.Core.Projects;
using Xunit;

namespace CaptureStudio.Tests.Data;

/// <summary>
/// Each test builds its own Library, so no database or folder is shared between tests.
/// </summary>
public sealed class ProjectLibraryTests : IDisposable
{
    private readonly Library _library = new();

    public void Dispose() => _library.Dispose();

    [Fact]
    public async Task RecordingProjectIsCreatedSavedScannedRenamedAndDeleted()
    {
        var projects = _library.Projects;
        // This project is left untouched after creation, so it ends up older than Demo.
        var first = await projects.CreateAsync("Older", ProjectStatus.Ready);
        var handle = await projects.CreateAsync("Demo", ProjectStatus.Recording);
        handle.Project.Status = ProjectStatus.Ready;
        handle.Project.Media.Add(new MediaAsset { Kind = MediaKind.ScreenVideo, RelativePath = "media/screen.mp4", Duration = TimeSpan.FromSeconds(12.5) });
        // handle.Resolve gives the full path inside the project folder, and a real file is written
        // there before saving.
        await File.WriteAllBytesAsync(handle.Resolve("media/screen.mp4"), new byte[100]);
        await projects.SaveAsync(handle);

        var scan = await projects.ScanLibraryAsync();
        // Two projects are indexed, none removed and none interrupted, since Demo was saved as
        // Ready.
        Assert.Equal((2, 0, 0), (scan.Indexed, scan.Removed, scan.Interrupted));
        var library = await projects.GetLibraryAsync();
        // Newest change first.
        Assert.Equal(["Demo", "Older"], library.Select(s => s.Name));
        var demo = library[0];
        Assert.Equal((handle.Project.Id, ProjectStatus.Ready, TimeSpan.FromSeconds(12.5)), (demo.Id, demo.Status, demo.Duration));
        Assert.Equal(handle.Resolve("media/screen.mp4"), demo.PrimaryMediaPath);
        Assert.Null(demo.ThumbnailPath);
        Assert.Equal(handle.Project.CreatedUtc, demo.CreatedUtc);

        await projects.RenameAsync(demo.Id, "Renamed");
        Assert.Equal("Renamed", (await projects.GetLibraryAsync())[0].Name);
        // Renaming changes only the stored name; the folder keeps its path.
        Assert.True(Directory.Exists(handle.FolderPath));

        await projects.DeleteAsync(demo.Id);
        Assert.False(Directory.Exists(handle.FolderPath));
        Assert.Equal([first.Project.Id], (await projects.GetLibraryAsync()).Select(s => s.Id));
    }

    [Fact]
    public async Task ScanMarksLeftoverRecordingsInterruptedAndDropsMissingFolders()
    {
        var projects = _library.Projects;
        var crashed = await projects.CreateAsync("Crashed", ProjectStatus.Recording);
        var gone = await projects.CreateAsync("Gone", ProjectStatus.Ready);
        // Crashed stays in Recording status, and Gone loses its folder while its database row
        // remains.
        Directory.Delete(gone.FolderPath, recursive: true);

        var scan = await projects.ScanLibraryAsync();

        Assert.Equal((1, 1, 1), (scan.Indexed, scan.Removed, scan.Interrupted));
        var summary = Assert.Single(await projects.GetLibraryAsync());
        Assert.Equal(ProjectStatus.Interrupted, summary.Status);
        Assert.Equal(ProjectStatus.Interrupted, (await projects.LoadAsync(crashed.FolderPath)).Project.Status);
        // The interrupted status also reaches project.json, so a second scan finds nothing left to
        // mark.
        Assert.Equal(0, (await projects.ScanLibraryAsync()).Interrupted);
    }

    [Fact]
    public async Task ReusedFolderIsTrackedByItsNewProjectOnly()
    {
        var projects = _library.Projects;
        var old = await projects.CreateAsync("Reused", ProjectStatus.Ready);
        var replacement = new CaptureProject { Name = "New session" };
        // project.json now holds a project with a new Id. The scan must drop the old Id's row and
        // track the new project at the same path.
        await File.WriteAllTextAsync(old.ProjectFile, ProjectSerializer.Serialize(replacement));

        await projects.ScanLibraryAsync();

        var summary = Assert.Single(await projects.GetLibraryAsync());
        Assert.Equal((replacement.Id, old.FolderPath), (summary.Id, summary.FolderPath));
    }

    [Fact]
    public async Task ProjectFolderFromElsewhereIsImportedAndKeptByTheScan()
    {
        // The folder lies outside the projects folder, yet after import the scan keeps it.
        var folder = Path.Combine(_library.Root, "Elsewhere", "Trip.cptproj");
        Directory.CreateDirectory(folder);
        var project = new CaptureProject { Name = "Trip" };
        await File.WriteAllTextAsync(Path.Combine(folder, ProjectLayout.ProjectFileName), ProjectSerializer.Serialize(project));

        var imported = await _library.Projects.ImportFolderAsync(folder);
        var scan = await _library.Projects.ScanLibraryAsync();

        Assert.Equal((project.Id, "Trip", folder), (imported.Id, imported.Name, imported.FolderPath));
        Assert.Equal((1, 0), (scan.Indexed, scan.Removed));
        Assert.Equal(folder, Assert.Single(await _library.Projects.GetLibraryAsync()).FolderPath);
        // Root holds no project file, so importing it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _library.Projects.ImportFolderAsync(_library.Root));
    }
}
