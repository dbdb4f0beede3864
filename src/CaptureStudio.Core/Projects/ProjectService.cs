using CaptureStudio.Core.Common;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.Core.Projects;

/// <summary>
/// The project library: one folder per project under the projects directory, each holding its
/// project.json, with a catalogue of summaries for fast listing.
/// </summary>
public sealed class ProjectService : IProjectService
{
    /// <summary>Suffix of a project folder, after the project's name.</summary>
    public const string FolderExtension = ".cptproj";

    private readonly IProjectRepository _repository;
    private readonly Func<string> _projectsDirectory;
    private readonly ILogger<ProjectService> _logger;

    public ProjectService(IProjectRepository repository, Func<string> projectsDirectory, ILogger<ProjectService> logger)
    {
        _repository = repository;
        _projectsDirectory = projectsDirectory;
        _logger = logger;
    }

    public async Task<ProjectHandle> CreateAsync(string name, ProjectStatus status, CancellationToken ct = default)
    {
        var root = _projectsDirectory();
        Directory.CreateDirectory(root);
        var baseName = FileSystemHelper.SanitizeFileName(name, "Project", 80);
        var folder = Path.Combine(root, baseName + FolderExtension);
        for (var n = 2; Directory.Exists(folder); n++)
            folder = Path.Combine(root, $"{baseName} ({n}){FolderExtension}");

        // Every layout folder exists from the start: the recorder writes its thumbnail at once.
        foreach (var sub in ProjectLayout.Folders)
            Directory.CreateDirectory(Path.Combine(folder, sub));

        var handle = new ProjectHandle(folder, new CaptureProject { Name = name, Status = status });
        await SaveAsync(handle, ct);
        _logger.LogInformation("Project created: {Folder}", folder);
        return handle;
    }

    public async Task<ProjectHandle> LoadAsync(string folder, CancellationToken ct = default)
    {
        var json = await File.ReadAllTextAsync(Path.Combine(folder, ProjectLayout.ProjectFileName), ct);
        return new ProjectHandle(Path.GetFullPath(folder), ProjectSerializer.Deserialize(json));
    }

    public async Task SaveAsync(ProjectHandle handle, CancellationToken ct = default)
    {
        handle.Project.ModifiedUtc = DateTimeOffset.UtcNow;
        await FileSystemHelper.WriteAllTextAtomicAsync(handle.ProjectFile, ProjectSerializer.Serialize(handle.Project), ct);
        await _repository.UpsertAsync(BuildSummary(handle), ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        if (await _repository.GetAsync(id, ct) is { } summary && Directory.Exists(summary.FolderPath))
            Directory.Delete(summary.FolderPath, recursive: true);
        await _repository.RemoveAsync(id, ct);
    }

    /// <summary>Renames the project, not its folder.</summary>
    public async Task RenameAsync(Guid id, string name, CancellationToken ct = default)
    {
        var summary = await _repository.GetAsync(id, ct)
            ?? throw new InvalidOperationException("The project is no longer in the library.");
        var handle = await LoadAsync(summary.FolderPath, ct);
        handle.Project.Name = name;
        await SaveAsync(handle, ct);
    }

    public Task<IReadOnlyList<ProjectSummary>> GetLibraryAsync(CancellationToken ct = default) => _repository.GetAllAsync(ct);

    public async Task<LibraryScanResult> ScanLibraryAsync(CancellationToken ct = default)
    {
        var known = await _repository.GetAllAsync(ct);
        var root = _projectsDirectory();
        // The library folder's projects, plus folders imported from elsewhere.
        var folders = (Directory.Exists(root) ? Directory.EnumerateDirectories(root) : [])
            .Concat(known.Select(s => s.FolderPath))
            .Where(f => File.Exists(Path.Combine(f, ProjectLayout.ProjectFileName)))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        int indexed = 0, interrupted = 0;
        var errors = new List<string>();
        foreach (var folder in folders)
        {
            try
            {
                var handle = await LoadAsync(folder, ct);
                // Still marked Recording at a scan means the app closed mid-recording.
                if (handle.Project.Status == ProjectStatus.Recording)
                {
                    handle.Project.Status = ProjectStatus.Interrupted;
                    await SaveAsync(handle, ct);
                    interrupted++;
                }
                else
                {
                    await _repository.UpsertAsync(BuildSummary(handle), ct);
                }
                indexed++;
            }
            catch (Exception ex) when (ex is ProjectFormatException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Project {Folder} could not be read", folder);
                errors.Add($"{folder}: {ex.Message}");
            }
        }

        var removed = 0;
        foreach (var summary in known.Where(s => !File.Exists(Path.Combine(s.FolderPath, ProjectLayout.ProjectFileName))))
        {
            await _repository.RemoveAsync(summary.Id, ct);
            removed++;
        }

        return new LibraryScanResult(indexed, removed, interrupted, errors);
    }

    public async Task<ProjectSummary> ImportFolderAsync(string folder, CancellationToken ct = default)
    {
        if (!File.Exists(Path.Combine(folder, ProjectLayout.ProjectFileName)))
            throw new InvalidOperationException("That folder is not a CaptureStudio project: it has no project.json.");
        var summary = BuildSummary(await LoadAsync(folder, ct));
        await _repository.UpsertAsync(summary, ct);
        return summary;
    }

    private static ProjectSummary BuildSummary(ProjectHandle handle)
    {
        var project = handle.Project;
        var thumbnail = handle.Resolve(ProjectLayout.ThumbnailPath);
        var primary = project.Media.FirstOrDefault(m => m.Kind == MediaKind.ScreenVideo) ?? project.Media.FirstOrDefault();
        return new ProjectSummary
        {
            Id = project.Id,
            Name = project.Name,
            FolderPath = handle.FolderPath,
            Status = project.Status,
            CreatedUtc = project.CreatedUtc,
            ModifiedUtc = project.ModifiedUtc,
            Duration = project.Duration,
            ThumbnailPath = File.Exists(thumbnail) ? thumbnail : null,
            PrimaryMediaPath = primary is null ? null : handle.Resolve(primary.RelativePath),
            SizeBytes = new DirectoryInfo(handle.FolderPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length),
            MissingMediaCount = project.Media.Count(m => !File.Exists(handle.Resolve(m.RelativePath))),
        };
    }
}
