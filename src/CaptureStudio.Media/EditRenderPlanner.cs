/*
 * Builds the FFmpeg command for exporting an edited recording. Plan checks the request, fixes the
 * output size and frame rate, then writes one filter_complex graph in stages: per-segment trim and
 * speed, concat, fps plus zoom or scale, blur boxes, image overlays, optional intro and outro
 * cards, and audio mixing. A running label carries the latest video stage from one stage to the
 * next. Inputs are appended in the order overlays, intro, music, outro, and inputIndex follows
 * that order, so graph references such as [2:v] depend on it. The result is the input arguments
 * plus a MediaPlan with output arguments, file extension, label and size estimate.
 */
using System.Globalization;
using System.Text;
using CaptureStudio.Core.Editing;

namespace CaptureStudio.Media;

/// <summary>Turns an <see cref="EditDocument"/> into an FFmpeg filter graph and argument list.</summary>
public static class EditRenderPlanner
{
    /// <summary>
    /// Longest ease-in and ease-out time in seconds. ZoomExpressions and ZoomAt both cap it the
    /// same way, at half of each region's length.
    /// </summary>
    private const double ZoomEase = 0.5;

    /// <summary>Dimensions of the exported video.</summary>
    public static (int Width, int Height) OutputSize(MediaInfo source, ExportSettings settings)
    {
        // Only a GIF with MaxHeight 0 gets a default cap: 540 pixels, or the source height if
        // smaller. Every other case passes MaxHeight through unchanged.
        int maxHeight = settings.Format == ExportFormat.Gif && settings.MaxHeight == 0
            ? Math.Min(540, source.Height) : settings.MaxHeight;
        return ConversionPlanner.TargetSize(source, maxHeight);
    }

    public static double OutputFrameRate(MediaInfo source, ExportSettings settings)
    {
        // A frame rate outside the open range 1 to 121 is replaced by 30. For example, a probed 0
        // becomes 30 and then 15 for a GIF, while 59.94 stays 59.94 for MP4.
        double rate = source.FrameRate > 1 && source.FrameRate < 121 ? source.FrameRate : 30;
        return settings.Format == ExportFormat.Gif ? Math.Min(rate, 15) : Math.Min(rate, 60);
    }

    /// <summary>The pixel rectangle of a blur annotation, clamped to the frame and made even.</summary>
    public static (int X, int Y, int Width, int Height) BlurRect(VideoAnnotation annotation, int width, int height)
    {
        // Halves, rounds, then doubles. Math.Round rounds halves to even, so 3 becomes 4 (1.5 to
        // 2) and 5 also becomes 4 (2.5 to 2).
        static int Even(double value) => (int)(Math.Round(value / 2) * 2);
        // Corners are fractions from 0 to 1 in either order, so Min and Max find the top-left
        // corner. With X1 0.8, X2 0.2 and width 1280, x is 256, right is 1024 and the box is 768
        // wide.
        int x = Even(Math.Clamp(Math.Min(annotation.X1, annotation.X2), 0, 1) * width);
        int y = Even(Math.Clamp(Math.Min(annotation.Y1, annotation.Y2), 0, 1) * height);
        int right = Even(Math.Clamp(Math.Max(annotation.X1, annotation.X2), 0, 1) * width);
        int bottom = Even(Math.Clamp(Math.Max(annotation.Y1, annotation.Y2), 0, 1) * height);
        // Rounding can push an edge past an odd frame size: 1.0 × 1279 rounds to 1280, so Min
        // brings it back to 1279. Max keeps the size from going negative.
        return (x, y, Math.Max(0, Math.Min(right, width) - x), Math.Max(0, Math.Min(bottom, height) - y));
    }

    /// <summary>Length of the finished video, cards included.</summary>
    public static TimeSpan TotalDuration(EditDocument edit, RenderExtras? extras) =>
        edit.OutputDuration + (extras?.Intro?.Duration ?? TimeSpan.Zero) + (extras?.Outro?.Duration ?? TimeSpan.Zero);

    /// <param name="encoders">Probed encoder support.</param>
    public static (IReadOnlyList<string> InputArguments, MediaPlan Plan) Plan(string sourcePath, MediaInfo source,
        EditDocument edit, ExportSettings settings, EncoderSet encoders, RenderExtras? extras = null)
    {
        // A default instance lets the code below read extras.Overlays, Intro and Outro without
        // null checks.
        extras ??= new RenderExtras();
        if (edit.Segments.Count == 0)
            throw new ArgumentException("Nothing to export: every part was cut.", nameof(edit));
        if (!source.HasVideo)
            throw new NotSupportedException("The editor works on video files.");
        if (settings.Format == ExportFormat.Mp4 && encoders.H264 == null)
            throw new NotSupportedException("No working H.264 encoder was found.");
        if (settings.Format == ExportFormat.WebM && encoders.Vp9 == null)
            throw new NotSupportedException("This FFmpeg build has no VP9 encoder.");

        var (width, height) = OutputSize(source, settings);
        double frameRate = OutputFrameRate(source, settings);
        string fpsText = F(frameRate);

        // GIF output never carries sound, so both the source audio and the music are dropped for
        // it. Music also needs a non-empty path.
        bool withSourceAudio = source.HasAudio && !edit.Muted && settings.Format != ExportFormat.Gif;
        var music = settings.Format != ExportFormat.Gif && edit.Music is { Path.Length: > 0 } ? edit.Music : null;
        // Whether the final file has an audio track at all. When it does, cards get silent audio
        // so that every concat part has matching streams.
        bool withAudio = withSourceAudio || music != null;
        var inputs = new List<string> { "-i", sourcePath };
        var graph = new StringBuilder();

        // --- trim + speed + concat, per segment ---
        for (int i = 0; i < edit.Segments.Count; i++)
        {
            var segment = edit.Segments[i];
            // Each segment is cut from input 0 and its timestamps restarted. They are then divided
            // by the speed, so a 10-second segment at speed 2 plays in 5 seconds.
            graph.Append(
                $"[0:v]trim=start={F(segment.SourceIn.TotalSeconds)}:end={F(segment.SourceOut.TotalSeconds)}," +
                $"setpts=(PTS-STARTPTS)/{F(segment.Speed)}[v{i}];");
            if (withSourceAudio)
            {
                graph.Append(
                    $"[0:a]atrim=start={F(segment.SourceIn.TotalSeconds)}:end={F(segment.SourceOut.TotalSeconds)}," +
                    "asetpts=PTS-STARTPTS");
                // The audio tempo follows the video speed. At speed 1 the chain is empty and no
                // atempo is added.
                foreach (double tempo in AtempoChain(segment.Speed))
                    graph.Append($",atempo={F(tempo)}");
                // Every segment is resampled to 48 kHz stereo so concat gets identical audio
                // parameters, which also match the silent card audio.
                graph.Append(",aformat=sample_rates=48000:channel_layouts=stereo" + $"[a{i}];");
            }
        }
        // concat demands interleaved pairs: [v0][a0][v1][a1]...
        for (int i = 0; i < edit.Segments.Count; i++)
        {
            graph.Append($"[v{i}]");
            if (withSourceAudio) graph.Append($"[a{i}]");
        }
        // With two segments and audio this gives
        // "[v0][a0][v1][a1]concat=n=2:v=1:a=1[vcat][acat];".
        graph.Append($"concat=n={edit.Segments.Count}:v=1:a={(withSourceAudio ? 1 : 0)}[vcat]");
        graph.Append(withSourceAudio ? "[acat];" : ";");

        // --- normalise the frame rate, then zoom or scale to the output size ---
        graph.Append($"[vcat]fps={fpsText},");
        if (edit.Zooms.Count > 0)
        {
            // With d=1 zoompan emits one frame per input frame, and s= sets the output size, so
            // this branch needs no separate scale.
            var (zoomExpr, xExpr, yExpr) = ZoomExpressions(edit.Zooms);
            graph.Append(
                $"zoompan=z='{zoomExpr}':x='{xExpr}':y='{yExpr}':d=1:s={width}x{height}:fps={fpsText}");
        }
        else
        {
            graph.Append($"scale={width}:{height}:flags=lanczos");
        }
        graph.Append(",setsar=1[vmain];");

        // Label of the newest video stage. Each blur box and overlay reads this label and then
        // replaces it with its own output.
        string current = "vmain";
        int sequence = 0;

        // --- blur boxes ---
        foreach (var annotation in edit.Annotations.Where(a => a.Kind == AnnotationKind.Blur))
        {
            var (bx, by, bw, bh) = BlurRect(annotation, width, height);
            // Boxes narrower or shorter than 4 pixels after clamping are skipped entirely.
            if (bw < 4 || bh < 4) continue;
            // Blur only the selected rectangle: split the stream, blur a crop of
            // one half, and overlay it back over the sharp original.
            double sigma = Math.Max(2, Math.Min(bw, bh) * annotation.Strength / 60.0);
            // A running counter keeps labels unique (blur0, blur1, …) across boxes.
            string id = "blur" + (sequence++);
            // Sigma grows with the box's smaller side and its Strength, with a floor of 2. A
            // 300×200 box at strength 30 gets 200 × 30 / 60 = 100. Outside the annotation's time
            // window, enable turns the overlay off and the sharp frame shows.
            graph.Append(
                $"[{current}]split[{id}a][{id}b];" +
                $"[{id}b]crop={bw}:{bh}:{bx}:{by},gblur=sigma={F(sigma)}:steps=2[{id}c];" +
                $"[{id}a][{id}c]overlay={bx}:{by}:enable='between(t,{F(annotation.Start.TotalSeconds)},{F(annotation.End.TotalSeconds)})'[{id}];");
            current = id;
        }
        int inputIndex = 1;            // input 0 is still the recording
        // --- image overlays (logo, watermark) ---
        // Each image is scaled to the output size and laid on top.
        foreach (var overlay in extras.Overlays)
        {
            // The image becomes the next FFmpeg input, so its index is the current inputIndex used
            // in the labels below.
            inputs.AddRange(new[] { "-i", overlay.Path });
            string id = "ov" + inputIndex;
            graph.Append(
                $"[{inputIndex}:v]scale={width}:{height}[img{inputIndex}];" +
                $"[{current}][img{inputIndex}]overlay=0:0:eof_action=repeat");
            // Both Start and End are needed to limit the overlay in time. With either one missing,
            // the overlay shows throughout.
            if (overlay.Start is { } start && overlay.End is { } end)
                graph.Append($":enable='between(t,{F(start.TotalSeconds)},{F(end.TotalSeconds)})'");
            graph.Append($"[{id}];");
            current = id;
            inputIndex++;
        }

        // --- intro / outro cards ---
        // Each card is a looped still scaled to the export size for its own
        // duration, and becomes its own part of the final concat below.
        var parts = new List<(string video, string? audio)>();
        // Appends an input and uses the current inputIndex, so calls must follow input order:
        // intro before the music input and outro after it.
        void AddCard(CardClip card, string name)
        {
            // -loop 1 with -t turns the still into a clip lasting exactly the card's duration, at
            // the export frame rate.
            inputs.AddRange(new[] { "-loop", "1", "-framerate", fpsText, "-t",
                F(card.Duration.TotalSeconds), "-i", card.Path });
            graph.Append($"[{inputIndex}:v]scale={width}:{height},setsar=1,fps={fpsText},format=yuv420p[{name}v];");
            if (withAudio)
                graph.Append($"anullsrc=r=48000:cl=stereo,atrim=duration={F(card.Duration.TotalSeconds)}[{name}a];");
            parts.Add((name + "v", withAudio ? name + "a" : null));
            inputIndex++;
        }
        if (extras.Intro != null) AddCard(extras.Intro, "intro");

        // yuv420p matches the format of the cards, so main and cards can be concatenated.
        graph.Append($"[{current}]format=yuv420p[main];");
        string? mainAudio = null;
        if (withSourceAudio)
        {
            string denoise = settings.ReduceNoise ? "afftdn=nr=12:nf=-30:tn=1," : string.Empty;
            // Without music this output is already the final main audio. With music it is labelled
            // asrc so it can be mixed below.
            graph.Append($"[acat]{denoise}volume={F(edit.Volume)}[{(music == null ? "amain" : "asrc")}];");
            mainAudio = "amain";
        }
        if (music != null)
        {
            // -stream_loop -1 must come before its -i. It repeats the track endlessly, and the
            // atrim below cuts it to length.
            if (music.Loop) inputs.AddRange(new[] { "-stream_loop", "-1" });
            inputs.AddRange(new[] { "-i", music.Path });
            double outputSeconds = edit.OutputDuration.TotalSeconds;
            // The fade is capped at half the edited length. A 3-second fade on a 4-second edit
            // becomes 2 seconds starting at 2 seconds.
            double fadeOut = Math.Min(music.FadeOutSeconds, outputSeconds / 2);
            // apad fills a short track with silence, and atrim cuts it to the edited length, which
            // excludes the cards.
            graph.Append(
                $"[{inputIndex}:a]aformat=sample_rates=48000:channel_layouts=stereo,volume={F(music.Volume)}" +
                $",apad,atrim=duration={F(outputSeconds)}");
            // Fades of 0.05 seconds or less are left out.
            if (fadeOut > 0.05)
                graph.Append($",afade=t=out:st={F(outputSeconds - fadeOut)}:d={F(fadeOut)}");
            inputIndex++;
            if (withSourceAudio)
            {
                graph.Append("[mus];");
                if (music.DuckUnderVoice)
                {
                    // Lower the bed while the speaker is talking.
                    graph.Append(
                        "[asrc]asplit=2[as1][as2];[mus][as2]sidechaincompress=threshold=0.03:ratio=6:attack=30:release=600[mduck];");
                    // The source audio is split because it is used twice: once as the compressor's
                    // trigger and once in the mix. duration=first makes the mix last as long as
                    // the speech, and normalize=0 keeps both levels unscaled.
                    graph.Append("[as1][mduck]amix=inputs=2:duration=first:normalize=0[amain];");
                }
                else
                {
                    graph.Append("[asrc][mus]amix=inputs=2:duration=first:normalize=0[amain];");
                }
            }
            else
            {
                // With no source audio, the processed music alone becomes the main audio.
                graph.Append("[amain];");
            }
            mainAudio = "amain";
        }
        // The main part sits between the optional intro and outro, keeping the final concat in
        // playback order.
        parts.Add(("main", mainAudio));
        if (extras.Outro != null) AddCard(extras.Outro, "outro");

        // finalAudio stays empty when there is no audio, and it is only mapped when withAudio is
        // true.
        string finalVideo = "main", finalAudio = mainAudio ?? string.Empty;
        // The final concat is only built when a card exists. Otherwise the main labels are mapped
        // directly.
        if (parts.Count > 1)
        {
            foreach (var (video, audio) in parts)
            {
                graph.Append($"[{video}]");
                if (audio != null) graph.Append($"[{audio}]");
            }
            graph.Append($"concat=n={parts.Count}:v=1:a={(withAudio ? 1 : 0)}[vfinal]");
            graph.Append(withAudio ? "[afinal];" : ";");
            finalVideo = "vfinal";
            finalAudio = withAudio ? "afinal" : string.Empty;
        }

        var output = new List<string>();
        var totalDuration = TotalDuration(edit, extras);
        long? estimated = null;
        string label;
        if (settings.Format == ExportFormat.Gif)
        {
            // Generate a palette from the frames, then map onto it with ordered dithering.
            graph.Append(
                $"[{finalVideo}]split[ga][gb];" +
                "[ga]palettegen=stats_mode=diff[gp];" +
                "[gb][gp]paletteuse=dither=bayer:bayer_scale=5:diff_mode=rectangle[gif]");
            // -an drops any audio, and -loop 0 makes the GIF repeat forever.
            output.AddRange(new[] { "-filter_complex", graph.ToString(), "-map", "[gif]", "-an", "-loop", "0" });
            label = $"GIF · {width}×{height}";
        }
        else
        {
            // The graph ends with a semicolon after the last stage, which is trimmed here.
            output.AddRange(new[] { "-filter_complex", graph.ToString().TrimEnd(';'), "-map", "[" + finalVideo + "]" });
            long videoBits;
            if (settings.Format == ExportFormat.WebM)
            {
                // A lower CRF means higher quality. -b:v 0 puts VP9 into constant-quality mode, so
                // videoBits feeds only the size estimate here.
                int crf = settings.Quality switch { QualityLevel.High => 28, QualityLevel.Balanced => 33, _ => 38 };
                videoBits = ConversionPlanner.VideoBitrate(width, height, frameRate, settings.Quality, false) * 6 / 10;
                output.AddRange(new[] { "-c:v", encoders.Vp9!, "-crf", crf.ToString(CultureInfo.InvariantCulture),
                    "-b:v", "0", "-row-mt", "1", "-deadline", "good", "-cpu-used", "4" });
            }
            else
            {
                videoBits = ConversionPlanner.VideoBitrate(width, height, frameRate, settings.Quality, false);
                output.AddRange(ConversionPlanner.VideoRateArgs(encoders.H264!, videoBits, false));
            }
            long audioBits = 0;
            if (withAudio)
            {
                // WebM cannot hold the AAC fallback below.
                if (settings.Format == ExportFormat.WebM && encoders.Opus == null)
                    throw new NotSupportedException(ConversionPlanner.NoOpusForWebM);
                audioBits = settings.Quality == QualityLevel.Small ? 96000 : 160000;
                output.AddRange(new[] { "-map", "[" + finalAudio + "]" });
                // Opus goes with WebM and AAC with MP4. The Opus check above ensures WebM never
                // reaches the AAC branch.
                output.AddRange(settings.Format == ExportFormat.WebM && encoders.Opus != null
                    ? new[] { "-c:a", encoders.Opus, "-b:a", ConversionPlanner.Kbps(audioBits) }
                    : new[] { "-c:a", encoders.Aac, "-b:a", ConversionPlanner.Kbps(audioBits) });
            }
            else output.Add("-an");
            if (settings.Format == ExportFormat.Mp4) output.AddRange(new[] { "-movflags", "+faststart" });
            // Bits per second times seconds, divided by 8 to get bytes, plus 2%. For example,
            // (4,000,000 + 160,000) × 60 / 8 × 1.02 = 31,824,000 bytes. GIF leaves the estimate
            // null.
            estimated = (long)((videoBits + audioBits) * totalDuration.TotalSeconds / 8.0 * 1.02);
            label = (settings.Format == ExportFormat.Mp4 ? "MP4 (H.264)" : "WebM (VP9)") +
                $" · {width}×{height} · {frameRate:0.##} fps";
        }

        string extension = settings.Format switch { ExportFormat.WebM => ".webm", ExportFormat.Gif => ".gif", _ => ".mp4" };
        return (inputs, new MediaPlan(output, extension, label, estimated));
    }

    /// <summary>
    /// Splits a speed factor into atempo stages, each within FFmpeg's 0.5–2.0 range.
    /// </summary>
    internal static IReadOnlyList<double> AtempoChain(double speed)
    {
        // Example: speed 5 gives stages 2, 2 and 1.25, and speed 0.2 gives 0.5, 0.5 and 0.8. The
        // stages multiply back to the original speed.
        var chain = new List<double>();
        if (Math.Abs(speed - 1) < 1e-9) return chain;
        while (speed > 2) { chain.Add(2); speed /= 2; }
        while (speed < 0.5) { chain.Add(0.5); speed /= 0.5; }
        chain.Add(speed);
        return chain;
    }

    /// <summary>
    /// Builds the zoompan scale/position expressions for a set of regions; each
    /// region adds its own eased term to the expressions.
    /// </summary>
    internal static (string Zoom, string X, string Y) ZoomExpressions(IReadOnlyList<ZoomRegion> zooms)
    {
        // Each expression starts from no zoom and a centred view. Every region then adds a term
        // that is zero outside its time window, so overlapping regions add up.
        var zoom = new System.Text.StringBuilder("1");
        var centreX = new System.Text.StringBuilder("0.5");
        var centreY = new System.Text.StringBuilder("0.5");
        foreach (var region in zooms)
        {
            double start = region.Start.TotalSeconds, end = region.End.TotalSeconds;
            double ease = Math.Min(ZoomEase, (end - start) / 2); // ease in and out over up to half a second each
            // it is the input time in seconds. For a region from 2 to 6 seconds at scale 2, at
            // it=2.25 the clip gives 0.5, so (1-cos(π/2))/2 = 0.5 and the zoom is 1.5.
            zoom.Append($"+{F(region.Scale - 1)}*(1-cos(PI*clip(min((it-{F(start)})/{F(ease)},({F(end)}-it)/{F(ease)}),0,1)))/2");
            // The centre jumps to the region's point for the whole window. Only the scale is
            // eased.
            centreX.Append($"+between(it,{F(start)},{F(end)})*{F(region.CenterX - 0.5)}");
            centreY.Append($"+between(it,{F(start)},{F(end)})*{F(region.CenterY - 0.5)}");
        }
        // The zoom window's position is clamped so it never leaves the frame.
        string x = $"clip(({centreX})*iw-iw/zoom/2,0,iw-iw/zoom)";
        // At centre 0.9, zoom 2 and iw 1920: 0.9 × 1920 - 480 = 1248, which is clipped to the
        // maximum 1920 - 960 = 960.
        string y = $"clip(({centreY})*ih-ih/zoom/2,0,ih-ih/zoom)";
        return (zoom.ToString(), x, y);
    }

    /// <summary>Evaluates the zoom for a point in output time, using the first region that covers it.</summary>
    public static (double Scale, double CenterX, double CenterY) ZoomAt(IReadOnlyList<ZoomRegion> zooms, TimeSpan time)
    {
        // Both ends of a region count as inside it. Only the first matching region is used, and
        // with no match the result is no zoom, centred.
        double position = time.TotalSeconds;
        foreach (var region in zooms)
        {
            double start = region.Start.TotalSeconds, end = region.End.TotalSeconds;
            if (position < start || position > end) continue;
            double ease = Math.Min(ZoomEase, (end - start) / 2);
            double envelope = Math.Clamp(Math.Min((position - start) / ease, (end - position) / ease), 0, 1);
            return (1 + (region.Scale - 1) * (1 - Math.Cos(Math.PI * envelope)) / 2, region.CenterX, region.CenterY);
        }
        return (1, 0.5, 0.5);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in filter text whatever the locale. Up to
    /// six decimals are kept and trailing zeros dropped, so 2.0 becomes "2".
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
