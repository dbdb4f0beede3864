using Avalonia.Media;

namespace CaptureStudio.App.Controls;

/// <summary>
/// Turns the packed ARGB values that settings and marks store into what the UI shows. It lives in
/// the App because <see cref="Color"/> is Avalonia's.
/// </summary>
public static class ColorMath
{
    public static Color ToColor(uint argb) => Color.FromUInt32(argb);

    /// <summary>The colour as "#RRGGBB"; the alpha byte is left out.</summary>
    public static string ToHex(uint argb) => $"#{argb & 0xFFFFFF:X6}";
}
