/*
 * Builds one clickable tile per cursor style and tracks which style is selected. Each tile frames
 * a CursorPreview on a gradient backdrop, with the style's name below it. Pressing a tile sets
 * Selected, which rebinds every frame's border to the accent or border resource, and then raises
 * SelectionChanged; setting Selected from code only repaints. Apply pushes the cursor colour and a
 * clamped preview scale into all previews.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Controls;

/// <summary>The cursor styles as a row of selectable tiles with previews.</summary>
public sealed class CursorGallery : WrapPanel
{
    /// <summary>
    /// Tile order follows this array; each name serves as label, tooltip and accessible name.
    /// </summary>
    private static readonly (CursorStyle Style, string Name)[] Styles =
    {
        (CursorStyle.System, "As on screen"),
        (CursorStyle.BlackArrow, "Black arrow"),
        (CursorStyle.WhiteArrow, "White arrow"),
        (CursorStyle.Outlined, "Outlined"),
        (CursorStyle.ColourArrow, "Colour arrow"),
        (CursorStyle.Circle, "Circle"),
    };

    /// <summary>
    /// Kept so that Selected and Apply can reach every frame and preview after construction.
    /// </summary>
    private readonly List<(CursorStyle Style, Border Frame, CursorPreview Preview)> _tiles = new();
    private CursorStyle _selected;

    public CursorGallery()
    {
        Orientation = Orientation.Horizontal;
        foreach (var (style, name) in Styles)
        {
            var preview = new CursorPreview { Style = style, Width = 64, Height = 52, CursorScale = 1.6 };
            var graphic = new Border
            {
                Height = 56, CornerRadius = new CornerRadius(8),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#E8EEF8"), 0),
                        new GradientStop(Color.Parse("#9AA8C2"), 1),
                    },
                },
                Child = preview,
            };
            var frame = new Border
            {
                Width = 108, Padding = new Thickness(6), Margin = new Thickness(0, 0, 10, 10),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new StackPanel { Spacing = 6, Children =
                {
                    graphic,
                    new TextBlock { Text = name, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                } },
            };
            // Bound to a resource observable rather than set once, so the background follows theme
            // changes.
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Brush.Surface"));
            // A frame can carry an accessible name, so screen readers announce the
            // tiles instead of a run of meaningless buttons.
            AutomationProperties.SetName(frame, $"Cursor style: {name}");
            ToolTip.SetTip(frame, name);
            // Handled stops the press from reaching parent handlers.
            frame.PointerPressed += (_, e) => { Selected = style; SelectionChanged?.Invoke(style); e.Handled = true; };
            _tiles.Add((style, frame, preview));
            Children.Add(frame);
        }
        // Binds the initial borders; nothing is subscribed yet, and the setter raises nothing.
        Selected = CursorStyle.System;
    }

    public event Action<CursorStyle>? SelectionChanged;

    public CursorStyle Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            // Each call replaces every border binding, so only the tile matching value shows the
            // accent brush.
            foreach (var (style, frame, _) in _tiles)
                frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable(style == value ? "Brush.Accent" : "Brush.Border"));
        }
    }

    public void Apply(uint colour, double cursorScale)
    {
        // Scale the previews with the cursor a little, so growth is visible.
        foreach (var (_, _, preview) in _tiles)
        {
            preview.Colour = colour;
            // Example: a cursor scale of 1 gives 1.1 and 1.5 gives 1.65; 3 would give 3.3 and is
            // clamped to 2.2, and anything below 1 stays at 1.1.
            preview.CursorScale = Math.Clamp(1.1 * cursorScale, 1.1, 2.2);
        }
    }
}
