/*
 * Keeps the weekly report settings cached in memory behind a lock. They are loaded once in the
 * constructor and fall back to defaults when the load yields nothing. Get and Save hand out copies
 * and store copies, so no caller holds the cached instance. Save writes to the database before it
 * replaces the cache.
 */
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>When and to whom the weekly fleet report goes; times are server local time.</summary>
public sealed class WeeklyReportSettings
{
    public bool Enabled { get; set; }

    /// <summary>Comma-separated e-mail addresses.</summary>
    public string? Recipients { get; set; }

    public DayOfWeek Weekday { get; set; } = DayOfWeek.Monday;

    /// <summary>Hour of the day, 0–23.</summary>
    public int Hour { get; set; } = 8;
}

/// <summary>Weekly report settings, persisted as JSON under "enterprise.weekly-report".</summary>
public sealed class WeeklyReportSettingsService
{
    private const string SettingKey = "enterprise.weekly-report";

    private readonly FleetDatabase _db;
    private readonly object _gate = new();
    private WeeklyReportSettings _settings;

    public WeeklyReportSettingsService(FleetDatabase db)
    {
        _db = db;
        // When the load yields null, the defaults apply: disabled, Monday, hour 8.
        _settings = _db.LoadSettingJson<WeeklyReportSettings>(SettingKey) ?? new WeeklyReportSettings();
    }

    public WeeklyReportSettings Get()
    {
        lock (_gate)
        {
            return Clone(_settings);
        }
    }

    public WeeklyReportSettings Save(WeeklyReportSettings settings)
    {
        lock (_gate)
        {
            var copy = Clone(settings);
            // Persisting first means a throwing save leaves _settings unchanged, so the cache
            // keeps the last stored value.
            _db.SaveSettingJson(SettingKey, copy);
            _settings = copy;
            return Clone(copy);
        }
    }

    private static WeeklyReportSettings Clone(WeeklyReportSettings s) => new()
    {
        Enabled = s.Enabled,
        Recipients = s.Recipients,
        Weekday = s.Weekday,
        Hour = s.Hour
    };
}
