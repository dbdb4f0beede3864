/*
 * Exercises AnnotationDocument, the list of marks behind the screenshot editor. It covers the undo
 * and redo stack, the preview mode used while a mark is still being dragged, and the snapshot
 * handed out as Items. Annotations compare by content, so two Box calls with the same x are equal.
 */
using CaptureStudio.Core.Annotations;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>The screenshot editor's undoable list of marks.</summary>
public sealed class AnnotationDocumentTests
{
    /// <summary>
    /// Builds a 10 by 10 rectangle whose left edge is at x. Each x gives a distinct mark that still
    /// equals any other Box with that x.
    /// </summary>
    private static Annotation Box(double x) => new() { Kind = AnnotationKind.Rectangle, X1 = x, Y1 = 0, X2 = x + 10, Y2 = 10 };

    [Fact]
    public void AddUndoAndRedo()
    {
        var doc = new AnnotationDocument(100, 100);
        doc.Add(Box(1));
        doc.Add(Box(2));

        Assert.True(doc.Undo());
        Assert.Equal([Box(1)], doc.Items);
        Assert.True(doc.Redo());
        Assert.Equal([Box(1), Box(2)], doc.Items);
        Assert.False(doc.Redo());

        // Adding after an undo drops the redo branch, so Box(2) is gone for good and Box(3) takes
        // its place.
        doc.Undo();
        doc.Add(Box(3));
        Assert.False(doc.CanRedo);
        Assert.Equal([Box(1), Box(3)], doc.Items);
    }

    [Fact]
    public void CancelledPreviewLeavesNoTraceAndCommittedPreviewIsOneUndoStep()
    {
        var doc = new AnnotationDocument(100, 100);
        doc.Add(Box(1));

        // AddPreview shows the mark in Items at once and returns its index for later Preview
        // calls.
        var index = doc.AddPreview(Box(2));
        Assert.Equal(2, doc.Items.Count);
        doc.CancelPreview();
        Assert.Equal([Box(1)], doc.Items);

        index = doc.AddPreview(Box(2));
        doc.Preview(index, Box(5));
        doc.Preview(index, Box(7));
        doc.CommitPreview();
        Assert.Equal([Box(1), Box(7)], doc.Items);

        // The two preview moves and the commit undo together as one step. The first Undo removes
        // Box(7) and the second removes Box(1).
        doc.Undo();
        Assert.Equal([Box(1)], doc.Items);
        Assert.True(doc.CanUndo);
        doc.Undo();
        Assert.Empty(doc.Items);
        Assert.False(doc.CanUndo);
    }

    [Fact]
    public void ItemsReadEarlierStayUnchangedWhileTheDocumentChanges()
    {
        var doc = new AnnotationDocument(100, 100);
        doc.Add(Box(1));
        // Items is read once here, and none of the later edits may change this earlier list.
        var snapshot = doc.Items;

        doc.Replace(0, Box(9));
        doc.Add(Box(2));
        doc.Preview(1, Box(3));
        doc.Clear();

        Assert.Equal([Box(1)], snapshot);
    }
}
