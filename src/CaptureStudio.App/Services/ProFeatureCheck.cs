using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Licensing;

namespace CaptureStudio.App.Services;

/// <summary>
/// Which parts of an edit or a capture need Pro — the shared half of the gating.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="ProGate"/> because the editor and the capture surface ask the same question —
/// "does this use something a plan doesn't include?" — and differ only in what they do about the answer.
/// </remarks>
public static class ProFeatureCheck
{
    /// <summary>The video annotations that need Pro: step numbers, speech bubbles and spotlights.</summary>
    public static bool IsAdvanced(AnnotationKind kind)
        => kind is AnnotationKind.Step or AnnotationKind.Bubble
            or AnnotationKind.Dim;

    /// <summary>The image annotations that need Pro.</summary>
    public static bool IsAdvanced(CaptureStudio.Core.Annotations.AnnotationKind kind)
        => kind is CaptureStudio.Core.Annotations.AnnotationKind.Step
            or CaptureStudio.Core.Annotations.AnnotationKind.Callout
            or CaptureStudio.Core.Annotations.AnnotationKind.Spotlight
            or CaptureStudio.Core.Annotations.AnnotationKind.Magnify;

    /// <summary>
    /// Where <paramref name="doc"/> asks for something that needs Pro — readable for the "here is why" line.
    /// </summary>
    public static List<string> LockedIn(EditDocument doc, LicenceService licence)
    {
        var found = new List<string>();

        if (!licence.IsEnabled("editor.advanced"))
        {
            // Speeds are doubles, so a tolerance is used instead of equality; for example, 1.0004
            // still counts as normal speed.
            if (doc.Segments.Any(s => Math.Abs(s.Speed - 1) > 0.001))
                found.Add("speed changes");
            if (doc.Music is not null)
                found.Add("background music");
        }

        if (!licence.IsEnabled("annotations.advanced")
            && doc.Annotations.Any(a => IsAdvanced(a.Kind)))
            found.Add("speech bubbles, numbered steps or spotlights");

        // Only templates not found among the built-ins count as custom. A document with no
        // template id passes.
        if (!licence.IsEnabled("templates.custom")
            && doc.TemplateId is { } id
            && BuiltInTemplates.All.All(t => t.Id != id))
            found.Add("a custom template");

        return found;
    }
}
