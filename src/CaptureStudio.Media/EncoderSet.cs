namespace CaptureStudio.Media;

/// <summary>
/// The FFmpeg encoder chosen for each codec, ordered by preference.  H.264 prefers a
/// hardware encoder and falls back to software.
/// </summary>
public sealed record EncoderSet
{
    /// <summary>H.264 preference order: hardware first, software last.</summary>
    public static IReadOnlyList<string> H264Candidates { get; } =
        ["h264_nvenc", "h264_qsv", "h264_amf", "h264_videotoolbox", "h264_mf", "libopenh264"];

    /// <summary>
    /// HEVC has no software fallback here, so Hevc stays null when no hardware encoder passes the
    /// trial.
    /// </summary>
    public static IReadOnlyList<string> HevcCandidates { get; } =
        ["hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_videotoolbox", "hevc_mf"];

    public string? H264 { get; init; }
    public string? Hevc { get; init; }
    public string? Vp9 { get; init; }
    public string? Aac { get; init; } = "aac";
    public string? Opus { get; init; }
    public string? Mp3 { get; init; }

    /// <summary>True when H.264 will use a GPU encoder.</summary>
    public bool H264IsHardware => H264 is not null && H264 != "libopenh264";

    /// <summary>
    /// Picks the H.264 / HEVC encoders that actually work by <b>running a short encode
    /// test</b> — a NVENC encoder that is compiled in but has no usable NVIDIA GPU/driver
    /// would otherwise be chosen and then fail every recording at startup.
    /// </summary>
    public static async Task<EncoderSet> DetectAsync(FfmpegInfo ffmpeg, CancellationToken ct = default)
    {
        async Task<string?> FirstWorkingAsync(IEnumerable<string> candidates)
        {
            // Only candidates listed in ffmpeg.Encoders are tried, so encoders missing from the
            // build cost no trial run; the list order sets the preference.
            foreach (var c in candidates.Where(ffmpeg.Encoders.Contains))
            {
                // Each trial can take up to its 20-second timeout, so a machine with several
                // broken hardware encoders waits for each one in turn.
                if (await WorksAsync(ffmpeg, c, ct)) return c;
            }
            return null;
        }

        return new EncoderSet
        {
            H264 = await FirstWorkingAsync(H264Candidates),
            Hevc = await FirstWorkingAsync(HevcCandidates),
            Vp9 = ffmpeg.Encoders.Contains("libvpx-vp9") ? "libvpx-vp9" : null,
            Opus = ffmpeg.Encoders.Contains("libopus") ? "libopus" : null,
            Mp3 = ffmpeg.Encoders.Contains("libmp3lame") ? "libmp3lame" : null,
        };
    }

    /// <summary>Encodes a short synthetic clip with <paramref name="encoder"/>; true only if it succeeds.</summary>
    private static async Task<bool> WorksAsync(FfmpegInfo ffmpeg, string encoder, CancellationToken ct)
    {
        try
        {
            // The 0.3-second 640x360 clip at 30 fps gives about nine frames, which is enough to
            // open the encoder and its device.
            var (exit, _, _) = await ProcessRunner.RunAsync(
                ffmpeg.FfmpegPath,
                [
                    "-hide_banner", "-v", "error",
                    "-f", "lavfi", "-i", "color=c=black:s=640x360:r=30:d=0.3",
                    "-pix_fmt", "yuv420p", "-c:v", encoder, "-b:v", "1M",
                    "-f", "null", "-",
                ],
                timeout: TimeSpan.FromSeconds(20),
                ct: ct);
            return exit == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure to start or finish the trial counts as unusable, but cancellation is
            // rethrown so DetectAsync stops rather than returning a partial set.
            return false;
        }
    }
}
