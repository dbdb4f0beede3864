namespace CaptureStudio.Core.Capture;

/// <summary>A microphone (or any capture endpoint) the audio layer can record from.</summary>
/// <param name="Id">Stable identifier persisted in settings.</param>
/// <param name="Name">Human-readable label for the UI.</param>
public sealed record AudioDevice(string Id, string Name)
{
    /// <summary>Id meaning "the system's default endpoint".</summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Returns the label so a device object can be bound straight into a list control and show
    /// readable text.
    /// </summary>
    public override string ToString() => Name;
}
