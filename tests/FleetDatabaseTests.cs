/*
 * Drives the fleet server end to end through its HTTP API via TestServer. One test covers
 * registration and ingest, then history, fleet overview, open and resolved alerts, trend and CSV
 * export. Another covers manually added devices, their metadata, a queued ping and removal. A
 * third checks that data written by one server instance is read back by a new one on the same
 * content root, and how the database provider test and save endpoints answer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelneLia.Enterprise.Tests;

public class FleetDatabaseTests
{
    /// <summary>
    /// Builds an anonymous JSON snapshot. Each alert ID becomes an alert titled "Alarm &lt;id&gt;",
    /// and the overall severity is 1 when any alert is given, otherwise 0.
    /// </summary>
    private static object Snapshot(string id, params string[] alertIds) => new
    {
        deviceId = id,
        displayName = id,
        quicklook = new { cpuLoad = 12.5, worstDiskUsedPercent = 40.0 },
        alerts = alertIds.Select(a => new { id = a, title = "Alarm " + a, severity = 1, message = "m" }),
        overallSeverity = alertIds.Length > 0 ? 1 : 0
    };

    [Fact]
    public async Task RegisteredDevicesKeepSnapshotsHistoryAlertsTrendAndCsv()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();
        // An enrollment token that does not match is rejected with 401 before any valid
        // registration.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.RegisterAsync("pc-1", "wrong")).StatusCode);
        Assert.True((await server.RegisterAsync("pc-1")).IsSuccessStatusCode);
        Assert.True((await server.RegisterAsync("pc-2")).IsSuccessStatusCode);
        // pc-1 first reports the alerts disk and svc, then only svc. The alert assertions below
        // expect disk to be resolved and svc to remain open.
        Assert.True((await server.IngestAsync(Snapshot("pc-1", "disk", "svc"))).IsSuccessStatusCode);
        Assert.True((await server.IngestAsync(Snapshot("pc-2"))).IsSuccessStatusCode);
        Assert.True((await server.IngestAsync(Snapshot("pc-1", "svc"))).IsSuccessStatusCode);
        // "ghost" was never registered. Its response is not checked; the 404 for
        // /api/devices/ghost and the device total of 2 show it left no device behind.
        await server.IngestAsync(Snapshot("ghost", "x"));

        var device = await admin.GetFromJsonAsync<JsonElement>("/api/devices/pc-1");
        Assert.Equal(12.5, device.GetProperty("quicklook").GetProperty("cpuLoad").GetDouble());
        // Both pc-1 snapshots fall within the last hour, so the history holds two entries.
        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>("/api/devices/pc-1/history?hours=1")).GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/devices/ghost")).StatusCode);

        var overview = (await admin.GetFromJsonAsync<JsonElement>("/api/fleet")).GetProperty("overview");
        // Only pc-1 and pc-2 count. pc-1's last snapshot has severity 1 and pc-2's has 0, which
        // gives one warning device.
        Assert.Equal(2, overview.GetProperty("totalDevices").GetInt32());
        Assert.Equal(2, overview.GetProperty("onlineDevices").GetInt32());
        Assert.Equal(1, overview.GetProperty("warningDevices").GetInt32());

        var alerts = (await admin.GetFromJsonAsync<JsonElement>("/api/alerts")).EnumerateArray().ToList();
        Assert.Equal(2, alerts.Count);
        Assert.Single(alerts, a => a.GetProperty("resolvedUtc").ValueKind == JsonValueKind.Null && a.GetProperty("message").GetString() == "Alarm svc");
        Assert.Single(alerts, a => a.GetProperty("resolvedUtc").ValueKind != JsonValueKind.Null && a.GetProperty("message").GetString() == "Alarm disk");
        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>("/api/alerts/timeline?days=1")).GetArrayLength());

        var trend = (await admin.GetFromJsonAsync<JsonElement>("/api/fleet/trend?hours=3")).EnumerateArray().ToList();
        // Three trend points are expected for three hours, with warning counts adding up to 2
        // across them.
        Assert.Equal(3, trend.Count);
        Assert.Equal(2, trend.Sum(t => t.GetProperty("warning").GetInt32()));

        var csv = (await admin.GetStringAsync("/api/reports/fleet.csv")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A header line plus one line per registered device.
        Assert.Equal(3, csv.Length);
        Assert.StartsWith("DeviceId;", csv[0]);
        // The line for pc-1 starts with its ID, display name and host name, and the CPU value
        // appears as 12.5 with a dot, separated by semicolons.
        Assert.Contains(csv, l => l.StartsWith("pc-1;pc-1;pc-1-host;") && l.Contains(";12.5;"));
    }

    [Fact]
    public async Task ManualDevicesMetadataPingAndRemoval()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();

        var created = await admin.PostAsJsonAsync("/api/devices/manual", new { deviceId = "lager-1", displayName = "Lager", site = "Köln" });
        Assert.True(created.IsSuccessStatusCode);
        // Reusing an existing device ID answers 409. A body without an ID and with a blank name
        // answers 400.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/devices/manual", new { deviceId = "lager-1", displayName = "X" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/devices/manual", new { displayName = " " })).StatusCode);

        // A blank site is stored as null and the group name is trimmed, as the row read back
        // shows.
        Assert.True((await admin.PutAsJsonAsync("/api/devices/lager-1/meta", new { site = " ", groupName = " Büro ", tags = "a,b" })).IsSuccessStatusCode);
        var row = (await admin.GetFromJsonAsync<JsonElement>("/api/fleet")).GetProperty("overview").GetProperty("devices")[0];
        Assert.Equal(JsonValueKind.Null, row.GetProperty("site").ValueKind);
        Assert.Equal("Büro", row.GetProperty("groupName").GetString());
        // A manually created device has never sent a snapshot, so it counts as offline.
        Assert.False(row.GetProperty("online").GetBoolean());

        // For a known device the ping is only queued and reported as such; an unknown device
        // answers 404.
        var ping = await admin.PostAsync("/api/devices/lager-1/actions/ping-local", null);
        Assert.True((await ping.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("queued").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/devices/nope/actions/ping-local", null)).StatusCode);

        Assert.True((await admin.DeleteAsync("/api/devices/lager-1")).IsSuccessStatusCode);
        // Deleting the device a second time answers 404. The unauthenticated health endpoint then
        // reports zero devices in use.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/devices/lager-1")).StatusCode);
        Assert.Equal(0, (await server.NewClient().GetFromJsonAsync<JsonElement>("/api/health")).GetProperty("devices").GetProperty("used").GetInt32());
    }

    [Fact]
    public async Task DataSurvivesARestartAndProviderTestsReportFailures()
    {
        // Without await using, this first instance is stopped and disposed explicitly, so it is
        // gone before a second instance starts on the same content root.
        var first = await TestServer.StartAsync();
        await first.RegisterAsync("pc-1");
        await (await first.SignInAsync()).PutAsJsonAsync("/api/settings", new { organizationName = "Muster GmbH" });
        await first.App.StopAsync();
        await first.App.DisposeAsync();

        await using var server = await TestServer.StartAsync(contentRoot: first.ContentRoot);
        var admin = await server.SignInAsync();
        Assert.Equal("Muster GmbH", (await admin.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("organizationName").GetString());
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/fleet")).GetProperty("overview").GetProperty("totalDevices").GetInt32());

        // Each body is sent to the test endpoint, and the response text must contain the expected
        // message: an unknown provider, a SQL Server provider with an empty connection string, and
        // a working Sqlite setup.
        foreach (var (body, message) in new (object, string)[]
                 {
                     (new { provider = "Postgres" }, "Unbekannter Datenbank-Provider"),
                     (new { provider = "SqlServer", sqlServerConnectionString = "" }, "Verbindungszeichenfolge für SQL Server fehlt"),
                     (new { provider = "Sqlite" }, "erfolgreich")
                 })
        {
            var response = await admin.PostAsJsonAsync("/api/settings/database/test", body);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }

        // Saving an unknown provider answers 400 and leaves the stored provider at Sqlite.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/settings/database", new { provider = "Oracle" })).StatusCode);
        Assert.Equal("Sqlite", (await admin.GetFromJsonAsync<JsonElement>("/api/settings/database")).GetProperty("provider").GetString());
    }
}
