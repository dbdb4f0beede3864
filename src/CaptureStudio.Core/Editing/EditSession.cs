/*
 * Holds an editable cut list for one recording and keeps zooms, captions, annotations, music and
 * volume in step with it. The output timeline is the segments played back to back, each at its own
 * speed. Locate, OutputToSource and SourceToOutput convert between output and source time. Every
 * edit goes through Apply, which clones the current document, changes and normalises the clone,
 * and pushes the old document onto the undo stack. A merge flag lets a drag or a split followed by
 * a trim count as a single undo step.
 */
using CaptureStudio.Core;

namespace CaptureStudio.Core.Editing;

/// <summary>Undoable, event-friendly editing model for one recorded project.</summary>
public sealed class EditSession
{
    /// <summary>
    /// Raised after every Apply, Undo and Redo, once the new Document is in place.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Whole-document snapshots. Undo and Redo swap these with Document and never rebuild one from
    /// a change.
    /// </summary>
    private readonly Stack<EditDocument> _undo = new();
    private readonly Stack<EditDocument> _redo = new();
    /// <summary>
    /// Set to true right after an edit that a following edit with mergeWithPrevious may join. Apply
    /// clears it, so any other edit breaks the chain.
    /// </summary>
    private bool _merge;

    /// <summary>Shortest piece editing can create: short enough for precision, long
    /// enough that dragging over a brief remainder cannot create an accidental sliver.</summary>
    public static readonly TimeSpan MinimumSegment = TimeSpan.FromMilliseconds(100);

    /// <summary>Speed choices shared by the player and export. PowerPoint-style
    /// slow/fast steps, deliberately modest extremes.</summary>
    public static readonly double[] Speeds = { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4 };

    public EditSession(TimeSpan sourceDuration, EditDocument? document = null)
    {
        // A zero or negative duration would leave nothing for ForSource or the clamps to work
        // within.
        if (sourceDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(sourceDuration), "The video has no duration.");
        SourceDuration = sourceDuration;
        // A supplied document with segments is cloned and sanitised against this duration. A null
        // or empty one becomes a single segment covering the whole source.
        Document = document is { Segments.Count: > 0 }
            ? Sanitise(document.Clone(), sourceDuration)
            : EditDocument.ForSource(sourceDuration);
    }

    public TimeSpan SourceDuration { get; }
    public EditDocument Document { get; private set; }
    public TimeSpan OutputDuration => Document.OutputDuration;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Whether nothing at all has been changed: one uncut segment at normal
    /// speed, no regions, no music, no volume change. Lets an export skip the render
    /// and keep the untouched recording.</summary>
    public bool IsUnedited => Document.Segments.Count == 1
        && Document.Segments[0].SourceIn == TimeSpan.Zero
        && Document.Segments[0].SourceOut == SourceDuration
        && Document.Segments[0].Speed == 1
        && Document.Zooms.Count == 0
        && Document.Captions.Count == 0
        && Document.Annotations.Count == 0
        && Document.Music == null
        && Document.Volume == 1
        && !Document.Muted;

    /// <summary>
    /// Output durations 2s and 3s: output 2.5s gives (1, 0.5s). Exactly 2s gives (1, 0), so a
    /// boundary counts as the start of the next segment. 5s or more is clamped and gives (1, 3s).
    /// </summary>
    public (int Index, TimeSpan Local) Locate(TimeSpan output)
    {
        output = Clamp(output, TimeSpan.Zero, OutputDuration);
        var cursor = TimeSpan.Zero;
        for (var i = 0; i < Document.Segments.Count; i++)
        {
            var duration = Document.Segments[i].OutputDuration;
            // The last segment takes any remaining time, so the end of the timeline resolves to
            // the end of that segment.
            if (output < cursor + duration || i == Document.Segments.Count - 1)
                return (i, Clamp(output - cursor, TimeSpan.Zero, duration));
            cursor += duration;
        }
        // Reached only when there are no segments.
        return (0, TimeSpan.Zero);
    }

    /// <summary>
    /// Sums the output lengths of the segments before index. Index 0 gives zero.
    /// </summary>
    public TimeSpan SegmentStart(int index) => TimeSpan.FromTicks(Document.Segments.Take(index).Sum(s => s.OutputDuration.Ticks));

    public TimeSpan OutputToSource(TimeSpan output)
    {
        var (index, local) = Locate(output);
        var segment = Document.Segments[index];
        // Local output time is scaled by speed. At speed 2, 1s into a segment starting at source
        // 10s maps to source 12s.
        return segment.SourceIn + TimeSpan.FromTicks((long)(local.Ticks * segment.Speed));
    }

    public TimeSpan? SourceToOutput(TimeSpan source)
    {
        var output = TimeSpan.Zero;
        foreach (var segment in Document.Segments)
        {
            // Ranges are half-open, so a segment's SourceOut is not inside it. Source time that
            // was cut out matches no segment, and the method returns null.
            if (source >= segment.SourceIn && source < segment.SourceOut)
                return output + TimeSpan.FromTicks((long)((source - segment.SourceIn).Ticks / segment.Speed));
            output += segment.OutputDuration;
        }
        return null;
    }

    /// <summary>Turn recorded clicks into zoom regions on the edit timeline, positioned
    /// by where the cursor actually was at that moment (from the cursor samples).
    /// Existing regions win over suggestions. Returns how many were added; the change
    /// is one undo step. The cursor maths lives in <see cref="ClickLog.PlanZooms"/>,
    /// shared with the desktop app's export.</summary>
    public int AutoZoom(IReadOnlyList<ClickEvent> clicks, double scale = 1.8)
    {
        var zooms = new List<ZoomRegion>();
        foreach (var (start, end, centerX, centerY) in ClickLog.PlanZooms(clicks))
        {
            // A suggested zoom whose start falls in a cut-out part of the source is dropped.
            if (SourceToOutput(start) is not { } outputStart) continue;
            // An end removed by a cut falls back to the planned length.
            var outputEnd = Clamp(SourceToOutput(end) ?? outputStart + (end - start), outputStart, OutputDuration);
            // Checks both the existing zooms and the suggestions already accepted in this call, so
            // an earlier zoom takes precedence over an overlapping later one.
            if (Document.Zooms.Concat(zooms).Any(z => z.Start < outputEnd && z.End > outputStart)) continue;
            if (outputEnd - outputStart < TimeSpan.FromMilliseconds(500)) continue;
            zooms.Add(new ZoomRegion
            {
                Start = outputStart, End = outputEnd,
                CenterX = Math.Clamp(centerX, 0, 1),
                CenterY = Math.Clamp(centerY, 0, 1),
                Scale = Math.Clamp(scale, 1.25, 4),
            });
        }
        // Adds fresh copies of the suggestions in a single Apply, so the whole batch is one undo
        // step.
        if (zooms.Count > 0)
            Apply(d => d.Zooms.AddRange(zooms.Select(z => new ZoomRegion
            {
                Start = z.Start, End = z.End, CenterX = z.CenterX, CenterY = z.CenterY, Scale = z.Scale,
            })));
        return zooms.Count;
    }

    public bool Split(TimeSpan output)
    {
        var (index, local) = Locate(output);
        var segment = Document.Segments[index];
        // Converts the cut to source time the same way OutputToSource does. Segment 0–10s at speed
        // 2, cut at output 1s, gives source 2s.
        var sourceCut = segment.SourceIn + TimeSpan.FromTicks((long)(local.Ticks * segment.Speed));
        // Both halves must keep at least MinimumSegment of source time, so a cut within 100ms of
        // either edge is refused.
        if (sourceCut - segment.SourceIn < MinimumSegment || segment.SourceOut - sourceCut < MinimumSegment) return false;

        Apply(d =>
        {
            var original = d.Segments[index];
            // The new right half keeps the original speed. Output time is unchanged, so overlays
            // need no shifting.
            d.Segments.Insert(index + 1, new EditSegment
            {
                SourceIn = sourceCut, SourceOut = original.SourceOut, Speed = original.Speed,
            });
            original.SourceOut = sourceCut;
        });
        return true;
    }

    public bool Delete(int index)
    {
        // The last remaining segment can't be deleted, since the timeline must stay non-empty.
        if (Document.Segments.Count <= 1 || index < 0 || index >= Document.Segments.Count) return false;
        // Start and length are measured on the current document before the clone, then used to
        // pull later overlays back by that length.
        var start = SegmentStart(index);
        var length = Document.Segments[index].OutputDuration;
        Apply(d => { d.Segments.RemoveAt(index); ShiftAfterRemoval(d, start, length); });
        return true;
    }

    public bool TrimStartTo(TimeSpan output)
    {
        // The kept part and the removed part must each be at least MinimumSegment long.
        if (output < MinimumSegment || OutputDuration - output < MinimumSegment) return false;
        if (!SplitIfInside(output)) return false;
        // After the split, output lies on a boundary, and Locate returns the segment that begins
        // there. Removing everything before that index trims exactly to output.
        var (index, _) = Locate(output);
        // Merges with the split SplitIfInside may have made, so the cut and the trim undo
        // together.
        Apply(d => { d.Segments.RemoveRange(0, index); ShiftAfterRemoval(d, TimeSpan.Zero, output); }, mergeWithPrevious: true);
        return true;
    }

    public bool TrimEndTo(TimeSpan output)
    {
        if (output < MinimumSegment || OutputDuration - output < MinimumSegment) return false;
        if (!SplitIfInside(output)) return false;
        var (index, _) = Locate(output);
        // Measured before the change, this is the length of the tail that is removed.
        var removed = OutputDuration - output;
        Apply(d => { d.Segments.RemoveRange(index, d.Segments.Count - index); ShiftAfterRemoval(d, output, removed); }, mergeWithPrevious: true);
        return true;
    }

    public void SetSpeed(int index, double speed)
    {
        speed = Math.Clamp(speed, 0.25, 4);
        // Out-of-range indexes and a speed equal to the current one make no change and leave no
        // undo step.
        if (index < 0 || index >= Document.Segments.Count || Math.Abs(Document.Segments[index].Speed - speed) < 1e-9) return;
        var start = SegmentStart(index);
        var oldLength = Document.Segments[index].OutputDuration;
        Apply(d =>
        {
            d.Segments[index].Speed = speed;
            var newLength = d.Segments[index].OutputDuration;
            // The ratio of new length to old. It scales overlay times that fall inside the
            // re-timed segment.
            var ratio = newLength.Ticks / (double)oldLength.Ticks;
            // Times before the segment stay put. Times after it move by the change in length.
            // Times inside scale from its start. With start 2s, old length 4s and new length 2s,
            // 4s becomes 3s and 8s becomes 6s.
            TimeSpan Map(TimeSpan t) => t <= start ? t : t >= start + oldLength
                ? t + (newLength - oldLength) : start + TimeSpan.FromTicks((long)((t - start).Ticks * ratio));
            foreach (var z in d.Zooms) { z.Start = Map(z.Start); z.End = Map(z.End); }
            foreach (var c in d.Captions) { c.Start = Map(c.Start); c.End = Map(c.End); }
            foreach (var a in d.Annotations) { a.Start = Map(a.Start); a.End = Map(a.End); }
            Normalise(d);
        });
    }

    public bool AddZoom(TimeSpan start, TimeSpan length, double centerX, double centerY, double scale = 2)
    {
        start = Clamp(start, TimeSpan.Zero, OutputDuration);
        var end = Clamp(start + length, TimeSpan.Zero, OutputDuration);
        // Walks the zooms in start order. A start inside an existing zoom is refused. A later zoom
        // that begins before the requested end shortens this one to stop there.
        foreach (var existing in Document.Zooms.OrderBy(z => z.Start))
        {
            if (existing.Start <= start && existing.End > start) return false;
            if (existing.Start > start && existing.Start < end) end = existing.Start;
        }
        // Anything under 500ms, including after shortening, is refused.
        if (end - start < TimeSpan.FromMilliseconds(500)) return false;
        Apply(d => d.Zooms.Add(new ZoomRegion
        {
            Start = start, End = end, CenterX = Math.Clamp(centerX, 0, 1), CenterY = Math.Clamp(centerY, 0, 1), Scale = Math.Clamp(scale, 1.25, 4),
        }));
        return true;
    }

    public void UpdateZoom(int index, double? centerX = null, double? centerY = null, double? scale = null)
    {
        // Only position and scale change here; start and end stay as they are.
        if (index < 0 || index >= Document.Zooms.Count) return;
        Apply(d =>
        {
            var z = d.Zooms[index];
            z.CenterX = Math.Clamp(centerX ?? z.CenterX, 0, 1);
            z.CenterY = Math.Clamp(centerY ?? z.CenterY, 0, 1);
            z.Scale = Math.Clamp(scale ?? z.Scale, 1.25, 4);
        });
    }

    public void RemoveZoom(int index)
    {
        if (index >= 0 && index < Document.Zooms.Count) Apply(d => d.Zooms.RemoveAt(index));
    }

    /// <summary>
    /// Returns -1 when no zoom covers output. The end is exclusive.
    /// </summary>
    public int ZoomAt(TimeSpan output) => Document.Zooms.FindIndex(z => output >= z.Start && output < z.End);

    public CaptionItem? AddCaption(TimeSpan start, TimeSpan length, string text, CaptionPosition position = CaptionPosition.Bottom)
    {
        text = text.Trim();
        start = Clamp(start, TimeSpan.Zero, OutputDuration);
        var end = Clamp(start + length, TimeSpan.Zero, OutputDuration);
        // Blank text or a caption shorter than 200ms is refused and null is returned.
        if (text.Length == 0 || end - start < TimeSpan.FromMilliseconds(200)) return null;
        var caption = new CaptionItem { Start = start, End = end, Text = text, Position = position };
        // The stored caption takes the Id of the local one so that the lookup below finds it. The
        // method returns the caption held by the new Document, not the local object.
        Apply(d => d.Captions.Add(new CaptionItem { Id = caption.Id, Start = start, End = end, Text = text, Position = position }));
        return Document.Captions.First(c => c.Id == caption.Id);
    }

    public void UpdateCaption(Guid id, string? text = null, TimeSpan? start = null, TimeSpan? end = null, CaptionPosition? position = null)
    {
        if (Document.Captions.All(c => c.Id != id)) return;
        Apply(d =>
        {
            var c = d.Captions.First(c => c.Id == id);
            // Text that is blank after trimming is ignored, so the old text stays.
            if (text is { } t && t.Trim().Length > 0) c.Text = t.Trim();
            c.Start = Clamp(start ?? c.Start, TimeSpan.Zero, OutputDuration);
            c.End = Clamp(end ?? c.End, TimeSpan.Zero, OutputDuration);
            c.Position = position ?? c.Position;
            // Reversed times are swapped rather than rejected.
            if (c.End < c.Start) (c.Start, c.End) = (c.End, c.Start);
        });
    }

    public void RemoveCaption(Guid id) => Apply(d => d.Captions.RemoveAll(c => c.Id == id));

    public VideoAnnotation? AddAnnotation(AnnotationKind kind, TimeSpan start, TimeSpan length, string color = "#EF4444")
    {
        start = Clamp(start, TimeSpan.Zero, OutputDuration);
        var end = Clamp(start + length, TimeSpan.Zero, OutputDuration);
        // Annotations shorter than 200ms are refused.
        if (end - start < TimeSpan.FromMilliseconds(200)) return null;
        var item = new VideoAnnotation { Kind = kind, Start = start, End = end, Color = color };
        // Each kind gets a default box in 0–1 frame coordinates. Kinds not listed keep the
        // VideoAnnotation defaults.
        switch (kind)
        {
            case AnnotationKind.Highlight:
                item.X1 = 0.30; item.Y1 = 0.40; item.X2 = 0.70; item.Y2 = 0.50; break;
            case AnnotationKind.Text:
                item.X1 = 0.30; item.Y1 = 0.42; item.X2 = 0.70; item.Y2 = 0.52;
                // When the color is left at its default, text annotations use "#FFFFFF" instead.
                item.Text = "Your text"; item.Color = color == "#EF4444" ? "#FFFFFF" : color;
                item.Fill = "#B0000000"; break;
            case AnnotationKind.Bubble:
                item.X1 = 0.38; item.Y1 = 0.30; item.X2 = 0.68; item.Y2 = 0.46;
                item.TailX = 0.34; item.TailY = 0.60; item.Text = "Click here";
                item.Fill = "#FFFFFF"; item.TextColor = "#111827"; item.FontSize = 0.042; break;
            case AnnotationKind.Step:
                // A step is a point, so both corners are the frame centre.
                item.X1 = 0.5; item.Y1 = 0.5; item.X2 = 0.5; item.Y2 = 0.5;
                // A new step number is the highest number plus one, as in DuplicateAnnotation, so a
                // removed step leaves no number to repeat.
                item.Number = Document.Annotations.Where(a => a.Kind == AnnotationKind.Step)
                    .Select(a => a.Number).DefaultIfEmpty(0).Max() + 1; break;
            case AnnotationKind.Blur:
            case AnnotationKind.Dim:
                item.X1 = 0.35; item.Y1 = 0.35; item.X2 = 0.65; item.Y2 = 0.60; break;
        }
        // Stores a Clone of item and returns the instance held by the new Document.
        Apply(d => d.Annotations.Add(Copy(item)));
        return Document.Annotations.First(a => a.Id == item.Id);
    }

    public void UpdateAnnotation(
        Guid id,
        double? x1 = null, double? y1 = null, double? x2 = null, double? y2 = null,
        TimeSpan? start = null, TimeSpan? end = null, string? color = null,
        AnnotationKind? kind = null, bool merge = false)
    {
        if (Document.Annotations.All(a => a.Id != id)) return;
        Apply(d =>
        {
            var a = d.Annotations.First(a => a.Id == id);
            a.X1 = Math.Clamp(x1 ?? a.X1, 0, 1);
            a.Y1 = Math.Clamp(y1 ?? a.Y1, 0, 1);
            a.X2 = Math.Clamp(x2 ?? a.X2, 0, 1);
            a.Y2 = Math.Clamp(y2 ?? a.Y2, 0, 1);
            a.Start = Clamp(start ?? a.Start, TimeSpan.Zero, OutputDuration);
            a.End = Clamp(end ?? a.End, TimeSpan.Zero, OutputDuration);
            // Reversed times are swapped after clamping.
            if (a.End < a.Start) (a.Start, a.End) = (a.End, a.Start);
            a.Color = color ?? a.Color;
            a.Kind = kind ?? a.Kind;
        }, mergeWithPrevious: merge);
        // Set after Apply so that the next call passing merge=true joins this undo step. Repeated
        // drag updates therefore undo as one.
        _merge = true;
    }

    public void RemoveAnnotation(Guid id) => Apply(d => d.Annotations.RemoveAll(a => a.Id == id));

    /// <summary>Application for the properties panel. Merges repeated slider moves
    /// into one undo step, like moving a zoom region, and clamps every field into
    /// the documented range since a panel trusts this.</summary>
    public void EditAnnotation(Guid id, Action<VideoAnnotation> change, bool merge = false)
    {
        if (Document.Annotations.All(a => a.Id != id)) return;
        Apply(d =>
        {
            var a = d.Annotations.First(a => a.Id == id);
            // The caller may change any field. The clamps that follow bring the ranged fields back
            // into bounds.
            change(a);
            a.Thickness = Math.Clamp(a.Thickness, 0.002, 0.02);
            a.FontSize = Math.Clamp(a.FontSize, 0.02, 0.15);
            a.Strength = Math.Clamp(a.Strength, 1, 10);
            a.TailX = Math.Clamp(a.TailX, 0, 1);
            a.TailY = Math.Clamp(a.TailY, 0, 1);
            a.Number = Math.Clamp(a.Number, 0, 999);
        }, mergeWithPrevious: merge);
        // Same merge chaining as UpdateAnnotation.
        _merge = true;
    }

    public VideoAnnotation? DuplicateAnnotation(Guid id)
    {
        var source = Document.Annotations.FirstOrDefault(a => a.Id == id);
        if (source == null) return null;
        var copy = source.Clone();
        copy.Id = Guid.NewGuid();
        // Offset slightly so the copy doesn't sit exactly on top of the original.
        var offset = Math.Min(0.03, 1 - Math.Max(copy.X1, copy.X2));
        var vOffset = Math.Min(0.03, 1 - Math.Max(copy.Y1, copy.Y2));
        copy.X1 += offset; copy.X2 += offset;
        copy.Y1 += vOffset; copy.Y2 += vOffset;
        copy.TailX = Math.Clamp(copy.TailX + offset, 0, 1);
        copy.TailY = Math.Clamp(copy.TailY + vOffset, 0, 1);
        // A copied step gets the next free number, as AddAnnotation does.
        if (copy.Kind == AnnotationKind.Step)
            copy.Number = Document.Annotations.Where(a => a.Kind == AnnotationKind.Step)
                .Select(a => a.Number).DefaultIfEmpty(0).Max() + 1;
        Apply(d => d.Annotations.Add(copy.Clone()));
        return Document.Annotations.First(a => a.Id == copy.Id);
    }

    /// <summary>
    /// Start is inclusive and end exclusive, matching ZoomAt.
    /// </summary>
    public IEnumerable<VideoAnnotation> AnnotationsAt(TimeSpan output)
        => Document.Annotations.Where(a => output >= a.Start && output < a.End);

    /// <summary>
    /// Stores a new MusicTrack with its volume clamped to 0–1.5 and its fade to 0–10s. Null removes
    /// the music. Normalise also removes a track whose path is blank.
    /// </summary>
    public void SetMusic(MusicTrack? music) => Apply(d => d.Music = music is null ? null : new MusicTrack
    {
        Path = music.Path,
        Volume = Math.Clamp(music.Volume, 0, 1.5),
        Loop = music.Loop,
        DuckUnderVoice = music.DuckUnderVoice,
        FadeOutSeconds = Math.Clamp(music.FadeOutSeconds, 0, 10),
    });

    static VideoAnnotation Copy(VideoAnnotation a) => a.Clone();

    public void SetVolume(double volume, bool muted) => Apply(d =>
    {
        // Voice volume may go up to 2. This range is wider than the one for music.
        d.Volume = Math.Clamp(volume, 0, 2);
        d.Muted = muted;
    });

    /// <summary>
    /// Stored as given, with no check.
    /// </summary>
    public void SetTemplate(string templateId) => Apply(d => d.TemplateId = templateId);

    /// <summary>
    /// Reset is an undoable step. TemplateId is not touched.
    /// </summary>
    public void Reset() => Apply(d =>
    {
        var fresh = EditDocument.ForSource(SourceDuration);
        d.Segments = fresh.Segments;
        d.Zooms.Clear();
        d.Captions.Clear();
        d.Annotations.Clear();
        d.Music = null;
        d.Volume = 1;
        d.Muted = false;
    });

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        // The current document goes to the redo stack. _merge is left as it is.
        _redo.Push(Document);
        Document = _undo.Pop();
        Changed?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Push(Document);
        Document = _redo.Pop();
        Changed?.Invoke();
        return true;
    }

    /// <summary>A trim drag must create one cut, not one cut every mouse step.</summary>
    bool SplitIfInside(TimeSpan output)
    {
        var (index, local) = Locate(output);
        // Cleared first so that a trim with no split doesn't merge into whatever edit came before
        // it.
        _merge = false;
        // A time that falls exactly on a segment boundary needs no cut, and returning true lets
        // the trim go ahead as its own step.
        if (local == TimeSpan.Zero || local == Document.Segments[index].OutputDuration) return true;
        var result = Split(output);
        // Split's own Apply cleared the flag. It is set again only when a cut was made, so the
        // trim that follows merges with it.
        _merge = result;
        return result;
    }

    void Apply(Action<EditDocument> change, bool mergeWithPrevious = false)
    {
        // The change runs on the result of Clone(). The current Document is what goes onto the
        // undo stack.
        var next = Document.Clone();
        change(next);
        Normalise(next);
        // The old document is kept unless the caller asks to merge and the previous edit allowed
        // it. In that case the snapshot pushed before the first merged edit becomes the single
        // undo point.
        if (!mergeWithPrevious || !_merge) _undo.Push(Document);
        _merge = false;
        // Any new edit makes the redo history invalid.
        _redo.Clear();
        Document = next;
        Changed?.Invoke();
    }

    /// <summary>Removed moments cannot keep a hidden zoom, caption, or step overlay
    /// counting down behind them. Moments after the removal close the gap.</summary>
    static void ShiftAfterRemoval(EditDocument d, TimeSpan start, TimeSpan length)
    {
        var end = start + length;
        // With start 2s and length 3s, 1s stays, 6s becomes 3s, and 3s collapses to 2s. Items that
        // lie wholly inside the removed span shrink to zero length, and Normalise then drops them.
        TimeSpan Map(TimeSpan z) => z <= start ? z : z >= end ? z - length : start;
        foreach (var z in d.Zooms) { z.Start = Map(z.Start); z.End = Map(z.End); }
        foreach (var c in d.Captions) { c.Start = Map(c.Start); c.End = Map(c.End); }
        foreach (var a in d.Annotations) { a.Start = Map(a.Start); a.End = Map(a.End); }
    }

    static void Normalise(EditDocument d)
    {
        var total = d.OutputDuration;
        // Zooms need 300ms. Captions and annotations need 100ms. Anything that starts at or after
        // the timeline end is removed.
        d.Zooms.RemoveAll(z => z.End - z.Start < TimeSpan.FromMilliseconds(300) || z.Start >= total);
        foreach (var zoom in d.Zooms) zoom.End = Clamp(zoom.End, zoom.Start, total);
        d.Zooms.Sort((a, b) => a.Start.CompareTo(b.Start));
        // After sorting, an overlap is resolved by ending the earlier zoom where the later one
        // starts. This can shorten it below 300ms, so the filter runs again.
        for (var i = 1; i < d.Zooms.Count; i++) if (d.Zooms[i].Start < d.Zooms[i - 1].End) d.Zooms[i - 1].End = d.Zooms[i].Start;
        d.Zooms.RemoveAll(z => z.End - z.Start < TimeSpan.FromMilliseconds(300));

        d.Captions.RemoveAll(c => c.End - c.Start < TimeSpan.FromMilliseconds(100) || c.Start >= total);
        foreach (var caption in d.Captions) caption.End = Clamp(caption.End, caption.Start, total);
        d.Captions.Sort((a, b) => a.Start.CompareTo(b.Start));

        d.Annotations.RemoveAll(a => a.End - a.Start < TimeSpan.FromMilliseconds(100) || a.Start >= total);
        foreach (var a in d.Annotations)
        {
            a.End = Clamp(a.End, a.Start, total);
            // Box corners stay within the 0–1 frame, and stroke thickness stays within 0.002–0.02.
            a.X1 = Math.Clamp(a.X1, 0, 1); a.Y1 = Math.Clamp(a.Y1, 0, 1);
            a.X2 = Math.Clamp(a.X2, 0, 1); a.Y2 = Math.Clamp(a.Y2, 0, 1);
            a.Thickness = Math.Clamp(a.Thickness, 0.002, 0.02);
        }
        d.Annotations.Sort((a, b) => a.Start.CompareTo(b.Start));

        if (d.Music is { } music)
        {
            music.Volume = Math.Clamp(music.Volume, 0, 1.5);
            music.FadeOutSeconds = Math.Clamp(music.FadeOutSeconds, 0, 10);
            if (string.IsNullOrWhiteSpace(music.Path)) d.Music = null;
        }
    }

    static EditDocument Sanitise(EditDocument d, TimeSpan sourceDuration)
    {
        foreach (var segment in d.Segments)
        {
            // SourceOut is clamped to be no smaller than SourceIn, so a reversed segment becomes
            // empty.
            segment.SourceIn = Clamp(segment.SourceIn, TimeSpan.Zero, sourceDuration);
            segment.SourceOut = Clamp(segment.SourceOut, segment.SourceIn, sourceDuration);
            segment.Speed = Math.Clamp(segment.Speed, 0.25, 4);
        }
        // Segments under 10ms of source are dropped. If none remain, the document falls back to
        // one full-length segment.
        d.Segments.RemoveAll(s => s.SourceDuration < TimeSpan.FromMilliseconds(10));
        if (d.Segments.Count == 0) d.Segments = EditDocument.ForSource(sourceDuration).Segments;
        Normalise(d);
        return d;
    }

    /// <summary>
    /// Returns min when v is below it and max when v is above it. It assumes min &lt;= max.
    /// </summary>
    static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) => v < min ? min : v > max ? max : v;
}
