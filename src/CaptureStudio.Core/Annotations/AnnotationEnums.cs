namespace CaptureStudio.Core.Annotations;

/// <summary>The marks the screenshot editor draws, spelled as the renderer knows them.</summary>
public enum AnnotationKind
{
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
}

/// <summary>
/// Which ends of an arrow carry a head. The order is the editor's combo box order, which casts
/// its selected index to this type.
/// </summary>
public enum ArrowHeads
{
    End,
    Both,
    None,
}

public enum TextAlign
{
    Left,
    Center,
    Right,
}

/// <summary>The part of a selected mark under the pointer; None when the pointer misses it.</summary>
public enum MarkHandle
{
    None,
    Body,
    Start,
    End,
    Tail,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
