/*
 * Shows a round colour chip on a ghost-styled button and, on each click, builds a new flyout with
 * an optional "No colour" button and preset swatches. When the "colors.custom" feature is granted,
 * the flyout also holds recent colours and a spectrum picker; otherwise it offers an upgrade
 * button instead. Every pick, whether from a swatch, the spectrum or "No colour", goes through
 * Choose. Choose sets Value, records the colour in a recent list shared by all instances, raises
 * ValueChanged and hides the flyout when given one. A value of 0 means no colour and is painted
 * with a hatched brush.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CaptureStudio.App.Services;
using CaptureStudio.App.Overlays;

namespace CaptureStudio.App.Controls;

/// <summary>
/// A colour swatch that opens a gradient picker plus preset chips. With
/// <paramref name="allowNone" /> a hatched "off" chip and a "No colour"
/// entry let you turn an effect that defaults to on back off again.
/// </summary>
public sealed class ColorButton : Button
{
    /// <summary>
    /// Full preset row, offered only when ProGate reports the "colors.custom" feature; FreePresets
    /// is used otherwise.
    /// </summary>
    public static readonly uint[] Presets =
    {
        0xFFEF4444, 0xFFF97316, 0xFFF59E0B, 0xFFFDE047, 0xFF84CC16,
        0xFF22C55E, 0xFF14B8A6, 0xFF22D3EE, 0xFF3B82F6,
        0xFF6366F1, 0xFF8B5CF6, 0xFFEC4899, 0xFFFFFFFF,
        0xFF9CA3AF, 0xFF4B5563, 0xFF111827,
    };

    /// <summary>The chips offered without CaptureStudio Pro: the same ramp,
    /// thinned to eight.</summary>
    public static readonly uint[] FreePresets =
    {
        0xFFEF4444, 0xFFF59E0B, 0xFF22C55E, 0xFF22D3EE,
        0xFF3B82F6, 0xFFEC4899, 0xFFFFFFFF, 0xFF111827,
    };

    /// <summary>
    /// Static, so every ColorButton in the process shares one recent list; Choose keeps it
    /// newest-first, without duplicates and capped at eight.
    /// </summary>
    private static readonly List<uint> Recent = new();

    private readonly Border _chip;
    /// <summary>
    /// 0 stands for no colour; any other value is painted as a solid brush.
    /// </summary>
    private uint _value;

    /// <summary>
    /// allowAlpha is not stored; it is handed to a new spectrum picker each time the flyout opens.
    /// </summary>
    public ColorButton(string label, bool allowNone = false, bool allowAlpha = true)
    {
        AllowNone = allowNone;
        _chip = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(2) };
        Classes.Add("ghost");
        Padding = new Thickness(4);
        Content = _chip;
        ToolTip.SetTip(this, label);
        AutomationProperties.SetName(this, label);
        _chip.BorderBrush = new SolidColorBrush(Color.FromArgb(0x90, 0x80, 0x80, 0x90));

        Click += (_, _) => OpenFlyout(allowAlpha);
        // Goes through the setter so the chip has a background from the start; no handler can be
        // attached yet, and the setter raises nothing anyway.
        Value = 0xFFEF4444;
    }

    /// <summary>
    /// Makes the stock Button styles apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public bool AllowNone { get; }

    public uint Value
    {
        get => _value;
        set
        {
            _value = value;
            // Setting Value repaints the chip only; ValueChanged is raised by Choose, not here.
            _chip.Background = value != 0 ? new SolidColorBrush(ColorMath.ToColor(value)) : NoneBrush();
        }
    }

    public event Action<uint>? ValueChanged;

    /// <summary>
    /// A new brush per call: white, with a narrow band of one colour from 0.46 to 0.54 along the
    /// bottom-left to top-right diagonal, and short ramps of 0.02 back to white on each side.
    /// </summary>
    private static IBrush NoneBrush() => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Colors.White, 0.00), new GradientStop(Colors.White, 0.44),
            new GradientStop(Color.Parse("#EF4444"), 0.46), new GradientStop(Color.Parse("#EF4444"), 0.54),
            new GradientStop(Colors.White, 0.56), new GradientStop(Colors.White, 1.00),
        },
    };

    /// <summary>
    /// close is null for spectrum changes, so the flyout stays open while the spectrum moves;
    /// swatches and "No colour" pass the flyout so it hides after the pick.
    /// </summary>
    private void Choose(uint value, Flyout? close)
    {
        Value = value;
        // Zero is never recorded, so the Recent row never shows a no-colour swatch.
        if (value != 0)
        {
            // Remove then insert moves a repeated pick to the front instead of duplicating it;
            // with eight entries and a new colour the insert makes nine, and the oldest one, at
            // the end, is dropped.
            Recent.Remove(value);
            Recent.Insert(0, value);
            if (Recent.Count > 8) Recent.RemoveAt(Recent.Count - 1);
        }
        ValueChanged?.Invoke(value);
        close?.Hide();
    }

    private void OpenFlyout(bool allowAlpha)
    {
        // Built fresh on every click, so swatch highlighting and the Recent row reflect the state
        // at opening time.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // With no colour set, the picker starts from the same colour the constructor assigns
        // instead of 0.
        var spectrum = new ColorSpectrumPicker(allowAlpha) { Value = _value != 0 ? _value : 0xFFEF4444 };
        spectrum.ValueChanged += v => Choose(v, null);

        // The highlight compares each colour with _value when the panel is built; it does not
        // update while the flyout stays open.
        WrapPanel Swatches(IEnumerable<uint> colors)
        {
            var panel = new WrapPanel { Width = 240 };
            foreach (var c in colors)
            {
                var swatch = new Button
                {
                    Width = 26, Height = 26, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(13), Background = new SolidColorBrush(ColorMath.ToColor(c)),
                    BorderThickness = new Thickness(c == _value ? 3 : 1),
                    BorderBrush = c == _value ? new SolidColorBrush(Color.Parse("#22D3EE")) : new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)),
                };
                ToolTip.SetTip(swatch, ColorMath.ToHex(c));
                AutomationProperties.SetName(swatch, $"Colour {ColorMath.ToHex(c)}");
                // The spectrum is moved to the picked colour before Choose hides the flyout.
                swatch.Click += (_, _) => { spectrum.Value = c; Choose(c, flyout); };
                panel.Children.Add(swatch);
            }
            return panel;
        }

        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(4) };
        if (AllowNone)
        {
            var none = new Button { Content = "No colour", Classes = { "secondary" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            none.Click += (_, _) => Choose(0, flyout);
            stack.Children.Add(none);
        }

        // Without CaptureStudio Pro the picker offers a shorter set of
        // presets and no custom colour section.
        var pro = ProGate.Current?.Has("colors.custom") == true;
        // A missing ProGate.Current counts as not granted, because the null-conditional yields
        // null and null == true is false.
        stack.Children.Add(Swatches(pro ? Presets : FreePresets));
        // The feature-less path shows the flyout and returns early, so neither the Recent row nor
        // the spectrum is added to it.
        if (!pro)
        {
            var upgrade = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
                {
                    new PathIcon { Width = 12, Height = 12 }.Themed(PathIcon.DataProperty, "Icon.Star"),
                    new TextBlock { Text = "Any colour (Pro)" },
                } },
                Classes = { "secondary" },
            };
            ToolTip.SetTip(upgrade, "Pick any colour with CaptureStudio Pro or the free trial");
            // Hides the flyout before asking the gate, if any, for the feature; the awaited result
            // is not used here, and a later click rebuilds the flyout with whatever the gate then
            // reports.
            upgrade.Click += async (_, _) => { flyout.Hide(); if (ProGate.Current is { } gate) await gate.RequireAsync("colors.custom", "Any colour"); };
            stack.Children.Add(upgrade);
            flyout.Content = stack;
            flyout.ShowAt(this);
            return;
        }
        // Reached only with the feature; the Recent heading and row appear only once something has
        // been picked.
        if (Recent.Count > 0)
        {
            stack.Children.Add(new TextBlock { Text = "Recent", Classes = { "label" } });
            stack.Children.Add(Swatches(Recent.ToArray()));
        }
        stack.Children.Add(new TextBlock { Text = "Custom", Classes = { "label" } });
        stack.Children.Add(spectrum);

        flyout.Content = stack;
        flyout.ShowAt(this);
    }
}
