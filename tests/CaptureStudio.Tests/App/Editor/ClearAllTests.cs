using CaptureStudio.Core.Annotations;
using CaptureStudio.Core.Capture;
using Xunit;

namespace CaptureStudio.Tests.App.Editor;

/// <summary>The image editor's "Clear all", which goes straight to the document.</summary>
public sealed class ClearAllTests
{
    /// <summary>Its button promises to remove every mark, the crop and the frame, with Ctrl+Z bringing them back.</summary>
    [Fact]
    public void ClearRemovesMarksCropAndFrameAsOneUndoStep()
    {
        var doc = new AnnotationDocument(100, 100);
        doc.Add(new Annotation { Kind = AnnotationKind.Arrow, X2 = 50, Y2 = 50 });
        doc.SetCrop(new PixelRect(10, 10, 40, 40));
        doc.SetFrame(new ImageFrame { Background = [0xFF0EA5E9] });

        doc.Clear();
        Assert.Empty(doc.Items);
        Assert.Null(doc.Crop);
        Assert.Null(doc.Frame);

        doc.Undo();
        Assert.Single(doc.Items);
        Assert.NotNull(doc.Crop);
        Assert.NotNull(doc.Frame);
    }
}
