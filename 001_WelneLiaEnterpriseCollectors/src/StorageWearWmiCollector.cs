using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// SSD wear from the Windows storage WMI provider. Disks that report no Wear value are skipped, so
/// the result is empty where WMI or the counters are missing. Never throws.
/// </summary>
public static class StorageWearWmiCollector
{
    private const string Scope = @"root\Microsoft\Windows\Storage";

    public static IEnumerable<SsdWearMetrics> Query()
    {
        var list = new List<SsdWearMetrics>();
        try
        {
            var names = WmiQuery.Rows(Scope, "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk", "DeviceId", "FriendlyName")
                .Where(r => r["DeviceId"] is not null)
                .GroupBy(r => r["DeviceId"]!.ToString()!)
                .ToDictionary(g => g.Key, g => g.First()["FriendlyName"]?.ToString());

            foreach (var row in WmiQuery.Rows(Scope, "SELECT DeviceId, Wear FROM MSFT_StorageReliabilityCounter", "DeviceId", "Wear"))
            {
                if (row["Wear"] is null)
                {
                    continue;
                }

                var deviceId = row["DeviceId"]?.ToString() ?? string.Empty;
                names.TryGetValue(deviceId, out var friendlyName);
                list.Add(new SsdWearMetrics
                {
                    DeviceName = string.IsNullOrWhiteSpace(friendlyName) ? $"Datenträger {deviceId}" : friendlyName,
                    // MSFT_PhysicalDisk.DeviceId is the disk number as text; -1 if it is not a number.
                    DriveIndex = int.TryParse(deviceId, out var index) ? index : -1,
                    WearPercent = Convert.ToDouble(row["Wear"])
                });
            }
        }
        catch
        {
            // Wear-Werte nicht lesbar
        }

        return list;
    }
}
