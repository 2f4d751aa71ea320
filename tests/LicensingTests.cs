/*
 * Checks the licence state through the API across three cases. A new server starts in the trial
 * with full features. Keys that are blank, malformed or wrongly signed are refused with 400 and
 * leave the trial in place. A trial whose start was seeded 31 days back blocks registration,
 * ingest and settings writes but still lets settings be read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WelneLia.Enterprise.Tests;

public class LicensingTests
{
    [Fact]
    public async Task FreshServerRunsTheTrialWithEveryFeature()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();

        var license = await admin.GetFromJsonAsync<JsonElement>("/api/license");

        Assert.True(license.GetProperty("isTrial").GetBoolean());
        Assert.True(license.GetProperty("isLicensed").GetBoolean());
        // The trial starts with 30 days left, and the test expects the features value reported as
        // 31.
        Assert.Equal(30, license.GetProperty("trialDaysRemaining").GetInt32());
        Assert.Equal(31, license.GetProperty("features").GetInt32());
    }

    [Fact]
    public async Task EmptyMalformedAndWronglySignedKeysAreRefusedAndTheTrialStays()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();
        // Base64url-encodes text: no padding, with '-' and '_' in place of '+' and '/'.
        static string Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The key has the expected prefix and a payload and signature of the right shape, but the
        // signature is 64 'x' characters. It therefore parses and then fails signature
        // verification.
        var wronglySigned = "SPEL-ENT-" + Url("1;0;0;31;ACME") + "." + Url(new string('x', 64));

        // The three keys fail at successive stages: blank after trimming, wrong format, bad
        // signature. Each failure must answer 400 with the matching error text.
        foreach (var (key, message) in new[]
                 {
                     (" ", "Lizenzschlüssel erforderlich."),
                     ("SPEL-ENT-kein-schluessel", "ungültiges Format"),
                     (wronglySigned, "Signatur stimmt nicht")
                 })
        {
            var response = await admin.PutAsJsonAsync("/api/license", new { licenseKey = key });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }

        // After the refusals the server is still in the trial and stores no key, so the masked key
        // is null.
        var license = await admin.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.True(license.GetProperty("isTrial").GetBoolean());
        Assert.Equal(JsonValueKind.Null, license.GetProperty("licenseKeyMasked").ValueKind);
    }

    [Fact]
    public async Task ExpiredTrialStopsRegistrationIngestAndSettingsChanges()
    {
        // The seed is written before the server starts and sets the trial start 31 days back, one
        // day past the 30-day trial.
        await using var server = await TestServer.StartAsync(db =>
            db.SaveSettingJson("enterprise.trial", new { StartedUtc = DateTimeOffset.UtcNow.AddDays(-31) }));
        var admin = await server.SignInAsync();

        var license = await admin.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.False(license.GetProperty("isLicensed").GetBoolean());
        Assert.True(license.GetProperty("isTrialExpired").GetBoolean());
        // Registration, ingest and settings writes all answer 402, while reading settings still
        // answers 200.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await server.RegisterAsync("pc-1")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await server.IngestAsync(new { deviceId = "pc-1" })).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/settings", new { organizationName = "X" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/settings")).StatusCode);
    }
}
