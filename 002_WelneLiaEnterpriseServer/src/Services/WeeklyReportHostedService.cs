/*
 * SendReportAsync is the single send path for both the scheduled loop in ExecuteAsync and
 * on-demand callers. It checks the licence's reporting flag and the recipient list, then hands the
 * HTML from BuildHtml to the mail service and returns that service's result unchanged. BuildHtml
 * reads the overview and the recent alerts from the database at send time, so each mail shows the
 * fleet as it is at that moment. The date of the last scheduled attempt lives only in a local of
 * the loop, so it is reset whenever the service restarts.
 */
using System.Globalization;
using System.Net;
using System.Text;
using WelneLia.Enterprise.Contracts;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>
/// Sends the weekly fleet report by e-mail: on demand through <see cref="SendReportAsync"/> and,
/// when enabled, once in the configured weekday and hour (server local time), checked every minute.
/// </summary>
public sealed class WeeklyReportHostedService : BackgroundService
{
    /// <summary>
    /// Caps the "Letzte Alarme" section at ten entries; the value is passed straight to
    /// GetRecentAlerts.
    /// </summary>
    private const int MaxAlerts = 10;

    private readonly FleetDatabase _db;
    private readonly EnterpriseLicenseService _license;
    private readonly EnterpriseMailService _mail;
    private readonly WeeklyReportSettingsService _settings;
    private readonly ILogger<WeeklyReportHostedService> _logger;

    public WeeklyReportHostedService(
        FleetDatabase db,
        EnterpriseLicenseService license,
        EnterpriseMailService mail,
        WeeklyReportSettingsService settings,
        ILogger<WeeklyReportHostedService> logger)
    {
        _db = db;
        _license = license;
        _mail = mail;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Refuses without the Reporting licence feature or without recipients.</summary>
    public async Task<(bool Success, string Message)> SendReportAsync(WeeklyReportSettings settings, CancellationToken ct)
    {
        if (!_license.GetState().CanUseReporting)
        {
            return (false, "Reporting ist in der Lizenz nicht freigeschaltet.");
        }

        var recipients = (settings.Recipients ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (recipients.Length == 0)
        {
            return (false, "Keine Empfänger für den Wochenbericht hinterlegt.");
        }

        return await _mail.SendAsync(recipients, "WelneLia Enterprise – Wochenbericht", BuildHtml(), ct).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateOnly? lastSent = null;
        // PeriodicTimer fires its first tick one period after creation, so the first schedule
        // check comes a minute after start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    var settings = _settings.Get();
                    // Weekday and hour are compared against the server's local clock. Matching
                    // only the hour makes the slot a whole hour, during which up to sixty ticks
                    // pass this check.
                    var now = DateTime.Now;
                    var today = DateOnly.FromDateTime(now);
                    // Example with Weekday Monday and Hour 7: the first tick on Monday between
                    // 07:00 and 07:59 gets past this check and sets lastSent. Every later tick
                    // that Monday is stopped by lastSent == today, even if the configured hour is
                    // changed to a later one the same day.
                    if (!settings.Enabled || now.DayOfWeek != settings.Weekday || now.Hour != settings.Hour || lastSent == today)
                    {
                        continue;
                    }

                    // Marked before sending, so a failing send is tried once per slot, not every minute.
                    lastSent = today;
                    var (ok, message) = await SendReportAsync(settings, stoppingToken).ConfigureAwait(false);
                    if (ok)
                    {
                        _logger.LogInformation("Wochenbericht gesendet: {Message}", message);
                    }
                    else
                    {
                        _logger.LogWarning("Wochenbericht nicht gesendet: {Message}", message);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Wochenbericht fehlgeschlagen");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Totals, offline and critical devices and the latest alerts; every value is HTML-encoded.</summary>
    private string BuildHtml()
    {
        // Formats values with the invariant culture and HTML-encodes the result; a null value
        // becomes an empty string. Every value taken from the database passes through here before
        // it enters the markup.
        static string E(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        // A device with a blank display name is shown by its DeviceId instead.
        static string Name(DeviceOverview d) => string.IsNullOrWhiteSpace(d.DisplayName) ? d.DeviceId : d.DisplayName;

        var overview = _db.GetOverview();
        var html = new StringBuilder("<h2>WelneLia Enterprise – Wochenbericht</h2>");
        // The timestamp is server local time in day.month.year form.
        html.Append($"<p>Stand: {E(DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))}</p>");
        html.Append("<table>")
            .Append($"<tr><th align=left>Geräte gesamt</th><td>{E(overview.TotalDevices)}</td></tr>")
            .Append($"<tr><th align=left>Online</th><td>{E(overview.OnlineDevices)}</td></tr>")
            .Append($"<tr><th align=left>Offline</th><td>{E(overview.OfflineDevices)}</td></tr>")
            .Append($"<tr><th align=left>Kritisch</th><td>{E(overview.CriticalDevices)}</td></tr>")
            .Append($"<tr><th align=left>Warnung</th><td>{E(overview.WarningDevices)}</td></tr>")
            .Append("</table>");

        // Callers pass items that are already encoded, so the rows are inserted without further
        // encoding. An empty sequence renders "Keine." instead of an empty list.
        void List(string title, IEnumerable<string> items)
        {
            var rows = items.ToList();
            html.Append($"<h3>{E(title)}</h3>");
            html.Append(rows.Count == 0 ? "<p>Keine.</p>" : "<ul>" + string.Concat(rows.Select(r => $"<li>{r}</li>")) + "</ul>");
        }

        List("Offline-Geräte", overview.Devices.Where(d => !d.Online)
            .Select(d => $"{E(Name(d))} (zuletzt gesehen: {E(d.LastSeenUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "nie")})"));
        // Only severities of Error and above count as critical here; warning devices appear in the
        // totals table but not in this list.
        List("Kritische Geräte", overview.Devices.Where(d => d.OverallSeverity >= Severity.Error)
            .Select(d => $"{E(Name(d))} ({E(d.OverallSeverity)})"));
        List("Letzte Alarme", _db.GetRecentAlerts(MaxAlerts)
            .Select(a => $"{E(a.RaisedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))} – "
                + $"{E(string.IsNullOrWhiteSpace(a.DisplayName) ? a.DeviceId : a.DisplayName)}: {E(a.Message)}"
                + (a.ResolvedUtc is null ? string.Empty : " (behoben)")));
        return html.ToString();
    }
}
