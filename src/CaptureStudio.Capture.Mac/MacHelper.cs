using System.Diagnostics;
using CaptureStudio.Core.Capture;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaptureStudio.Capture.Mac;

/// <summary>Platform glue for the Mac Swift capture helper.</summary>
public static class MacHelper
{
    /// <summary>Helper executable path, next to this app.</summary>
    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "capturestudio-helper");

    /// <summary>Whether the helper exists (i.e. we're on a build with it bundled).</summary>
    public static bool IsAvailable => OperatingSystem.IsMacOS() && File.Exists(Path);

    /// <summary>Start-info for a helper invocation (JSON protocol on stdin/stdout).</summary>
    public static ProcessStartInfo StartInfo(params string[] args)
    {
        var info = new ProcessStartInfo(Path)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return info;
    }

    /// <summary>The capture sources the helper can see, or null if it can't be asked.</summary>
    public static (IReadOnlyList<AudioDevice> Microphones, IReadOnlyList<VideoDevice> Cameras, bool SystemAudio)? Devices()
    {
        if (!IsAvailable)
        {
            return null;
        }

        try
        {
            using var process = Process.Start(StartInfo("devices"));
            // Its stderr is drained unread, so a chatty helper cannot block on a full pipe.
            process.BeginErrorReadLine();
            // Closing stdin up front tells the helper no request body follows, so it can answer
            // "devices" at once.
            process.StandardInput.Close();
            // A helper that never answers counts as unavailable instead of freezing the caller.
            var reading = process.StandardOutput.ReadLineAsync();
            if (!reading.Wait(10_000))
            {
                process.Kill();
                return null;
            }

            var response = reading.Result;
            // The reply line is already in hand; the wait only reaps the process and gives up
            // after ten seconds without killing it.
            process.WaitForExit(10_000);
            // Anything other than a JSON object on the first line counts as the helper being
            // unavailable.
            if (response == null || JsonNode.Parse(response) is not JsonObject reply)
            {
                return null;
            }

            var microphones = (reply["microphones"] as JsonArray ?? []).Select(n =>
                new AudioDevice((string?)n?["id"] ?? "", (string?)n?["name"] ?? "Microphone")
            ).Where(d => d.Id.Length > 0).ToList();

            var cameras = (reply["cameras"] as JsonArray ?? []).Select(n =>
                new VideoDevice((string?)n?["id"] ?? "", (string?)n?["name"] ?? "Camera")
            ).Where(d => d.Id.Length > 0).ToList();

            // An absent or null flag reads as no system-audio support.
            var systemAudio = (bool?)reply["systemAudio"] ?? false;
            return (microphones, cameras, systemAudio);
        }
        // A read that fails while it is waited on comes as an AggregateException.
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or JsonException or IOException or AggregateException)
        {
            return null;
        }
    }

    /// <summary>
    /// The helper's cursor-chrome model ("pointer" JSON object), or null when no
    /// chrome should be drawn. Chrome is all-or-nothing: any effect turns it on.
    /// With the cursor itself hidden, its size and shape are moot, so they revert to
    /// defaults -- an invisible option shouldn't change the output.
    /// </summary>
    private static JsonObject? PointerConfig(RecordingOptions options)
    {
        // The pointer options are copied with a non-capturing cursor's scale and style reset,
        // leaving the caller's settings untouched.
        var pointer = options.CaptureCursor ? options.Pointer : options.Pointer with
        {
            CursorScale = 1,
            CursorStyle = CursorStyle.System,
        };

        // A custom cursor alone is enough to emit the object, even with highlight and clicks both
        // off.
        if (!options.HighlightPointer && !options.ShowClicks && !pointer.CustomCursor)
        {
            return null;
        }

        return new JsonObject
        {
            ["highlight"] = options.HighlightPointer,
            ["clicks"] = options.ShowClicks,
            ["style"] = pointer.Style switch
            {
                PointerStyle.Ring => "ring",
                PointerStyle.Spotlight => "spotlight",
                PointerStyle.Dot => "dot",
                _ => "halo",
            },
            ["highlightRadius"] = pointer.HighlightRadius,
            ["rippleRadius"] = pointer.RippleRadius,
            ["color"] = (long)pointer.Color,
            ["leftClickColor"] = (long)pointer.LeftClickColor,
            ["rightClickColor"] = (long)pointer.RightClickColor,
            ["cursorScale"] = pointer.CursorScale,
            ["cursorStyle"] = pointer.CursorStyle switch
            {
                CursorStyle.BlackArrow => "blackArrow",
                CursorStyle.WhiteArrow => "whiteArrow",
                CursorStyle.Outlined => "outlined",
                CursorStyle.ColourArrow => "colourArrow",
                CursorStyle.Circle => "circle",
                _ => "system",
            },
            ["cursorColor"] = (long)pointer.CursorColor,
        };
    }

    /// <summary>The helper's "record" config, as JSON.</summary>
    public static string RecordConfig(RecordingOptions options, string? cameraPreviewPath = null)
    {
        var target = options.Target;
        var config = new JsonObject
        {
            ["output"] = options.OutputPath,
            ["fps"] = Math.Clamp(options.FrameRate, 1, 120),
            ["showCursor"] = options.CaptureCursor,
            ["showClicks"] = options.ShowClicks,
            ["systemAudio"] = options.RecordSystemAudio,
        };

        PixelRect area;
        double scale;
        switch (target.Kind)
        {
            case CaptureTargetKind.Window:
            {
                var window = target.Window ?? throw new ArgumentException("Window target requires a window.");
                // Window and display handles are sent as unsigned 32-bit ids.
                config["windowId"] = (uint)window.Handle;
                area = window.Bounds;
                // With no monitor given, the window is assumed to sit on a 2x display for the
                // bitrate estimate.
                scale = target.Monitor?.ScaleFactor ?? 2;
                break;
            }
            case CaptureTargetKind.Region:
            {
                var monitor = target.Monitor ?? throw new ArgumentException("Region target requires a monitor.");
                // Clipped to the display and trimmed to even sizes, then sent relative to the
                // display's origin: the crop Windows records too.
                var region = RegionMath.NormaliseForVideo(target.Region ?? throw new ArgumentException("Region target requires a region."), monitor.Bounds)
                    ?? throw new ArgumentException("The selected region is too small to record (minimum 64×64 pixels).");
                config["displayId"] = (uint)monitor.Handle;
                config["rect"] = new JsonObject
                {
                    ["x"] = region.X - monitor.Bounds.X,
                    ["y"] = region.Y - monitor.Bounds.Y,
                    ["width"] = region.Width,
                    ["height"] = region.Height,
                };
                area = region;
                scale = monitor.ScaleFactor;
                break;
            }
            case CaptureTargetKind.AllDisplays:
            {
                var displays = target.Monitors;
                if (displays == null || displays.Count == 0)
                {
                    throw new ArgumentException("No displays to record.");
                }

                // The bounding union of every display, and the finest backing scale among them.
                config["displayIds"] = new JsonArray(displays.Select(m => (JsonNode?)JsonValue.Create((uint)m.Handle)).ToArray());
                var left = displays.Min(m => m.Bounds.X);
                var top = displays.Min(m => m.Bounds.Y);
                area = new PixelRect(left, top,
                    displays.Max(m => m.Bounds.Right) - left, displays.Max(m => m.Bounds.Bottom) - top);
                // Never above 4K, so the bitrate suggestion matches what can be encoded.
                scale = Math.Min(displays.Max(m => m.ScaleFactor), Math.Min(3840d / Math.Max(1, area.Width), 2160d / Math.Max(1, area.Height)));
                break;
            }
            default:
            {
                var monitor = target.Monitor ?? throw new ArgumentException("Monitor target requires a monitor.");
                config["displayId"] = (uint)monitor.Handle;
                area = monitor.Bounds;
                scale = monitor.ScaleFactor;
                break;
            }
        }

        var pointer = PointerConfig(options);
        if (pointer != null)
        {
            config["pointer"] = pointer;
        }

        // Bitrate is suggested for backing pixels, not points: a 1440x900 area at scale 2 is
        // estimated as 2880x1800.
        config["bitrate"] = (long)RegionMath.SuggestBitrate(
            (int)(area.Width * scale), (int)(area.Height * scale), Math.Clamp(options.FrameRate, 1, 120), options.Quality);

        if (options.MicrophoneId is { } microphone)
        {
            config["microphoneId"] = microphone;
        }

        if (options.WebcamId is { } camera)
        {
            config["webcam"] = new JsonObject
            {
                ["deviceId"] = camera,
                ["corner"] = options.Webcam.Corner switch
                {
                    WebcamCorner.BottomLeft => "bottomLeft",
                    WebcamCorner.TopRight => "topRight",
                    WebcamCorner.TopLeft => "topLeft",
                    _ => "bottomRight",
                },
                ["shape"] = options.Webcam.Shape == WebcamShape.Rounded ? "rounded" : "circle",
                ["size"] = Math.Clamp(options.Webcam.Size, 0.1, 0.5),
            };
        }

        // The app owns the webcam: it streams the camera to this path and the native
        // layer composites the freshest frame.
        if (cameraPreviewPath != null && options.WebcamId != null)
        {
            config["cameraPreviewPath"] = cameraPreviewPath;
        }

        return config.ToJsonString();
    }
}

/// <summary>
/// Reads frames from the Mac helper's preview file: a 16-byte header (micros
/// timestamp, width, height) followed by BGRA pixels, rewritten in place.
///
/// <para>The file is re-read at most once every 25 ms, and only when it has changed;
/// repeat calls in between return the cached frame. A missing, short or torn file
/// resolves to the last good frame instead of throwing.</para>
/// </summary>
internal sealed class MacCameraFeed : ILiveCameraFeed
{
    private readonly string _path;
    private CameraFrame? _latest;
    private long _checkedAt;
    private DateTime _writtenAt;

    public MacCameraFeed(string path)
    {
        _path = path;
    }

    /// <summary>Newest frame, if any.</summary>
    public CameraFrame? Latest
    {
        get
        {
            // Reading the file any faster only duplicates frames, so serve the cache until then.
            var now = Environment.TickCount64;
            // TickCount64 is monotonic, so a wall-clock change can't stall or flood the refresh;
            // the first call always reads because the last check starts at zero.
            if (now - _checkedAt < 25)
            {
                return _latest;
            }

            _checkedAt = now;

            try
            {
                var info = new FileInfo(_path);
                // The write time is only stored after a frame passes validation, so a rejected
                // torn read is retried on the next check instead of being skipped until the file
                // changes again.
                if (!info.Exists || info.LastWriteTimeUtc == _writtenAt)
                {
                    return _latest;
                }

                var data = File.ReadAllBytes(_path);
                if (data.Length < 16)
                {
                    return _latest;
                }

                var timestamp = BitConverter.ToInt64(data, 0);
                var width = BitConverter.ToInt32(data, 8);
                var height = BitConverter.ToInt32(data, 12);
                // Reject a torn or truncated write rather than handing back a frame whose
                // buffer doesn't match its dimensions -- the preview would index past the end.
                if (width <= 0 || height <= 0 || data.Length != 16 + (width * height * 4))
                {
                    return _latest;
                }

                _writtenAt = info.LastWriteTimeUtc;
                // The pixels are copied out of the file buffer so the returned frame holds exactly
                // width*height*4 bytes.
                _latest = new CameraFrame(data.AsSpan(16).ToArray(), width, height, timestamp);
            }
            catch (IOException)
            {
            }

            return _latest;
        }
    }

    public void Dispose()
    {
        try
        {
            // Removing the preview file on dispose keeps a stale frame from being read by a later
            // feed on the same path.
            File.Delete(_path);
        }
        catch (IOException)
        {
        }
    }
}
