using System.Management;

namespace WelneLia.Enterprise.Collectors;

/// <summary>
/// Runs a WQL query and copies the requested properties of every row into a dictionary, so callers
/// never hold WMI objects. Any failure – no WMI on this platform (PlatformNotSupportedException),
/// a missing namespace or class, denied access – ends the query; rows read so far are returned.
/// </summary>
internal static class WmiQuery
{
    public static List<IReadOnlyDictionary<string, object?>> Rows(string scope, string wql, params string[] properties)
    {
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            foreach (var obj in results)
            {
                using (obj)
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var property in properties)
                    {
                        row[property] = obj[property];
                    }

                    rows.Add(row);
                }
            }
        }
        catch
        {
            // WMI nicht verfügbar oder Abfrage fehlgeschlagen
        }

        return rows;
    }
}
