/*
 * Queue checks that the toolkit is ready and that any music file still exists. It then draws
 * overlay and title-card images into a fresh temp folder through BuildExtras and passes them to
 * EditRenderPlanner for a plan. The result is enqueued as a MediaJob that writes to the project's
 * exports folder, or beside the source when there is no project. A JobFinished handler deletes
 * that folder and, on success, records the export in the project. If building the job throws, the
 * catch deletes the folder and rethrows.
 */
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Projects;
using CaptureStudio.Imaging;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Services;

/// <summary>
/// Queues the edited video through the media toolkit: drawings become image layers, and a template's title
/// cards become intro and outro clips.
/// </summary>
public sealed class EditExportService(
    MediaToolkit toolkit,
    IProjectService projects,
    TemplateStore templates,
    ILogger<EditExportService> logger)
{
    /// <summary>
    /// A null ProjectFolder sends the output next to the source file and skips writing an export
    /// record.
    /// </summary>
    public sealed record ExportRequest(
        string SourcePath,
        MediaInfo Source,
        EditDocument Edit,
        ExportSettings Settings,
        string Title,
        string? ProjectFolder);

    public MediaJob Queue(ExportRequest request)
    {
        if (!toolkit.IsReady)
            throw new InvalidOperationException("Set up FFmpeg first (Converter page or Settings).");
        if (request.Edit.Music is { } music && !File.Exists(music.Path))
            throw new IOException($"The music file “{Path.GetFileName(music.Path)}” was moved or deleted. Choose it again or remove the music.");

        // The output size is worked out first so every overlay and card image is drawn at the
        // exact frame size of the export.
        var (width, height) = EditRenderPlanner.OutputSize(request.Source, request.Settings);
        // Overlay and card images go in a folder of their own, removed once the export has run.
        var temp = Path.Combine(Path.GetTempPath(), "CaptureStudio", "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);

        try
        {
            // Find may return null, in which case BuildExtras draws only captions and annotations,
            // with no watermark, lower third or cards.
            var extras = BuildExtras(request.Edit, templates.Find(request.Edit.TemplateId), width, height, temp);
            var (assets, plan) = EditRenderPlanner.Plan(request.SourcePath, request.Source, request.Edit,
                request.Settings, toolkit.Encoders, extras);

            var directory = request.ProjectFolder is not null
                ? Path.Combine(request.ProjectFolder, "exports")
                : Path.GetDirectoryName(request.SourcePath)!;
            Directory.CreateDirectory(directory);
            // The title is made file-name safe first, so a title such as "a/b" becomes "a_b"
            // before Unique picks a free name.
            var output = OutputPaths.Unique(directory, Sanitise(request.Title), "edited", plan.Extension);

            var job = new MediaJob(request.Title, assets, plan, output,
                EditRenderPlanner.TotalDuration(request.Edit, extras), Kind: "Export");

            // JobFinished fires for every job on the shared queue, so the handler ignores other
            // jobs and unsubscribes itself once its own job ends.
            void Finished(MediaJob finished)
            {
                if (!ReferenceEquals(finished, job)) return;
                toolkit.Queue.JobFinished -= Finished;
                TryDeleteFolder(temp);
                if (finished.State == MediaJobState.Completed && request.ProjectFolder is { } folder)
                    _ = RecordExportAsync(folder, finished.OutputPath, plan.Description);
            }
            // The handler is attached before Enqueue so it is already listening however quickly
            // the job finishes.
            toolkit.Queue.JobFinished += Finished;
            toolkit.Queue.Enqueue(job);
            return job;
        }
        catch
        {
            // Nothing was queued, so no finish will remove the folder.
            TryDeleteFolder(temp);
            throw;
        }
    }

    /// <summary>Draws the text and shapes as transparent images, one PNG per item, in the output frame.</summary>
    public static RenderExtras BuildExtras(EditDocument edit, VideoTemplate? template, int width, int height, string folder)
    {
        var overlays = new List<OverlayImage>();
        // One counter runs across captions and annotations so file names never repeat: two
        // captions and one annotation give caption-0, caption-1 and annotation-2.
        var number = 0;

        foreach (var caption in edit.Captions)
        {
            var path = Path.Combine(folder, $"caption-{number++}.png");
            File.WriteAllBytes(path, OverlayGraphics.Caption(caption.Text, caption.Position, width, height));
            overlays.Add(new OverlayImage(path, caption.Start, caption.End));
        }

        // Blur annotations are filtered out here and get no image layer.
        foreach (var annotation in edit.Annotations.Where(a => a.Kind is not AnnotationKind.Blur))
        {
            var path = Path.Combine(folder, $"annotation-{number++}.png");
            File.WriteAllBytes(path, OverlayGraphics.Annotation(annotation, width, height));
            overlays.Add(new OverlayImage(path, annotation.Start, annotation.End));
        }

        CardClip? intro = null, outro = null;
        if (template is not null)
        {
            if (template.Watermark is { } watermark && (!string.IsNullOrWhiteSpace(watermark.Text) || watermark.ImagePath is not null))
            {
                var path = Path.Combine(folder, "watermark.png");
                File.WriteAllBytes(path, OverlayGraphics.WatermarkImage(watermark, width, height));
                // Null start and end make the watermark cover the whole video.
                overlays.Add(new OverlayImage(path, null, null));
            }

            if (template.LowerThird is { } bar && !string.IsNullOrWhiteSpace(bar.Name))
            {
                var path = Path.Combine(folder, "lower-third.png");
                File.WriteAllBytes(path, OverlayGraphics.LowerThirdImage(bar, template, width, height));
                // The lower third is clipped to the edit's length: starting at 2 s for 5 s in a 6
                // s edit gives 2 s to 6 s, and a start at or past the end drops it entirely.
                var start = TimeSpan.FromSeconds(bar.StartSeconds);
                var end = start + TimeSpan.FromSeconds(bar.Seconds);
                if (start < edit.OutputDuration)
                    overlays.Add(new OverlayImage(path, start, end < edit.OutputDuration ? end : edit.OutputDuration));
            }

            // A card is only made when its title has visible text; otherwise intro or outro stays
            // null.
            if (template.Intro is { } introCard && !string.IsNullOrWhiteSpace(introCard.Title))
            {
                var path = Path.Combine(folder, "intro.png");
                File.WriteAllBytes(path, OverlayGraphics.Card(introCard, template, width, height));
                intro = new CardClip(path, TimeSpan.FromSeconds(introCard.Seconds));
            }

            if (template.Outro is { } outroCard && !string.IsNullOrWhiteSpace(outroCard.Title))
            {
                var path = Path.Combine(folder, "outro.png");
                File.WriteAllBytes(path, OverlayGraphics.Card(outroCard, template, width, height));
                outro = new CardClip(path, TimeSpan.FromSeconds(outroCard.Seconds));
            }
        }

        return new RenderExtras { Overlays = overlays, Intro = intro, Outro = outro };
    }

    private async Task RecordExportAsync(string projectFolder, string outputPath, string description)
    {
        try
        {
            var handle = await projects.LoadAsync(projectFolder);
            handle.Project.Exports.Add(new ExportRecord
            {
                RelativePath = Path.GetRelativePath(projectFolder, outputPath).Replace(Path.DirectorySeparatorChar, '/'),
                Preset = description
            });
            await projects.SaveAsync(handle);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not record the export in the project");
        }
    }

    private static string Sanitise(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A title that is empty or only whitespace after trimming falls back to "Video".
        return safe.Length == 0 ? "Video" : safe;
    }

    private static void TryDeleteFolder(string folder)
    {
        // The delete is recursive, removing every image written into the folder.
        try { Directory.Delete(folder, true); }
        catch (IOException) { /* Leftover temp files are harmless. */ }
    }
}
