using System.Globalization;
using System.Text.Json;

namespace CaptureStudio.Media;

/// <summary>
///     What ffprobe says about a file: container, duration, and whichever video and audio streams it holds.
/// </summary>
public sealed record MediaInfo
{
    public required string Path { get; init; }
    public TimeSpan Duration { get; init; }
    public long SizeBytes { get; init; }
    public long BitRate { get; init; }
    public string Container { get; init; } = string.Empty;

    /// <summary>True when the file carries a picture. Audio-only files still get a duration but no frames.</summary>
    public bool HasVideo { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public string? VideoCodec { get; init; }

    public bool HasAudio { get; init; }
    public string? AudioCodec { get; init; }
    public int AudioSampleRate { get; init; }
    public int AudioChannels { get; init; }

    /// <summary>"1920×1080 · 30 fps · H264 · AAC · 12:04" — for the list and the player header.</summary>
    public string Summary
    {
        get
        {
            // Parts are joined in order, so a video file reads size, rate, codec, then audio
            // codec, then duration; audio-only yields codec and duration alone.
            List<string> parts = [];
            if (HasVideo)
            {
                parts.Add($"{Width}×{Height}");
                // A zero or unknown rate is left out rather than printed as "0 fps"; invariant
                // culture keeps the decimal point, e.g. 29.97 fps.
                if (FrameRate > 0) parts.Add(string.Create(CultureInfo.InvariantCulture, $"{FrameRate:0.##} fps"));
                parts.Add(VideoCodec?.ToUpperInvariant() ?? "video");
            }
            if (HasAudio) parts.Add(AudioCodec?.ToUpperInvariant() ?? "audio");

            // Hours appear only from one hour up: 61 minutes 5 seconds shows "1:01:05", 12 minutes
            // 4 seconds shows "12:04".
            parts.Add(Duration.TotalHours >= 1 ? Duration.ToString(@"h\:mm\:ss") : Duration.ToString(@"m\:ss"));
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>
///     Reads a media file with <c>ffprobe -show_format -show_streams</c> and boils the answer down to what the app
///     shows: duration, whether there is video and/or audio and their technical details, size and container.
/// </summary>
public sealed class MediaProbe
{
    private readonly FfmpegInfo _ffmpeg;

    public MediaProbe(FfmpegInfo ffmpeg) => _ffmpeg = ffmpeg;

    public async Task<MediaInfo> ProbeAsync(string path, CancellationToken ct = default)
    {
        // -v error keeps stderr to real problems so a broken file produces one readable line, not a wall of decode noise.
        (int code, string stdout, string stderr) = await ProcessRunner.RunAsync(
            _ffmpeg.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path],
            TimeSpan.FromSeconds(30), ct);

        // A non-zero exit means ffprobe could not read the file; only the last stderr line is kept
        // so the message stays one line.
        if (code != 0)
            throw new InvalidDataException(("This file could not be read as audio or video. " + LastLine(stderr)).Trim());

        return Parse(path, stdout);
    }

    internal static MediaInfo Parse(string path, string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A missing "format" object becomes a default element, which Num and Str treat as absent,
        // so every format field falls back to 0 or null.
        JsonElement format = root.TryGetProperty("format", out JsonElement f) ? f : default;

        JsonElement? video = null, audio = null;
        if (root.TryGetProperty("streams", out JsonElement streams))
        {
            foreach (JsonElement s in streams.EnumerateArray())
            {
                string? type = Str(s, "codec_type");
                // Embedded cover art is reported as a video stream with attached_pic set to 1;
                // skipping it keeps an MP3 with artwork audio-only.
                bool artwork = s.TryGetProperty("disposition", out JsonElement d)
                               && d.TryGetProperty("attached_pic", out JsonElement pic) && pic.GetInt32() == 1;
                // Only the first real video and first audio stream are used; later tracks are
                // ignored.
                if (type == "video" && video is null && !artwork) video = s;
                else if (type == "audio" && audio is null) audio = s;
            }
        }

        // ffprobe -show_format knows the duration even when the muxer wrote no stream timing (common for MP3).
        double seconds = Num(format, "duration");
        // Stream duration is only a fallback, and only from the video stream.
        if (seconds <= 0 && video is { } v) seconds = Num(v, "duration");

        return new MediaInfo
        {
            Path = path,
            Duration = TimeSpan.FromSeconds(Math.Max(0, seconds)),
            SizeBytes = (long)Num(format, "size"),
            BitRate = (long)Num(format, "bit_rate"),
            Container = Str(format, "format_name") ?? string.Empty,

            HasVideo = video is not null,
            Width = (int)Num(video ?? default, "width"),
            Height = (int)Num(video ?? default, "height"),
            FrameRate = video is { } vs
                ? ParseRate(Str(vs, "avg_frame_rate")) is > 0 and var avg ? avg : ParseRate(Str(vs, "r_frame_rate"))
                : 0,
            VideoCodec = video is { } v2 ? Str(v2, "codec_name") : null,

            HasAudio = audio is not null,
            AudioCodec = audio is { } a ? Str(a, "codec_name") : null,
            AudioSampleRate = (int)Num(audio ?? default, "sample_rate"),
            AudioChannels = (int)Num(audio ?? default, "channels")
        };
    }

    /// <summary>ffprobe writes frame rates as "30/1" or "30000/1001".</summary>
    internal static double ParseRate(string? rate)
    {
        // Any rate that cannot be read yields 0, which the summary treats as unknown.
        if (string.IsNullOrEmpty(rate)) return 0;
        string[] parts = rate.Split('/');
        // "30000/1001" gives about 29.97; a zero denominator, as in "0/0", yields 0 instead of
        // infinity or NaN.
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                              && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d == 0 ? 0 : n / d;

        // A plain number such as "25" is accepted as well.
        return double.TryParse(rate, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain) ? plain : 0;
    }

    // ffprobe emits numbers as JSON strings ("duration": "61.2") in some builds and plain numbers in others.
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static double Num(JsonElement e, string name)
    {
        // Absent fields, non-object elements and unparseable strings all read as 0, so callers
        // never need to test for presence.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out JsonElement v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Trailing blank lines are dropped before taking the last one; empty text yields an empty
    /// string.
    /// </summary>
    internal static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;
}
