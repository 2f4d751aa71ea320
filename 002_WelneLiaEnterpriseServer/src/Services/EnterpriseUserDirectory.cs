using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>A directory user as listed to administrators, without the password hash.</summary>
public sealed record EnterpriseUserInfo(string Username, string Role);

/// <summary>A directory user as stored under "enterprise.users".</summary>
public sealed class EnterpriseUserAccount
{
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = "Viewer";
    public string PasswordHash { get; set; } = string.Empty;
}

/// <summary>
/// Additional sign-in accounts with the roles Viewer, Operator and Administrator. User names are
/// trimmed and compared case-insensitively; roles are stored in their canonical spelling.
/// </summary>
public sealed class EnterpriseUserDirectory
{
    private const string SettingKey = "enterprise.users";
    private static readonly string[] Roles = ["Viewer", "Operator", "Administrator"];

    private readonly FleetDatabase _db;
    private readonly object _gate = new();
    private List<EnterpriseUserAccount> _users;

    public EnterpriseUserDirectory(FleetDatabase db)
    {
        _db = db;
        _users = _db.LoadSettingJson<List<EnterpriseUserAccount>>(SettingKey) ?? [];
    }

    public bool TryAuthenticate(string user, string password, out string role)
    {
        role = string.Empty;
        EnterpriseUserAccount? account;
        lock (_gate)
        {
            // Stored accounts are never changed in place, only replaced, so the reference stays valid.
            account = Find(user);
        }

        if (account is null)
        {
            return false;
        }

        // The hash is checked outside the lock, so a slow PBKDF2 run does not block other callers.
        if (!PasswordHasher.Verify(password, account.PasswordHash))
        {
            return false;
        }

        role = account.Role;
        return true;
    }

    public List<EnterpriseUserInfo> List()
    {
        lock (_gate)
        {
            return _users
                .OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                .Select(u => new EnterpriseUserInfo(u.Username, u.Role))
                .ToList();
        }
    }

    /// <summary>
    /// Creates or changes a user. A new user needs a password; an existing one keeps its password
    /// when none is given.
    /// </summary>
    public (bool Success, string Message) Upsert(string? user, string? password, string? role)
    {
        var name = user?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return (false, "Benutzername ist erforderlich.");
        }

        var canonicalRole = Roles.FirstOrDefault(r => string.Equals(r, role?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (canonicalRole is null)
        {
            return (false, "Ungültige Rolle. Erlaubt sind Viewer, Operator und Administrator.");
        }

        var hasPassword = !string.IsNullOrWhiteSpace(password);
        if (hasPassword && password!.Length < PasswordHasher.MinLength)
        {
            return (false, PasswordHasher.TooShortMessage);
        }

        var hash = hasPassword ? PasswordHasher.Hash(password!) : null;
        lock (_gate)
        {
            var existing = Find(name);
            if (existing is null && hash is null)
            {
                return (false, "Für einen neuen Benutzer ist ein Passwort erforderlich.");
            }

            var updated = _users.Where(u => u != existing).ToList();
            updated.Add(new EnterpriseUserAccount
            {
                Username = existing?.Username ?? name,
                Role = canonicalRole,
                PasswordHash = hash ?? existing!.PasswordHash
            });
            Save(updated);
            return (true, existing is null ? $"Benutzer „{name}“ angelegt." : $"Benutzer „{existing.Username}“ aktualisiert.");
        }
    }

    public (bool Success, string Message) Remove(string user)
    {
        lock (_gate)
        {
            var existing = Find(user);
            if (existing is null)
            {
                return (false, "Benutzer nicht gefunden.");
            }

            Save(_users.Where(u => u != existing).ToList());
            return (true, $"Benutzer „{existing.Username}“ entfernt.");
        }
    }

    /// <summary>Call under the lock.</summary>
    private EnterpriseUserAccount? Find(string? user)
    {
        var name = user?.Trim();
        return string.IsNullOrEmpty(name)
            ? null
            : _users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Call under the lock; the cache is replaced only after the database write succeeded.</summary>
    private void Save(List<EnterpriseUserAccount> users)
    {
        _db.SaveSettingJson(SettingKey, users);
        _users = users;
    }
}
