/*
 * Carries the duration in seconds and the start–end spans for clips, zooms, captions and shapes
 * that the timeline control draws; Shapes may be left null.
 */
namespace CaptureStudio.App.Editor;

using System;
using System.Collections.Generic;

/// <summary>Data rendered by <c>TimelineControl</c>. Immutable.</summary>
public sealed record TimelineData(
    double Duration,
    IReadOnlyList<(double Start, double End, double Speed)> Segments,
    IReadOnlyList<(double Start, double End)> Zooms,
    IReadOnlyList<(double Start, double End, string Text)> Captions,
    IReadOnlyList<(double Start, double End, string Color)>? Shapes = null)
{
    /// <summary>
    /// Zero duration with empty lists makes the control draw nothing until real data arrives.
    /// </summary>
    public static TimelineData Empty { get; } = new(0, Array.Empty<(double, double, double)>(),
        Array.Empty<(double, double)>(), Array.Empty<(double, double, string)>());
}
