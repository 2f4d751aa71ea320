using System.Runtime.InteropServices;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// CPU load, memory load and CPU temperature of this machine. Each value is null when its Windows
/// source is missing (on Linux all three are null); nothing here throws.
/// </summary>
public static class SystemMetricsCollector
{
    /// <summary>Average LoadPercentage over all processors from Win32_Processor.</summary>
    public static double? GetCpuLoadPercent()
    {
        var loads = WmiQuery.Rows(@"root\cimv2", "SELECT LoadPercentage FROM Win32_Processor", "LoadPercentage")
            .Where(r => r["LoadPercentage"] is not null)
            .Select(r => Convert.ToDouble(r["LoadPercentage"]))
            .ToList();
        return loads.Count > 0 ? Math.Round(loads.Average(), 1) : null;
    }

    /// <summary>dwMemoryLoad from GlobalMemoryStatusEx (kernel32), 0–100.</summary>
    public static double? GetMemoryLoadPercent()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? status.MemoryLoad : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hottest ACPI thermal zone from MSAcpi_ThermalZoneTemperature (root\WMI, usually admin only).
    /// CurrentTemperature is in tenths of Kelvin: 3031 becomes 30.0 °C; zero readings are ignored.
    /// </summary>
    public static double? GetCpuTempCelsius()
    {
        var temps = WmiQuery.Rows(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", "CurrentTemperature")
            .Where(r => r["CurrentTemperature"] is not null)
            .Select(r => Convert.ToDouble(r["CurrentTemperature"]))
            .Where(t => t > 0)
            .Select(t => Math.Round(t / 10 - 273.15, 1))
            .ToList();
        return temps.Count > 0 ? temps.Max() : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
