using System.Diagnostics.CodeAnalysis;

namespace CaptureStudio.Core.Capture;

/// <summary>
/// A single frame from the live camera: its pixel buffer, size and sequence number.
/// </summary>
public sealed record CameraFrame(byte[] Pixels, int Width, int Height, long Sequence);
