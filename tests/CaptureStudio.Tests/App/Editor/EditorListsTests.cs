/*
 * Two headless Avalonia tests drive the video editor's view model against a real clip that
 * OpenAsync makes with FFmpeg's lavfi testsrc2 source in a temporary folder. The first adds a
 * caption, a zoom and a rectangle at the playhead, shows EditorView in a window, and checks the
 * first row of each list: its text, and that its buttons and the caption's Enter binding carry the
 * view model's commands with the row's item. The second splits an 8-second clip twice, deletes the
 * middle part, and checks where the timeline draws each remaining clip.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.App.Views;
using CaptureStudio.Core.Editing;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Editor;

/// <summary>The video editor's zoom, caption and shape lists, whose rows are built in code.</summary>
public sealed class EditorListsTests
{
    /// <summary>Each row shows its item, and its buttons and a caption's Enter reach the editor's commands.</summary>
    [AvaloniaFact]
    public async Task RowsShowTheirItemAndReachTheEditor()
    {
        // Holds the FFmpeg tools, the generated clip and the templates for this test, and is
        // deleted when the test ends.
        var folder = Directory.CreateTempSubdirectory("capturestudio-editor-").FullName;
        // Five seconds, so both playheads used below (1 and 4) fall inside the clip.
        var vm = await OpenAsync(folder, 5);
        var view = new EditorView { DataContext = vm };
        var window = new Window { Content = view };
        // The window is shown so the lists' rows are created and can be found in the visual tree.
        window.Show();
        // All three items start at the playhead, so the caption's range begins at 1 s, where the
        // jump check below expects it.
        vm.Playhead = 1;
        vm.NewCaptionText = "Hello";
        vm.AddCaptionCommand.Execute(null);
        vm.AddZoomCommand.Execute(null);
        vm.AddAnnotationOfKindCommand.Execute(AnnotationKind.Rect);
        // Queued UI work is run and layout is updated so each list has realised its row before Row
        // looks it up.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        // Each list holds a single item here, so the container at index 0 is the row under test.
        Control Row(string list) => view.FindControl<ItemsControl>(list)!.ContainerFromIndex(0)!;
        // Matches the button by command reference; Single fails if the row has no such button or
        // more than one.
        Button ButtonFor(Control row, object command) => row.GetVisualDescendants().OfType<Button>().Single(b => ReferenceEquals(b.Command, command));

        var caption = Row("CaptionList");
        Assert.Contains(caption.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.Captions[0].Range);
        Assert.Same(vm.Captions[0], ButtonFor(caption, vm.RemoveCaptionCommand).CommandParameter);
        // The caption's text box is expected to carry exactly one key binding, the Enter one.
        var enter = caption.GetVisualDescendants().OfType<TextBox>().Single().KeyBindings.Single();
        Assert.Same(vm.ApplyCaptionTextCommand, enter.Command);
        // Only the row's text changes here; running the binding's command must carry it into the
        // session's document.
        vm.Captions[0].Text = "Changed";
        enter.Command!.Execute(enter.CommandParameter);
        Assert.Equal("Changed", vm.Session!.Document.Captions[0].Text);
        window.UpdateLayout();
        // Moving to 4 s, away from the caption, makes the jump back to 1 s observable; the check
        // allows three decimals.
        vm.Playhead = 4;
        ButtonFor(Row("CaptionList"), vm.JumpToCaptionCommand).Command!.Execute(vm.Captions[0]);
        Assert.Equal(1, vm.Playhead, 3);

        var zoom = Row("ZoomList");
        Assert.Contains(zoom.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.Zooms[0].Range);
        Assert.Same(vm.Zooms[0], ButtonFor(zoom, vm.RemoveZoomCommand).CommandParameter);

        var shape = Row("ShapeList");
        // The row's coloured dot is its single Ellipse, whose solid fill must match the
        // annotation's colour string.
        Assert.Equal(Color.Parse(vm.Annotations[0].Color), ((ISolidColorBrush)shape.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Single().Fill!).Color);
        // The label text block is the one with exactly three inlines: label, separator and range.
        Assert.Equal([vm.Annotations[0].Label, " · ", vm.Annotations[0].Range],
            shape.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Inlines?.Count == 3).Inlines!.OfType<Run>().Select(r => r.Text));
        Assert.Same(vm.Annotations[0], ButtonFor(shape, vm.JumpToAnnotationCommand).CommandParameter);
        ButtonFor(shape, vm.RemoveAnnotationCommand).Command!.Execute(vm.Annotations[0]);
        // The rectangle was the document's only annotation, so removing it leaves the list empty.
        Assert.Empty(vm.Session.Document.Annotations);

        window.Close();
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>After a split and a delete, the timeline draws each clip from its start to its end in the output.</summary>
    [AvaloniaFact]
    public async Task TimelineClipsEndWhereTheyEndAfterASplitAndADelete()
    {
        var folder = Directory.CreateTempSubdirectory("capturestudio-editor-").FullName;
        var vm = await OpenAsync(folder, 8);
        // Splitting at 2 s and 4 s gives three parts: 0–2, 2–4 and 4–8.
        foreach (var at in new[] { 2.0, 4.0 })
        {
            vm.Playhead = at;
            vm.SplitCommand.Execute(null);
        }
        // Index 1 is the middle part, 2–4.
        vm.SelectedSegment = 1;
        vm.DeleteSegmentCommand.Execute(null);

        // With 2–4 gone, the 4–8 part follows straight after 0–2 in the output, so it is drawn
        // from 2 to 6; rounding to one decimal absorbs frame-boundary differences.
        Assert.Equal([(0, 2), (2, 6)], vm.Timeline.Segments.Select(s => (Math.Round(s.Start, 1), Math.Round(s.End, 1))));
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>An editor, as the program makes it, with a test video of the given seconds open.</summary>
    private static async Task<EditorViewModel> OpenAsync(string folder, int seconds)
    {
        // Tools go into the test's own folder; the test fails here if FFmpeg cannot be made ready.
        var toolkit = new MediaToolkit(() => null!, Path.Combine(folder, "tools"), NullLoggerFactory.Instance);
        Assert.True(await toolkit.EnsureReadyAsync());
        var clip = Path.Combine(folder, "clip.mp4");
        // A 320×240, 25 fps test pattern of the given length, in yuv420p; the exit is awaited so
        // the file is complete before it is opened.
        using (var ffmpeg = Process.Start(toolkit.Ffmpeg!.FfmpegPath,
                   new[] { "-v", "error", "-f", "lavfi", "-i", $"testsrc2=s=320x240:r=25:d={seconds}", "-pix_fmt", "yuv420p", clip }))
            await ffmpeg.WaitForExitAsync();
        // Only what opening, editing and showing a video reach is real; the rest is never called here.
        var vm = new EditorViewModel(toolkit, new FfmpegSetupViewModel(toolkit, null!, new DialogService(), null!),
            new MediaQueueViewModel(toolkit, null!, null!), null!, new DialogService(), null!,
            new TemplateStore(Path.Combine(folder, "templates")), null!, null!, NullLogger<EditorViewModel>.Instance);
        await vm.OpenAsync(clip, null);
        return vm;
    }
}
