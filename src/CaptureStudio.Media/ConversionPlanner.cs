/*
 * Turns already probed media facts and user settings into an FFmpeg argument list, an output
 * extension, a readable description and an estimated byte size, without touching files or
 * processes. PlanConversion and PlanCompression are the entry points. Each first rejects jobs that
 * cannot run by throwing NotSupportedException. Each then derives output size, frame rate and
 * bitrates through TargetSize, TargetFrameRate, VideoBitrate or BitrateForTargetSize and
 * HeightForBitrate, and appends encoder arguments through VideoRateArgs. The class holds no
 * mutable state, so its helpers can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CaptureStudio.Media;

/// <summary>
/// Pure decision logic for media jobs: what arguments to hand FFmpeg, what the
/// result will be called, and roughly how large it will be. Everything here is
/// arithmetic over values that have already been probed.
/// </summary>
public static class ConversionPlanner
{
    /// <summary>Extension for a format.</summary>
    public static string ExtensionFor(OutputFormat format) => format switch
    {
        OutputFormat.Mp4 or OutputFormat.Mp4Hevc => ".mp4",
        OutputFormat.WebM => ".webm",
        OutputFormat.Mov => ".mov",
        OutputFormat.Mkv => ".mkv",
        OutputFormat.Gif => ".gif",
        OutputFormat.Mp3 => ".mp3",
        OutputFormat.M4a => ".m4a",
        OutputFormat.Wav => ".wav",
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>Whether a format keeps no video.</summary>
    public static bool IsAudioOnly(OutputFormat format) =>
        format is OutputFormat.Mp3 or OutputFormat.M4a or OutputFormat.Wav;

    /// <summary>Why a conversion cannot run right now, or null if it can.</summary>
    public static string? Unavailable(
        OutputFormat format, EncoderSet encoders, MediaInfo? source = null)
    {
        // The track checks run only when a probed source is passed; without one, only encoder
        // availability is judged.
        if (source != null && IsAudioOnly(format) && !source.HasAudio)
        {
            return "This file has no audio to extract.";
        }
        // GIF counts as a video format here, so a file with no video track is refused for it as
        // well as for every container.
        if (source != null && !IsAudioOnly(format) && !source.HasVideo)
        {
            return "This file has no video.";
        }
        // Formats not named in this switch fall to null and count as available.
        return format switch
        {
            OutputFormat.Mp4 or OutputFormat.Mov or OutputFormat.Mkv =>
                encoders.H264 is null ? "No working H.264 encoder was found." : null,
            OutputFormat.Mp4Hevc =>
                encoders.Hevc is null
                    ? "No working HEVC (H.265) encoder was found on this computer."
                    : null,
            OutputFormat.WebM =>
                encoders.Vp9 is null ? "This FFmpeg build has no VP9 encoder." : null,
            OutputFormat.Mp3 =>
                encoders.Mp3 is null ? "This FFmpeg build has no MP3 encoder." : null,
            _ => null,
        };
    }

    /// <summary>Why a WebM with sound cannot be made: WebM holds Opus audio, never AAC.</summary>
    public const string NoOpusForWebM = "This FFmpeg build has no Opus encoder, which WebM needs for sound.";

    /// <summary>Even dimensions (the encoders reject odd sizes) capped at maxHeight.</summary>
    public static (int Width, int Height) TargetSize(MediaInfo source, int maxHeight)
    {
        // Returns the source size, evened, when there is no cap, when the source already fits, or
        // when its height is zero, which would otherwise divide by zero below.
        if (maxHeight <= 0 || source.Height <= maxHeight || source.Height == 0)
        {
            return (Even(source.Width), Even(source.Height));
        }
        int height = maxHeight;
        // Width keeps the aspect ratio: 1366×768 capped at 720 gives round(1366×720/768) =
        // round(1280.625) = 1281, which Even turns into 1280.
        int width = (int)Math.Round((double)source.Width * maxHeight / source.Height);
        return (Even(width), Even(height));
    }

    /// <summary>
    /// An unknown rate (zero or less) is treated as 30 fps, and a positive cap lowers a faster
    /// source to it. So 59.94 with a cap of 30 yields 30, while a cap of 0 keeps the source rate.
    /// </summary>
    public static double TargetFrameRate(MediaInfo source, int maxFrameRate)
    {
        double sourceFps = source.FrameRate > 0 ? source.FrameRate : 30;
        if (maxFrameRate > 0 && sourceFps > maxFrameRate)
        {
            return maxFrameRate;
        }
        return sourceFps;
    }

    /// <summary>
    /// Bits per second shared by H.264/HEVC/VP9 video. HEVC and VP9 compress
    /// about 30% better at the same perceived quality, hence the discount.
    /// </summary>
    public static long VideoBitrate(
        int width, int height, double fps, QualityLevel quality, bool hevc = false)
    {
        double bitsPerPixel = quality switch
        {
            QualityLevel.High => 0.10,
            QualityLevel.Balanced => 0.06,
            _ => 0.035,
        };
        // The rate is pixels per second times bits per pixel, with fps capped at 60. For 1920×1080
        // at 30 fps Balanced that is 1920×1080×30×0.06 = 3,732,480 bit/s, or 2,612,736 with the
        // HEVC factor. Results are clamped to 250 kbit/s through 80 Mbit/s.
        double raw = (double)width * height * Math.Min(fps, 60) * bitsPerPixel * (hevc ? 0.7 : 1);
        return (long)Math.Clamp(raw, 250_000, 80_000_000);
    }

    /// <summary>
    /// Throws NotSupportedException when Unavailable gives a reason or when a WebM with sound has
    /// no Opus encoder. The plan it returns holds the arguments, extension, description and
    /// estimated size; the size is null for GIF or an unknown duration.
    /// </summary>
    public static MediaPlan PlanConversion(
        MediaInfo source, ConversionSettings settings, EncoderSet encoders)
    {
        string? reason = Unavailable(settings.Format, encoders, source);
        if (reason != null)
        {
            throw new NotSupportedException(reason);
        }
        string extension = ExtensionFor(settings.Format);
        var args = new List<string>();
        double durationSeconds = source.Duration.TotalSeconds;

        if (IsAudioOnly(settings.Format))
        {
            // Drops video and requires the first audio stream of the first input; Unavailable has
            // already refused sources without audio.
            args.AddRange(new[] { "-vn", "-map", "0:a:0" });
            // The WAV arm, 48,000 × 32 = 1,536,000 bit/s, equals 16-bit 48 kHz PCM with two
            // channels. It only feeds the size estimate, since WAV gets no -b:a.
            long audioBitrate = settings.Format switch
            {
                OutputFormat.Mp3 => settings.Quality switch
                {
                    QualityLevel.High => 256_000L, QualityLevel.Balanced => 192_000L, _ => 128_000L,
                },
                OutputFormat.M4a => settings.Quality switch
                {
                    QualityLevel.High => 256_000L, QualityLevel.Balanced => 160_000L, _ => 96_000L,
                },
                _ => 48_000L * 32,
            };
            if (settings.Format == OutputFormat.Mp3)
            {
                // Unavailable has already refused MP3 when encoders.Mp3 is null.
                args.AddRange(new[] { "-c:a", encoders.Mp3!, "-b:a", Kbps(audioBitrate) });
            }
            else if (settings.Format == OutputFormat.M4a)
            {
                args.AddRange(new[] { "-c:a", encoders.Aac!, "-b:a", Kbps(audioBitrate), "-movflags", "+faststart" });
            }
            else
            {
                args.AddRange(new[] { "-c:a", "pcm_s16le", "-ar", "48000" });
            }
            // The description reads like "Audio · MP3".
            return new MediaPlan(args, extension, $"Audio · {settings.Format.ToString().ToUpperInvariant()}",
                Estimate(audioBitrate, durationSeconds));
        }

        // For GIF, a zero cap means 540 lines and 15 fps rather than no cap; for every other
        // format, 0 still means no limit.
        var (width, height) = TargetSize(
            source, settings.Format == OutputFormat.Gif && settings.MaxHeight == 0 ? 540 : settings.MaxHeight);
        double fps = TargetFrameRate(
            source, settings.Format == OutputFormat.Gif && settings.MaxFrameRate == 0 ? 15 : settings.MaxFrameRate);

        // The frame rate is formatted with the invariant culture so the filter always gets a dot
        // decimal. split feeds the same scaled frames to both palettegen and paletteuse. No size
        // estimate is given for GIF.
        if (settings.Format == OutputFormat.Gif)
        {
            /* Two-pass palette generation: the standard way to make a GIF that
             * does not look like it was drawn with four crayons. */
            string filter =
                $"fps={fps.ToString("0.###", CultureInfo.InvariantCulture)},scale={width}:{height}:flags=lanczos," +
                "split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:" +
                $"bayer_scale=5:diff_mode=rectangle";
            // -an drops sound, and -loop 0 makes the GIF repeat forever.
            args.AddRange(new[] { "-an", "-filter_complex", filter, "-loop", "0" });
            return new MediaPlan(args, extension, $"GIF · {width}×{height} · {fps:0} fps", null);
        }

        var filters = new List<string>();
        // A real resize uses lanczos. An unchanged but odd source, say 1281×721, still gets a
        // plain scale to the evened 1280×720.
        if (width != Even(source.Width) || height != Even(source.Height))
        {
            filters.Add($"scale={width}:{height}:flags=lanczos");
        }
        else if (source.Width % 2 != 0 || source.Height % 2 != 0)
        {
            filters.Add($"scale={width}:{height}");
        }
        // Added only when the source beats the cap by more than half a frame. A cap of 30
        // therefore leaves a 30.3 fps source untouched, even though TargetFrameRate reports 30 for
        // the label and bitrate. An unknown source rate of 0 never adds it.
        if (settings.MaxFrameRate > 0 && source.FrameRate > settings.MaxFrameRate + 0.5)
        {
            filters.Add($"fps={settings.MaxFrameRate.ToString(CultureInfo.InvariantCulture)}");
        }
        // yuv420p comes last so it applies to frames that are already scaled.
        filters.Add("format=yuv420p");
        args.AddRange(new[] { "-map", "0:v:0", "-vf", string.Join(',', filters) });

        long videoBitrate;
        if (settings.Format == OutputFormat.WebM)
        {
            int crf = settings.Quality switch
            {
                QualityLevel.High => 28, QualityLevel.Balanced => 33, _ => 38,
            };
            // libvpx-vp9 only engages constant-quality mode when CRF is paired
            // with -b:v 0; bare `-crf N` is silently pure bitrate mode, which
            // smeared soft detail. -deadline/-cpu-used keep 4K encodes within
            // minutes instead of pegging every core.
            videoBitrate = VideoBitrate(width, height, fps, settings.Quality) * 6 / 10;
            // Because -b:v is 0, videoBitrate is only an estimate here, at 60% of the shared
            // formula: 3,732,480 × 6 / 10 = 2,239,488 bit/s for 1080p30 Balanced.
            args.AddRange(new[] {
                "-c:v", encoders.Vp9!,
                "-crf", crf.ToString(CultureInfo.InvariantCulture), "-b:v", "0",
                "-row-mt", "1", "-deadline", "good", "-cpu-used", "4",
            });
        }
        else
        {
            // The hevc flag picks the encoder and also applies VideoBitrate's 0.7 factor.
            bool hevc = settings.Format == OutputFormat.Mp4Hevc;
            string codec = hevc ? encoders.Hevc! : encoders.H264!;
            videoBitrate = VideoBitrate(width, height, fps, settings.Quality, hevc);
            args.AddRange(VideoRateArgs(codec, videoBitrate));
            if (hevc)
            {
                // Without hvc1 tagging, Apple players refuse to open the file.
                args.AddRange(new[] { "-tag:v", "hvc1" });
            }
        }

        long audioBits = 0;
        if (source.HasAudio && !settings.RemoveAudio)
        {
            // Small quality gets 96 kbit/s audio and every other level 160 kbit/s. The trailing ?
            // in the map lets FFmpeg skip the mapping if no audio stream matches.
            audioBits = settings.Quality == QualityLevel.Small ? 96_000 : 160_000;
            args.AddRange(new[] { "-map", "0:a:0?" });
            // WebM takes Opus and the other containers AAC; WebM cannot hold AAC, so without an
            // Opus encoder a WebM with sound is refused rather than left for the muxer to fail.
            if (settings.Format == OutputFormat.WebM && encoders.Opus == null)
            {
                // The video arguments built so far are discarded along with this exception.
                throw new NotSupportedException(NoOpusForWebM);
            }
            if (settings.Format == OutputFormat.WebM && encoders.Opus != null)
            {
                args.AddRange(new[] { "-c:a", encoders.Opus, "-b:a", Kbps(audioBits) });
            }
            else
            {
                // Mp4, Mp4Hevc, Mov and Mkv reach this AAC branch.
                args.AddRange(new[] { "-c:a", encoders.Aac!, "-b:a", Kbps(audioBits) });
            }
        }
        else
        {
            // -an also covers RemoveAudio on a source that has sound.
            args.Add("-an");
        }

        // MKV is left out of this.
        if (settings.Format is OutputFormat.Mp4 or OutputFormat.Mp4Hevc or OutputFormat.Mov)
        {
            // Move the index to the front so playback can start before the whole file is read.
            args.AddRange(new[] { "-movflags", "+faststart" });
        }

        long totalBitrate = videoBitrate + audioBits;
        // Audio and GIF formats returned earlier, so the default arm only labels MOV and MKV, as
        // "MOV (H.264)" or "MKV (H.264)".
        string container = settings.Format switch
        {
            OutputFormat.Mp4 => "MP4 (H.264)",
            OutputFormat.Mp4Hevc => "MP4 (HEVC)",
            OutputFormat.WebM => "WebM (VP9)",
            _ => settings.Format.ToString().ToUpperInvariant() + " (H.264)",
        };
        return new MediaPlan(
            args,
            extension,
            $"{container} · {width}×{height} · {fps:0.##} fps",
            Estimate(totalBitrate, durationSeconds));
    }

    /// <summary>
    /// Size targeting: aim for a byte budget instead of a quality level.
    /// Video bitrate = (available bits - audio) / duration, with 3% headroom
    /// for the container.
    /// </summary>
    public static (long Video, long Audio)? BitrateForTargetSize(
        long targetBytes, TimeSpan duration, bool hasAudio)
    {
        // Non-positive duration or target gives null, which PlanCompression turns into a "too
        // small" error.
        if (duration <= TimeSpan.Zero || targetBytes <= 0)
        {
            return null;
        }
        // 8.0 makes the product a double. For 25,000,000 bytes over 120 s that is
        // 25,000,000×8×0.97 = 194,000,000 bits, or 1,616,666 bit/s. That is above 1 Mbit/s, so
        // audio gets 128,000 and video 1,488,666.
        double totalBits = targetBytes * 8.0 * 0.97;
        double perSecond = totalBits / duration.TotalSeconds;
        long audio = !hasAudio
            ? 0
            : perSecond > 1_000_000 ? 128_000 : perSecond > 400_000 ? 96_000 : 64_000;
        long video = (long)(perSecond - audio);
        // Less than 100 kbit/s left for video returns null.
        return video >= 100_000 ? (video, audio) : null;
    }

    /// <summary>Largest preset height whose bitrate lands at a usable bits/pixel.</summary>
    public static int HeightForBitrate(MediaInfo source, long videoBitrate)
    {
        // An unknown rate counts as 30 fps and anything above 60 as 60, matching VideoBitrate's
        // cap.
        double fps = Math.Min(source.FrameRate > 0 ? source.FrameRate : 30, 60);
        // The source's own height is tried first. Presets taller than the source are filtered out,
        // and the rest follow from tallest down.
        int[] heights = { source.Height, 1440, 1080, 720, 540, 480, 360 };
        foreach (var height in heights.Where(h => h <= source.Height))
        {
            var (width, _) = TargetSize(source, height);
            // Accepts the first height reaching 0.020 bits per pixel. 1,488,666 bit/s on a
            // 1920×1080 30 fps source gives 1,488,666 / 62,208,000 ≈ 0.024, so 1080 is kept.
            if (videoBitrate / ((double)width * height * fps) >= 0.020)
            {
                return height;
            }
        }
        // If no height qualifies, the result is 360, or the source height if that is smaller.
        return Math.Min(source.Height, 360);
    }

    /// <summary>
    /// Always produces H.264 in MP4, and a target size takes precedence over strength. Throws
    /// NotSupportedException for sources without video, without an H.264 encoder, or with a target
    /// too small for the duration.
    /// </summary>
    public static MediaPlan PlanCompression(
        MediaInfo source, EncoderSet encoders, long? targetBytes, CompressionStrength strength)
    {
        if (!source.HasVideo)
        {
            throw new NotSupportedException("Compression works on video files.");
        }
        if (encoders.H264 is null)
        {
            throw new NotSupportedException("No working H.264 encoder was found.");
        }
        long videoBitrate, audioBitrate;
        if (targetBytes is { } target)
        {
            var split = BitrateForTargetSize(target, source.Duration, source.HasAudio);
            if (split is null)
            {
                throw new NotSupportedException(
                    "That size is too small for this video's length. Try a larger size or trim the video first.");
            }
            (videoBitrate, audioBitrate) = split.Value;
        }
        else
        {
            // The source bitrate comes from the probe, else from size×8/duration, else an assumed
            // 8 Mbit/s.
            long sourceBitrate = source.BitRate > 0
                ? source.BitRate
                : source.Duration.TotalSeconds > 0
                    ? (long)(source.SizeBytes * 8L / source.Duration.TotalSeconds)
                    : 8_000_000;
            double ratio = strength switch
            {
                CompressionStrength.Light => 0.7,
                CompressionStrength.Medium => 0.45,
                _ => 0.25,
            };
            audioBitrate = source.HasAudio ? (strength == CompressionStrength.Strong ? 96_000 : 128_000) : 0;
            // Audio is taken out of the scaled budget, with a 150 kbit/s floor. Medium on
            // 8,000,000 bit/s with audio gives 8,000,000×0.45 − 128,000 = 3,472,000.
            videoBitrate = Math.Max(150_000, (long)(sourceBitrate * ratio) - audioBitrate);
        }
        int height = HeightForBitrate(source, videoBitrate);
        var (width, outHeight) = TargetSize(source, height);
        var args = new List<string> { "-map", "0:v:0" };
        var filters = new List<string>();
        // One lanczos scale covers both a resize and an odd source size.
        if (width != Even(source.Width) || outHeight != Even(source.Height) ||
            source.Width % 2 != 0 || source.Height % 2 != 0)
        {
            filters.Add($"scale={width}:{outHeight}:flags=lanczos");
        }
        // Frame rates are capped only above 60, with half a frame of tolerance.
        if (source.FrameRate > 60.5)
        {
            filters.Add("fps=60");
        }
        filters.Add("format=yuv420p");
        args.AddRange(new[] { "-vf", string.Join(',', filters) });
        // With a target size, strict makes the peak rate equal the bitrate, so the byte budget is
        // held more tightly.
        args.AddRange(VideoRateArgs(encoders.H264!, videoBitrate, strict: targetBytes != null));
        if (audioBitrate > 0)
        {
            args.AddRange(new[] { "-map", "0:a:0?", "-c:a", encoders.Aac!, "-b:a", Kbps(audioBitrate) });
        }
        else
        {
            args.Add("-an");
        }
        args.AddRange(new[] { "-movflags", "+faststart" });
        long total = videoBitrate + audioBitrate;
        return new MediaPlan(
            args, ".mp4", $"MP4 (H.264) · {width}×{outHeight} · {Kbps(videoBitrate)}bit/s",
            Estimate(total, source.Duration.TotalSeconds));
    }

    /// <summary>
    /// Rate-control arguments per encoder family. The peak rate is capped at
    /// 1.5x the bitrate; targeted (exact-size) encodes pass
    /// <paramref name="strict"/> so the cap equals the bitrate itself.
    /// </summary>
    internal static IReadOnlyList<string> VideoRateArgs(
        string encoder, long bitrate, bool strict = false)
    {
        var args = new List<string> { "-c:v", encoder, "-b:v", Kbps(bitrate) };
        // For 3,000,000 bit/s this yields -b:v 3000k, -maxrate 4500k (3000k when strict) and
        // -bufsize 6000k.
        long cap = strict ? bitrate : bitrate * 3 / 2;
        args.AddRange(new[] { "-maxrate", Kbps(cap), "-bufsize", Kbps(bitrate * 2) });
        // Encoder names not listed get only the rate arguments.
        switch (encoder)
        {
            case "h264_nvenc" or "hevc_nvenc":
                args.AddRange(new[] { "-preset", "p5", "-rc", "vbr" });
                break;
            case "h264_qsv" or "hevc_qsv":
                args.AddRange(new[] { "-preset", "medium" });
                break;
            case "h264_amf" or "hevc_amf":
                args.AddRange(new[] { "-quality", "balanced", "-rc", "vbr_peak" });
                break;
            case "h264_mf" or "hevc_mf":
                args.AddRange(new[] { "-rate_control", "u_vbr", "-scenario", "display_remoting" });
                break;
            case "h264_videotoolbox" or "hevc_videotoolbox":
                args.AddRange(new[] { "-allow_sw", "1" });
                break;
        }
        // The high profile is requested only for these four H.264 names.
        if (encoder is "h264_nvenc" or "h264_qsv" or "h264_amf" or "h264_videotoolbox")
        {
            args.AddRange(new[] { "-profile:v", "high" });
        }
        return args;
    }

    /// <summary>
    /// Integer division truncates and 1k is the floor: 1,488,666 becomes "1488k" and 0 becomes
    /// "1k".
    /// </summary>
    internal static string Kbps(long bitsPerSecond) =>
        $"{Math.Max(1, bitsPerSecond / 1000)}k";

    private static long? Estimate(long bitsPerSecond, double seconds)
    {
        // An unknown or zero duration gives no estimate.
        if (seconds <= 0)
        {
            return null;
        }
        // Bytes are bits per second × seconds ÷ 8, plus 2%. 3,000,000 bit/s for 60 s gives
        // 22,500,000 × 1.02 = 22,950,000.
        return (long)(bitsPerSecond * seconds / 8.0 * 1.02);
    }

    /// <summary>
    /// Odd values round down and the result is at least 2: 1281 becomes 1280, and 0 becomes 2.
    /// </summary>
    private static int Even(int v) => Math.Max(2, v - v % 2);
}
