namespace CaptureStudio.Media;

/// <summary>
/// Finds an FFmpeg to use and reads what it can do. A path the user chose is the only one tried;
/// otherwise the app's own copy, then PATH, then (on macOS) the Homebrew folders, which apps
/// started from the Dock do not have on their PATH.
/// </summary>
public static class FfmpegLocator
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static string ExecutableName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    public static string ProbeExecutableName => OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";

    /// <summary>The first candidate that runs as FFmpeg with ffprobe beside it, or null.</summary>
    public static async Task<FfmpegInfo?> LocateAsync(string? configuredPath, string toolsDirectory, CancellationToken ct)
    {
        foreach (var candidate in Candidates(configuredPath, toolsDirectory))
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                return await InspectAsync(candidate, Path.Combine(Path.GetDirectoryName(candidate)!, ProbeExecutableName), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Not runnable, not FFmpeg, or no ffprobe beside it: try the next one.
            }
        }
        return null;
    }

    /// <summary>Runs both programs and reads the version, build configuration and encoder list; throws if either fails.</summary>
    public static async Task<FfmpegInfo> InspectAsync(string ffmpegPath, string ffprobePath, CancellationToken ct)
    {
        var (exit, output, _) = await ProcessRunner.RunAsync(ffmpegPath, ["-hide_banner", "-version"], Timeout, ct);
        var lines = output.Split('\n', StringSplitOptions.TrimEntries);
        const string versionPrefix = "ffmpeg version ";
        if (exit != 0 || !lines[0].StartsWith(versionPrefix, StringComparison.Ordinal))
            throw new InvalidDataException($"{Path.GetFileName(ffmpegPath)} did not run as FFmpeg.");
        var version = lines[0][versionPrefix.Length..].Split(' ')[0];
        var configuration = lines.FirstOrDefault(l => l.StartsWith("configuration:", StringComparison.Ordinal))?["configuration:".Length..].Trim()
            ?? string.Empty;

        var (encodersExit, encoderList, _) = await ProcessRunner.RunAsync(ffmpegPath, ["-hide_banner", "-encoders"], Timeout, ct);
        if (encodersExit != 0)
            throw new InvalidDataException($"{Path.GetFileName(ffmpegPath)} could not list its encoders.");
        // Each encoder line after the "------" rule reads " V....D name  description".
        var encoders = encoderList.Split('\n', StringSplitOptions.TrimEntries)
            .SkipWhile(l => !l.StartsWith("------", StringComparison.Ordinal)).Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length > 1)
            .Select(parts => parts[1])
            .ToHashSet(StringComparer.Ordinal);

        var (probeExit, _, _) = await ProcessRunner.RunAsync(ffprobePath, ["-hide_banner", "-version"], Timeout, ct);
        if (probeExit != 0)
            throw new InvalidDataException($"{Path.GetFileName(ffprobePath)} did not run.");

        return new FfmpegInfo
        {
            FfmpegPath = ffmpegPath,
            FfprobePath = ffprobePath,
            Version = version,
            Configuration = configuration,
            Encoders = encoders,
        };
    }

    private static IEnumerable<string> Candidates(string? configuredPath, string toolsDirectory)
    {
        if (!string.IsNullOrEmpty(configuredPath))
        {
            // A bad pick must show as "not FFmpeg", not be papered over by another copy.
            yield return configuredPath;
            yield break;
        }
        yield return Path.Combine(toolsDirectory, "ffmpeg", "bin", ExecutableName);
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var folder in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(folder, ExecutableName);
        if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine("/opt/homebrew/bin", ExecutableName);
            yield return Path.Combine("/usr/local/bin", ExecutableName);
        }
    }
}
