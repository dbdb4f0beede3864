using System.Text.Json.Serialization;

namespace CaptureStudio.Core.Editing;

/// <summary>
/// A branding template applied at export: colours, intro and outro cards, a lower third and a
/// watermark. Colours are hex strings (#RRGGBB or #AARRGGBB).
/// </summary>
public sealed class VideoTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New template";

    /// <summary>Shipped with the app: shown first, never saved over or deleted.</summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; init; }

    public string Background { get; set; } = "#111827";
    public string BackgroundEnd { get; set; } = "#1F2937";
    public string Accent { get; set; } = "#2563EB";
    public string TextColor { get; set; } = "#FFFFFF";

    public TitleCard? Intro { get; set; }
    public TitleCard? Outro { get; set; }
    public LowerThird? LowerThird { get; set; }
    public Watermark? Watermark { get; set; }
}

/// <summary>A full-frame card before or after the video. A blank title means no card.</summary>
public sealed class TitleCard
{
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public double Seconds { get; set; } = 3;
}

/// <summary>A name and role shown in the lower part of the frame for a while.</summary>
public sealed class LowerThird
{
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public double StartSeconds { get; set; } = 1;
    public double Seconds { get; set; } = 5;
}

/// <summary>A logo or a line of text over the whole video.</summary>
public sealed class Watermark
{
    public string? Text { get; set; }
    public string? ImagePath { get; set; }
    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomRight;

    /// <summary>0 to 1.</summary>
    public double Opacity { get; set; } = 0.8;

    /// <summary>Height as a fraction of the frame height.</summary>
    public double Size { get; set; } = 0.08;
}

public enum OverlayCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>The templates that ship with the app; any other id is a custom template.</summary>
public static class BuiltInTemplates
{
    public static IReadOnlyList<VideoTemplate> All { get; } =
    [
        new() { Id = "builtin-midnight", Name = "Midnight", IsBuiltIn = true },
        new()
        {
            Id = "builtin-daylight", Name = "Daylight", IsBuiltIn = true,
            Background = "#F8FAFC", BackgroundEnd = "#E2E8F0", Accent = "#0EA5E9", TextColor = "#0F172A",
        },
        new()
        {
            Id = "builtin-sunset", Name = "Sunset", IsBuiltIn = true,
            Background = "#7C2D12", BackgroundEnd = "#DB2777", Accent = "#FBBF24", TextColor = "#FFFFFF",
        },
    ];
}
