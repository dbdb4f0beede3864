/*
 * Tests the Updates view model against an in-memory HTTP handler that serves, at one feed address,
 * a release signed with the test's licensing keys and answers 404 to anything else. The update
 * checker gets the matching public key, and the licensing service is given the same feed URL. The
 * test checks, skips the offered version, then checks again, showing that the skip is saved in
 * settings without hiding a manually requested update.
 */
using System.Net;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Settings;
using CaptureStudio.Core.Updates;
using CaptureStudio.Tests.App.Record;
using CaptureStudio.Tests.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Pages;

/// <summary>The Updates card against a feed the test signs and serves at the address its catalog names.</summary>
public sealed class UpdatesViewModelTests : IDisposable
{
    /// <summary>
    /// The same address is matched by the handler and passed to the licensing service as
    /// updateFeedUrl, so the two must agree.
    /// </summary>
    private const string Feed = "https://updates.example.com/feed";

    private readonly string _dir = Directory.CreateTempSubdirectory("updates-vm-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task CheckOffersTheNewerReleaseAndSkipHidesItUntilTheNextCheck()
    {
        var keys = new TestLicensing();
        // The signed payload carries version, page address and notes, which later appear in the
        // status text.
        var release = keys.Sign(new { version = "99.0.0", pageUrl = "https://product.example/releases/99.0.0/", notes = "Fixes." });
        // Uri equality on the full address; any other request gets 404 Not Found.
        var http = new HttpClient(new Handler(r => r.RequestUri == new Uri(Feed)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(release) }
            : new HttpResponseMessage(HttpStatusCode.NotFound)));
        var settings = new JsonSettingsStore(Path.Combine(_dir, "settings.json"), NullLogger<JsonSettingsStore>.Instance);
        var platform = RecordViewModelTests.Nothing.Of<IPlatformIntegration>();
        var vm = new UpdatesViewModel(settings, new UpdateChecker(http, keys.PublicPem), keys.Service(updateFeedUrl: Feed),
            platform, new ToastService(platform), NullLogger<UpdatesViewModel>.Instance);

        // Fresh settings leave the automatic check off, as the card says.
        Assert.False(vm.CheckAutomatically);
        await vm.CheckNowCommand.ExecuteAsync(null);

        Assert.True(vm.HasUpdate);
        // The status joins the product name, the version and the notes: "CaptureStudio " +
        // "99.0.0" + " is available. " + "Fixes.".
        Assert.Equal("CaptureStudio 99.0.0 is available. Fixes.", vm.Status);

        vm.SkipVersionCommand.Execute(null);

        Assert.False(vm.HasUpdate);
        // The skip is written to the Updates section of the settings store, not only to the view
        // model.
        Assert.Equal("99.0.0", settings.Current.Updates.SkippedVersion);
        // A skipped version suppresses only the toast: the next manual check offers it again.
        await vm.CheckNowCommand.ExecuteAsync(null);
        Assert.True(vm.HasUpdate);
        Assert.Equal("CaptureStudio 99.0.0 is available. Fixes.", vm.Status);
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Returns the canned response as an already completed task and ignores the cancellation
        /// token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }
}
