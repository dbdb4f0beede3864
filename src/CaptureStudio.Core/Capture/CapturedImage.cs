namespace CaptureStudio.Core.Capture;

/// <summary>
/// Captured pixels: 32-bit BGRA, top-down and tightly packed (no row padding), so the whole
/// buffer can be copied into a bitmap in one block.
/// </summary>
public sealed class CapturedImage
{
    public CapturedImage(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    /// <summary>Bytes per row: always Width × 4.</summary>
    public int Stride => Width * 4;
}
