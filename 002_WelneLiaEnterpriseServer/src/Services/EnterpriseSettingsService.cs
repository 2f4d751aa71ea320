using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>
/// Server settings, persisted as JSON under "enterprise.settings". Callers get copies; changes go
/// through <see cref="Update"/>, which saves them.
/// </summary>
public sealed class EnterpriseSettingsService
{
    private const string SettingKey = "enterprise.settings";

    /// <summary>Works only while no admin password has been set.</summary>
    private const string DefaultAdminPassword = "admin";

    private readonly FleetDatabase _db;
    private readonly object _gate = new();
    private EnterpriseSettings _settings;

    public EnterpriseSettingsService(FleetDatabase db)
    {
        _db = db;
        _settings = _db.LoadSettingJson<EnterpriseSettings>(SettingKey) ?? new EnterpriseSettings();
    }

    public EnterpriseSettings Get()
    {
        lock (_gate)
        {
            return Clone(_settings);
        }
    }

    /// <summary>
    /// Applies <paramref name="apply"/> to a copy of the settings and stores it; when the action
    /// throws, neither the cache nor the database change.
    /// </summary>
    public void Update(Action<EnterpriseSettings> apply)
    {
        lock (_gate)
        {
            var updated = Clone(_settings);
            apply(updated);
            _db.SaveSettingJson(SettingKey, updated);
            _settings = updated;
        }
    }

    /// <summary>Stores a hash of the new admin password; shorter than 8 characters throws.</summary>
    public void SetPassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < PasswordHasher.MinLength)
        {
            throw new ArgumentException(PasswordHasher.TooShortMessage);
        }

        var hash = PasswordHasher.Hash(password);
        Update(s => s.AdminPasswordHash = hash);
    }

    /// <summary>
    /// The user name is compared trimmed and case-insensitively. Until a password is set the
    /// default password "admin" is accepted; afterwards only the stored one.
    /// </summary>
    public bool ValidateAdmin(string user, string password)
    {
        var s = Get();
        if (!string.Equals(user?.Trim(), s.AdminUsername.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.IsNullOrEmpty(s.AdminPasswordHash)
            ? password == DefaultAdminPassword
            : PasswordHasher.Verify(password, s.AdminPasswordHash);
    }

    public string GetEnrollmentToken()
    {
        lock (_gate)
        {
            return _settings.EnrollmentToken;
        }
    }

    public int GetOutageTimeoutSeconds()
    {
        lock (_gate)
        {
            return _settings.OutageTimeoutSeconds;
        }
    }

    /// <summary>Field-by-field copy; keep in step with EnterpriseSettings.</summary>
    private static EnterpriseSettings Clone(EnterpriseSettings s) => new()
    {
        OutageTimeoutSeconds = s.OutageTimeoutSeconds,
        UiRefreshSeconds = s.UiRefreshSeconds,
        EnrollmentToken = s.EnrollmentToken,
        OrganizationName = s.OrganizationName,
        AdminPasswordHash = s.AdminPasswordHash,
        AdminUsername = s.AdminUsername,
        RequireHttpsCookies = s.RequireHttpsCookies
    };
}
