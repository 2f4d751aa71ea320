using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Server.Data;

/// <summary>One device sample distilled to its headline metrics — the unit the time-series and
/// sparkline queries return.</summary>
public sealed class HistoryPoint
{
    /// <summary>When the sample was taken, on the agent's UTC clock.</summary>
    public DateTimeOffset RecordedUtc { get; set; }

    /// <summary>CPU load, 0-100; null when the agent did not collect it.</summary>
    public double? CpuLoad { get; set; }

    /// <summary>Memory load, 0-100.</summary>
    public double? MemoryLoad { get; set; }

    /// <summary>Hottest CPU sensor, in degrees Celsius.</summary>
    public double? CpuTempCelsius { get; set; }

    /// <summary>Fullest logical disk, 0-100.</summary>
    public double? WorstDiskUsedPercent { get; set; }

    /// <summary>Highest SSD wear indicator across drives.</summary>
    public double? MaxSsdWearPercent { get; set; }

    /// <summary>The snapshot's worst alert severity at the time.</summary>
    public Severity OverallSeverity { get; set; }
}

/// <summary>One hour of fleet activity, counted by the events raised in it. Online / Offline count
/// connectivity transitions; Critical / Warning count how many alert conditions landed that hour,
/// so the chart reads as "this is when the fleet went bad" rather than a bare machine count.</summary>
public sealed class FleetTrendPoint
{
    /// <summary>Start of the hour bucket (UTC).</summary>
    public DateTimeOffset UtcHour { get; set; }

    /// <summary>Machines that came back online this hour.</summary>
    public int Online { get; set; }

    /// <summary>Machines that went offline this hour.</summary>
    public int Offline { get; set; }

    /// <summary>Critical alert conditions raised this hour.</summary>
    public int Critical { get; set; }

    /// <summary>Warning alert conditions raised this hour.</summary>
    public int Warning { get; set; }
}

/// <summary>One entry of the operations timeline — an alert that was raised, or resolved.</summary>
public sealed class TimelineEvent
{
    /// <summary>Stable identifier (the alert-state row's key).</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Device the event belongs to.</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>Device display name.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>What sort of event it is.</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Short human-readable summary.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>When the condition was first raised.</summary>
    public DateTimeOffset RaisedUtc { get; set; }

    /// <summary>When it was resolved, if it has been.</summary>
    public DateTimeOffset? ResolvedUtc { get; set; }
}
