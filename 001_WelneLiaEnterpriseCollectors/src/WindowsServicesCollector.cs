using WelneLia.Enterprise.Contracts;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// Windows services from Win32_Service. Empty where WMI is missing; never throws.
/// </summary>
public static class WindowsServicesCollector
{
    /// <summary>
    /// A watchlist keeps only the services whose service name it lists (case-insensitive); null, or a
    /// list without any non-blank name, returns all services.
    /// </summary>
    public static IEnumerable<ServiceMetrics> Collect(IEnumerable<string>? watchlist)
    {
        var list = new List<ServiceMetrics>();
        try
        {
            var wanted = new HashSet<string>(
                (watchlist ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var row in WmiQuery.Rows(@"root\cimv2", "SELECT Name, DisplayName, StartMode, State FROM Win32_Service",
                         "Name", "DisplayName", "StartMode", "State"))
            {
                var name = row["Name"]?.ToString() ?? string.Empty;
                if (wanted.Count > 0 && !wanted.Contains(name))
                {
                    continue;
                }

                list.Add(new ServiceMetrics
                {
                    ServiceName = name,
                    DisplayName = row["DisplayName"]?.ToString() ?? name,
                    StartMode = row["StartMode"]?.ToString() ?? string.Empty,
                    Status = row["State"]?.ToString() ?? string.Empty
                });
            }
        }
        catch
        {
            // Dienste nicht lesbar
        }

        return list;
    }
}
