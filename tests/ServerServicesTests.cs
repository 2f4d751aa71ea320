using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Tests;

/// <summary>
/// Accounts, settings, mail, threshold and outage alerts, the weekly report and the network tools, each
/// driven through the running fleet server.
/// </summary>
public class ServerServicesTests
{
    /// <summary>
    /// Upper bound for each wait on a mail or webhook delivery.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task SignInChecksPasswordsRolesAndAdminPasswordChanges()
    {
        await using var server = await TestServer.StartAsync();
        // A wrong password answers 401; a login body without a password answers 400.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(server, "admin", "falsch")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await server.NewClient().PostAsJsonAsync("/api/auth/login", new { username = "admin" })).StatusCode);

        var admin = await server.SignInAsync();
        var created = await admin.PutAsJsonAsync("/api/users", new { username = "vera", password = "viewer-pass", role = "viewer" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The user is created as "vera" and signs in as "Vera", so the test expects sign-in to
        // match usernames regardless of case.
        var viewer = await server.SignInAsync("Vera", "viewer-pass");
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/settings")).StatusCode);

        // The admin's new password is set through the general settings endpoint. After that, the
        // default password answers 401 and the new one 200.
        var changed = await admin.PutAsJsonAsync("/api/settings", new { newPassword = "neues-passwort" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(server, "admin", "admin")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(server, "admin", "neues-passwort")).StatusCode);
    }

    [Fact]
    public async Task TestMailAndWeeklyReportReachTheSmtpServerOnceConfigured()
    {
        await using var server = await TestServer.StartAsync();
        // Port 0 lets the system pick a free loopback port; ServeSmtp starts accepting on it.
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        var mails = ServeSmtp(smtp);
        var admin = await server.SignInAsync();

        // Before SMTP is configured, the test mail answers 400.
        var off = await admin.PostAsJsonAsync("/api/settings/smtp/test-mail", new { to = "ops@example.test" });
        Assert.Equal(HttpStatusCode.BadRequest, off.StatusCode);

        var smtpSettings = new { host = "127.0.0.1", port = Port(smtp), useSsl = false, fromAddress = "fleet@example.test", enabled = true };
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings/smtp", smtpSettings)).StatusCode);
        var sent = await admin.PostAsJsonAsync("/api/settings/smtp/test-mail", new { to = "ops@example.test" });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var mail = await mails.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Contains("<ops@example.test>", mail);
        Assert.Contains("Test-E-Mail", mail);

        // Without stored recipients the weekly report is refused with 400, and the message names
        // the missing recipients.
        var refused = await admin.PostAsync("/api/reports/weekly/send-now", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Empfänger", await refused.Content.ReadAsStringAsync());

        // Registering one device gives the report a total of 1 and an entry for pc-1 in one of its
        // lists.
        await server.RegisterAsync("pc-1");
        await admin.PutAsJsonAsync("/api/reports/weekly/settings", new { recipients = "boss@example.test" });
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/reports/weekly/send-now", null)).StatusCode);
        var report = await mails.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Contains("<boss@example.test>", report);
        // Everything up to the first blank line of the recorded mail is skipped, and the remaining
        // lines are joined and Base64-decoded. The test therefore expects the HTML body to be sent
        // Base64-encoded.
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(report.Split('\n', StringSplitOptions.TrimEntries).SkipWhile(l => l.Length > 0))));
        Assert.Contains("Geräte gesamt</th><td>1</td>", body);
        Assert.Contains("<li>pc-1 ", body);
    }

    [Fact]
    public async Task RotatedTokenAndThresholdAlertsReachTheWebhookOncePerCrossing()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();
        // Rotating replaces the default token "change-me"; a registration with the default
        // afterwards answers 401.
        var rotated = await admin.PostAsync("/api/settings/rotate-enrollment-token", null);
        var token = (await rotated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("enrollmentToken").GetString();
        Assert.NotEqual("change-me", token);

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.RegisterAsync("dev-1")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.RegisterAsync("dev-1", token!)).StatusCode);

        var hookPort = FreePort();
        using var hook = new HttpListener();
        hook.Prefixes.Add($"http://127.0.0.1:{hookPort}/");
        hook.Start();
        var channels = new { enabled = true, webhookUrl = $"http://127.0.0.1:{hookPort}/hook" };
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/alerts/settings", channels)).StatusCode);
        // Only the CPU threshold is sent, set to 50.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/alerts/thresholds", new { cpuLoadPercent = 50 })).StatusCode);

        // Each call ingests one snapshot for dev-1 carrying only a CPU load, authenticated with
        // the rotated token.
        async Task Snapshot(double cpu) => Assert.Equal(HttpStatusCode.OK,
            (await server.IngestAsync(new { deviceId = "dev-1", displayName = "PC 1", quicklook = new { cpuLoad = cpu } }, token!)).StatusCode);

        // 60 crosses the saved threshold of 50 (the default would be 90); 70 stays above it and
        // must not alert again, so the next hook is the one for 65 after the value was back at 10.
        await Snapshot(60);
        var first = await NextHook(hook);
        Assert.Equal("cpuLoad", first.GetProperty("kind").GetString());
        Assert.Equal("dev-1", first.GetProperty("deviceId").GetString());
        Assert.Contains("60", first.GetProperty("message").GetString());
        await Snapshot(70);
        await Snapshot(10);
        await Snapshot(65);
        // Had the 70 snapshot alerted, this read would get that hook with "70" in its message and
        // the assertion would fail.
        Assert.Contains("65", (await NextHook(hook)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task OutageMonitorMarksASilentDeviceOfflineOnceAndSendsTheOutageNotice()
    {
        var hookPort = FreePort();
        using var hook = new HttpListener();
        hook.Prefixes.Add($"http://127.0.0.1:{hookPort}/");
        hook.Start();
        var first = await TestServer.StartAsync();
        var setup = await first.SignInAsync();
        // With a one-second outage timeout, the 1.5-second pause after stopping the first server
        // leaves pc-1 past the timeout when the second one starts.
        Assert.Equal(HttpStatusCode.OK, (await setup.PutAsJsonAsync("/api/settings", new { outageTimeoutSeconds = 1 })).StatusCode);
        var channels = new { enabled = true, webhookUrl = $"http://127.0.0.1:{hookPort}/hook" };
        Assert.Equal(HttpStatusCode.OK, (await setup.PutAsJsonAsync("/api/alerts/settings", channels)).StatusCode);
        await first.RegisterAsync("pc-1");
        Assert.Equal(HttpStatusCode.OK, (await first.IngestAsync(new { deviceId = "pc-1" })).StatusCode);
        await first.App.StopAsync();
        await first.App.DisposeAsync();
        await Task.Delay(TimeSpan.FromSeconds(1.5));

        // The outage monitor runs its first cycle as the server starts; the next comes 30 seconds later.
        await using var server = await TestServer.StartAsync(contentRoot: first.ContentRoot);
        var notice = await NextHook(hook);
        Assert.Equal("outage", notice.GetProperty("type").GetString());
        Assert.Equal("pc-1", notice.GetProperty("displayName").GetString());
        // The outage notice names the device and the timeout in seconds.
        Assert.Equal("pc-1-host: kein Heartbeat seit über 1 Sekunden.", notice.GetProperty("message").GetString());
        var db = server.App.Services.GetRequiredService<FleetDatabase>();
        // Marking stale devices again returns nothing because pc-1 is already offline, so the
        // outage is reported only once.
        Assert.Empty(db.MarkStaleDevicesOfflineDetailed(TimeSpan.FromSeconds(1)));
        Assert.False(db.GetOverview().Devices[0].Online);
        // The trend over two hours records one offline count.
        Assert.Equal(1, db.GetFleetTrend(2).Sum(p => p.Offline));

        // A new snapshot brings pc-1 back online and resolves the single Outage alert, and the
        // trend then counts it online once.
        await server.IngestAsync(new { deviceId = "pc-1" });
        Assert.True(db.GetOverview().Devices[0].Online);
        var outage = Assert.Single(db.GetRecentAlerts(10));
        Assert.Equal("Outage", outage.Kind);
        Assert.NotNull(outage.ResolvedUtc);
        Assert.Equal(1, db.GetFleetTrend(2).Sum(p => p.Online));
    }

    [Fact]
    public async Task ToolsPingResolveAndProbePortsOnLoopback()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();
        // Posts to a tool endpoint, requires 200 and returns the JSON body.
        async Task<JsonElement> Tool(string name, object body)
        {
            var response = await admin.PostAsJsonAsync("/api/tools/" + name, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var ping = await Tool("ping", new { host = "127.0.0.1", count = 2 });
        Assert.Equal(2, ping.GetProperty("received").GetInt32());
        Assert.Equal("Success", ping.GetProperty("replies")[0].GetProperty("status").GetString());

        var dns = await Tool("dns", new { host = "localhost" });
        Assert.Contains(dns.GetProperty("addresses").EnumerateArray(), a => IPAddress.IsLoopback(IPAddress.Parse(a.GetString()!)));

        // The server's own port is known to be open. A port from FreePort has its listener closed
        // again, so the probe reports it closed.
        var own = new Uri(server.App.Urls.First()).Port;
        Assert.True((await Tool("port", new { host = "127.0.0.1", port = own })).GetProperty("open").GetBoolean());
        Assert.False((await Tool("port", new { host = "127.0.0.1", port = FreePort() })).GetProperty("open").GetBoolean());
        // An empty host name answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/tools/dns", new { host = "" })).StatusCode);
    }

    private static Task<HttpResponseMessage> Login(TestServer server, string username, string password) =>
        server.NewClient().PostAsJsonAsync("/api/auth/login", new { username, password });

    private static async Task<JsonElement> NextHook(HttpListener hook)
    {
        // Waits at most Wait for the next request. Closing the response lets the server's webhook
        // call complete.
        var context = await hook.GetContextAsync().WaitAsync(Wait);
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream);
        context.Response.Close();
        return body;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// The listener is disposed on return, which frees the port for the caller to use or to probe
    /// as closed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return Port(listener);
    }

    /// <summary>
    /// A minimal SMTP receiver: every message comes out as its RCPT lines followed by its data. It
    /// ends when the listener is disposed.
    /// </summary>
    private static ChannelReader<string> ServeSmtp(TcpListener listener)
    {
        // An unbounded channel, so TryWrite always accepts the mail.
        var mails = Channel.CreateUnbounded<string>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Clients are served one at a time. When the listener is disposed, the accept
                // throws and the background task ends with that exception, which nothing observes.
                using var client = await listener.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync("220 test");
                var mail = new StringBuilder();
                // Commands are read until QUIT or the end of the stream. DATA is answered with 354
                // and, after the terminating dot, with 250; every other command gets 250.
                for (var line = await reader.ReadLineAsync(); line is not null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
                {
                    if (line.StartsWith("DATA"))
                    {
                        await writer.WriteLineAsync("354 go on");
                        // Data lines are collected as received up to a line holding only ".",
                        // without undoing dot-stuffing.
                        while ((line = await reader.ReadLineAsync()) is not null and not ".")
                        {
                            mail.AppendLine(line);
                        }

                        // Publishes the RCPT lines followed by the data, then clears the buffer
                        // for the next message on the same connection.
                        mails.Writer.TryWrite(mail.ToString());
                        mail.Clear();
                    }
                    else if (line.StartsWith("RCPT"))
                    {
                        mail.AppendLine(line);
                    }

                    await writer.WriteLineAsync("250 ok");
                }

                await writer.WriteLineAsync("221 bye");
            }
        });
        return mails.Reader;
    }
}
