using System.Diagnostics;
using System.Globalization;

namespace CaptureStudio.Media;

/// <summary>One still from a recording, as PNG bytes, for the paused editor preview.</summary>
public sealed class FrameGrabber(FfmpegInfo ffmpeg)
{
    /// <summary>The frame at <paramref name="sourceTime"/>, no wider than <paramref name="maxWidth"/>; null when none decodes there.</summary>
    public async Task<byte[]?> GrabAsync(string path, TimeSpan sourceTime, int maxWidth, CancellationToken ct)
    {
        var start = new ProcessStartInfo(ffmpeg.FfmpegPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        // -ss before -i seeks the input, so a still late in a long recording comes back quickly.
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-nostdin", "-v", "error",
                     "-ss", sourceTime.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", path,
                     "-frames:v", "1", "-vf", $"scale='min({maxWidth},iw)':-2",
                     "-f", "image2pipe", "-c:v", "png", "pipe:1",
                 })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Could not start " + ffmpeg.FfmpegPath + ".");
        using var kill = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });
        // PNG is binary, so it is copied from the raw stream rather than read as text.
        using var png = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(png, CancellationToken.None);
        await process.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        return png.Length > 0 ? png.ToArray() : null;
    }
}
