namespace CaptureStudio.Media;

/// <summary>
/// Names output files. FFmpeg runs later with <c>-y</c>, so a name must be free both on disk and
/// among the names already handed to queued jobs (a.mov and a.mp4 both become "a-converted.mp4").
/// </summary>
public static class OutputPaths
{
    private static readonly HashSet<string> Handed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <c>{baseName}-{suffix}{extension}</c> in <paramref name="folder"/>, or with " 2", " 3" … added
    /// when that is taken.
    /// </summary>
    /// <param name="extension">With its dot, e.g. ".mp4".</param>
    public static string Unique(string? folder, string baseName, string suffix, string extension)
    {
        lock (Handed)
        {
            for (var number = 1; ; number++)
            {
                var name = number == 1 ? $"{baseName}-{suffix}{extension}" : $"{baseName}-{suffix} {number}{extension}";
                var path = Path.Combine(folder ?? string.Empty, name);
                if (!File.Exists(path) && Handed.Add(Path.GetFullPath(path))) return path;
            }
        }
    }
}
