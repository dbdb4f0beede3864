using CaptureStudio.Core.Capture;

namespace CaptureStudio.Core.Annotations;

/// <summary>
/// The marks on one screenshot, with undo and redo, plus a crop and a backdrop frame.
/// Every state is immutable and swapped whole, so the renderer can read <see cref="Items"/>
/// on a worker thread while the editor changes the document.
/// </summary>
public sealed class AnnotationDocument
{
    private sealed record State(Annotation[] Items, PixelRect? Crop, ImageFrame? Frame);

    private readonly Stack<State> _undo = new();
    private readonly Stack<State> _redo = new();
    private State _state = new([], null, null);

    /// <summary>The state before the pending preview, or null when nothing is being previewed.</summary>
    private State? _previewBase;

    public AnnotationDocument(int imageWidth, int imageHeight)
    {
        ImageWidth = imageWidth;
        ImageHeight = imageHeight;
    }

    public int ImageWidth { get; }
    public int ImageHeight { get; }

    public IReadOnlyList<Annotation> Items => _state.Items;
    public PixelRect? Crop => _state.Crop;
    public ImageFrame? Frame => _state.Frame;

    /// <summary>True once any edit has been committed.</summary>
    public bool HasChanges { get; private set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The number a new step badge gets: one above the highest in use.</summary>
    public int NextStepNumber =>
        _state.Items.Where(a => a.Kind == AnnotationKind.Step).Select(a => a.Number).DefaultIfEmpty(0).Max() + 1;

    public event EventHandler? Changed;

    public void Add(Annotation annotation) => Commit(_state with { Items = [.. _state.Items, annotation] });

    public void Replace(int index, Annotation annotation) => Commit(_state with { Items = With(index, annotation) });

    public void RemoveAt(int index) =>
        Commit(_state with { Items = _state.Items.Where((_, i) => i != index).ToArray() });

    /// <summary>Removes every mark, the crop and the frame, as one undo step.</summary>
    public void Clear() => Commit(_state with { Items = [], Crop = null, Frame = null });

    /// <summary>Moves a mark to the top (drawn last) or the bottom; returns its new index.</summary>
    public int Reorder(int index, bool toFront)
    {
        var item = _state.Items[index];
        var rest = _state.Items.Where((_, i) => i != index);
        Commit(_state with { Items = toFront ? [.. rest, item] : [item, .. rest] });
        return toFront ? _state.Items.Length - 1 : 0;
    }

    public void SetCrop(PixelRect? crop) => Commit(_state with { Crop = crop });

    public void SetFrame(ImageFrame? frame) => Commit(_state with { Frame = frame });

    /// <summary>Adds a mark that is still being drawn; it becomes an undo step only on <see cref="CommitPreview"/>.</summary>
    public int AddPreview(Annotation annotation)
    {
        _previewBase ??= _state;
        Show(_state with { Items = [.. _state.Items, annotation] });
        return _state.Items.Length - 1;
    }

    /// <summary>Shows a changed mark while it is dragged or typed, without an undo step.</summary>
    public void Preview(int index, Annotation annotation)
    {
        _previewBase ??= _state;
        Show(_state with { Items = With(index, annotation) });
    }

    /// <summary>Makes everything previewed since the last commit one undo step.</summary>
    public void CommitPreview()
    {
        if (_previewBase is null) return;
        Commit(_state);
    }

    /// <summary>Returns to the state before the preview began.</summary>
    public void CancelPreview()
    {
        if (_previewBase is not { } before) return;
        _previewBase = null;
        Show(before);
    }

    public bool Undo() => Step(_undo, _redo);

    public bool Redo() => Step(_redo, _undo);

    private bool Step(Stack<State> from, Stack<State> to)
    {
        CancelPreview();
        if (from.Count == 0) return false;
        to.Push(_state);
        HasChanges = true;
        Show(from.Pop());
        return true;
    }

    private Annotation[] With(int index, Annotation annotation)
    {
        var items = (Annotation[])_state.Items.Clone();
        items[index] = annotation;
        return items;
    }

    /// <summary>One undo step: the state before any pending preview is what undo returns to.</summary>
    private void Commit(State next)
    {
        _undo.Push(_previewBase ?? _state);
        _previewBase = null;
        _redo.Clear();
        HasChanges = true;
        Show(next);
    }

    private void Show(State next)
    {
        _state = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
