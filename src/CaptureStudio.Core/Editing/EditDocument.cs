using System.Text.Json.Serialization;

namespace CaptureStudio.Core.Editing;

/// <summary>
/// Everything an edit does, as plain data.
///
/// This is the whole design of the editor in one sentence: the sidecar is an
/// edit decision list, and the source is never written. A trim, a cut, a zoom
/// drawn over the middle of the recording — each is a small record here rather
/// than behaviour, which is why undo is trivial, the project survives being
/// moved, and every rendering quality comes from the same list.
///
/// Times are <see cref="TimeSpan"/> rather than seconds on purpose: it is what
/// the recorder measures with, and it cannot drift the way repeated float
/// arithmetic does over an hour of video.
/// </summary>
public sealed class EditDocument
{
	/// <summary>
	/// What plays, in order. Two segments separated by a gap is a cut; one
	/// segment is a trim; the same source appearing twice is a repeat.
	/// </summary>
	public List<EditSegment> Segments { get; set; } = new();

	public List<ZoomRegion> Zooms { get; set; } = new();

	/// <summary>
	/// Captions are plain data here; how they get drawn is the renderer's
	/// problem.
	/// </summary>
	public List<CaptionItem> Captions { get; set; } = new();

	/// <summary>
	/// Burned logos, lower-thirds, lines, boxes and arrows over time.
	/// </summary>
	public List<VideoAnnotation> Annotations { get; set; } = new();

	/// <summary>1.0 keeps the recording's own level.</summary>
	public double Volume { get; set; } = 1.0;

	/// <summary>Silences the recording.</summary>
	public bool Muted { get; set; }

	public MusicTrack? Music { get; set; }

	public string? TemplateId { get; set; }

	/// <summary>
	/// Derived from the segments, so it is never stored and cannot disagree with them.
	/// </summary>
	[JsonIgnore]
	public TimeSpan OutputDuration => TimeSpan.FromTicks(Segments.Sum(s => s.OutputDuration.Ticks));

	/// <summary>
	/// A deep copy by round-tripping through JSON, so only serialized properties survive and
	/// derived ones are recomputed.
	/// </summary>
	public EditDocument Clone() =>
		System.Text.Json.JsonSerializer.Deserialize<EditDocument>(System.Text.Json.JsonSerializer.Serialize(this))!;

	/// <summary>
	/// The state a fresh recording opens in: one segment the length of the
	/// source and nothing else.
	/// </summary>
	public static EditDocument ForSource(TimeSpan sourceDuration) => new()
	{
		Segments = [new() { SourceIn = TimeSpan.Zero, SourceOut = sourceDuration }],
	};
}

/// <summary>
/// A moment to draw on top of the recording — a logo, a lower-third, a box
/// around something, an arrow.
///
/// Fractions for positions rather than pixels, so the same edit reads right at
/// 720p and 4K alike.
/// </summary>
public sealed class VideoAnnotation
{
	public Guid Id { get; set; } = Guid.NewGuid();

	public AnnotationKind Kind { get; set; }

	public TimeSpan Start { get; set; }
	public TimeSpan End { get; set; }
	/// <summary>
	/// Two corners as fractions of the frame; the defaults place a box near the centre.
	/// </summary>
	public double X1 { get; set; } = 0.35;
	public double Y1 { get; set; } = 0.35;
	public double X2 { get; set; } = 0.6;
	public double Y2 { get; set; } = 0.6;

	/// <summary>Text to draw, which is what makes a lower-third.</summary>
	public string? Text { get; set; }

	public string Color { get; set; } = "#EF4444";

	/// <summary>Fraction of the frame's height.</summary>
	public double Thickness { get; set; } = 0.006;

	public string TextColor { get; set; } = "#111827";

	/// <summary>Box fill; empty means border only.</summary>
	public string Fill { get; set; } = "";

	/// <summary>Fraction of the frame's height, which is what keeps a caption the same WEIGHT at any resolution.</summary>
	public double FontSize { get; set; } = 0.05;

	public bool Bold { get; set; } = true;

	public double TailX { get; set; } = 0.3;

	public double TailY { get; set; } = 0.75;

	/// <summary>The numbered badge's number.</summary>
	public int Number { get; set; } = 1;

	public int Strength { get; set; } = 6;

	/// <summary>
	/// A shallow copy; every field is a value or an immutable string, so edits to the copy do not
	/// reach the original.
	/// </summary>
	public VideoAnnotation Clone() => (VideoAnnotation)MemberwiseClone();
}

public sealed class MusicTrack
{
	public string Path { get; set; } = "";
	/// <summary>
	/// A fraction of full level, so 0.3 plays the music well below the recording.
	/// </summary>
	public double Volume { get; set; } = 0.3;
	public bool Loop { get; set; } = true;
	public bool DuckUnderVoice { get; set; } = true;
	public double FadeOutSeconds { get; set; } = 2;
}

/// <summary>A contiguous slice of the source, played at a constant rate.</summary>
public sealed class EditSegment
{
	public TimeSpan SourceIn { get; set; }
	public TimeSpan SourceOut { get; set; }
	public double Speed { get; set; } = 1.0;

	[JsonIgnore]
	public TimeSpan SourceDuration => SourceOut - SourceIn;

	[JsonIgnore]
	public TimeSpan OutputDuration => TimeSpan.FromTicks((long)(SourceDuration.Ticks / Speed));
}

/// <summary>
/// A moment zoomed in on.
/// </summary>
/// <remarks>
/// Stored as one target point at a given scale and nothing else; which
/// transition to use is the renderer's choice, not the region's.
/// </remarks>
public sealed class ZoomRegion
{
	public TimeSpan Start { get; set; }
	public TimeSpan End { get; set; }

	/// <summary>Normalised, so the same region means the same thing at any resolution.</summary>
	public double CenterX { get; set; } = 0.5;
	public double CenterY { get; set; } = 0.5;
	/// <summary>
	/// 2.0 shows half the frame's width and height around the centre point.
	/// </summary>
	public double Scale { get; set; } = 2.0;
}

public sealed class CaptionItem
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public TimeSpan Start { get; set; }
	public TimeSpan End { get; set; }
	public string Text { get; set; } = string.Empty;
	public CaptionPosition Position { get; set; }
}
