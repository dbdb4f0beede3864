namespace CaptureStudio.Core.Projects;

/// <summary>Creates, opens, saves and lists the projects in the library.</summary>
public interface IProjectService
{
    Task<ProjectHandle> CreateAsync(string name, ProjectStatus status, CancellationToken ct = default);
    Task<ProjectHandle> LoadAsync(string folder, CancellationToken ct = default);
    Task SaveAsync(ProjectHandle handle, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task RenameAsync(Guid id, string name, CancellationToken ct = default);

    /// <summary>Every known project, most recently changed first.</summary>
    Task<IReadOnlyList<ProjectSummary>> GetLibraryAsync(CancellationToken ct = default);

    /// <summary>Brings the catalogue in line with the folders on disk.</summary>
    Task<LibraryScanResult> ScanLibraryAsync(CancellationToken ct = default);

    /// <summary>Adds a project folder from elsewhere to the library without moving it.</summary>
    Task<ProjectSummary> ImportFolderAsync(string folder, CancellationToken ct = default);
}

/// <param name="Indexed">Projects found and catalogued.</param>
/// <param name="Removed">Catalogue rows whose folder is gone.</param>
/// <param name="Interrupted">Recordings left unfinished by an earlier exit, now marked Interrupted.</param>
/// <param name="Errors">"folder: message" for each project that could not be read.</param>
public sealed record LibraryScanResult(int Indexed, int Removed, int Interrupted, IReadOnlyList<string> Errors);

/// <summary>The catalogue of project summaries.</summary>
public interface IProjectRepository
{
    Task UpsertAsync(ProjectSummary summary, CancellationToken ct = default);
    Task<ProjectSummary?> GetAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectSummary>> GetAllAsync(CancellationToken ct = default);
    Task RemoveAsync(Guid id, CancellationToken ct = default);
}

/// <summary>The screenshot history.</summary>
public interface IScreenshotRepository
{
    Task AddAsync(ScreenshotRecord record, CancellationToken ct = default);
    Task<IReadOnlyList<ScreenshotRecord>> GetRecentAsync(int limit, CancellationToken ct = default);
    Task RemoveAsync(Guid id, CancellationToken ct = default);
}
