namespace CaptureStudio.Core.Updates;

/// <summary>
/// The release an update feed announces. <paramref name="Version"/> stays text because it is
/// what the settings remember as the skipped version and what the page shows.
/// </summary>
/// <param name="PageUrl">The release page, opened in the browser; nothing is downloaded.</param>
public sealed record UpdateRelease(string Version, string PageUrl, string? Notes);
