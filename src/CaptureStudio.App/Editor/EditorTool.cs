namespace CaptureStudio.App.Editor;

/// <summary>
/// The image editor's tools: Select and Crop act on the picture, each other tool draws the mark
/// of the same name.
/// </summary>
public enum EditorTool
{
    Select,
    Arrow,
    Line,
    Rectangle,
    Ellipse,
    Highlight,
    Pen,
    Text,
    Callout,
    Step,
    Blur,
    Pixelate,
    Spotlight,
    Magnify,
    Crop,
}
