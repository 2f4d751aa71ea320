/*
 * Starts the fleet server in-process for tests. StartAsync picks or creates a content root and can
 * seed it through a FleetDatabase that is disposed before the host is built. It then points
 * ENTERPRISE_CONTENTROOT there and starts EnterpriseHost on a loopback port. The helpers create
 * fresh cookie-holding clients for sign-in, registration and snapshot ingest, all aimed at the
 * address the server actually bound. DisposeAsync stops the host and deletes the content root. The
 * content root reaches the host through a process-wide environment variable, so test
 * parallelization is disabled for the whole assembly.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using WelneLia.Enterprise.Server;
using WelneLia.Enterprise.Server.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelneLia.Enterprise.Tests;

/// <summary>
/// The fleet server as Program.cs builds it, on a free loopback port with a temporary
/// ENTERPRISE_CONTENTROOT; <c>seed</c> writes through the database before the server starts.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private TestServer(string contentRoot, WebApplication app)
    {
        ContentRoot = contentRoot;
        App = app;
    }

    public string ContentRoot { get; }
    public WebApplication App { get; }

    public static string RepoRoot { get; } = FindRepoRoot();

    public static async Task<TestServer> StartAsync(Action<FleetDatabase>? seed = null, string? contentRoot = null)
    {
        // Without a given root, each server gets its own temp folder, so tests do not share data.
        contentRoot ??= Directory.CreateTempSubdirectory("welnelia-test-").FullName;
        if (seed is not null)
        {
            // The using scope disposes this database once seeding ends, before the host is built
            // on the same folder.
            using var db = new FleetDatabase(new HostingEnvironment { ContentRootPath = contentRoot }, new ConfigurationBuilder().Build());
            seed(db);
        }

        Environment.SetEnvironmentVariable("ENTERPRISE_CONTENTROOT", contentRoot);
        // Port 0 lets the OS choose a free port. NewClient reads the bound address from App.Urls
        // after start.
        var app = EnterpriseHost.Build(["--urls", "http://127.0.0.1:0", "--webroot", Path.Combine(RepoRoot, "002_WelneLiaEnterpriseServer", "wwwroot")]);
        await app.StartAsync();
        return new TestServer(contentRoot, app);
    }

    /// <summary>A client with its own cookies that does not follow redirects.</summary>
    public HttpClient NewClient() =>
        new(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = new Uri(App.Urls.First()) };

    public async Task<HttpClient> SignInAsync(string username = "admin", string password = "admin")
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password });
        // The response body is the assertion message, so a failed login shows the server's reply.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return client;
    }

    /// <summary>Registers a device with the default enrollment token, as an agent does.</summary>
    public async Task<HttpResponseMessage> RegisterAsync(string deviceId, string token = "change-me") =>
        await NewClient().PostAsJsonAsync("/api/devices/register", new { deviceId, displayName = deviceId, hostName = deviceId + "-host", enrollmentToken = token });

    /// <summary>Sends a snapshot (any object with the snapshot's camelCase fields) with the enrollment token.</summary>
    public async Task<HttpResponseMessage> IngestAsync(object snapshot, string token = "change-me")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/ingest/snapshot") { Content = JsonContent.Create(snapshot) };
        request.Headers.Add("X-Enrollment-Token", token);
        return await NewClient().SendAsync(request);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        // An IOException during cleanup is swallowed, so disposal itself does not fail a test.
        try { Directory.Delete(ContentRoot, true); } catch (IOException) { }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "WelneLiaEnterprise.sln")))
        {
            dir = dir.Parent;
        }

        return dir.FullName;
    }
}
