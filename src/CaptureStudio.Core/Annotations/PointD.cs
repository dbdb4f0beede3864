namespace CaptureStudio.Core.Annotations;

/// <summary>A point in overlay (device independent) pixels.</summary>
public readonly record struct PointD(double X, double Y);
