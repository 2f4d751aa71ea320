/*
 * Sends HTML email over SMTP using settings persisted as JSON under enterprise.smtp. _settings is
 * only read or replaced under _gate and is always handed out or stored as a copy, so SendAsync
 * works from a consistent snapshot. SendAsync reports each outcome as a (Success, Message) tuple
 * instead of throwing.
 */
using System.Net;
using System.Net.Mail;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>
/// Plain settings holder. A new instance has sending disabled, port 587 and SSL on.
/// </summary>
public sealed class SmtpSettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string FromName { get; set; } = "WelneLia Enterprise";
}

public sealed class EnterpriseMailService
{
    private const string SettingKey = "enterprise.smtp";

    private readonly FleetDatabase _db;
    private readonly ILogger<EnterpriseMailService> _logger;
    private SmtpSettings _settings;
    private readonly object _gate = new();

    public EnterpriseMailService(FleetDatabase db, ILogger<EnterpriseMailService> logger)
    {
        _db = db;
        _logger = logger;
        _settings = _db.LoadSettingJson<SmtpSettings>(SettingKey) ?? new SmtpSettings();
    }

    public SmtpSettings Get()
    {
        lock (_gate)
        {
            return Clone(_settings);
        }
    }

    public SmtpSettings Save(SmtpSettings settings)
    {
        lock (_gate)
        {
            // A null argument resets all settings to their defaults, which disables sending.
            _settings = Clone(settings ?? new SmtpSettings());
            _db.SaveSettingJson(SettingKey, _settings);
            return Clone(_settings);
        }
    }

    public async Task<(bool Success, string Message)> SendAsync(IEnumerable<string> to, string subject, string htmlBody, CancellationToken ct)
    {
        SmtpSettings s;
        lock (_gate)
        {
            s = Clone(_settings);
        }

        var recipients = (to ?? [])
            .Select(r => r?.Trim())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The checks run in order: disabled, then missing host or sender, then no recipients. Each
        // returns a failure message without contacting a server.
        if (!s.Enabled)
        {
            return (false, "SMTP-Versand ist nicht aktiviert.");
        }

        if (string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.FromAddress))
        {
            return (false, "SMTP-Host oder Absenderadresse fehlt in den Einstellungen.");
        }

        if (recipients.Count == 0)
        {
            return (false, "Kein Empfänger angegeben.");
        }

        try
        {
            // A port of zero or less falls back to 587. The 15000 ms timeout bounds a hung
            // connection.
            using var client = new SmtpClient(s.Host, s.Port <= 0 ? 587 : s.Port)
            {
                EnableSsl = s.UseSsl,
                Timeout = 15000
            };

            // Credentials are attached only when a username is set, and otherwise the client
            // connects without them.
            if (!string.IsNullOrWhiteSpace(s.Username))
            {
                client.Credentials = new NetworkCredential(s.Username, s.Password);
            }

            using var message = new MailMessage
            {
                From = new MailAddress(s.FromAddress, string.IsNullOrWhiteSpace(s.FromName) ? s.FromAddress : s.FromName),
                Subject = subject,
                Body = htmlBody,
                IsBodyHtml = true
            };

            foreach (var recipient in recipients)
            {
                message.To.Add(recipient);
            }

            await client.SendMailAsync(message, ct).ConfigureAwait(false);
            return (true, $"E-Mail an {recipients.Count} Empfänger gesendet.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SMTP-Versand fehlgeschlagen");
            return (false, "E-Mail-Versand fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// This copy is field-by-field, so a new SmtpSettings property must be added here or it is lost
    /// on Get, Save and SendAsync.
    /// </summary>
    private static SmtpSettings Clone(SmtpSettings s)
    {
        return new SmtpSettings
        {
            Host = s.Host,
            Port = s.Port,
            UseSsl = s.UseSsl,
            Username = s.Username,
            Password = s.Password,
            FromAddress = s.FromAddress,
            FromName = s.FromName,
            Enabled = s.Enabled
        };
    }
}
