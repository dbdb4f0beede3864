namespace CaptureStudio.App.Services;

// The messages the pages and services exchange through WeakReferenceMessenger.Default, so none
// of them has to hold a reference to another.

/// <summary>Asks the main window to show a page: home, record, screenshot, editor, converter, compressor, projects, templates, settings, licence or about.</summary>
public sealed record NavigateMessage(string PageKey);

/// <summary>Hands a file to the page with <paramref name="PageKey"/> (editor, converter or compressor); <paramref name="ProjectPath"/> is its project folder, if it has one.</summary>
public sealed record OpenMediaMessage(string PageKey, string MediaPath, string? ProjectPath);

/// <summary>A recording was added, or the library otherwise changed.</summary>
public sealed record LibraryChangedMessage;

/// <summary>Sent before a project folder is deleted, so a page showing it lets go of it first.</summary>
public sealed record ProjectDeletingMessage(string FolderPath);

/// <summary>A screenshot was saved or removed.</summary>
public sealed record ScreenshotsChangedMessage;

/// <summary>The stored recording area was replaced.</summary>
public sealed record RecordingAreaChangedMessage;
