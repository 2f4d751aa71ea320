/*
 * Exercises the collectors against the host running the tests. The checks cover the snapshot
 * builder's derived fields, the format of the stable device ID, the Windows-only sources returning
 * empty results or null off Windows, and the ordering of the top-process list. Where the result
 * depends on the machine, the tests compare it with values read directly from the platform rather
 * than with fixed numbers.
 */
using System.Text.RegularExpressions;
using WelneLia.Enterprise.Collectors;
using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Tests;

// Runs against the real machine. The Linux expectations (no WMI, no antivirus) are checked only
// off Windows.
public class CollectorsTests
{
    private static readonly bool NoWmi = !OperatingSystem.IsWindows();

    [Fact]
    public void Build_ReportsThisMachineAndDerivesSeverityAndQuicklook()
    {
        // The display name is passed with surrounding spaces on purpose; the final assertions
        // expect it trimmed to "Mein PC".
        var s = FleetSnapshotBuilder.Build("dev-1", "  Mein PC  ");

        // Every fixed drive that is ready must appear in the snapshot as ready, with a positive
        // size.
        var fixedDrives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList();
        Assert.NotEmpty(fixedDrives);
        Assert.All(fixedDrives, n => Assert.Contains(s.Disks, d => d.Name == n && d.IsReady && d.TotalGb > 0));

        if (NoWmi)
        {
            Assert.Empty(s.Antivirus);
            Assert.Contains(s.HealthFindings, f => f.Category == "Antivirus");
        }

        // The expected overall severity is the highest finding severity, or Ok when there are no
        // findings.
        var worst = s.HealthFindings.Select(f => f.Severity).DefaultIfEmpty(Severity.Ok).Max();
        Assert.Equal(worst, s.OverallSeverity);
        Assert.Equal(s.Alerts.Count, s.Quicklook.ActiveAlerts);
        Assert.Equal(s.WindowsUpdate.PendingCount, s.Quicklook.PendingWindowsUpdates);
        Assert.Equal("Mein PC", s.DisplayName);
        Assert.Equal(Environment.MachineName, s.HostName);
    }

    [Fact]
    public void ResolveStableDeviceId_IsMachineNameDashMacSuffix()
    {
        var id = FleetSnapshotBuilder.ResolveStableDeviceId();

        var prefix = Environment.MachineName + "-";
        Assert.StartsWith(prefix, id);
        // After "<machine name>-" the ID must end in either one to eight uppercase hex digits or
        // the literal "nomac".
        Assert.Matches(new Regex("^([0-9A-F]{1,8}|nomac)$"), id[prefix.Length..]);
    }

    [Fact]
    public void WindowsOnlySources_AreEmptyOrNullWithoutThrowing_WhereWmiIsMissing()
    {
        // On Windows the test returns at once and passes without asserting anything.
        if (!NoWmi)
        {
            return;
        }

        Assert.Empty(WindowsServicesCollector.Collect(["wuauserv", "WinDefend"]));
        Assert.Empty(StorageWearWmiCollector.Query());
        Assert.Null(SystemMetricsCollector.GetCpuLoadPercent());
        Assert.Null(SystemMetricsCollector.GetMemoryLoadPercent());
        Assert.Null(SystemMetricsCollector.GetCpuTempCelsius());
    }

    [Fact]
    public void CollectTopProcesses_ReturnsAtMostCountLargestFirst()
    {
        // This is the test host's own working set in MB. The 0.8 factor allows for memory changing
        // between this reading and the process listing.
        var ownMb = Environment.WorkingSet / 1024d / 1024d;
        var top = InventoryCollector.CollectTopProcesses(3).ToList();

        Assert.InRange(top.Count, 1, 3);
        // This test host is one of the processes, so the largest one is at least about as big.
        Assert.True(top[0].WorkingSetMb >= ownMb * 0.8, $"{top[0].WorkingSetMb} < {ownMb}");
        // The returned sizes must equal a copy of themselves sorted largest first.
        Assert.Equal(top.OrderByDescending(p => p.WorkingSetMb).Select(p => p.WorkingSetMb), top.Select(p => p.WorkingSetMb));
    }
}
