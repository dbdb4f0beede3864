namespace CaptureStudio.Core.Capture;

/// <summary>A camera that can be recorded as a video source, with a friendly name for the UI.</summary>
/// <param name="Id">Stable identifier persisted in settings. Platform-specific.</param>
/// <param name="Name">Human-readable label for the UI.</param>
public sealed record VideoDevice(string Id, string Name)
{
    /// <summary>
    /// Returns the label rather than the platform-specific Id, so lists show readable names.
    /// </summary>
    public override string ToString() => Name;
}
