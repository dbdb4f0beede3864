using Avalonia;
using Avalonia.Styling;
using CaptureStudio.Core.Settings;

namespace CaptureStudio.App.Services;

/// <summary>Switches the whole interface between light, dark and the system's choice.</summary>
public sealed class ThemeService
{
    /// <summary>Takes effect at once: every themed brush is a dynamic resource.</summary>
    public void Apply(AppTheme theme)
    {
        Application.Current!.RequestedThemeVariant = theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
