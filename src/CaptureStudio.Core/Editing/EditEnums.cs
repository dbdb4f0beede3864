namespace CaptureStudio.Core.Editing;

/// <summary>
/// The timed marks drawn over a video, spelled as the overlay renderer knows them. Arrow comes
/// first: it is a new mark's default and the renderer's fallback.
/// </summary>
public enum AnnotationKind
{
    Arrow,
    Line,
    Rect,
    Ellipse,
    Highlight,
    Text,
    Bubble,
    Step,
    Blur,
    Dim,
}

/// <summary>Where a caption sits in the frame; Bottom is the default.</summary>
public enum CaptionPosition
{
    Bottom,
    Top,
    Middle,
}
