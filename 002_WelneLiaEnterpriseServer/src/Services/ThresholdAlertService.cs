using System.Globalization;
using WelneLia.Enterprise.Contracts;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>Alert thresholds for the quicklook metrics; null switches a check off.</summary>
public sealed class ThresholdSettings
{
    public double? CpuLoadPercent { get; set; } = 90;
    public double? MemoryLoadPercent { get; set; } = 90;
    public double? WorstDiskUsedPercent { get; set; } = 90;
    public double? CpuTempCelsius { get; set; } = 85;
    public double? MaxSsdWearPercent { get; set; } = 80;
}

/// <summary>
/// Compares incoming snapshots with the thresholds stored under "enterprise.thresholds" and
/// notifies once per crossing: a device and metric alert again only after the value was below the
/// threshold in between. That state is kept in memory, so a restart forgets it.
/// </summary>
public sealed class ThresholdAlertService
{
    private const string SettingKey = "enterprise.thresholds";

    private readonly FleetDatabase _db;
    private readonly AlertNotificationService _alerts;
    private readonly ILogger<ThresholdAlertService> _logger;
    private readonly object _gate = new();
    private readonly HashSet<(string DeviceId, string Kind)> _crossed = [];
    private ThresholdSettings _settings;

    public ThresholdAlertService(FleetDatabase db, AlertNotificationService alerts, ILogger<ThresholdAlertService> logger)
    {
        _db = db;
        _alerts = alerts;
        _logger = logger;
        _settings = _db.LoadSettingJson<ThresholdSettings>(SettingKey) ?? new ThresholdSettings();
    }

    public ThresholdSettings Get()
    {
        lock (_gate)
        {
            return Clone(_settings);
        }
    }

    public ThresholdSettings Save(ThresholdSettings settings)
    {
        lock (_gate)
        {
            var copy = Clone(settings);
            _db.SaveSettingJson(SettingKey, copy);
            _settings = copy;
            return Clone(copy);
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the ingest endpoint, so it never throws; failures are logged.
    /// </summary>
    public async Task EvaluateAsync(EnterpriseSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            var q = snapshot.Quicklook ?? new QuicklookMetrics();
            var due = new List<(string Kind, string Message)>();
            lock (_gate)
            {
                var t = _settings;
                Check(due, snapshot.DeviceId, "cpuLoad", "CPU-Last", q.CpuLoad, t.CpuLoadPercent, "%");
                Check(due, snapshot.DeviceId, "memoryLoad", "Speicherauslastung", q.MemoryLoad, t.MemoryLoadPercent, "%");
                Check(due, snapshot.DeviceId, "diskUsed", "Belegung des vollsten Laufwerks", q.WorstDiskUsedPercent, t.WorstDiskUsedPercent, "%");
                Check(due, snapshot.DeviceId, "cpuTemp", "CPU-Temperatur", q.CpuTempCelsius, t.CpuTempCelsius, "°C");
                Check(due, snapshot.DeviceId, "ssdWear", "SSD-Verschleiß", q.MaxSsdWearPercent, t.MaxSsdWearPercent, "%");
            }

            var name = FirstNonBlank(snapshot.DisplayName, snapshot.HostName, snapshot.DeviceId);
            foreach (var (kind, message) in due)
            {
                await _alerts.NotifyThresholdAsync(snapshot.DeviceId, name, kind, message, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Schwellwertprüfung für {DeviceId} fehlgeschlagen", snapshot?.DeviceId);
        }
    }

    /// <summary>
    /// Call under the lock. A missing value leaves the crossing state as it is; a switched-off
    /// threshold or a value below it clears it.
    /// </summary>
    private void Check(List<(string, string)> due, string deviceId, string kind, string label, double? value, double? threshold, string unit)
    {
        var key = (deviceId, kind);
        if (threshold is null || value < threshold)
        {
            _crossed.Remove(key);
        }
        else if (value >= threshold && _crossed.Add(key))
        {
            due.Add((kind, string.Create(CultureInfo.GetCultureInfo("de-DE"),
                $"{label} {value:0.#} {unit} hat den Schwellwert von {threshold:0.#} {unit} erreicht.")));
        }
    }

    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

    private static ThresholdSettings Clone(ThresholdSettings s) => new()
    {
        CpuLoadPercent = s.CpuLoadPercent,
        MemoryLoadPercent = s.MemoryLoadPercent,
        WorstDiskUsedPercent = s.WorstDiskUsedPercent,
        CpuTempCelsius = s.CpuTempCelsius,
        MaxSsdWearPercent = s.MaxSsdWearPercent
    };
}
