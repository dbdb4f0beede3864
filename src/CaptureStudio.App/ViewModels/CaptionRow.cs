/*
 * Wraps one caption for in-place editing, copying its id, formatted time range and position once
 * at construction; only the text is observable, so only edits to it notify bindings.
 */
using CaptureStudio.Core.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaptureStudio.App.ViewModels;

/// <summary>One caption line, editable in place.</summary>
public sealed partial class CaptionRow : ObservableObject
{
    public CaptionRow(CaptionItem caption)
    {
        Id = caption.Id;
        // The range is fixed text: start and end seconds formatted by the timeline and joined with
        // an en dash.
        Range = CaptureStudio.App.Editor.TimelineControl.FormatTime(caption.Start.TotalSeconds)
                + " – " + CaptureStudio.App.Editor.TimelineControl.FormatTime(caption.End.TotalSeconds);
        _text = caption.Text;
        Position = caption.Position;
    }

    public Guid Id { get; }

    public string Range { get; }

    public CaptionPosition Position { get; }

    [ObservableProperty]
    private string _text;
}
