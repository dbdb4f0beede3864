using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CaptureStudio.Core.Licensing;
using Xunit;

namespace CaptureStudio.Tests.Licensing;

/// <summary>
/// LicenceServerClient against a licence server run by the test, with the answer applied as
/// LicenceSync applies it (ApplyServerAnswer for checks, Activate for a confirmed trial).
/// </summary>
public sealed class LicenceServerTests : IDisposable
{
    /// <summary>
    /// Sent with every request.
    /// </summary>
    private const string DeviceId = "device-1";

    private readonly TestLicensing _keys = new();
    private readonly FakeLicenceServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task ActivationTheServerConfirmsStaysActive()
    {
        // The catalog's licence API address is the fake server's.
        var service = _keys.Service(_server.Address);
        var code = _keys.ServerCode("pro", "K-1");
        service.Activate(code);
        // The server confirms and returns the same code.
        _server.Answer = _ => (HttpStatusCode.OK, new { status = "active", code, message = "" });

        var answer = await Client(service).CheckAsync(service.ServerCode!, DeviceId, "Desk", "windows", activating: true);
        service.ApplyServerAnswer(code, answer!);

        // Exactly one request was made.
        var (path, body) = Assert.Single(_server.Requests);
        Assert.Equal("/check", path);
        Assert.True(body.GetProperty("activating").GetBoolean());
        Assert.Equal(LicenceStatus.Active, service.State.Status);
        Assert.Equal(code, _keys.Store.Key);
    }

    [Fact]
    public async Task CodeTheServerWithdrawsGoesBackToFree()
    {
        var service = _keys.Service(_server.Address);
        var code = _keys.ServerCode("pro", "K-1");
        service.Activate(code);
        // A 403 with a JSON body is still read as an answer.
        _server.Answer = _ => (HttpStatusCode.Forbidden, new { status = "revoked", code = (string?)null, message = "This code was refunded." });

        var answer = await Client(service).CheckAsync(code, DeviceId, "", "windows", activating: false);
        service.ApplyServerAnswer(code, answer!);

        Assert.Equal(LicenceStatus.Free, service.State.Status);
        Assert.Equal("This code was refunded.", service.State.Message);
        Assert.Null(_keys.Store.Key);
    }

    [Fact]
    public async Task NoAnswerLeavesTheLicenceStanding()
    {
        var service = _keys.Service(_server.Address);
        var code = _keys.ServerCode("pro", "K-1");
        service.Activate(code);
        // A port found free is not listened on, so the connection fails.
        var unreachable = new LicenceServerClient(new HttpClient(), $"http://127.0.0.1:{FakeLicenceServer.FreePort()}/");
        // A 200 carrying HTML, not JSON, like a Wi-Fi sign-in page.
        _server.Answer = _ => (HttpStatusCode.OK, "<html>Sign in to the Wi-Fi</html>");

        // With no server, check gives null, release false, and a trial request "unavailable"
        // instead of throwing.
        Assert.Null(await unreachable.CheckAsync(code, DeviceId, "", "windows", activating: false));
        Assert.False(await unreachable.ReleaseAsync(code, DeviceId));
        Assert.Equal("unavailable", (await unreachable.RequestTrialCodeAsync("someone@example.com", DeviceId)).Status);
        // An HTML answer also gives null.
        Assert.Null(await Client(service).CheckAsync(code, DeviceId, "", "windows", activating: false));
        // With no answer nothing is applied, so the licence stands.
        Assert.Equal(LicenceStatus.Active, service.State.Status);
        Assert.Equal(code, _keys.Store.Key);
    }

    [Fact]
    public async Task TrialIsRequestedThenConfirmedWithTheEmailedCode()
    {
        var service = _keys.Service(_server.Address);
        // A trial code that runs out 7 days after Now.
        var trial = _keys.ServerCode("trial", "T-1", TestLicensing.Now.AddDays(7));
        _server.Answer = path => path == "/trial/request"
            ? (HttpStatusCode.OK, new { status = "code_sent", code = (string?)null, message = "Check your email." })
            : (HttpStatusCode.OK, new { status = "active", code = (string?)trial, message = "" });

        var sent = await Client(service).RequestTrialCodeAsync("someone@example.com", DeviceId);
        var confirmed = await Client(service).ConfirmTrialAsync("someone@example.com", "123456", DeviceId, "Desk", "windows");
        var state = service.Activate(confirmed.Code!);

        Assert.Equal("code_sent", sent.Status);
        // The second request is the confirm; its "code" carries the emailed digits.
        Assert.Equal("123456", _server.Requests[1].Body.GetProperty("code").GetString());
        Assert.True(state.IsTrial);
        Assert.Equal(7, state.TrialDaysLeft(TestLicensing.Now));
        // A trial unlocks "editor.advanced".
        Assert.True(service.IsEnabled("editor.advanced"));
    }

    /// <summary>Built from the catalog's address, as LicenceSync builds it.</summary>
    private static LicenceServerClient Client(LicenceService service) => new(new HttpClient(), service.Catalog.LicenceApiUrl);

    /// <summary>A licence server on a loopback port that answers as each test tells it to.</summary>
    private sealed class FakeLicenceServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FakeLicenceServer()
        {
            // The probed port is released so the listener can bind it.
            Address = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // Serves in the background until the listener closes.
            _ = Task.Run(ServeAsync);
        }

        public string Address { get; }

        /// <summary>Path → HTTP status and body; a string body is sent as HTML, anything else as JSON.</summary>
        public Func<string, (HttpStatusCode, object)> Answer { get; set; } = _ => (HttpStatusCode.NotFound, "");

        public List<(string Path, JsonElement Body)> Requests { get; } = new();

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

                var path = context.Request.Url!.AbsolutePath;
                // Every request body must be JSON or Parse throws; Clone keeps the element
                // readable after the document is gone.
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Add((path, JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone()));

                var (status, body) = Answer(path);
                // A string is sent as UTF-8 HTML; anything else is serialised as JSON.
                var bytes = body is string html ? Encoding.UTF8.GetBytes(html) : JsonSerializer.SerializeToUtf8Bytes(body);
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = body is string ? "text/html" : "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }
    }
}
