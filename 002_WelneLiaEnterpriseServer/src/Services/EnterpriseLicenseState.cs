/*
 * Carries one snapshot of license status, built by EnterpriseLicenseService.GetState, plus derived
 * permission flags. Each CanUse flag requires IsLicensed and, except for CanUseSqlAdmin, a
 * matching feature bit. In the locked state, Features is All but IsLicensed is false, so all of
 * them are false.
 */
using WelneLia.Enterprise.Licensing;

namespace WelneLia.Enterprise.Server.Services;

public sealed class EnterpriseLicenseState
{
    public bool IsLicensed { get; set; }
    public bool IsExpired { get; set; }
    public bool IsTrial { get; set; }
    public bool IsTrialExpired { get; set; }
    public int TrialDaysRemaining { get; set; }
    public DateTimeOffset? TrialStartedUtc { get; set; }
    public DateTimeOffset? TrialExpiresUtc { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? Fingerprint { get; set; }
    public string? CustomerTag { get; set; }
    public int MaxDevices { get; set; }
    public bool UnlimitedDevices { get; set; }
    public int UsedDevices { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public EnterpriseLicenseFeatures Features { get; set; }
    public bool CanAcceptNewDevices { get; set; }

    public bool IsOperational => IsLicensed;

    public bool CanUseSqlServer => IsLicensed && Features.HasFlag(EnterpriseLicenseFeatures.SqlServer);

    /// <summary>
    /// The remote-database permission is the SQL Server permission under another name.
    /// </summary>
    public bool CanUseRemoteDatabase => CanUseSqlServer;

    public bool CanUseAlertWebhooks => IsLicensed && Features.HasFlag(EnterpriseLicenseFeatures.AlertWebhooks);

    public bool CanUseReporting => IsLicensed && Features.HasFlag(EnterpriseLicenseFeatures.Reporting);

    public bool CanUseRemoteActions => IsLicensed && Features.HasFlag(EnterpriseLicenseFeatures.RemoteActions);

    public bool CanUseMultiUser => IsLicensed && Features.HasFlag(EnterpriseLicenseFeatures.MultiUser);

    public bool CanUseSqlAdmin => IsLicensed;

    /// <summary>
    /// GetState does not set these four properties, so callers always see these defaults.
    /// </summary>
    public int TrialDaysTotal { get; set; } = 30;
    public string StatusMessage { get; set; } = "Keine Lizenz aktiviert.";
    public string ProductSku { get; set; } = "SPEL-ENT-599";
    public string ListPriceEur { get; set; } = "599";
}
