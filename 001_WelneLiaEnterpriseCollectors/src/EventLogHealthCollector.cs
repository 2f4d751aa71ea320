/*
 * Reads the Windows System and Application event logs with XPath queries over the last seven days,
 * either returning recent critical and error records or counting matches for chosen providers and
 * event IDs. CollectRecentErrors gathers records through CollectFromQuery and then sorts and trims
 * them. AppendHealthFindings counts events through CountEvents, reads memory load from
 * SystemMetricsCollector, and appends a finding to the caller's lists for each threshold crossed.
 * Read failures are swallowed, so an unreadable log yields no records or a count of zero instead
 * of an exception.
 */
using System.Diagnostics.Eventing.Reader;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// Event-Viewer-Auswertung für PC-Gesundheit (WHEA, Disk, Hangs, kritische Ereignisse).
/// </summary>
public static class EventLogHealthCollector
{
    /// <summary>
    /// Shared window for every query here; the finding texts state seven days literally, so
    /// changing this value leaves them out of step.
    /// </summary>
    private static readonly TimeSpan Lookback = TimeSpan.FromDays(7);

    public static IReadOnlyList<EventLogMetrics> CollectRecentErrors(int maxEntries = 40)
    {
        var list = new List<EventLogMetrics>();
        // The round-trip format of a UTC DateTime ends in Z, matching the ISO form of SystemTime
        // in the event XML. Level 1 is critical and level 2 is error.
        var since = (DateTime.UtcNow - Lookback).ToString("o");
        CollectFromQuery(list, "System",
            $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>='{since}']]]", maxEntries);
        CollectFromQuery(list, "Application",
            $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>='{since}']]]", maxEntries);
        // Each log can add up to maxEntries of its newest records, so the merged list can hold
        // twice that many; sorting the union and taking maxEntries keeps the newest overall. With
        // the default of 40, up to 80 records are read and 40 are returned.
        return list.OrderByDescending(e => e.TimeCreatedUtc).Take(maxEntries).ToList();
    }

    /// <summary>
    /// The caller owns both lists, and items are only appended to them. Each alert Id here is a
    /// fixed string, so one call adds at most four alerts.
    /// </summary>
    public static void AppendHealthFindings(List<HealthFinding> findings, List<AlertItem> alerts)
    {
        var since = (DateTime.UtcNow - Lookback).ToString("o");
        // Levels 1 to 3 include warnings as well. Three or more hits, counted after the 500 cap in
        // CountEvents, make the finding an Error; one or two make it a Warning.
        var wheaCount = CountEvents("System",
            $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3) and TimeCreated[@SystemTime>='{since}']]]");
        if (wheaCount > 0)
        {
            var f = new HealthFinding
            {
                Category = "Memory",
                Severity = wheaCount >= 3 ? Severity.Error : Severity.Warning,
                Headline = "RAM / WHEA-Fehler erkannt",
                Detail = $"{wheaCount} WHEA-Einträge in den letzten 7 Tagen.",
                MetricText = $"{wheaCount} WHEA",
                ActionHint = "Arbeitsspeicher und Mainboard prüfen.",
                Evidence = { "Microsoft-Windows-WHEA-Logger", "Lookback 7 Tage" }
            };
            findings.Add(f);
            alerts.Add(ToAlert("whea", f));
        }

        var diskCount = CountEvents("System",
            $"*[System[(Provider[@Name='disk'] or Provider[@Name='ntfs'] or Provider[@Name='storahci'] or Provider[@Name='stornvme']) and (EventID=7 or EventID=11 or EventID=51 or EventID=55 or EventID=153) and TimeCreated[@SystemTime>='{since}']]]");
        if (diskCount > 0)
        {
            var f = new HealthFinding
            {
                Category = "DiskErrors",
                Severity = diskCount >= 5 ? Severity.Error : Severity.Warning,
                Headline = "Festplatten-/NTFS-Fehler",
                Detail = $"{diskCount} kritische Speicher-Ereignisse in den letzten 7 Tagen.",
                MetricText = $"{diskCount} Events",
                ActionHint = "Laufwerke prüfen und Backup sicherstellen.",
                Evidence = { "disk/ntfs/stor*", "EventIDs 7,11,51,55,153" }
            };
            findings.Add(f);
            alerts.Add(ToAlert("disk", f));
        }

        var hangCount = CountEvents("Application",
            $"*[System[(EventID=1002) and Provider[@Name='Application Hang'] and TimeCreated[@SystemTime>='{since}']]]");
        // Below five hangs nothing is reported, and the severity stays Warning whatever the count.
        if (hangCount >= 5)
        {
            var f = new HealthFinding
            {
                Category = "Performance",
                Severity = Severity.Warning,
                Headline = "Windows reagiert langsam / App-Hänge",
                Detail = $"{hangCount} Application-Hang-Ereignisse in den letzten 7 Tagen.",
                MetricText = $"{hangCount} Hangs",
                ActionHint = "Ressourcen und problematische Anwendungen prüfen.",
                Evidence = { "Application Hang Event 1002" }
            };
            findings.Add(f);
            alerts.Add(ToAlert("hangs", f));
        }

        var memLoad = SystemMetricsCollector.GetMemoryLoadPercent();
        // A load of 95 or more gives an Error with an alert. A load from 90 up to below 95 gives
        // only a Warning finding without an alert, so it does not raise the alert count.
        if (memLoad >= 95)
        {
            var f = new HealthFinding
            {
                Category = "Memory",
                Severity = Severity.Error,
                Headline = "Arbeitsspeicher kritisch ausgelastet",
                Detail = $"Speicherauslastung bei {memLoad:0.#} %.",
                MetricText = $"{memLoad:0.#} %",
                ActionHint = "Speicherintensive Prozesse beenden oder RAM erweitern.",
                Evidence = { "GlobalMemoryStatusEx" }
            };
            findings.Add(f);
            alerts.Add(ToAlert("mem-pressure", f));
        }
        else if (memLoad >= 90)
        {
            findings.Add(new HealthFinding
            {
                Category = "Memory",
                Severity = Severity.Warning,
                Headline = "Arbeitsspeicher stark ausgelastet",
                Detail = $"Speicherauslastung bei {memLoad:0.#} %.",
                MetricText = $"{memLoad:0.#} %",
                ActionHint = "Auslastung beobachten.",
                Evidence = { "GlobalMemoryStatusEx" }
            });
        }
    }

    private static void CollectFromQuery(List<EventLogMetrics> results, string logName, string query, int max)
    {
        try
        {
            // ReverseDirection returns the newest records first, so the max cap keeps the most
            // recent ones.
            var eventQuery = new EventLogQuery(logName, PathType.LogName, query)
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(eventQuery);
            var read = 0;
            // The read < max test stops before another record is read, so at most max entries are
            // added per call and no record is left undisposed.
            while (read < max && reader.ReadEvent() is { } ev)
            {
                using (ev)
                {
                    // Level falls back from the localized display name to the numeric level and
                    // then to Error. A missing TimeCreated becomes the current time, which sorts
                    // such records to the top in CollectRecentErrors.
                    results.Add(new EventLogMetrics
                    {
                        LogName = logName,
                        Source = ev.ProviderName ?? string.Empty,
                        EventId = ev.Id,
                        Level = ev.LevelDisplayName ?? ev.Level?.ToString() ?? "Error",
                        TimeCreatedUtc = ev.TimeCreated?.ToUniversalTime() ?? DateTimeOffset.UtcNow,
                        Message = Truncate(SafeFormat(ev), 280)
                    });
                    read++;
                }
            }
        }
        catch
        {
            // Log ggf. nicht lesbar
        }
    }

    private static int CountEvents(string logName, string query)
    {
        try
        {
            var eventQuery = new EventLogQuery(logName, PathType.LogName, query)
            {
                ReverseDirection = true
            };
            using var reader = new EventLogReader(eventQuery);
            var count = 0;
            // Reading stops at 500, so the returned count is at most 500 and the callers'
            // thresholds compare against that capped number.
            while (count < 500 && reader.ReadEvent() is { } ev)
            {
                using (ev) count++;
            }

            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Any exception from formatting the message becomes an empty string, so one record that cannot
    /// be formatted does not end the read loop in CollectFromQuery and lose the records after it.
    /// </summary>
    private static string SafeFormat(EventRecord record)
    {
        try
        {
            return record.FormatDescription() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The result holds at most max characters in total: a 300-character message with max 280
    /// becomes its first 279 characters plus the ellipsis. Null comes back as an empty string.
    /// </summary>
    private static string Truncate(string text, int max) =>
        string.IsNullOrEmpty(text) || text.Length <= max ? text ?? string.Empty : text[..(max - 1)] + "…";

    private static AlertItem ToAlert(string id, HealthFinding finding) => new()
    {
        Id = id,
        Title = finding.Headline,
        Severity = finding.Severity,
        Message = finding.Detail,
        RaisedUtc = DateTimeOffset.UtcNow
    };
}
