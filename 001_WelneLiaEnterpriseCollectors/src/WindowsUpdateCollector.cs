/*
 * Collects Windows Update state into one metrics object. The reboot-pending flag and the last
 * successful install time come from the registry, and those reads fall back to false or null on
 * error. The pending-update count and up to 15 titles come from a Windows Update COM search.
 * Search failures are written into the status text instead of being thrown.
 */
using Microsoft.Win32;
using WelneLia.Enterprise.Contracts;
namespace WelneLia.Enterprise.Collectors;
public static class WindowsUpdateCollector
{
    public static WindowsUpdateMetrics Collect()
    {
        var metrics = new WindowsUpdateMetrics
        {
            RebootRequired = IsRebootRequired(),
            LastSuccessUtc = TryReadLastSuccessUtc()
        };
        try
        {
            Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType is null)
            {
                metrics.StatusText = "Windows Update COM nicht verfügbar";
                return metrics;
            }
            dynamic session = Activator.CreateInstance(sessionType)!;
            dynamic searcher = session.CreateUpdateSearcher();
            // Setting Online to false makes the search use locally cached update data instead of
            // contacting the update service.
            searcher.Online = false;
            dynamic result = searcher.Search("IsInstalled=0 and Type='Software' and IsHidden=0");
            int count = (int)result.Updates.Count;
            metrics.PendingCount = count;
            // PendingCount keeps the full total while only the first 15 titles are listed; 40
            // pending updates give PendingCount 40 and 15 titles.
            int take = Math.Min(count, 15);
            for (int index = 0; index < take; index++)
            {
                dynamic update = result.Updates.Item(index);
                string? title = (string?)update.Title;
                // A missing title gets a 1-based placeholder, so index 0 becomes "Update #1".
                metrics.PendingTitles.Add(title ?? $"Update #{index + 1}");
            }
            metrics.StatusText = count == 0
                ? "Keine ausstehenden Updates"
                : $"{count} ausstehende Updates";
        }
        catch (Exception exception)
        {
            // Counts and titles gathered before the failure stay in metrics.
            metrics.StatusText = "Update-Suche fehlgeschlagen: " + exception.Message;
        }
        return metrics;
    }
    private static bool IsRebootRequired()
    {
        try
        {
            using RegistryKey? auto = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            // The mere existence of either key signals a pending reboot; no values are read.
            if (auto is not null)
            {
                return true;
            }
            using RegistryKey? cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            return cbs is not null;
        }
        catch
        {
            // Registry access errors are reported as no reboot required.
            return false;
        }
    }
    private static DateTimeOffset? TryReadLastSuccessUtc()
    {
        try
        {
            using RegistryKey? results = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            object? value = results?.GetValue("LastSuccessTime");
            if (value is string text && DateTime.TryParse(text, out DateTime parsed))
            {
                // Windows Update stores this time in UTC, so it is taken as UTC without conversion.
                return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
            }
        }
        catch
        {
        }
        // A missing key, a non-string value, unparseable text or any exception all give null.
        return null;
    }
}
