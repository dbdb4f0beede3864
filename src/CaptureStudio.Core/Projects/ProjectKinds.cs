namespace CaptureStudio.Core.Projects;

/// <summary>Where a project stands. Stored by name, so members are only ever added.</summary>
public enum ProjectStatus
{
    Ready,
    Recording,
    Interrupted,
}

/// <summary>What a media file in a project is.</summary>
public enum MediaKind
{
    ScreenVideo,
    Screenshot,
    Audio,
    Imported,
}

/// <summary>What a timeline track carries.</summary>
public enum TrackKind
{
    ScreenVideo,
}
