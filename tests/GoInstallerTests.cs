/*
 * Runs HerdHelper as a separate process on a free loopback port and checks its answers over HTTP.
 * GO_DOWNLOAD_URL points the program at a closed port, at a TCP listener that never answers, or at
 * the test's own listener serving _listing. Each test calls StartAsync first and then uses
 * SendAsync, SnapshotAsync or SettledAsync; SettledAsync polls until a started run stops being
 * "running". The listener task reads _listing on every request, so a test can change it between
 * two POSTs. Dispose kills the program and closes the listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace HerdHelper.Tests;

/// <summary>
/// Starts the built program as its own process on a free loopback port and talks to it over HTTP.
/// The go.dev listing comes from a listener in the test that GO_DOWNLOAD_URL points at.
/// </summary>
public sealed class GoInstallerTests : IDisposable
{
    /// <summary>
    /// The exact snapshot body while the lookup still waits; version is still null because the run
    /// sets it only after the lookup returns.
    /// </summary>
    private const string Running = """{"state":"running","phase":"Looking up the latest version","version":null,"message":null,"output":null}""";
    /// <summary>
    /// The default arch of every listing entry, taken from the test machine so that the entries
    /// meant to be picked fit where the program runs; any architecture other than Arm64 counts as
    /// amd64.
    /// </summary>
    private static readonly string Arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "amd64";

    private readonly HttpClient _http = new();
    private readonly HttpListener _goDev = new();
    /// <summary>
    /// Set by StartAsync; it stays null, and Dispose skips it, in a test that never starts the
    /// program.
    /// </summary>
    private Process? _program;
    /// <summary>
    /// What the test's go.dev answers to every request; a test changes it between runs.
    /// </summary>
    private string _listing = "[]";

    [Fact]
    public async Task GetAnswersWithTheIdleSnapshot()
    {
        string url = await StartAsync();
        using HttpResponseMessage response = await _http.GetAsync(url);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("""{"state":"idle","phase":null,"version":null,"message":null,"output":null}""", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OtherMethodsAndPostsWithoutTheHeaderAreRefused()
    {
        string url = await StartAsync();

        // PUT is refused with 405 whatever the header says, while a POST without the header, or
        // with a value other than "1", gets 403.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await SendAsync(HttpMethod.Put, url, "1")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, url, null)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, url, "yes")).Status);
        // Still idle, so none of the refused requests started a run.
        Assert.Equal("idle", (await SnapshotAsync(url)).GetProperty("state").GetString());
    }

    [Fact]
    public async Task PostStartsOneRunAndASecondPostWhileItRunsGets409()
    {
        // Accepts connections but never answers, so the lookup waits.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The silent listener holds the lookup open, so the run is still in its first phase when
        // the second POST arrives.
        string url = await StartAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/dl/");

        Assert.Equal((HttpStatusCode.Accepted, Running), await SendAsync(HttpMethod.Post, url, "1"));
        // The 409 carries the same snapshot as the 202, showing that the running state is
        // unchanged.
        Assert.Equal((HttpStatusCode.Conflict, Running), await SendAsync(HttpMethod.Post, url, "1"));
    }

    [Fact]
    public async Task LookupSkipsWhatDoesNotFitAndTakesTheFirstStableInstaller()
    {
        // Each skipped entry would stop the lookup with another version or an error if it were taken.
        _listing = $$"""
            [{"version":"go1.23rc1","stable":false,"files":[{{Installer("go1.23rc1.windows-" + Arch + ".msi")}}]},
             {"version":"go1.22.3","stable":true,"files":[
               {{Installer("go1.22.3.linux-" + Arch + ".msi", os: "linux")}},
               {{Installer("go1.22.3.windows-386.msi", arch: "386")}},
               {{Installer("go1.22.3.windows-" + Arch + ".zip", kind: "archive")}},
               {{Installer("go1.22.3.windows-" + Arch + ".msi")}}]},
             {"version":"go1.22.2","stable":true,"files":[{{Installer("go1.22.2.windows-" + Arch + ".msi")}}]}]
            """;
        string url = await StartAsync(ServeGoDev());
        await SendAsync(HttpMethod.Post, url, "1");

        JsonElement snapshot = await SettledAsync(url);
        // On Linux the run stops at the private folder, whose access rules are Windows-only.
        Assert.Equal("failed", snapshot.GetProperty("state").GetString());
        // "1.22.3" without the "go" prefix shows that the release candidate and the three
        // unfitting files were passed over and that go1.22.2 was never reached.
        Assert.Equal("1.22.3", snapshot.GetProperty("version").GetString());
    }

    [Fact]
    public async Task LookupErrorsFailTheRunAndANewPostClearsThem()
    {
        _listing = $$"""[{"version":"go1.22.3","stable":true,"files":[{{Installer("../go1.22.3.windows-" + Arch + ".msi")}}]}]""";
        string url = await StartAsync(ServeGoDev());
        await SendAsync(HttpMethod.Post, url, "1");
        Assert.Equal("go.dev lists an installer Herd does not expect: ../go1.22.3.windows-" + Arch + ".msi",
            (await SettledAsync(url)).GetProperty("message").GetString());

        _listing = $$"""[{"version":"go1.22.3","stable":true,"files":[{{Installer("go1.22.3.windows-" + Arch + ".msi", os: "darwin")}}]}]""";
        // The second listing is valid but has no Windows file, so it fails with a different
        // message; the 202 body shows that the old message was cleared.
        var (status, body) = await SendAsync(HttpMethod.Post, url, "1");
        Assert.Equal(HttpStatusCode.Accepted, status);
        Assert.DoesNotContain("does not expect", body);
        Assert.Contains("no stable release", (await SettledAsync(url)).GetProperty("message").GetString());
    }

    public void Dispose()
    {
        // entireProcessTree also ends any child the dotnet host started.
        _program?.Kill(entireProcessTree: true);
        _program?.Dispose();
        if (_goDev.IsListening) _goDev.Close();
        _http.Dispose();
    }

    /// <summary>
    /// The sha256 has the length of a hex SHA-256 digest.
    /// </summary>
    private static string Installer(string filename, string os = "windows", string? arch = null, string kind = "installer")
        => $$"""{"filename":"{{filename}}","os":"{{os}}","arch":"{{arch ?? Arch}}","kind":"{{kind}}","sha256":"{{new string('a', 64)}}"}""";

    private static int FreePort()
    {
        // Port 0 lets the OS choose; the probe closes on return, so the port is free only until
        // something else takes it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Runs the built HerdHelper.dll, pointed at downloadPage (by default a port where nothing
    /// listens), and waits until it answers.
    /// </summary>
    private async Task<string> StartAsync(string downloadPage = "http://127.0.0.1:9/dl/")
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        // HerdHelper.dll is looked up in the test's output folder, and the URL becomes the
        // program's listening prefix.
        var start = new ProcessStartInfo("dotnet", ["HerdHelper.dll", url]) { WorkingDirectory = AppContext.BaseDirectory };
        start.Environment["GO_DOWNLOAD_URL"] = downloadPage;
        _program = Process.Start(start);
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                (await _http.GetAsync(url)).Dispose();
                return url;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Answers every request with _listing until the test ends.
    /// </summary>
    private string ServeGoDev()
    {
        // The page ends in "/dl/" because HttpListener prefixes must end in a slash.
        string page = $"http://127.0.0.1:{FreePort()}/dl/";
        _goDev.Prefixes.Add(page);
        _goDev.Start();
        // The loop has no exit; it ends when Dispose closes the listener and GetContextAsync
        // throws inside this unobserved task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await _goDev.GetContextAsync();
                // No status is set, so every path and query gets 200 with the current listing.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(_listing));
                context.Response.Close();
            }
        });
        return page;
    }

    private async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string url, string? helperHeader)
    {
        // The empty content gives each request a body, and the header is added only when the test
        // passes a value.
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent("") };
        if (helperHeader is not null) request.Headers.Add("X-Herd-Helper", helperHeader);
        using HttpResponseMessage response = await _http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonElement> SnapshotAsync(string url) => JsonSerializer.Deserialize<JsonElement>(await _http.GetStringAsync(url));

    /// <summary>
    /// Polls until the run is no longer running, for ten seconds at most.
    /// </summary>
    private async Task<JsonElement> SettledAsync(string url)
    {
        // 100 polls 100 ms apart give the ten seconds.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            JsonElement snapshot = await SnapshotAsync(url);
            if (snapshot.GetProperty("state").GetString() != "running") return snapshot;
            await Task.Delay(100);
        }
        throw new TimeoutException("The run did not end.");
    }
}
