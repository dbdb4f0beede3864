/*
 * Installs a Windows FFmpeg build by reading a release listing, picking an LGPL shared archive for
 * the machine's architecture, and downloading it while hashing, so the result can be checked
 * against the release's SHA-256 list. The archive is unpacked into a staging folder and its ffmpeg
 * binary is probed through FfmpegLocator.InspectAsync. Only a build that reports itself as LGPL
 * then replaces the ffmpeg folder under the tools directory. The partial download and the staging
 * folder are removed in a finally block, whether the install succeeds or fails. SelectAsset and
 * ParseChecksums are pure helpers built on the two generated regular expressions.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CaptureStudio.Media;

/// <summary>
/// Downloads and installs a verified LGPL FFmpeg build for Windows.
/// </summary>
/// <remarks>
/// FFmpeg-Builds publishes a <c>checksums.sha256</c> list next to every release, so the
/// download is checked against a checksum fetched from the same project. It does
/// not protect against a compromise of that repository.
/// </remarks>
public sealed partial class FfmpegInstaller
{
    public const string ReleaseApi = "https://api.github.com/repos/FFmpeg-Builds/FFmpeg-Builds/releases/tags/latest";
    public const string ProjectPage = "https://github.com/FFmpeg-Builds/FFmpeg-Builds";

    private readonly HttpClient _http;

    public FfmpegInstaller(HttpClient? http = null)
    {
        // The thirty-minute timeout covers the whole request, including the archive body, and
        // applies only to a client created here; a caller-supplied client keeps its own settings.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        // The user agent is cleared and set on a caller-supplied client too, so any agent that
        // client already carried is replaced.
        _http.DefaultRequestHeaders.UserAgent.Clear();
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CaptureStudio-FFmpeg-Setup", "1.0"));
    }

    /// <summary>
    /// Only Windows on x64 or Arm64 counts as supported, which matches the two architecture tags
    /// that the asset pattern accepts.
    /// </summary>
    public static bool IsSupported =>
        OperatingSystem.IsWindows()
        && (RuntimeInformation.OSArchitecture == Architecture.X64
            || RuntimeInformation.OSArchitecture == Architecture.Arm64);

    public async Task<FfmpegInfo> InstallAsync(
        string toolsDirectory, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException(
                "Automatic FFmpeg setup is available on Windows only. On macOS install it with Homebrew (brew install ffmpeg) or choose the ffmpeg file.");
        }

        progress?.Report(new DownloadProgress(0, null, "Finding the latest LGPL build…"));
        var releaseJson = await _http.GetStringAsync(ReleaseApi, ct);
        using var release = JsonDocument.Parse(releaseJson);
        // Each asset becomes a name and download-URL pair; an asset without either property makes
        // GetProperty throw.
        var assets = release.RootElement.GetProperty("assets").EnumerateArray()
            .Select(a => (Name: a.GetProperty("name").GetString()!,
                          Url: a.GetProperty("browser_download_url").GetString()!))
            .ToList();

        // Arm64 maps to the winarm64 tag, and the only other supported architecture, x64, maps to
        // win64.
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "winarm64" : "win64";
        var chosen = SelectAsset(assets.Select(a => a.Name), architecture)
            ?? throw new InvalidOperationException("No LGPL Windows build was found in the FFmpeg-Builds release.");
        // First cannot fail here, because chosen was picked from these same names.
        var downloadUrl = assets.First(a => a.Name == chosen).Url;

        // FirstOrDefault on a list of tuples yields a default tuple whose Url is null when no
        // checksums.sha256 asset exists, and that null is what lets ?? raise the error.
        var checksumsUrl = assets.FirstOrDefault(a => a.Name == "checksums.sha256").Url
            ?? throw new InvalidOperationException("The release has no checksum list, so the download cannot be verified.");
        var checksumsText = await _http.GetStringAsync(checksumsUrl, ct);
        var sums = ParseChecksums(checksumsText);
        if (!sums.TryGetValue(chosen, out var expected))
        {
            throw new InvalidOperationException($"The checksum list has no entry for {chosen}.");
        }

        Directory.CreateDirectory(toolsDirectory);
        // The .partial suffix marks an unfinished download, and the finally block deletes this
        // file on every path.
        var archivePath = Path.Combine(toolsDirectory, chosen + ".partial");
        var stagingPath = Path.Combine(toolsDirectory, "ffmpeg.staging");
        var targetDirectory = Path.Combine(toolsDirectory, "ffmpeg");

        try
        {
            // The hash is computed while streaming, so the archive is never read a second time;
            // both sides are lowercase, and the case-insensitive compare is extra tolerance.
            var actual = await DownloadAsync(downloadUrl, archivePath, progress, ct);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded file does not match its published checksum and was deleted. Please try again.");
            }

            progress?.Report(new DownloadProgress(0, null, "Unpacking…"));
            // Leftover staging content from an interrupted run is removed first, because
            // ExtractToDirectory without overwrite throws when a file it writes already exists.
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(stagingPath, true);
            }

            ZipFile.ExtractToDirectory(archivePath, stagingPath);
            // When the archive holds exactly one top-level folder, that folder is the root; with
            // zero or several folders, the staging folder itself is treated as the root.
            var extractedRoot = Directory.GetDirectories(stagingPath) is [var only] ? only : stagingPath;
            if (!File.Exists(Path.Combine(extractedRoot, "bin", FfmpegLocator.ExecutableName)))
            {
                throw new InvalidDataException("The archive does not contain bin/ffmpeg.exe.");
            }

            // source.json is written inside the extracted root, so it moves with the build into
            // the final folder.
            await File.WriteAllTextAsync(
                Path.Combine(extractedRoot, "source.json"),
                JsonSerializer.Serialize(
                    new
                    {
                        release = chosen,
                        downloadUrl,
                        sha256 = actual,
                        sourceCode = ProjectPage,
                        installedAtUtc = DateTimeOffset.UtcNow,
                    },
                    new JsonSerializerOptions { WriteIndented = true }),
                ct);

            // The staged copy is inspected, so a build that fails the LGPL check never touches the
            // current install.
            var info = await FfmpegLocator.InspectAsync(
                Path.Combine(extractedRoot, "bin", FfmpegLocator.ExecutableName),
                Path.Combine(extractedRoot, "bin", FfmpegLocator.ProbeExecutableName),
                ct);
            if (!info.IsLgpl)
            {
                throw new InvalidDataException("The downloaded build is not LGPL and was not installed.");
            }

            // The old install is deleted first because Directory.Move throws when the destination
            // already exists.
            if (Directory.Exists(targetDirectory))
            {
                Directory.Delete(targetDirectory, true);
            }

            Directory.Move(extractedRoot, targetDirectory);
            // The paths passed to InspectAsync pointed into staging, so they are rewritten to the
            // moved location.
            return info with
            {
                FfmpegPath = Path.Combine(targetDirectory, "bin", FfmpegLocator.ExecutableName),
                FfprobePath = Path.Combine(targetDirectory, "bin", FfmpegLocator.ProbeExecutableName),
            };
        }
        finally
        {
            TryDelete(archivePath);
            // Cleanup failures are swallowed so that they cannot replace an exception already
            // leaving the try block.
            if (Directory.Exists(stagingPath))
            {
                try { Directory.Delete(stagingPath, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Removes the installed ffmpeg folder; when no folder exists, nothing happens.
    /// </summary>
    public static void Uninstall(string toolsDirectory)
    {
        var directory = Path.Combine(toolsDirectory, "ffmpeg");
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Picks the newest numbered LGPL build for the architecture, or else the master build.
    /// </summary>
    internal static string? SelectAsset(IEnumerable<string> names, string arch)
    {
        // The names are materialised once because they are enumerated twice: once for the numbered
        // search and once for the master fallback.
        var all = names.ToList();
        // Example for win64: n7.1, n7.0 and n6.1 LGPL shared zips all match, and ordering by major
        // and then minor picks n7.1; integer parsing makes 10 sort above 9. GPL builds and other
        // architectures are filtered out, and when nothing matches, the exact master name is
        // returned or else null.
        return all
            .Select(n => (Name: n, Match: NumberedAsset().Match(n)))
            .Where(x => x.Match.Success && x.Match.Groups["arch"].Value == arch)
            .OrderByDescending(x => int.Parse(x.Match.Groups["major"].Value))
            .ThenByDescending(x => int.Parse(x.Match.Groups["minor"].Value))
            .Select(x => x.Name)
            .FirstOrDefault()
            ?? all.FirstOrDefault(
                n => n == $"ffmpeg-master-latest-{arch}-lgpl-shared.zip");
    }

    internal static Dictionary<string, string> ParseChecksums(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Both \n and \r\n endings work, because trimming removes the trailing \r.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = ChecksumLine().Match(line);
            if (match.Success)
            {
                // Group 1 is the 64-digit hex digest, lowercased to match DownloadAsync's output,
                // and group 2 is the file name after an optional '*' marker; a repeated name keeps
                // its last digest, and non-matching lines are skipped.
                result[match.Groups[2].Value] = match.Groups[1].Value.ToLowerInvariant();
            }
        }

        return result;
    }

    private async Task<string> DownloadAsync(
        string url, string path, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being buffered in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length, and progress then reports an
        // unknown total.
        var total = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[65536];
        long received = 0;
        long lastReport = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            hash.AppendData(buffer, 0, read);
            received += read;
            // Reports are throttled to about one per MiB; if every read fills the 64 KiB buffer,
            // the first report fires after the 17th read at 1,114,112 bytes, because 16 reads
            // reach exactly 1,048,576, which is not greater.
            if (received - lastReport > 1024 * 1024)
            {
                lastReport = received;
                progress?.Report(new DownloadProgress(received, total, "Downloading FFmpeg…"));
            }
        }

        progress?.Report(new DownloadProgress(received, total, "Verifying…"));
        // The hex is lowercased so it compares directly with the lowercased checksum list.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // File.Delete does nothing for a missing file, and an IOException such as a locked file is
        // ignored.
        try { File.Delete(path); } catch (IOException) { }
    }

    /// <summary>
    /// Matches only numbered LGPL shared zips and captures the major and minor version and the
    /// architecture tag that SelectAsset sorts and filters on.
    /// </summary>
    [GeneratedRegex(@"^ffmpeg-n(?<major>\d+)\.(?<minor>\d+)-latest-(?<arch>win64|winarm64)-lgpl-shared-\d+\.\d+\.zip$")]
    private static partial Regex NumberedAsset();

    [GeneratedRegex(@"^([0-9a-fA-F]{64})\s+\*?(.+)$")]
    private static partial Regex ChecksumLine();
}
