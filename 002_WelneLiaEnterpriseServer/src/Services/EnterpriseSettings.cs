/*
 * Holds server-wide options with defaults: outage timeout, UI refresh interval, enrollment token,
 * organization name and admin login. Nothing here reads or validates them.
 */
namespace WelneLia.Enterprise.Server.Services;

public sealed class EnterpriseSettings
{
    public int OutageTimeoutSeconds { get; set; } = 180;

    /// <summary>UI-Auto-Refresh (Sekunden).</summary>
    public int UiRefreshSeconds { get; set; } = 30;

    public string EnrollmentToken { get; set; } = "change-me";
    public string OrganizationName { get; set; } = "WelneLia Enterprise";

    public string AdminPasswordHash { get; set; } = string.Empty;
    public string AdminUsername { get; set; } = "admin";
    public bool RequireHttpsCookies { get; set; }
}
