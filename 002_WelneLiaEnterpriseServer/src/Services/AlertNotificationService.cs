/*
 * Sends outage, threshold and critical-snapshot alerts to a webhook and to email recipients,
 * controlled by channel settings persisted in the fleet database and by the current license state.
 * Settings are loaded once in the constructor and kept in _settings, which is only read or
 * replaced under _gate and always as a copy, so a notification in progress uses a stable snapshot
 * even if Save runs at the same time. Each Notify method copies the settings and applies its
 * switches. It then builds an anonymous payload for PostWebhookAsync and an HTML body for
 * SendEmailAsync, and awaits them in that order. Both senders log delivery failures instead of
 * throwing them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WelneLia.Enterprise.Contracts;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>
/// Stored as JSON under the enterprise.alerts key. Enabled is the master switch, and a new instance
/// starts disabled. Threshold alerts have no switch of their own, so they depend only on Enabled.
/// </summary>
public sealed class AlertChannelSettings
{
    public bool Enabled { get; set; }
    public string? WebhookUrl { get; set; }
    public string? EmailTo { get; set; }
    public bool NotifyOnOutage { get; set; } = true;
    public bool NotifyOnCritical { get; set; } = true;
}

public sealed class AlertNotificationService
{
    private const string SettingKey = "enterprise.alerts";

    private readonly FleetDatabase _db;
    private readonly EnterpriseLicenseService _license;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly EnterpriseMailService _mail;
    private readonly ILogger<AlertNotificationService> _logger;
    private AlertChannelSettings _settings;
    private readonly object _gate = new();

    public AlertNotificationService(
        FleetDatabase db,
        EnterpriseLicenseService license,
        IHttpClientFactory httpClientFactory,
        EnterpriseMailService mail,
        ILogger<AlertNotificationService> logger)
    {
        _db = db;
        _license = license;
        _httpClientFactory = httpClientFactory;
        _mail = mail;
        _logger = logger;
        // When no setting has been stored yet, alerting starts with the defaults, which means it
        // is disabled.
        _settings = _db.LoadSettingJson<AlertChannelSettings>(SettingKey) ?? new AlertChannelSettings();
    }

    public AlertChannelSettings Get()
    {
        lock (_gate)
        {
            return Clone(_settings);
        }
    }

    /// <summary>
    /// The caller's object is copied before it is stored, so later edits by the caller cannot
    /// change the live settings. The URL and addresses are persisted as given, without checks.
    /// </summary>
    public AlertChannelSettings Save(AlertChannelSettings settings)
    {
        lock (_gate)
        {
            _settings = Clone(settings);
            _db.SaveSettingJson(SettingKey, _settings);
            return Clone(_settings);
        }
    }

    public async Task NotifyOutageAsync(string deviceId, string displayName, string message, CancellationToken ct)
    {
        AlertChannelSettings s;
        lock (_gate)
        {
            s = Clone(_settings);
        }

        if (!s.Enabled || !s.NotifyOnOutage)
        {
            return;
        }

        // For outages, the license check gates both channels, so without the webhook feature no
        // email is sent either.
        if (!_license.GetState().CanUseAlertWebhooks)
        {
            return;
        }

        var payload = new
        {
            type = "outage",
            severity = "critical",
            deviceId,
            displayName,
            message,
            timeUtc = DateTimeOffset.UtcNow
        };

        await PostWebhookAsync(s, payload, ct).ConfigureAwait(false);
        await SendEmailAsync(
            s,
            subject: "WelneLia – Ausfallwarnung",
            html: $"<p><strong>{WebUtility.HtmlEncode(displayName)}</strong> ist nicht erreichbar.</p><p>{WebUtility.HtmlEncode(message)}</p>",
            ct).ConfigureAwait(false);
    }

    public async Task NotifyThresholdAsync(string deviceId, string displayName, string kind, string message, CancellationToken ct)
    {
        AlertChannelSettings s;
        lock (_gate)
        {
            s = Clone(_settings);
        }

        if (!s.Enabled)
        {
            return;
        }

        // For threshold alerts, the license check gates only the webhook. The email below still
        // goes out whenever Enabled is set and EmailTo is filled.
        if (_license.GetState().CanUseAlertWebhooks)
        {
            var payload = new
            {
                type = "threshold",
                severity = "warning",
                deviceId,
                displayName,
                kind,
                message,
                timeUtc = DateTimeOffset.UtcNow
            };

            await PostWebhookAsync(s, payload, ct).ConfigureAwait(false);
        }

        await SendEmailAsync(
            s,
            subject: $"WelneLia – Schwellwert {kind}",
            html: $"<p><strong>{WebUtility.HtmlEncode(displayName)}</strong>: {WebUtility.HtmlEncode(message)}</p>",
            ct).ConfigureAwait(false);
    }

    public async Task NotifyCriticalSnapshotAsync(EnterpriseSnapshot snapshot, CancellationToken ct)
    {
        // The severity filter runs before the lock, so non-critical snapshots never touch the
        // settings.
        if (snapshot.OverallSeverity != Severity.Critical)
        {
            return;
        }

        AlertChannelSettings s;
        lock (_gate)
        {
            s = Clone(_settings);
        }

        if (!s.Enabled || !s.NotifyOnCritical)
        {
            return;
        }

        if (!_license.GetState().CanUseAlertWebhooks)
        {
            return;
        }

        var payload = new
        {
            type = "critical",
            severity = "critical",
            deviceId = snapshot.DeviceId,
            displayName = snapshot.DisplayName,
            alerts = snapshot.Alerts.Take(5).Select(a => new { a.Title, a.Message }),
            timeUtc = DateTimeOffset.UtcNow
        };

        await PostWebhookAsync(s, payload, ct).ConfigureAwait(false);

        // Each alert becomes one HTML-encoded list item, and the items are concatenated without a
        // separator inside the ul element.
        var lines = string.Join(
            string.Empty,
            snapshot.Alerts.Take(5).Select(a => $"<li><strong>{WebUtility.HtmlEncode(a.Title)}</strong> — {WebUtility.HtmlEncode(a.Message)}</li>"));
        await SendEmailAsync(
            s,
            subject: "WelneLia – Kritischer Zustand",
            html: $"<p><strong>{WebUtility.HtmlEncode(snapshot.DisplayName)}</strong> meldet kritischen Zustand.</p><ul>{lines}</ul>",
            ct).ConfigureAwait(false);
    }

    private async Task SendEmailAsync(AlertChannelSettings s, string subject, string html, CancellationToken ct)
    {
        // A blank recipient list disables the email channel on its own, independently of the
        // webhook.
        if (string.IsNullOrWhiteSpace(s.EmailTo))
        {
            return;
        }

        try
        {
            var recipients = s.EmailTo.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The (Success, Message) result is discarded. When SMTP is disabled or misconfigured,
            // SendAsync returns a failure without throwing, so nothing is logged here.
            await _mail.SendAsync(recipients, subject, html, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Alert-E-Mail-Versand fehlgeschlagen");
        }
    }

    private async Task PostWebhookAsync(AlertChannelSettings s, object payload, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.WebhookUrl))
        {
            return;
        }

        try
        {
            // The factory owns the handler lifetime, which is why the client is not disposed.
            var http = _httpClientFactory.CreateClient("enterprise-alerts");
            // System.Text.Json keeps the anonymous type's property names as written. In the
            // critical payload, the alert entries therefore serialize as Title and Message.
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.PostAsync(s.WebhookUrl, content, ct).ConfigureAwait(false);
            // A non-success status is only logged with its numeric code. There is no retry, and
            // the caller is not told.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Alert webhook returned {Status}", (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Alert webhook failed");
        }
    }

    /// <summary>
    /// This is a field-by-field copy, so a property added to AlertChannelSettings must also be
    /// added here or it is lost on Get and Save.
    /// </summary>
    private static AlertChannelSettings Clone(AlertChannelSettings s)
    {
        return new AlertChannelSettings
        {
            Enabled = s.Enabled,
            WebhookUrl = s.WebhookUrl,
            EmailTo = s.EmailTo,
            NotifyOnOutage = s.NotifyOnOutage,
            NotifyOnCritical = s.NotifyOnCritical
        };
    }
}
