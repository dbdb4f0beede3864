using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace CaptureStudio.App.Controls;

/// <summary>
/// The custom-colour part of <see cref="ColorButton"/>: Avalonia's colour spectrum with its hue
/// slider and, where the caller allows it, an alpha slider, speaking packed ARGB values.
/// </summary>
public sealed class ColorSpectrumPicker : ColorView
{
    /// <summary>Set while <see cref="Value"/> is written from code, so only the user's picks are reported.</summary>
    private bool _setting;

    public ColorSpectrumPicker(bool allowAlpha)
    {
        // The ColorPicker package keeps its control themes apart from FluentTheme.
        Styles.Add(new StyleInclude(new Uri("avares://CaptureStudio/"))
        {
            Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
        });
        IsAlphaEnabled = allowAlpha;
        IsAlphaVisible = allowAlpha;
        IsColorPaletteVisible = false;
        IsColorComponentsVisible = false;
        IsAccentColorsVisible = false;
        ColorChanged += (_, e) =>
        {
            if (!_setting) ValueChanged?.Invoke(e.NewColor.ToUInt32());
        };
    }

    protected override Type StyleKeyOverride => typeof(ColorView);

    public uint Value
    {
        get => Color.ToUInt32();
        set
        {
            _setting = true;
            Color = Color.FromUInt32(value);
            _setting = false;
        }
    }

    public event Action<uint>? ValueChanged;
}
