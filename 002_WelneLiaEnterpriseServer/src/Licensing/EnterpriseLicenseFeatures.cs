namespace WelneLia.Enterprise.Licensing;

/// <summary>Features a licence key unlocks; a key carries them as one number.</summary>
[Flags]
public enum EnterpriseLicenseFeatures
{
    None = 0,
    SqlServer = 1,
    AlertWebhooks = 2,
    Reporting = 4,
    RemoteActions = 8,
    MultiUser = 16,
    All = SqlServer | AlertWebhooks | Reporting | RemoteActions | MultiUser
}
