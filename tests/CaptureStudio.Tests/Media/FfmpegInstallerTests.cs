using CaptureStudio.Media;
using Xunit;

namespace CaptureStudio.Tests.Media;

/// <summary>
/// The installer downloads Windows builds only; off Windows it refuses before any request. Its
/// choice of build and its checksum list are checked directly.
/// </summary>
public sealed class FfmpegInstallerTests
{
    [Fact]
    public async Task OffWindowsSetupIsRefusedBeforeAnyDownload()
    {
        Assert.False(OperatingSystem.IsWindows(), "this test covers the non-Windows branch");
        var handler = new CountingHandler();
        var tools = Path.Combine(Path.GetTempPath(), "capturestudio-tools-" + Guid.NewGuid().ToString("N"));

        var error = await Assert.ThrowsAsync<PlatformNotSupportedException>(
            () => new FfmpegInstaller(new HttpClient(handler)).InstallAsync(tools, null, CancellationToken.None));

        Assert.Contains("brew install ffmpeg", error.Message);
        Assert.Equal(0, handler.Requests);
        Assert.False(Directory.Exists(tools));
    }

    [Fact]
    public void TheNewestLgplBuildForTheMachineIsChosenAndItsChecksumRead()
    {
        string[] release =
        [
            "ffmpeg-n8.0-latest-win64-gpl-shared-8.0.zip",
            "ffmpeg-n7.9-latest-win64-lgpl-shared-7.9.zip",
            "ffmpeg-n7.10-latest-win64-lgpl-shared-7.10.zip",
            "ffmpeg-n8.0-latest-winarm64-lgpl-shared-8.0.zip",
            "ffmpeg-master-latest-win64-lgpl-shared.zip",
        ];

        Assert.Equal("ffmpeg-n7.10-latest-win64-lgpl-shared-7.10.zip", FfmpegInstaller.SelectAsset(release, "win64"));
        Assert.Equal("ffmpeg-master-latest-win64-lgpl-shared.zip", FfmpegInstaller.SelectAsset(release[^1..], "win64"));
        Assert.Null(FfmpegInstaller.SelectAsset(["ffmpeg-master-latest-win64-gpl-shared.zip"], "win64"));

        var hash = new string('A', 64);
        var sums = FfmpegInstaller.ParseChecksums($"{hash} *ffmpeg-master-latest-win64-lgpl-shared.zip\r\nnot a checksum line\n");
        Assert.Equal(new Dictionary<string, string> { ["ffmpeg-master-latest-win64-lgpl-shared.zip"] = new string('a', 64) }, sums);
    }

    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Requests);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
        }
    }
}
