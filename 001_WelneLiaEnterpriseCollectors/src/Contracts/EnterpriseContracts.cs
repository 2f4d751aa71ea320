/*
 * Defines the data shapes that the agent's collectors fill in and the fleet server stores and
 * reads back. EnterpriseSnapshot gathers one device's headline figures, inventory, per-item lists,
 * findings and alerts. FleetDatabase keeps it whole as JSON in the devices row, copies its
 * Quicklook figures into history rows, and reconciles its Alerts against stored alert states. A
 * new instance has an empty string in every text property and a new, empty object in every list
 * and nested-object property.
 */
namespace WelneLia.Enterprise.Contracts;

/// <summary>Severity of a finding, an alert or a whole snapshot, ordered from least to most severe.</summary>
public enum Severity
{
    /// <summary>
    /// Ok is 0 and each later member is one higher. FleetDatabase stores these numbers as integers
    /// and compares them (for example `&gt;= Severity.Error`), so reordering or inserting members
    /// changes the meaning of rows already stored.
    /// </summary>
    Ok,
    Warning,
    Error,
    Critical
}

/// <summary>One device's health at one point in time, as the agent sends it to the fleet server.</summary>
public sealed class EnterpriseSnapshot
{
    public string DeviceId { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AgentVersion { get; set; } = string.Empty;
    /// <summary>
    /// FleetDatabase records a history point at this agent-supplied time, whereas last-seen uses
    /// the server clock. If it is left unset, the point is stored at DateTimeOffset's default
    /// value.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; }
    /// <summary>
    /// GetOverview reads back only this part of the stored snapshot JSON. SaveSnapshot uses an
    /// empty QuicklookMetrics when this is null, so every history metric column becomes NULL.
    /// </summary>
    public QuicklookMetrics Quicklook { get; set; } = new();
    public InventoryMetrics Inventory { get; set; } = new();
    public List<NetworkAdapterMetrics> NetworkAdapters { get; set; } = new();
    public List<ProcessMetrics> TopProcesses { get; set; } = new();
    public List<AntivirusMetrics> Antivirus { get; set; } = new();
    public List<DiskMetrics> Disks { get; set; } = new();
    public List<SsdWearMetrics> SsdWear { get; set; } = new();
    public List<ServiceMetrics> Services { get; set; } = new();
    public List<EventLogMetrics> RecentErrors { get; set; } = new();
    public WindowsUpdateMetrics WindowsUpdate { get; set; } = new();
    public List<HealthFinding> HealthFindings { get; set; } = new();
    /// <summary>
    /// SaveSnapshot matches these against open alert states by Id. Duplicate Ids collapse to the
    /// first one, and a null Id counts as the empty string.
    /// </summary>
    public List<AlertItem> Alerts { get; set; } = new();
    /// <summary>
    /// FleetDatabase stores this as an integer. The fleet overview counts Error and Critical as
    /// critical devices and Warning as warning devices.
    /// </summary>
    public Severity OverallSeverity { get; set; }
}

/// <summary>The headline figures of a snapshot; a load is null when its source was missing.</summary>
public sealed class QuicklookMetrics
{
    public double? CpuLoad { get; set; }
    public double? MemoryLoad { get; set; }
    public double? CpuTempCelsius { get; set; }
    public double? WorstDiskUsedPercent { get; set; }
    public double? MaxSsdWearPercent { get; set; }
    public int PendingWindowsUpdates { get; set; }
    /// <summary>
    /// ExportFleetCsv writes this as the ActiveAlerts column.
    /// </summary>
    public int ActiveAlerts { get; set; }
}

/// <summary>Operating system and hardware basics of the machine.</summary>
public sealed class InventoryMetrics
{
    public string OsDescription { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public int ProcessorCount { get; set; }
    public double TotalMemoryGb { get; set; }
    public string Domain { get; set; } = string.Empty;
    public double UptimeHours { get; set; }
}

public sealed class NetworkAdapterMetrics
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    /// <summary>
    /// InventoryCollector.ToMbps writes 0 here for an unknown or implausible link speed, so 0 means
    /// unknown rather than a dead link.
    /// </summary>
    public long SpeedMbps { get; set; }
    public List<string> IpAddresses { get; set; } = new();
}

public sealed class ProcessMetrics
{
    public string Name { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public double WorkingSetMb { get; set; }
}

/// <summary>An antivirus product registered with Windows Security Center; a state is null when unknown.</summary>
public sealed class AntivirusMetrics
{
    public string ProductName { get; set; } = string.Empty;
    public bool? Enabled { get; set; }
    public bool? UpToDate { get; set; }
}

/// <summary>A fixed drive; a drive that is not ready carries no sizes.</summary>
public sealed class DiskMetrics
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool IsReady { get; set; }
    /// <summary>
    /// This is 0 both for a drive that is not ready and for a zero-sized volume; IsReady tells the
    /// two apart.
    /// </summary>
    public double UsedPercent { get; set; }
    public double FreeGb { get; set; }
    public double TotalGb { get; set; }
}

public sealed class SsdWearMetrics
{
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// StorageWearWmiCollector writes -1 here when the disk's DeviceId is not a number.
    /// </summary>
    public int DriveIndex { get; set; }
    public double WearPercent { get; set; }
}

public sealed class ServiceMetrics
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string StartMode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public sealed class EventLogMetrics
{
    public string LogName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int EventId { get; set; }
    public string Level { get; set; } = string.Empty;
    public DateTimeOffset TimeCreatedUtc { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class WindowsUpdateMetrics
{
    public int PendingCount { get; set; }
    public List<string> PendingTitles { get; set; } = new();
    public bool RebootRequired { get; set; }
    /// <summary>
    /// Null means no successful update time is known.
    /// </summary>
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public string StatusText { get; set; } = string.Empty;
}

public sealed class HealthFinding
{
    public string Category { get; set; } = string.Empty;
    public Severity Severity { get; set; }
    public string Headline { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string MetricText { get; set; } = string.Empty;
    public string ActionHint { get; set; } = string.Empty;
    public List<string> Evidence { get; set; } = new();
}

public sealed class AlertItem
{
    /// <summary>
    /// Keeping the same Id across snapshots keeps one alert state open. Changing the Id resolves
    /// the old state and opens a new one. The comparison is case-sensitive.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public Severity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset RaisedUtc { get; set; }
}

/// <summary>What an agent sends to enroll at the fleet server.</summary>
public sealed class DeviceRegistration
{
    public string DeviceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    /// <summary>
    /// FleetDatabase.RegisterDevice stores only DeviceId, DisplayName and HostName; this token is
    /// not written to the database there.
    /// </summary>
    public string EnrollmentToken { get; set; } = string.Empty;
}
