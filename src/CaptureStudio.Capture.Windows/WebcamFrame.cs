namespace CaptureStudio.Capture.Windows;

/// <summary>A captured webcam frame at <see cref="Width"/>×<see cref="Height"/>.</summary>
internal sealed record WebcamFrame(byte[] Pixels, int Width, int Height, long Sequence);
