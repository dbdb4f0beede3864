namespace CaptureStudio.Core.Projects;

/// <summary>
/// An opened project: where it lives on disk plus its in-memory document. The actual
/// media files are loaded lazily by the player/thumbnailer, never read here.
/// </summary>
public sealed record ProjectHandle(string FolderPath, CaptureProject Project)
{
    public string ProjectFile => Path.Combine(FolderPath, ProjectLayout.ProjectFileName);

    /// <summary>Absolute path for a project-relative media path (e.g. "media/screen.mp4").</summary>
    public string Resolve(string relativePath) => ProjectLayout.Resolve(FolderPath, relativePath);
}

/// <summary>Canonical folder layout of a .cptproj project folder. Relative paths use "/".</summary>
public static class ProjectLayout
{
    public const string ProjectFileName = "project.json";
    public const string MediaFolder = "media";
    public const string ScreenshotsFolder = "media/screenshots";
    public const string ImportedFolder = "media/imported";
    public const string ThumbnailsFolder = "thumbnails";
    public const string ExportsFolder = "exports";
    public const string ThumbnailPath = "thumbnails/thumbnail.png";

    /// <summary>
    /// Parents come before their subfolders, so creating them in this order works even when each
    /// call makes only one level.
    /// </summary>
    public static readonly string[] Folders =
    [
        MediaFolder, ScreenshotsFolder, ImportedFolder, ThumbnailsFolder, ExportsFolder,
    ];

    /// <summary>
    /// The extension must include its dot, e.g. ".mp4" gives "media/screen.mp4".
    /// </summary>
    public static string ScreenVideoPath(string extension) => $"{MediaFolder}/screen{extension}";

    /// <summary>
    /// Resolves a project-relative path to an absolute one, and refuses anything that
    /// escapes the project folder (path traversal via "../..").
    /// </summary>
    public static string Resolve(string projectFolder, string relativePath)
    {
        var root = Path.GetFullPath(projectFolder);
        // Forward slashes are converted first so stored paths resolve on any platform; GetFullPath
        // then collapses ".." segments before the prefix check.
        var combined = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder sharing the prefix, such as "Proj2" beside
        // "Proj", from passing the StartsWith test.
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // The comparison ignores case, matching case-insensitive file systems; a path equal to the
        // root itself fails because it lacks the trailing separator.
        if (!combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProjectFormatException($"Media path '{relativePath}' points outside the project folder.");
        }

        return combined;
    }
}
