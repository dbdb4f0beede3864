using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CaptureStudio.App.Controls;

/// <summary>
/// Turns a resource key into the geometry it names in the current theme
/// variant. Lives in the UI layer because resolving a geometry needs a
/// live resource dictionary.
/// </summary>
public sealed class IconConverter : IValueConverter
{
    public static readonly IconConverter Instance = new();

    /// <summary>
    /// Anything other than a string key, a missing application or a missing resource gives null, as
    /// does a resource that is not a Geometry.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string key && Application.Current is { } app
           && app.TryGetResource(key, app.ActualThemeVariant, out var res) ? res as Geometry : null;

    /// <summary>
    /// One-way only; binding back to a key is not supported.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
