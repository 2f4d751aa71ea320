using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// Inventory, network adapters, top processes and antivirus products. Unlike the other collectors
/// these may throw; FleetSnapshotBuilder wraps each call and falls back to an empty result.
/// </summary>
public static class InventoryCollector
{
    private const double BytesPerGb = 1024d * 1024 * 1024;

    /// <summary>
    /// TotalMemoryGb is the memory the GC sees as available, so inside a container with a memory
    /// limit it is that limit rather than the physical RAM.
    /// </summary>
    public static InventoryMetrics CollectInventory() => new()
    {
        OsDescription = RuntimeInformation.OSDescription,
        Architecture = RuntimeInformation.OSArchitecture.ToString(),
        ProcessorCount = Environment.ProcessorCount,
        TotalMemoryGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / BytesPerGb, 2),
        Domain = Environment.UserDomainName,
        UptimeHours = Math.Round(Environment.TickCount64 / 3_600_000d, 2)
    };

    /// <summary>
    /// All interfaces except loopback. The MAC is written as "AA-BB-CC-DD-EE-FF"; an unknown speed
    /// becomes 0.
    /// </summary>
    public static IEnumerable<NetworkAdapterMetrics> CollectNetworkAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new NetworkAdapterMetrics
            {
                Name = n.Name,
                Description = n.Description,
                Status = n.OperationalStatus.ToString(),
                MacAddress = string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                SpeedMbps = ToMbps(n.Speed),
                IpAddresses = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToList()
            })
            .ToList();

    /// <summary>
    /// Bits per second to Mbps. Linux reports an unknown link speed as -1, which .NET can hand back
    /// as uint.MaxValue Mbps (4294967295); that and negative values count as unknown.
    /// </summary>
    private static long ToMbps(long bitsPerSecond)
    {
        var mbps = bitsPerSecond / 1_000_000;
        return mbps is > 0 and < uint.MaxValue ? mbps : 0;
    }

    /// <summary>
    /// The count processes with the largest working set, largest first. A process that exits or
    /// denies access while it is read is skipped.
    /// </summary>
    public static IEnumerable<ProcessMetrics> CollectTopProcesses(int count)
    {
        var list = new List<(ProcessMetrics Metrics, long WorkingSet)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var workingSet = process.WorkingSet64;
                    list.Add((new ProcessMetrics
                    {
                        Name = process.ProcessName,
                        ProcessId = process.Id,
                        WorkingSetMb = Math.Round(workingSet / 1024d / 1024d, 1)
                    }, workingSet));
                }
                catch
                {
                    // Prozess beendet oder Zugriff verweigert
                }
            }
        }

        return list.OrderByDescending(p => p.WorkingSet).Take(count).Select(p => p.Metrics).ToList();
    }

    /// <summary>
    /// Products registered with Windows Security Center. productState is decoded as
    /// (state &amp; 0xF000) == 0x1000 for real-time protection on and (state &amp; 0xF0) == 0 for
    /// up-to-date definitions; both stay null when productState is missing. Empty where
    /// root\SecurityCenter2 does not exist (Linux, Windows Server).
    /// </summary>
    public static IEnumerable<AntivirusMetrics> CollectAntivirus() =>
        WmiQuery.Rows(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct", "displayName", "productState")
            .Select(r =>
            {
                var state = r["productState"] is null ? (uint?)null : Convert.ToUInt32(r["productState"]);
                return new AntivirusMetrics
                {
                    ProductName = r["displayName"]?.ToString() ?? string.Empty,
                    Enabled = state is null ? null : (state & 0xF000) == 0x1000,
                    UpToDate = state is null ? null : (state & 0xF0) == 0
                };
            })
            .ToList();
}
