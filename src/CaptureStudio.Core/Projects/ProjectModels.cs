using System.Text.Json.Serialization;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Editing;

namespace CaptureStudio.Core.Projects;

// The project manager works on lightweight summaries so thousands of projects can be
// listed without parsing every timeline document. ProjectSummary is the inexpensive
// projection; the full CaptureProject lives in project.json.

/// <summary>Lightweight per-project record for the Project Manager grid.</summary>
public sealed record ProjectSummary
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string FolderPath { get; init; }
    public required ProjectStatus Status { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset ModifiedUtc { get; init; }
    public TimeSpan Duration { get; init; }
    public string? ThumbnailPath { get; init; }
    public string? PrimaryMediaPath { get; init; }

    /// <summary>Disk usage of the whole project folder.</summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Filled in by whoever builds the summary; nothing in this record computes it.
    /// </summary>
    public int MissingMediaCount { get; init; }
}

/// <summary>Metadata for a screenshot sitting loose in the Screenshots library.</summary>
public sealed record ScreenshotRecord
{
    public required Guid Id { get; init; }
    public required string FilePath { get; init; }
    public string? ThumbnailPath { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required ImageFormat Format { get; init; }
    public required long SizeBytes { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public string SourceDescription { get; init; } = string.Empty;
}

// --- Full project document (serialized to project.json) -----------------------------

/// <summary>
/// The complete .cptproj model. Everything needed to reopen, re-edit and re-export a
/// project lives here; the media files are referenced by relative path so the whole
/// folder can be moved as one unit.
/// </summary>
public sealed class CaptureProject
{
    /// <summary>
    /// Deserialize rejects any document whose version is above this value, so raise it only
    /// together with a reader for the new shape.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A file with no schemaVersion field keeps this initializer, so it is read as the current
    /// version rather than rejected.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Untitled";
    public ProjectStatus Status { get; set; } = ProjectStatus.Ready;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Which build produced/last saved this project — helps with migration.</summary>
    public AppStamp CreatedWith { get; set; } = new();

    /// <summary>All source media (recordings, screenshots, imports).</summary>
    public List<MediaAsset> Media { get; set; } = new();

    /// <summary>Timeline tracks and clips.</summary>
    public Timeline Timeline { get; set; } = new();

    /// <summary>Recording metadata, when <see cref="Media"/> includes a screen recording.</summary>
    public RecordingInfo? Recording { get; set; }

    /// <summary>Non-destructive edit document.</summary>
    public EditDocument? Edit { get; set; }

    /// <summary>Export history.</summary>
    public List<ExportRecord> Exports { get; set; } = new();

    /// <summary>
    /// Derived on every read and never written to project.json, so it cannot drift from the stored
    /// media and recording values.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => Recording?.Duration ?? Media.Select(m => m.Duration ?? TimeSpan.Zero).DefaultIfEmpty().Max();
}

public sealed class AppStamp
{
    public string Product { get; set; } = "Melvoro CaptureStudio";
    /// <summary>
    /// Three components only, e.g. 2.4.1; with no assembly version this becomes "0.0.0".
    /// </summary>
    public string Version { get; set; } = typeof(AppStamp).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>One imported or produced media file.</summary>
public sealed class MediaAsset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public MediaKind Kind { get; set; }

    /// <summary>Path relative to the project folder (forward slashes).</summary>
    public string RelativePath { get; set; } = string.Empty;

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public TimeSpan? Duration { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double? FrameRate { get; set; }
    public long? SizeBytes { get; set; }
    public bool HasAudio { get; set; }
}

/// <summary>How a screen recording was captured — feeds the recorder metadata and exporters.</summary>
public sealed class RecordingInfo
{
    public CaptureTargetKind SourceKind { get; set; }
    public string SourceDescription { get; set; } = string.Empty;
    public PixelRect SourceBounds { get; set; }
    public int FrameRate { get; set; }
    public VideoQuality Quality { get; set; }
    public bool CursorCaptured { get; set; }
    public bool HardwareAccelerated { get; set; }

    /// <summary>Wall-clock start of the recording (UTC).</summary>
    public DateTimeOffset StartedUtc { get; set; }

    /// <summary>Actual recorded duration (excludes paused time).</summary>
    public TimeSpan Duration { get; set; }

    public TimeSpan PausedDuration { get; set; }
    public long FramesEncoded { get; set; }
    public long FramesDropped { get; set; }

    public bool HasAudio { get; set; }
    public bool SystemAudio { get; set; }
    public bool Microphone { get; set; }
    public bool WebcamOverlay { get; set; }
}

// --- Timeline ---------------------------------------------------------------------

public sealed class Timeline
{
    public List<Track> Tracks { get; set; } = new();
}

public sealed class Track
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TrackKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Muted { get; set; }
    public bool Locked { get; set; }
    public bool Hidden { get; set; }
    public List<Clip> Clips { get; set; } = new();
}

/// <summary>
/// A placed reference to a section of a media asset. Trim = selecting a different
/// SourceIn/SourceOut window; ripple delete = shifting later clips' TimelineStart.
/// Non-destructive: the source media file is never modified.
/// </summary>
public sealed class Clip
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MediaId { get; set; }

    /// <summary>Where the clip sits on the timeline.</summary>
    public TimeSpan TimelineStart { get; set; }

    /// <summary>In-point within the source media.</summary>
    public TimeSpan SourceIn { get; set; }

    /// <summary>Out-point within the source media.</summary>
    public TimeSpan SourceOut { get; set; }

    public double Speed { get; set; } = 1.0;
    public double Volume { get; set; } = 1.0;

    /// <summary>
    /// Computed from the trim window and speed, so it is not stored and cannot disagree with them.
    /// </summary>
    [JsonIgnore]
    public TimeSpan TimelineDuration => TimeSpan.FromTicks((long)((SourceOut - SourceIn).Ticks / Speed));
}

public sealed class ExportRecord
{
    public string RelativePath { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Preset { get; set; } = string.Empty;
}

/// <summary>
/// Reads and writes project.json. Always goes through the app's serializer options so
/// the on-disk format stays stable and human-inspectable (camelCase wire names, strings
/// for enums).
/// </summary>
public static class ProjectSerializer
{
    /// <summary>
    /// Changing the naming policy or enum converter renames wire fields and values, and projects
    /// saved earlier would then lose those fields or fail to load.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(CaptureProject project) => System.Text.Json.JsonSerializer.Serialize(project, Options);

    public static CaptureProject Deserialize(string json)
    {
        CaptureProject? project;
        try
        {
            project = System.Text.Json.JsonSerializer.Deserialize<CaptureProject>(json, Options);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Wrapping keeps callers to a single exception type for every unreadable project file.
            throw new ProjectFormatException("project.json is not valid: " + ex.Message, ex);
        }

        // A JSON document of just "null" deserializes without error but yields no project.
        if (project is null)
        {
            throw new ProjectFormatException("project.json is empty.");
        }

        // Refuse rather than guess at a newer schema — silently dropping unknown fields
        // would destroy a project the user can almost, but not quite, still read.
        if (project.SchemaVersion > CaptureProject.CurrentSchemaVersion)
        {
            throw new ProjectFormatException(
                $"This project was saved by a newer version of CaptureStudio (schema {project.SchemaVersion}). Please update the app.");
        }

        // Zero or negative versions are never written by this code, so they are treated as corrupt
        // instead of as an older schema.
        if (project.SchemaVersion < 1)
        {
            throw new ProjectFormatException($"Unknown project schema version {project.SchemaVersion}.");
        }

        return project;
    }
}

public sealed class ProjectFormatException : Exception
{
    public ProjectFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
