namespace CaptureStudio.App.Services;

/// <summary>
/// Where the app keeps its own files: one per-user folder (LocalApplicationData, which is
/// %LOCALAPPDATA% on Windows and ~/.local/share elsewhere), apart from the user's recordings and
/// screenshots, which live in the folders chosen in Settings.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "CaptureStudio");

    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    public static string DatabaseFile => Path.Combine(DataDirectory, "library.db");

    public static string ScreenshotThumbnailsDirectory => Path.Combine(DataDirectory, "thumbnails");

    /// <summary>The user's own video templates; the built-in ones are compiled in.</summary>
    public static string TemplatesDirectory => Path.Combine(DataDirectory, "templates");

    /// <summary>Where a downloaded FFmpeg is kept.</summary>
    public static string ToolsDirectory => Path.Combine(DataDirectory, "tools");
}
