using System.IO;
using System.Text.Json;

namespace CaptureStudio.Core.Editing;

/// <summary>
/// Where the mouse clicked during a recording.
///
/// A click is the moment that matters: where the eye is, and where "look
/// here" lands. Saved as a side file rather than inside the video so the
/// container does not have to carry a list of timestamps.
/// </summary>
public sealed record ClickEvent(TimeSpan Time, double X, double Y);

public static class ClickLog
{
	private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

	/// <summary>
	/// "rec.mp4" becomes "rec.clicks.json".
	/// </summary>
	public static string PathFor(string videoPath) => Path.ChangeExtension(videoPath, ".clicks.json");

	public static void Save(string videoPath, IReadOnlyList<ClickEvent> clicks) =>
		File.WriteAllText(PathFor(videoPath), JsonSerializer.Serialize(clicks, Json));

	/// <summary>
	/// Absence is the normal case — any recording made before this existed is
	/// like this, and almost everything else should work the same either way.
	/// </summary>
	public static IReadOnlyList<ClickEvent> Load(string videoPath)
	{
		try
		{
			var path = PathFor(videoPath);
			return File.Exists(path)
				? JsonSerializer.Deserialize<List<ClickEvent>>(File.ReadAllText(path), Json) ?? []
				: [];
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			// An unreadable or corrupt side file is treated like a missing one.
			return [];
		}
	}

	/// <summary>
	/// One zoom per cluster of clicks rather than one per click, so a quick
	/// sequence is a single deliberate movement instead of ten small twitches.
	/// </summary>
	public static IReadOnlyList<(TimeSpan From, TimeSpan To, double X, double Y)> PlanZooms(
		IReadOnlyList<ClickEvent> clicks)
	{
		// Zoom windows are clamped at zero, so a click at 0.3 s starts its zoom at 0.
		var lead = TimeSpan.FromMilliseconds(600);  // start moving a beat BEFORE the click
		var hold = TimeSpan.FromMilliseconds(1800);
		var gap = TimeSpan.FromMilliseconds(2500);   // quiet this long and a new one starts
		var plans = new List<(TimeSpan, TimeSpan, double, double)>();
		var group = new List<ClickEvent>();
		void Flush()
		{
			if (group.Count == 0) return;
			var from = group[0].Time - lead;
			plans.Add((from < TimeSpan.Zero ? TimeSpan.Zero : from,
				group[^1].Time + hold, group.Average(c => c.X), group.Average(c => c.Y)));
			group.Clear();
		}
		// Clicks outside the normalised 0..1 frame are dropped, and the rest are sorted, so the
		// input may arrive in any order.
		foreach (var c in clicks.Where(c => c.X is >= 0 and <= 1 && c.Y is >= 0 and <= 1).OrderBy(c => c.Time))
		{
			if (group.Count > 0)
			{
				var last = group[^1];
				// Nearness is measured against the running centre of the group, not the last
				// click, so a slow drift can still split it.
				var near = Math.Abs(c.X - group.Average(g => g.X)) < 0.22
					&& Math.Abs(c.Y - group.Average(g => g.Y)) < 0.22;
				// Example: clicks at 1 s and 4 s at the same spot are 3 s apart, more than the 2.5
				// s gap, and give two zooms.
				if (c.Time - last.Time > gap || !near) Flush();
			}
			group.Add(c);
		}
		Flush();
		return plans;
	}
}
