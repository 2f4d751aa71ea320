using WelneLia.Enterprise.Server.Data;
using WelneLia.Enterprise.Server.Services;

namespace WelneLia.Enterprise.Server;

/// <summary>
/// Background service that periodically marks devices offline when no heartbeat
/// has been received within the configured outage timeout.
/// </summary>
public sealed class OutageMonitorService : BackgroundService
{
    private readonly FleetDatabase _db;
    private readonly EnterpriseSettingsService _settings;
    private readonly AlertNotificationService _alerts;
    private readonly ILogger<OutageMonitorService> _logger;

    public OutageMonitorService(
        FleetDatabase db,
        EnterpriseSettingsService settings,
        AlertNotificationService alerts,
        ILogger<OutageMonitorService> logger)
    {
        _db = db;
        _settings = settings;
        _alerts = alerts;
        _logger = logger;
    }

    /// <summary>
    /// Main loop: check for stale devices every 30 seconds and send an outage
    /// notification for each device that was marked offline.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Checked again after each delay, so a stop request ends the loop by the next cycle.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Read on every cycle, so a changed timeout takes effect without a restart.
                var outageTimeoutSeconds = _settings.GetOutageTimeoutSeconds();

                // With a 90 second timeout, a device whose last heartbeat is more than 90 seconds
                // old comes back here.
                var raised = _db.MarkStaleDevicesOfflineDetailed(TimeSpan.FromSeconds(outageTimeoutSeconds));
                foreach (var (deviceId, hostname, displayName) in raised)
                {
                    // The token is passed on, so a stop during sending cancels the remaining
                    // notifications.
                    await _alerts.NotifyOutageAsync(deviceId, displayName, $"{hostname}: kein Heartbeat seit über {outageTimeoutSeconds} Sekunden.", stoppingToken).ConfigureAwait(false);
                }

                if (raised.Count > 0)
                {
                    _logger.LogWarning("{Count} Geräte als offline markiert (kein Heartbeat).", raised.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Outage-Monitor fehlgeschlagen");
            }

            // Check every 30 seconds (independent of agent heartbeat interval)
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }
}
