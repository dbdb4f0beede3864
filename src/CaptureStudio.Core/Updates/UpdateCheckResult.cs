namespace CaptureStudio.Core.Updates;

/// <summary>One update check's outcome. <paramref name="Release"/> is the feed's release even when
/// it is not newer, and <paramref name="Message"/> is the status line the Updates page shows.</summary>
public sealed record UpdateCheckResult(bool IsNewer, UpdateRelease? Release, string Message);
