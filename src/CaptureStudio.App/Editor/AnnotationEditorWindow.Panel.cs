using CaptureStudio.Core.Annotations;

namespace CaptureStudio.App.Editor;

internal sealed partial class AnnotationEditorWindow
{
    /// <summary>
    /// Follows the document after every change: the buttons that need something to act on, the
    /// crop and frame controls, and the footer's summary.
    /// </summary>
    private void UpdateState()
    {
        _undo.IsEnabled = _document.CanUndo;
        _redo.IsEnabled = _document.CanRedo;
        _clearAll.IsEnabled = _document.Items.Count > 0 || _document.Crop is not null || _document.Frame is not null;
        _clearCrop.IsVisible = _document.Crop is not null;

        // Undo, redo and Clear all change the frame too, so the frame controls are read back from
        // the document; otherwise the next slider move would write a frame the user had undone.
        var frame = _document.Frame;
        _frameColors = frame?.Background.ToArray();
        _frameOptions.IsVisible = frame is not null;
        if (frame is not null)
        {
            Refresh(() =>
            {
                _framePadding.Value = frame.Padding * 100;
                _frameCorners.Value = frame.CornerRadius * 100;
                _frameShadow.IsChecked = frame.Shadow;
            });
        }

        var size = _document.Crop is { } crop
            ? $"{crop.Width} × {crop.Height} (cropped from {_source.Width} × {_source.Height})"
            : $"{_source.Width} × {_source.Height}";
        var count = _document.Items.Count;
        _status.Text = $"{size}  ·  {count} mark{(count == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Shows the options that apply to the selected mark, or else to the current tool's next mark,
    /// filled with its values; tools with no style (Select, Crop) show only their title and hint.
    /// </summary>
    private void RefreshPanel()
    {
        var selected = _canvas.Selected;
        var style = Current;
        var info = ToolList.First(t => t.Tool == (selected is null ? _canvas.Tool : ToolFor(selected.Kind)));
        _panelTitle.Text = info.Name;
        _panelHint.Text = selected is null
            ? info.Tip
            : $"Changes apply to this mark and to the next {info.Name.ToLowerInvariant()} you draw.";
        _arrange.IsVisible = selected is not null;

        var kind = style?.Kind;
        ShowRow("color", kind is not (null or AnnotationKind.Blur or AnnotationKind.Pixelate or AnnotationKind.Spotlight));
        ShowRow("fill", kind is AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Text
            or AnnotationKind.Callout or AnnotationKind.Step);
        ShowRow("textColor", kind is AnnotationKind.Callout);
        ShowRow("textStyle", kind is AnnotationKind.Text or AnnotationKind.Callout);
        ShowRow("font", kind is AnnotationKind.Text or AnnotationKind.Callout);
        ShowRow("fontSize", kind is AnnotationKind.Text or AnnotationKind.Callout);
        ShowRow("width", kind is AnnotationKind.Arrow or AnnotationKind.Line or AnnotationKind.Rectangle
            or AnnotationKind.Ellipse or AnnotationKind.Pen or AnnotationKind.Magnify);
        ShowRow("amount", kind is AnnotationKind.Blur or AnnotationKind.Pixelate or AnnotationKind.Step
            or AnnotationKind.Spotlight or AnnotationKind.Magnify);
        ShowRow("heads", kind is AnnotationKind.Arrow);
        // The renderer draws blur and pixelate at full strength whatever their opacity.
        ShowRow("opacity", kind is not (null or AnnotationKind.Blur or AnnotationKind.Pixelate));
        ShowRow("outline", kind is AnnotationKind.Text);
        ShowRow("dashed", kind is AnnotationKind.Arrow or AnnotationKind.Line or AnnotationKind.Rectangle
            or AnnotationKind.Ellipse or AnnotationKind.Pen or AnnotationKind.Callout);
        ShowRow("shadow", kind is not (null or AnnotationKind.Highlight or AnnotationKind.Blur
            or AnnotationKind.Pixelate or AnnotationKind.Spotlight));
        if (style is null) return;

        _colorLabel.Text = style.Kind switch
        {
            AnnotationKind.Text => "Text colour",
            AnnotationKind.Callout => "Border colour",
            AnnotationKind.Magnify => "Ring colour",
            _ => "Colour"
        };
        _fillLabel.Text = style.Kind switch
        {
            AnnotationKind.Text => "Background",
            AnnotationKind.Callout => "Bubble colour",
            AnnotationKind.Step => "Number colour",
            _ => "Fill"
        };
        _widthLabel.Text = style.Kind == AnnotationKind.Magnify ? "Ring width" : "Line width";
        _amountLabel.Text = style.Kind switch
        {
            AnnotationKind.Blur => "Blur strength",
            AnnotationKind.Pixelate => "Block size",
            AnnotationKind.Spotlight => "Darkness",
            AnnotationKind.Magnify => "Zoom",
            _ => "Size"
        };

        Refresh(() =>
        {
            _color.Value = style.Color;
            _fill.Value = style.Fill;
            _textColor.Value = style.TextColor;
            _outlineColor.Value = style.OutlineColor;
            _width.Value = style.Size / _unit;
            _fontSize.Value = (decimal)Math.Round(style.Size);
            _amount.Value = ToAmount(style);
            _opacity.Value = style.Opacity * 100;
            _shadow.IsChecked = style.Shadow;
            _dashed.IsChecked = style.Dashed;
            _outline.IsChecked = style.Outline;
            _heads.SelectedIndex = (int)style.Heads;
            // The style presets set a size once; the box shows none, as any size may since have
            // been typed.
            _textStyle.SelectedIndex = -1;
            _font.SelectedItem = style.FontFamily;
            _bold.IsChecked = style.Bold;
            _italic.IsChecked = style.Italic;
            SyncAlign(style.Align);
        });
    }

    /// <summary>
    /// A refresh after a re-render, left out while a slider or nudge is still being previewed or
    /// text is being typed, so the panel never jumps under the user's hand.
    /// </summary>
    private void RefreshPanelIfIdle()
    {
        if (_commitTimer.IsEnabled || _activeText is not null) return;
        RefreshPanel();
    }

    private void ShowRow(string row, bool visible) => _rows[row].IsVisible = visible;
}
