/*
 * Persists agent snapshots and derives the fleet dashboard views from them. SaveSnapshot updates
 * the device row, appends a history row and reconciles alert states.
 * MarkStaleDevicesOfflineDetailed opens outage states. GetOverview, GetFleetTrend,
 * GetRecentAlerts, GetAlertsTimeline and ExportFleetCsv read that data back. Every statement goes
 * through Command, Execute and Query, which attach the transaction currently held in _tx, so
 * writes grouped by InTransaction must run while _gate is held. Text, Long, Real and Time turn
 * each provider's column types into the same .NET values.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Server.Data;

/// <summary>One row of the fleet dashboard; Quicklook is null until the device sent a snapshot.</summary>
public sealed record DeviceOverview(
    string DeviceId,
    string DisplayName,
    string HostName,
    string? Site,
    string? GroupName,
    string? Tags,
    bool Online,
    DateTimeOffset? LastSeenUtc,
    Severity OverallSeverity,
    QuicklookMetrics? Quicklook);

/// <summary>The fleet dashboard: every device and the totals. Critical counts Error and Critical.</summary>
public sealed record FleetOverview(
    int TotalDevices,
    int OnlineDevices,
    int OfflineDevices,
    int CriticalDevices,
    int WarningDevices,
    IReadOnlyList<DeviceOverview> Devices);

/// <summary>
/// The fleet store: devices, their latest snapshot, history points, alert states and settings. One
/// connection is opened at start with the provider that DatabaseProviderStore.Load gives (a provider
/// change needs a restart); every call runs under one lock, so concurrent requests are safe. Times
/// are stored as fixed-width UTC text, so they compare as text on every provider.
/// </summary>
public sealed class FleetDatabase : IDisposable
{
    /// <summary>
    /// This file name is used only when the provider is SQLite.
    /// </summary>
    private const string SqliteFileName = "welnelia-enterprise.db";
    /// <summary>
    /// These values go into alert_states.kind and are compared as text. Alert marks states
    /// reconciled from snapshot alerts; Outage marks states opened by the stale-device sweep.
    /// </summary>
    private const string AlertKind = "Alert";
    private const string OutageKind = "Outage";

    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively, for both
    /// snapshot_json and setting values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly DbConnection _connection;
    /// <summary>
    /// This is set only inside InTransaction. While it is set, every command built by Command joins
    /// the transaction.
    /// </summary>
    private DbTransaction? _tx;

    public FleetDatabase(IHostEnvironment env, IConfiguration config)
    {
        // A saved database-provider.json takes precedence over configuration.
        var cfg = DatabaseProviderStore.Load(env, config);
        var sqlitePath = Path.Combine(env.ContentRootPath, SqliteFileName);
        // For SqlServer or Oracle without a connection string, CreateConnection throws
        // ArgumentException, so construction fails before anything opens.
        _connection = DatabaseProviderStore.CreateConnection(cfg, sqlitePath);
        _connection.Open();
        // The provider name comes from the actual connection type rather than cfg.Provider, so
        // spacing or casing in the configured text does not matter here.
        Provider = _connection switch
        {
            SqlConnection => "SqlServer",
            OracleConnection => "Oracle",
            _ => "Sqlite"
        };
        DatabasePath = _connection is SqliteConnection ? sqlitePath : _connection.DataSource;
        lock (_gate)
        {
            EnsureSchema();
        }
    }

    /// <summary>"Sqlite", "SqlServer" or "Oracle".</summary>
    public string Provider { get; }

    /// <summary>The SQLite file, or the data source of a server database.</summary>
    public string DatabasePath { get; }

    /// <summary>Runs <paramref name="work"/> on the open connection under the database lock.</summary>
    public T WithConnection<T>(Func<DbConnection, T> work)
    {
        // Holding _gate means work never runs while another method has a transaction open on the
        // shared connection.
        lock (_gate)
        {
            return work(_connection);
        }
    }

    public T? LoadSettingJson<T>(string key) where T : class
    {
        lock (_gate)
        {
            var json = Query("SELECT setting_value FROM settings WHERE setting_key = @key", r => Text(r, 0), ("key", key))
                .FirstOrDefault();
            // A missing key and an empty stored value both return null.
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<T>(json, Json);
        }
    }

    public void SaveSettingJson<T>(string key, T value)
    {
        lock (_gate)
        {
            var json = JsonSerializer.Serialize(value, Json);
            // An UPDATE followed by an INSERT when no row changed is an upsert that works on all
            // three providers. The lock keeps another call from inserting the same key between the
            // two statements.
            if (Execute("UPDATE settings SET setting_value = @value WHERE setting_key = @key", ("value", json), ("key", key)) == 0)
            {
                Execute("INSERT INTO settings (setting_key, setting_value) VALUES (@key, @value)", ("key", key), ("value", json));
            }
        }
    }

    public int GetDeviceCount()
    {
        lock (_gate)
        {
            return (int)Query("SELECT COUNT(*) FROM devices", r => Long(r, 0)).Single();
        }
    }

    public bool DeviceExists(string deviceId)
    {
        lock (_gate)
        {
            return Query("SELECT COUNT(*) FROM devices WHERE device_id = @id", r => Long(r, 0), ("id", deviceId)).Single() > 0;
        }
    }

    /// <summary>Adds a device, or renames a known one; its metadata and state are kept.</summary>
    public void RegisterDevice(DeviceRegistration registration)
    {
        lock (_gate)
        {
            // The same argument array serves both statements; the INSERT adds the registration
            // time. A new device starts offline with no last_seen_utc until its first snapshot.
            var args = new (string, object?)[] { ("id", registration.DeviceId), ("name", registration.DisplayName), ("host", registration.HostName) };
            if (Execute("UPDATE devices SET display_name = @name, host_name = @host WHERE device_id = @id", args) == 0)
            {
                Execute("INSERT INTO devices (device_id, display_name, host_name, is_online, registered_utc) VALUES (@id, @name, @host, 0, @now)",
                    [.. args, ("now", Iso(DateTimeOffset.UtcNow))]);
            }
        }
    }

    /// <summary>Sets site, group and tags; a blank value clears the field.</summary>
    public void UpdateDeviceMeta(string deviceId, string? site, string? groupName, string? tags)
    {
        lock (_gate)
        {
            // All three fields are overwritten on every call. Blank trims a value and turns null
            // or whitespace into NULL, so a null argument also clears its field: " A " stores "A"
            // and "  " clears.
            Execute("UPDATE devices SET site = @site, group_name = @grp, tags = @tags WHERE device_id = @id",
                ("site", Blank(site)), ("grp", Blank(groupName)), ("tags", Blank(tags)), ("id", deviceId));
        }
    }

    /// <summary>Removes the device with its history and alert states; false when it is unknown.</summary>
    public bool TryRemoveDevice(string deviceId)
    {
        lock (_gate)
        {
            // Child rows are deleted before the device row. All three deletes commit or roll back
            // together.
            return InTransaction(() =>
            {
                Execute("DELETE FROM history WHERE device_id = @id", ("id", deviceId));
                Execute("DELETE FROM alert_states WHERE device_id = @id", ("id", deviceId));
                return Execute("DELETE FROM devices WHERE device_id = @id", ("id", deviceId)) > 0;
            });
        }
    }

    /// <summary>
    /// Stores the snapshot of a registered device (false for an unknown one, which is not added):
    /// the device is online and last seen now, a history point is appended, its outage is resolved,
    /// alerts new in the snapshot are opened and open alerts it no longer carries are resolved.
    /// </summary>
    public bool SaveSnapshot(EnterpriseSnapshot snapshot)
    {
        lock (_gate)
        {
            var id = ("id", (object?)snapshot.DeviceId);
            var now = ("now", (object?)Iso(DateTimeOffset.UtcNow));
            return InTransaction(() =>
            {
                var q = snapshot.Quicklook ?? new QuicklookMetrics();
                // Zero updated rows means the device was never registered. Returning false here
                // commits a transaction that has written nothing.
                if (Execute("UPDATE devices SET is_online = 1, last_seen_utc = @now, overall_severity = @sev, snapshot_json = @json WHERE device_id = @id",
                        now, ("sev", (int)snapshot.OverallSeverity), ("json", JsonSerializer.Serialize(snapshot, Json)), id) == 0)
                {
                    return false;
                }

                // The history time comes from the agent (UpdatedUtc), so the agent's clock decides
                // where the point falls in GetHistory.
                Execute("INSERT INTO history (device_id, recorded_utc, cpu_load, memory_load, cpu_temp_celsius, worst_disk_used_percent, max_ssd_wear_percent, overall_severity) VALUES (@id, @at, @cpu, @mem, @temp, @disk, @wear, @sev)",
                    id, ("at", Iso(snapshot.UpdatedUtc)), ("cpu", q.CpuLoad), ("mem", q.MemoryLoad), ("temp", q.CpuTempCelsius),
                    ("disk", q.WorstDiskUsedPercent), ("wear", q.MaxSsdWearPercent), ("sev", (int)snapshot.OverallSeverity));
                // Any snapshot from the device closes its open outage. Outages are matched by
                // kind, not by key.
                Execute("UPDATE alert_states SET resolved_utc = @now WHERE device_id = @id AND kind = @kind AND resolved_utc IS NULL",
                    now, id, ("kind", OutageKind));

                var open = Query("SELECT id, alert_key FROM alert_states WHERE device_id = @id AND kind = @kind AND resolved_utc IS NULL",
                    r => (Row: Text(r, 0)!, Key: Text(r, 1) ?? string.Empty), id, ("kind", AlertKind));
                // Null Alerts counts as no current alerts, so every open alert state of the device
                // gets resolved.
                var current = (snapshot.Alerts ?? []).DistinctBy(a => a.Id ?? string.Empty).ToList();
                // Example: open keys {A, B} and snapshot Ids {B, C} resolve A, leave B's row
                // untouched (its title, severity and raised time stay as they were when it
                // opened), and insert C.
                foreach (var gone in open.Where(o => current.All(a => (a.Id ?? string.Empty) != o.Key)))
                {
                    Execute("UPDATE alert_states SET resolved_utc = @now WHERE id = @rid", now, ("rid", gone.Row));
                }

                foreach (var alert in current.Where(a => open.All(o => o.Key != (a.Id ?? string.Empty))))
                {
                    InsertAlertState(snapshot.DeviceId, alert.Id, AlertKind, alert.Severity, alert.Title, alert.Message);
                }

                return true;
            });
        }
    }

    /// <summary>
    /// Marks online devices that were silent for longer than <paramref name="timeout"/> offline,
    /// opens an outage for each and returns those just marked.
    /// </summary>
    public List<(string DeviceId, string HostName, string DisplayName)> MarkStaleDevicesOfflineDetailed(TimeSpan timeout)
    {
        lock (_gate)
        {
            // The cutoff is compared as text, which orders correctly because Iso writes
            // fixed-width UTC. This read runs before the transaction, still under the lock.
            var stale = Query("SELECT device_id, host_name, display_name FROM devices WHERE is_online = 1 AND last_seen_utc < @cutoff",
                r => (Text(r, 0)!, Text(r, 1) ?? string.Empty, Text(r, 2) ?? string.Empty),
                ("cutoff", Iso(DateTimeOffset.UtcNow - timeout)));
            InTransaction(() =>
            {
                foreach (var (deviceId, _, _) in stale)
                {
                    Execute("UPDATE devices SET is_online = 0 WHERE device_id = @id", ("id", deviceId));
                    // Every outage uses the key "outage" and Critical severity. GetFleetTrend
                    // counts outages as Offline and Online, never as Critical.
                    InsertAlertState(deviceId, "outage", OutageKind, Severity.Critical, "Gerät offline",
                        $"Kein Heartbeat seit mehr als {timeout.TotalSeconds:0} Sekunden.");
                }

                // The result is unused; InTransaction only needs a return type.
                return true;
            });
            return stale;
        }
    }

    public EnterpriseSnapshot? GetSnapshot(string deviceId)
    {
        lock (_gate)
        {
            // Returns null both for an unknown device and for a registered one that has not sent a
            // snapshot yet.
            var json = Query("SELECT snapshot_json FROM devices WHERE device_id = @id", r => Text(r, 0), ("id", deviceId)).FirstOrDefault();
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<EnterpriseSnapshot>(json, Json);
        }
    }

    /// <summary>The device's history points of the last <paramref name="hours"/> hours, oldest first.</summary>
    public List<HistoryPoint> GetHistory(string deviceId, int hours)
    {
        lock (_gate)
        {
            // Ordering by the fixed-width text is chronological. recorded_utc is NOT NULL, so Time
            // never returns null here. A negative hours value puts the cutoff in the future and
            // returns no rows.
            return Query("SELECT recorded_utc, cpu_load, memory_load, cpu_temp_celsius, worst_disk_used_percent, max_ssd_wear_percent, overall_severity FROM history WHERE device_id = @id AND recorded_utc >= @since ORDER BY recorded_utc",
                r => new HistoryPoint
                {
                    RecordedUtc = Time(r, 0)!.Value,
                    CpuLoad = Real(r, 1),
                    MemoryLoad = Real(r, 2),
                    CpuTempCelsius = Real(r, 3),
                    WorstDiskUsedPercent = Real(r, 4),
                    MaxSsdWearPercent = Real(r, 5),
                    OverallSeverity = (Severity)Long(r, 6)
                },
                ("id", deviceId), ("since", Iso(DateTimeOffset.UtcNow.AddHours(-hours))));
        }
    }

    public FleetOverview GetOverview()
    {
        lock (_gate)
        {
            // The full snapshot JSON of each device is deserialized just to read its Quicklook.
            // Devices without a snapshot get a null Quicklook.
            var devices = Query("SELECT device_id, display_name, host_name, site, group_name, tags, is_online, last_seen_utc, overall_severity, snapshot_json FROM devices ORDER BY display_name, device_id",
                r => new DeviceOverview(
                    Text(r, 0)!, Text(r, 1) ?? string.Empty, Text(r, 2) ?? string.Empty, Text(r, 3), Text(r, 4), Text(r, 5),
                    Long(r, 6) == 1, Time(r, 7), (Severity)Long(r, 8),
                    Text(r, 9) is { Length: > 0 } json ? JsonSerializer.Deserialize<EnterpriseSnapshot>(json, Json)?.Quicklook : null));
            // Online and offline always add up to the total. Ok devices count as neither critical
            // nor warning.
            return new FleetOverview(
                devices.Count,
                devices.Count(d => d.Online),
                devices.Count(d => !d.Online),
                devices.Count(d => d.OverallSeverity >= Severity.Error),
                devices.Count(d => d.OverallSeverity == Severity.Warning),
                devices);
        }
    }

    /// <summary>
    /// One point per hour of the last <paramref name="hours"/> hours: outages opened count as
    /// Offline, outages resolved as Online, alerts raised by severity (Error counts as Critical).
    /// </summary>
    public List<FleetTrendPoint> GetFleetTrend(int hours)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: at 14:37 with hours = 3, start is 12:00 and the buckets are 12:00, 13:00 and
        // 14:00; the last one is the current, partial hour. Zero or negative hours gives no
        // buckets.
        var start = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero).AddHours(1 - hours);
        var points = Enumerable.Range(0, Math.Max(hours, 0)).Select(i => new FleetTrendPoint { UtcHour = start.AddHours(i) }).ToList();
        List<(string? Kind, long Severity, DateTimeOffset? Raised, DateTimeOffset? Resolved)> rows;
        lock (_gate)
        {
            // A state raised before the window but resolved inside it is included so that its
            // resolution can be counted. At drops its raised time because it lies before start.
            rows = Query("SELECT kind, severity, raised_utc, resolved_utc FROM alert_states WHERE raised_utc >= @since OR resolved_utc >= @since",
                r => (Text(r, 0), Long(r, 1), Time(r, 2), Time(r, 3)), ("since", Iso(start)));
        }

        // A time maps to the bucket of whole hours since start: 13:59 gives 1.98 hours, which
        // truncates to index 1, the 13:00 bucket. Times before start or beyond the last bucket
        // return null.
        FleetTrendPoint? At(DateTimeOffset? time) =>
            time is { } t && t >= start && (int)((t - start).TotalHours) is var i && i < points.Count ? points[i] : null;

        foreach (var (kind, severity, raised, resolved) in rows)
        {
            // One outage can count Offline in one hour and Online in a later hour. Its severity is
            // not used.
            if (kind == OutageKind)
            {
                if (At(raised) is { } down) down.Offline++;
                if (At(resolved) is { } up) up.Online++;
            }
            else if (At(raised) is { } point)
            {
                // Alerts are counted only when raised. Ok-severity alerts are counted in neither
                // column.
                if (severity >= (long)Severity.Error) point.Critical++;
                else if (severity == (long)Severity.Warning) point.Warning++;
            }
        }

        return points;
    }

    /// <summary>The newest <paramref name="max"/> alert and outage states, newest first.</summary>
    public List<TimelineEvent> GetRecentAlerts(int max)
    {
        lock (_gate)
        {
            // An empty filter reads every alert state; Events then trims the list to max in
            // memory.
            return Events(string.Empty, max);
        }
    }

    /// <summary>Alert and outage states raised or resolved in the last <paramref name="days"/> days, newest first.</summary>
    public List<TimelineEvent> GetAlertsTimeline(int days)
    {
        lock (_gate)
        {
            // int.MaxValue means no limit.
            return Events("WHERE a.raised_utc >= @since OR a.resolved_utc >= @since", int.MaxValue,
                ("since", Iso(DateTimeOffset.UtcNow.AddDays(-days))));
        }
    }

    /// <summary>The fleet as semicolon-separated CSV: a header and one line per device.</summary>
    public string ExportFleetCsv()
    {
        var csv = new StringBuilder("DeviceId;DisplayName;HostName;Site;Group;Tags;Online;LastSeenUtc;Severity;CpuLoad;MemoryLoad;WorstDiskUsedPercent;ActiveAlerts\n");
        foreach (var d in GetOverview().Devices)
        {
            var fields = new[]
            {
                d.DeviceId, d.DisplayName, d.HostName, d.Site, d.GroupName, d.Tags, d.Online ? "1" : "0",
                d.LastSeenUtc?.ToString("u", CultureInfo.InvariantCulture), d.OverallSeverity.ToString(),
                Number(d.Quicklook?.CpuLoad), Number(d.Quicklook?.MemoryLoad), Number(d.Quicklook?.WorstDiskUsedPercent),
                d.Quicklook?.ActiveAlerts.ToString(CultureInfo.InvariantCulture)
            };
            csv.AppendJoin(';', fields.Select(CsvField)).Append('\n');
        }

        return csv.ToString();
    }

    public void Dispose() => _connection.Dispose();

    private List<TimelineEvent> Events(string where, int max, params (string, object?)[] args)
    {
        // where is inserted into the SQL as text, so callers pass only fixed clauses and bind
        // values through args. The LEFT JOIN keeps states whose device row is missing.
        var rows = Query($"SELECT a.id, a.device_id, d.display_name, a.kind, a.severity, a.title, a.raised_utc, a.resolved_utc FROM alert_states a LEFT JOIN devices d ON d.device_id = a.device_id {where} ORDER BY a.raised_utc DESC",
            r => new TimelineEvent
            {
                Id = Text(r, 0)!,
                DeviceId = Text(r, 1)!,
                DisplayName = Text(r, 2) ?? Text(r, 1)!,
                Kind = Text(r, 3) == OutageKind ? OutageKind : ((Severity)Long(r, 4)).ToString(),
                Message = Text(r, 5) ?? string.Empty,
                RaisedUtc = Time(r, 6)!.Value,
                ResolvedUtc = Time(r, 7)
            }, args);
        // The limit is applied after all matching rows are read, so no provider-specific TOP,
        // LIMIT or FETCH syntax is needed.
        return rows.Take(max).ToList();
    }

    /// <summary>
    /// The id is a new GUID written as 32 hex digits. Raised time is server time.
    /// </summary>
    private void InsertAlertState(string deviceId, string? key, string kind, Severity severity, string? title, string? message) =>
        Execute("INSERT INTO alert_states (id, device_id, alert_key, kind, severity, title, message, raised_utc) VALUES (@rid, @id, @key, @kind, @sev, @title, @msg, @now)",
            ("rid", Guid.NewGuid().ToString("N")), ("id", deviceId), ("key", key ?? string.Empty), ("kind", kind),
            ("sev", (int)severity), ("title", title), ("msg", message), ("now", Iso(DateTimeOffset.UtcNow)));

    /// <summary>Creates each table, with its index, when it is missing; column types follow the provider.</summary>
    private void EnsureSchema()
    {
        // Keys and times use bounded text because they appear in primary keys and indexes, where
        // SQL Server cannot use NVARCHAR(MAX).
        var (key, text, real, integer) = Provider switch
        {
            "SqlServer" => ("NVARCHAR(450)", "NVARCHAR(MAX)", "FLOAT", "BIGINT"),
            "Oracle" => ("NVARCHAR2(1000)", "NCLOB", "BINARY_DOUBLE", "NUMBER(19)"),
            _ => ("TEXT", "TEXT", "REAL", "INTEGER")
        };
        // Oracle stores unquoted table names in upper case, hence the UPPER.
        var exists = Provider switch
        {
            "SqlServer" => "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name",
            "Oracle" => "SELECT COUNT(*) FROM user_tables WHERE table_name = UPPER(@name)",
            _ => "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name"
        };
        var tables = new (string Name, string Columns, string? Index)[]
        {
            ("settings", $"setting_key {key} NOT NULL PRIMARY KEY, setting_value {text}", null),
            ("devices", $"device_id {key} NOT NULL PRIMARY KEY, display_name {key}, host_name {key}, site {key}, group_name {key}, tags {key}, is_online {integer} NOT NULL, last_seen_utc {key}, registered_utc {key}, overall_severity {integer}, snapshot_json {text}", null),
            ("history", $"device_id {key} NOT NULL, recorded_utc {key} NOT NULL, cpu_load {real}, memory_load {real}, cpu_temp_celsius {real}, worst_disk_used_percent {real}, max_ssd_wear_percent {real}, overall_severity {integer}", "device_id, recorded_utc"),
            ("alert_states", $"id {key} NOT NULL PRIMARY KEY, device_id {key} NOT NULL, alert_key {key}, kind {key} NOT NULL, severity {integer} NOT NULL, title {key}, message {text}, raised_utc {key} NOT NULL, resolved_utc {key}", "device_id, resolved_utc")
        };
        foreach (var (name, columns, index) in tables)
        {
            // Only existence is checked; a table that already exists keeps whatever columns it
            // has.
            if (Query(exists, r => Long(r, 0), ("name", name)).Single() > 0)
            {
                continue;
            }

            Execute($"CREATE TABLE {name} ({columns})");
            if (index is not null)
            {
                Execute($"CREATE INDEX ix_{name} ON {name} ({index})");
            }
        }
    }

    private T InTransaction<T>(Func<T> work)
    {
        // work must not call InTransaction again, because _tx holds only one transaction.
        _tx = _connection.BeginTransaction();
        try
        {
            var result = work();
            _tx.Commit();
            return result;
        }
        catch
        {
            // The exception is rethrown after rollback, so the caller sees the original failure.
            _tx.Rollback();
            throw;
        }
        finally
        {
            _tx.Dispose();
            // Clearing _tx stops later commands from attaching a disposed transaction.
            _tx = null;
        }
    }

    /// <summary>Builds a command; SQL is written with @name parameters, which Oracle takes as :name.</summary>
    private DbCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var command = _connection.CreateCommand();
        command.Transaction = _tx;
        if (command is OracleCommand oracle)
        {
            oracle.BindByName = true;
            // Oracle binds by position unless BindByName is set. Every '@' is replaced, so SQL
            // text must contain '@' only as a parameter marker.
            sql = sql.Replace('@', ':');
        }

        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            if (parameter is OracleParameter { Value: string { Length: > 2000 } } large)
            {
                // Long text (snapshot JSON) goes into NCLOB columns, which a plain string bind cannot fill.
                large.OracleDbType = OracleDbType.NClob;
            }

            command.Parameters.Add(parameter);
        }

        return command;
    }

    private int Execute(string sql, params (string, object?)[] args)
    {
        using var command = Command(sql, args);
        // The affected-row count drives the update-then-insert logic and the device existence
        // checks.
        return command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<DbDataReader, T> map, params (string, object?)[] args)
    {
        using var command = Command(sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    private static string? Text(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL reads as 0, so a missing severity reads as Ok.
    /// </summary>
    private static long Long(DbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);

    private static double? Real(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal treats text without an offset as UTC; values written by Iso already end in
    /// Z.
    /// </summary>
    private static DateTimeOffset? Time(DbDataReader r, int i) =>
        Text(r, i) is { } text ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) : null;

    private static string Iso(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Number(double? value) => value?.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// A field containing ';', '"' or a line break is quoted with inner quotes doubled: a"b;c
    /// becomes "a""b;c".
    /// </summary>
    private static string CsvField(string? value) =>
        value is null ? string.Empty
        : value.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\""
        : value;
}
