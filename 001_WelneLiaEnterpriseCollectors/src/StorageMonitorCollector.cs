using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// Fill level of the fixed drives. Never throws: a drive that is not ready or whose sizes cannot be
/// read is reported with IsReady false and no sizes, and a failing drive enumeration returns the
/// drives read so far.
/// </summary>
public static class StorageMonitorCollector
{
    private const double BytesPerGb = 1024d * 1024 * 1024;

    public static IEnumerable<DiskMetrics> Collect()
    {
        var list = new List<DiskMetrics>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
            {
                list.Add(ToMetrics(drive));
            }
        }
        catch
        {
            // Laufwerksliste nicht lesbar
        }

        return list;
    }

    private static DiskMetrics ToMetrics(DriveInfo drive)
    {
        var disk = new DiskMetrics { Name = drive.Name };
        try
        {
            if (!drive.IsReady)
            {
                return disk;
            }

            var total = drive.TotalSize;
            var free = drive.TotalFreeSpace;
            disk.TotalGb = Math.Round(total / BytesPerGb, 2);
            disk.FreeGb = Math.Round(free / BytesPerGb, 2);
            // A zero-sized volume would give NaN, which System.Text.Json refuses to write.
            disk.UsedPercent = total > 0 ? Math.Round((total - free) * 100d / total, 1) : 0;
            disk.IsReady = true;
        }
        catch
        {
            // Sizes threw: report the drive as not ready, without partial sizes.
            return new DiskMetrics { Name = drive.Name };
        }

        disk.Label = TryGetLabel(drive);
        return disk;
    }

    /// <summary>A label that cannot be read (e.g. access denied) stays empty and does not hide the sizes.</summary>
    private static string TryGetLabel(DriveInfo drive)
    {
        try
        {
            return drive.VolumeLabel ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
