namespace CaptureStudio.App.ViewModels;

/// <summary>What a project card asks of the page that lists it; <see cref="ProjectsViewModel"/> carries it out.</summary>
public interface IProjectActions
{
    void Play(ProjectItemViewModel item);
    void Reveal(ProjectItemViewModel item);
    Task RenameAsync(ProjectItemViewModel item);
    Task DeleteAsync(ProjectItemViewModel item);
}
