namespace CaptureStudio.Core.Capture;

/// <summary>Axis aligned rectangle in overlay (device independent) pixels.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2d;
    public double CenterY => Y + Height / 2d;

    /// <summary>Build a rectangle from two drag points in any order.</summary>
    public static RectD FromPoints(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

    /// <summary>
    /// Edges are inclusive, so a point on Right or Bottom is inside.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}
