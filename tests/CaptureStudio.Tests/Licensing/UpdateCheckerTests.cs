using System.Net;
using System.Security.Cryptography;
using CaptureStudio.Core.Updates;
using Xunit;

namespace CaptureStudio.Tests.Licensing;

/// <summary>UpdateChecker against a feed served by a handler in the test.</summary>
public sealed class UpdateCheckerTests
{
    private static readonly Uri Feed = new("https://updates.example.com/feed");
    private static readonly Version Running = new(1, 4, 0, 0);

    private readonly TestLicensing _keys = new();

    [Fact]
    public async Task NewerSignedReleaseIsFound()
    {
        var result = await Checker(_keys.Sign(Release("1.5.0"))).CheckAsync(Feed, Running);

        Assert.True(result.IsNewer);
        Assert.Equal("1.5.0", result.Release!.Version);
        Assert.Equal("CaptureStudio 1.5.0 is available.", result.Message);
    }

    [Fact]
    public async Task SameVersionIsNotNewer()
    {
        var result = await Checker(_keys.Sign(Release("1.4.0"))).CheckAsync(Feed, Running);

        Assert.False(result.IsNewer);
        Assert.Equal("You're up to date.", result.Message);
    }

    [Fact]
    public async Task FeedNotSignedByThePublisherIsRefused()
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Checker(_keys.Sign(Release("9.0.0"), stranger)).CheckAsync(Feed, Running));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Checker("not a signed feed").CheckAsync(Feed, Running));
    }

    [Fact]
    public async Task NetworkFailureAndTimeoutAreReportedAsIOException()
    {
        var offline = new UpdateChecker(new HttpClient(new Handler(_ => throw new HttpRequestException("offline"))), _keys.PublicPem);
        var slow = new UpdateChecker(new HttpClient(new Handler(_ => throw new TaskCanceledException())), _keys.PublicPem);
        var error = new UpdateChecker(new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway))), _keys.PublicPem);

        await Assert.ThrowsAsync<IOException>(() => offline.CheckAsync(Feed, Running));
        await Assert.ThrowsAsync<IOException>(() => slow.CheckAsync(Feed, Running));
        await Assert.ThrowsAsync<IOException>(() => error.CheckAsync(Feed, Running));
    }

    private static object Release(string version) =>
        new { version, pageUrl = "https://example.com/releases/" + version, notes = "Fixes." };

    private UpdateChecker Checker(string feedBody) =>
        new(new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(feedBody) })), _keys.PublicPem);

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
