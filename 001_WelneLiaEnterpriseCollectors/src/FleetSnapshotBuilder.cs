/*
 * Builds one EnterpriseSnapshot of the local machine and derives a device id from the host name
 * and a network adapter. Build calls each collector once and lets EventLogHealthCollector add
 * event-log and memory findings first. It then appends findings for full disks, worn SSDs, stopped
 * automatic services, pending updates and antivirus state, and disk, SSD and service findings each
 * add an AlertItem as well. The overall severity is the highest among all findings, and the raw
 * collected data goes into the snapshot next to the findings and alerts. Inventory, network,
 * process and antivirus collection go through wrappers that turn exceptions into empty results.
 */
using System.Net.NetworkInformation;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

public static class FleetSnapshotBuilder
{
    /// <summary>
    /// Copied into the AgentVersion of every snapshot.
    /// </summary>
    public const string AgentVersion = "1.1.0";

    public static EnterpriseSnapshot Build(
        string deviceId,
        string? displayName = null,
        IEnumerable<string>? serviceWatchlist = null)
    {
        var host = Environment.MachineName;
        var disks = StorageMonitorCollector.Collect().ToList();
        var ssd = StorageWearWmiCollector.Query().ToList();
        var services = WindowsServicesCollector.Collect(serviceWatchlist).ToList();
        var update = WindowsUpdateCollector.Collect();
        var events = EventLogHealthCollector.CollectRecentErrors().ToList();
        var inventory = TryCollectInventory();
        var adapters = TryCollectNetworkAdapters();
        var processes = TryCollectTopProcesses();
        var av = TryCollectAntivirus();

        var cpu = SystemMetricsCollector.GetCpuLoadPercent();
        var mem = SystemMetricsCollector.GetMemoryLoadPercent();
        var temp = SystemMetricsCollector.GetCpuTempCelsius();

        var findings = new List<HealthFinding>();
        var alerts = new List<AlertItem>();

        // Runs before the other checks, so its findings come first in the list and its alerts
        // count toward ActiveAlerts.
        EventLogHealthCollector.AppendHealthFindings(findings, alerts);

        // Only drives that report ready are checked: 90 % used gives a Warning and 95 % an Error.
        foreach (var disk in disks.Where(d => d.IsReady && d.UsedPercent >= 90))
        {
            var f = new HealthFinding
            {
                Category = "Storage",
                Severity = disk.UsedPercent >= 95 ? Severity.Error : Severity.Warning,
                Headline = $"Speicherplatz knapp: {disk.Name}",
                Detail = $"{disk.UsedPercent:0.#} % belegt, {disk.FreeGb:0.##} GB frei.",
                MetricText = $"{disk.UsedPercent:0.#} %",
                ActionHint = "Aufräumen oder Laufwerk erweitern.",
                Evidence = { disk.Name, disk.Label }
            };
            findings.Add(f);
            // Trimming backslashes and colons from the end turns a drive name like C:\ into C,
            // which gives the id disk-space-C.
            alerts.Add(new AlertItem
            {
                Id = $"disk-space-{disk.Name.TrimEnd('\\', ':')}",
                Title = f.Headline,
                Severity = f.Severity,
                Message = f.Detail,
                RaisedUtc = DateTimeOffset.UtcNow
            });
        }

        // Wear of 70 % or more gives a Warning and 90 % or more an Error. The alert id uses
        // DriveIndex, so each drive keeps its own id.
        foreach (var wear in ssd.Where(s => s.WearPercent >= 70))
        {
            var f = new HealthFinding
            {
                Category = "Storage",
                Severity = wear.WearPercent >= 90 ? Severity.Error : Severity.Warning,
                Headline = $"SSD-Verschleiß: {wear.DeviceName}",
                Detail = $"Wear {wear.WearPercent:0.#} % — Austausch planen.",
                MetricText = $"{wear.WearPercent:0.#} % Wear",
                ActionHint = "Backup und Austausch der SSD.",
                Evidence = { "MSFT_StorageReliabilityCounter" }
            };
            findings.Add(f);
            alerts.Add(new AlertItem
            {
                Id = $"ssd-{wear.DriveIndex}",
                Title = f.Headline,
                Severity = f.Severity,
                Message = f.Detail,
                RaisedUtc = DateTimeOffset.UtcNow
            });
        }

        // A service counts as stopped when its start mode is Auto and its status is any text other
        // than Running, both compared case-insensitively.
        foreach (var svc in services.Where(s =>
                     string.Equals(s.StartMode, "Auto", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(s.Status, "Running", StringComparison.OrdinalIgnoreCase)))
        {
            var f = new HealthFinding
            {
                Category = "Services",
                Severity = Severity.Warning,
                Headline = $"Dienst gestoppt: {svc.DisplayName}",
                Detail = $"{svc.ServiceName} ist {svc.Status} (Startmodus Auto).",
                MetricText = svc.Status,
                ActionHint = "Dienst starten und Ursache prüfen.",
                Evidence = { svc.ServiceName }
            };
            findings.Add(f);
            alerts.Add(new AlertItem
            {
                Id = $"svc-{svc.ServiceName}",
                Title = f.Headline,
                Severity = f.Severity,
                Message = f.Detail,
                RaisedUtc = DateTimeOffset.UtcNow
            });
        }

        // Fires on 20 or more pending updates or on a required reboot. The finding is a Warning
        // either way, and no alert is raised, so it does not add to ActiveAlerts.
        if (update.PendingCount >= 20 || update.RebootRequired)
        {
            var f = new HealthFinding
            {
                Category = "WindowsUpdate",
                Severity = Severity.Warning,
                Headline = update.RebootRequired ? "Neustart für Windows Update erforderlich" : $"{update.PendingCount} ausstehende Windows Updates",
                Detail = update.StatusText,
                MetricText = update.PendingCount.ToString(),
                ActionHint = "Updates installieren und ggf. neu starten.",
                Evidence = update.PendingTitles.Take(5).ToList()
            };
            findings.Add(f);
        }

        // An empty list also comes back when TryCollectAntivirus caught an exception, so a failed
        // query is reported as no product found.
        if (av.Count == 0)
        {
            findings.Add(new HealthFinding
            {
                Category = "Antivirus",
                Severity = Severity.Warning,
                Headline = "Kein Antivirus-Produkt gefunden",
                Detail = "Windows Security Center meldet kein registriertes Antivirus-Produkt.",
                MetricText = "0 Produkte",
                ActionHint = "Virenschutz installieren oder Windows Defender aktivieren.",
                Evidence = { "root\\SecurityCenter2\\AntiVirusProduct" }
            });
        }
        else
        {
            foreach (var product in av)
            {
                // Because of the else-if, a disabled product gets only the disabled finding and
                // never the outdated one as well; a product that is neither disabled nor outdated
                // gets nothing.
                if (product.Enabled == false)
                {
                    findings.Add(new HealthFinding
                    {
                        Category = "Antivirus",
                        Severity = Severity.Warning,
                        Headline = $"Antivirus deaktiviert: {product.ProductName}",
                        Detail = "Echtzeitschutz ist laut Windows Security Center nicht aktiv.",
                        MetricText = "Deaktiviert",
                        ActionHint = "Echtzeitschutz wieder aktivieren.",
                        Evidence = { product.ProductName }
                    });
                }
                else if (product.UpToDate == false)
                {
                    findings.Add(new HealthFinding
                    {
                        Category = "Antivirus",
                        Severity = Severity.Warning,
                        Headline = $"Virendefinitionen veraltet: {product.ProductName}",
                        Detail = "Die Signaturdatenbank ist laut Windows Security Center nicht aktuell.",
                        MetricText = "Veraltet",
                        ActionHint = "Update der Virendefinitionen anstoßen.",
                        Evidence = { product.ProductName }
                    });
                }
            }
        }

        // Takes the maximum by the enum's ordering, starting from Ok, so a snapshot with no
        // findings is Ok.
        var overall = Severity.Ok;
        foreach (var f in findings)
        {
            if (f.Severity > overall)
            {
                overall = f.Severity;
            }
        }

        // Casting to double? lets Max return null on an empty sequence instead of throwing, so a
        // machine with no ready disk or no SSD data reports null.
        var worstDisk = disks.Where(d => d.IsReady).Select(d => (double?)d.UsedPercent).Max();
        var worstWear = ssd.Select(s => (double?)s.WearPercent).Max();

        // A null or blank display name falls back to the host name; otherwise it is trimmed.
        // ActiveAlerts counts only alerts, so findings that raise none, such as antivirus findings
        // or memory load between 90 and 95 %, do not add to it.
        return new EnterpriseSnapshot
        {
            DeviceId = deviceId,
            HostName = host,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? host : displayName.Trim(),
            AgentVersion = AgentVersion,
            UpdatedUtc = DateTimeOffset.UtcNow,
            Quicklook = new QuicklookMetrics
            {
                CpuLoad = cpu,
                MemoryLoad = mem,
                CpuTempCelsius = temp,
                WorstDiskUsedPercent = worstDisk,
                MaxSsdWearPercent = worstWear,
                PendingWindowsUpdates = update.PendingCount,
                ActiveAlerts = alerts.Count
            },
            Inventory = inventory,
            NetworkAdapters = adapters,
            TopProcesses = processes,
            Antivirus = av,
            Disks = disks,
            SsdWear = ssd,
            Services = services,
            RecentErrors = events,
            WindowsUpdate = update,
            HealthFindings = findings,
            Alerts = alerts,
            OverallSeverity = overall
        };
    }

    /// <summary>
    /// Each TryCollect wrapper replaces any exception with an empty default, so one failing source
    /// does not abort Build.
    /// </summary>
    private static InventoryMetrics TryCollectInventory()
    {
        try { return InventoryCollector.CollectInventory(); }
        catch { return new InventoryMetrics(); }
    }

    private static List<NetworkAdapterMetrics> TryCollectNetworkAdapters()
    {
        try { return InventoryCollector.CollectNetworkAdapters().ToList(); }
        catch { return new List<NetworkAdapterMetrics>(); }
    }

    private static List<ProcessMetrics> TryCollectTopProcesses()
    {
        try { return InventoryCollector.CollectTopProcesses(8).ToList(); }
        catch { return new List<ProcessMetrics>(); }
    }

    private static List<AntivirusMetrics> TryCollectAntivirus()
    {
        try { return InventoryCollector.CollectAntivirus().ToList(); }
        catch { return new List<AntivirusMetrics>(); }
    }

    /// <summary>Stabile ID: MachineName + primäre MAC (für Agent-Registrierung).</summary>
    public static string ResolveStableDeviceId()
    {
        // The result is the machine name, a hyphen and the MAC fingerprint; if anything throws,
        // the bare machine name is used instead.
        try
        {
            var mac = GetPrimaryMacFingerprint();
            return $"{Environment.MachineName}-{mac}";
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    private static string GetPrimaryMacFingerprint()
    {
        // Picks the adapter that is up, is not loopback and reports the highest speed; ties keep
        // enumeration order because OrderByDescending is stable. If no such adapter exists, the
        // value is nomac.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(n => n.Speed)
            .FirstOrDefault();

        var mac = nic?.GetPhysicalAddress().ToString() ?? "nomac";
        // PhysicalAddress.ToString yields the hex digits without separators, so a 12-digit
        // Ethernet address is cut to its last 8 digits, while shorter values such as nomac stay
        // whole.
        return mac.Length > 8 ? mac[^8..] : mac;
    }
}
