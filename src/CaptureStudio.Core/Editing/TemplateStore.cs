using System.Text.Json;
using CaptureStudio.Core.Projects;

namespace CaptureStudio.Core.Editing;

/// <summary>
/// The built-in templates followed by the user's own, kept one JSON file per template
/// (<c>{id}.json</c>) in a folder.
/// </summary>
public sealed class TemplateStore
{
    private readonly string _directory;

    public TemplateStore(string directory) => _directory = directory;

    /// <summary>Built-ins first, then the user's templates by name. Unreadable files are skipped.</summary>
    public IEnumerable<VideoTemplate> LoadAll()
    {
        var custom = new List<VideoTemplate>();
        if (Directory.Exists(_directory))
        {
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize<VideoTemplate>(File.ReadAllText(file), ProjectSerializer.Options) is { } template)
                        custom.Add(template);
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                    // One damaged file must not hide the other templates.
                }
            }
        }
        return BuiltInTemplates.All.Concat(custom.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>The template with this id, or null for none or an unknown id.</summary>
    public VideoTemplate? Find(string? id) => id is null ? null : LoadAll().FirstOrDefault(t => t.Id == id);

    /// <summary>Writes a custom template; built-ins are read-only.</summary>
    public void Save(VideoTemplate template)
    {
        if (template.IsBuiltIn)
            throw new InvalidOperationException("Built-in templates can't be changed. Duplicate it to make your own.");
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(template.Id), JsonSerializer.Serialize(template, ProjectSerializer.Options));
    }

    public void Delete(string id)
    {
        var path = PathFor(id);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(string id) => Path.Combine(_directory, id + ".json");
}
