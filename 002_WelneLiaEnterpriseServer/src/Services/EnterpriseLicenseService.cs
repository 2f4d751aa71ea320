/*
 * Decides whether the server runs under a valid license key, under a trial, or locked, from a
 * stored key and a persisted trial start. The constructor loads the key, decoding it even when it
 * has expired, and records the trial start on first run. GetState combines both with the current
 * device count into an EnterpriseLicenseState. Activate and Clear change that outcome by replacing
 * _rawKey and _info under _gate and persisting the result. AllowDeviceRegistration and AllowIngest
 * are gatekeepers built on GetState.
 */
using System.Text.Json;
using WelneLia.Enterprise.Licensing;
using WelneLia.Enterprise.Server.Data;

namespace WelneLia.Enterprise.Server.Services;

/// <summary>
/// Enterprise-Lizenz: SKU SPEL-ENT-599 — max. Geräte, Ablaufdatum, plus 30-Tage-Testversion.
/// </summary>
public sealed class EnterpriseLicenseService
{
    public const string Sku = "SPEL-ENT-599";
    public const string ListPriceEur = "599";
    /// <summary>
    /// GetState does not copy this value into the state. The state's TrialDaysTotal default carries
    /// the same number separately.
    /// </summary>
    public const int TrialDays = 30;

    private const string LicenseSettingKey = "enterprise.license";
    private const string TrialSettingKey = "enterprise.trial";

    private readonly FleetDatabase _db;
    private readonly object _gate = new();
    /// <summary>
    /// _rawKey and _info are set and cleared together. GetState treats the license as present only
    /// when both are set.
    /// </summary>
    private string? _rawKey;
    private EnterpriseLicenseInfo? _info;
    /// <summary>
    /// The trial start is fixed for the process lifetime. It is read or created once, and Clear and
    /// Activate never reset it.
    /// </summary>
    private DateTimeOffset _trialStartedUtc;

    public EnterpriseLicenseService(FleetDatabase db)
    {
        _db = db;
        var stored = _db.LoadSettingJson<StoredLicense>(LicenseSettingKey);
        if (stored is not null && !string.IsNullOrWhiteSpace(stored.LicenseKey))
        {
            _rawKey = stored.LicenseKey.Trim();
            // Decoding ignores expiry so that an expired key still fills _info, and GetState can
            // then report it as expired rather than as missing. The boolean result is dropped, and
            // only what _info holds matters later.
            _ = EnterpriseLicenseCodec.TryDecodeIgnoringExpiry(_rawKey, out _info);
        }

        // This runs even when a license is stored, so the trial clock starts on the first launch
        // regardless of licensing.
        _trialStartedUtc = EnsureTrialStartedUtc();
    }

    public EnterpriseLicenseState GetState()
    {
        lock (_gate)
        {
            // The device count is read on every call, so the limit reflects the database at that
            // moment.
            var deviceCount = _db.GetDeviceCount();
            var now = DateTimeOffset.UtcNow;
            var trialEnds = _trialStartedUtc.AddDays(TrialDays);
            // Ceiling rounds partial days up. With 0.4 days left the result is 1; past the end the
            // difference is negative and is clamped to 0 below.
            var trialDaysRemaining = (int)Math.Ceiling((trialEnds - now).TotalDays);
            if (trialDaysRemaining < 0)
            {
                trialDaysRemaining = 0;
            }

            var trialValid = now < trialEnds;

            // A valid, unexpired key wins over the trial. IsTrialExpired is still reported from
            // the trial clock.
            if (_info is not null
                && !string.IsNullOrWhiteSpace(_rawKey)
                && !_info.IsExpired(now))
            {
                var unlimited = _info.IsUnlimitedDevices;
                // Whether new devices fit is left to the decoded info. Its result sets both
                // CanAcceptNewDevices and which status text is shown.
                var canRegister = _info.AllowsDeviceCount(deviceCount);
                // For example, 3 used devices and a limit of 10 give "3 / 10".
                var limitLabel = unlimited ? "unbegrenzt" : $"{deviceCount} / {_info.MaxDevices}";
                return new EnterpriseLicenseState
                {
                    IsLicensed = true,
                    IsExpired = false,
                    IsTrial = false,
                    IsTrialExpired = !trialValid,
                    TrialDaysRemaining = trialDaysRemaining,
                    TrialStartedUtc = _trialStartedUtc,
                    TrialExpiresUtc = trialEnds,
                    LicenseKeyMasked = MaskKey(_rawKey),
                    Fingerprint = _info.Fingerprint,
                    CustomerTag = _info.CustomerTag,
                    MaxDevices = _info.MaxDevices,
                    UnlimitedDevices = unlimited,
                    UsedDevices = deviceCount,
                    ExpiresUtc = _info.ExpiresUtc,
                    Features = _info.Features,
                    CanAcceptNewDevices = canRegister,
                    StatusMessage = canRegister
                        ? $"Lizenz aktiv · {limitLabel} Geräte · SKU {Sku}"
                        : $"Gerätelimit erreicht ({deviceCount} / {_info.MaxDevices}). Neue Registrierungen blockiert."
                };
            }

            // expired is true only for a decoded key past its expiry. A missing key counts as not
            // expired.
            var expired = _info is not null && !string.IsNullOrWhiteSpace(_rawKey) && _info.IsExpired(now);

            // While the trial runs, the server acts fully licensed with all features and unlimited
            // devices. An expired key is still shown masked.
            if (trialValid)
            {
                return new EnterpriseLicenseState
                {
                    IsLicensed = true,
                    IsExpired = false,
                    IsTrial = true,
                    IsTrialExpired = false,
                    TrialDaysRemaining = trialDaysRemaining,
                    TrialStartedUtc = _trialStartedUtc,
                    TrialExpiresUtc = trialEnds,
                    LicenseKeyMasked = expired ? MaskKey(_rawKey!) : null,
                    Fingerprint = _info?.Fingerprint,
                    CustomerTag = string.IsNullOrWhiteSpace(_info?.CustomerTag) ? "Trial" : _info!.CustomerTag,
                    MaxDevices = 0,
                    UnlimitedDevices = true,
                    UsedDevices = deviceCount,
                    ExpiresUtc = trialEnds,
                    Features = EnterpriseLicenseFeatures.All,
                    CanAcceptNewDevices = true,
                    StatusMessage = trialDaysRemaining <= 1
                        ? $"Testversion: noch {trialDaysRemaining} Tag · danach nur Ansicht. SPEL-Lizenz (599 €) aktivieren."
                        : $"Testversion: noch {trialDaysRemaining} von {TrialDays} Tagen · voller Funktionsumfang."
                };
            }

            // In the locked state, Features is All but IsLicensed is false, so every CanUse flag
            // on the state evaluates to false. ExpiresUtc shows the key's expiry when a key has
            // expired, and otherwise the trial end.
            return new EnterpriseLicenseState
            {
                IsLicensed = false,
                IsExpired = expired,
                IsTrial = false,
                IsTrialExpired = true,
                TrialDaysRemaining = 0,
                TrialStartedUtc = _trialStartedUtc,
                TrialExpiresUtc = trialEnds,
                LicenseKeyMasked = expired ? MaskKey(_rawKey!) : null,
                Fingerprint = _info?.Fingerprint,
                CustomerTag = _info?.CustomerTag,
                MaxDevices = _info?.MaxDevices ?? 0,
                UnlimitedDevices = _info?.IsUnlimitedDevices ?? false,
                UsedDevices = deviceCount,
                ExpiresUtc = expired ? _info!.ExpiresUtc : trialEnds,
                Features = EnterpriseLicenseFeatures.All,
                CanAcceptNewDevices = false,
                StatusMessage = expired
                    ? "Lizenz abgelaufen — Funktionen sichtbar, aber inaktiv. Bitte gültigen SPEL-Schlüssel aktivieren."
                    : "30-Tage-Testversion abgelaufen — Funktionen sichtbar, aber inaktiv. SPEL-Lizenz (SKU SPEL-ENT-599, 599 €) aktivieren."
            };
        }
    }

    /// <summary>
    /// Validation runs outside the lock. A rejected key leaves the current license untouched and
    /// returns the codec's German message, or a generic one.
    /// </summary>
    public (bool Success, string Message) Activate(string? licenseKey)
    {
        if (!EnterpriseLicenseCodec.TryValidate(licenseKey, out var info, out var error) || info is null)
        {
            var message = EnterpriseLicenseCodec.GetGermanErrorMessage(error) ?? "Lizenz konnte nicht aktiviert werden.";
            return (false, message);
        }

        lock (_gate)
        {
            // The codec's normalized form is stored, not the raw input, so MaskKey and a later
            // restart see the same key.
            _rawKey = info.NormalizedKey;
            _info = info;
            _db.SaveSettingJson(LicenseSettingKey, new StoredLicense
            {
                LicenseKey = _rawKey,
                ActivatedUtc = DateTimeOffset.UtcNow
            });
        }

        var limitText = info.IsUnlimitedDevices ? "unbegrenzte Geräte" : $"max. {info.MaxDevices} Geräte";
        // A key without an expiry date is reported as having no expiry.
        var expiresText = info.ExpiresUtc.HasValue
            ? $"gültig bis {info.ExpiresUtc:yyyy-MM-dd}"
            : "ohne Ablauf";

        return (true, $"Lizenz aktiviert · {limitText} · {expiresText} · 599 € SKU");
    }

    /// <summary>
    /// An empty StoredLicense is persisted, so the next constructor finds a blank key and skips
    /// decoding. The trial start is kept, so a still-running trial takes over again.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _rawKey = null;
            _info = null;
            _db.SaveSettingJson(LicenseSettingKey, new StoredLicense());
        }
    }

    public bool AllowDeviceRegistration(string deviceId, out string error)
    {
        error = string.Empty;
        var state = GetState();
        if (!state.IsLicensed)
        {
            error = state.IsTrialExpired
                ? "30-Tage-Testversion abgelaufen. Bitte SPEL-Lizenz aktivieren."
                : "Enterprise-Lizenz fehlt oder ist abgelaufen.";
            return false;
        }

        // Devices already in the database pass before the limit check, so known devices can
        // re-register even at the limit.
        if (_db.DeviceExists(deviceId))
        {
            return true;
        }

        if (!state.CanAcceptNewDevices)
        {
            // With an unlimited license this branch can only come from the license info refusing
            // the count, hence the generic text.
            error = state.UnlimitedDevices
                ? "Lizenz erlaubt derzeit keine neuen Geräte."
                : $"Gerätelimit erreicht ({state.UsedDevices}/{state.MaxDevices}).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ingest depends only on IsLicensed. Device limits and individual features do not block it.
    /// </summary>
    public bool AllowIngest(string deviceId, out string error)
    {
        error = string.Empty;
        var state = GetState();
        if (!state.IsLicensed)
        {
            error = state.IsTrialExpired
                ? "30-Tage-Testversion abgelaufen — Datenerfassung pausiert."
                : "Enterprise-Lizenz fehlt oder ist abgelaufen — Datenerfassung pausiert.";
            return false;
        }

        return true;
    }

    private DateTimeOffset EnsureTrialStartedUtc()
    {
        var stored = _db.LoadSettingJson<StoredTrial>(TrialSettingKey);
        // A default (unset) StartedUtc is treated as missing, and the trial start is written anew.
        if (stored is not null && stored.StartedUtc != default)
        {
            // Converting to UTC normalizes whatever offset was stored.
            return stored.StartedUtc.ToUniversalTime();
        }

        var started = DateTimeOffset.UtcNow;
        _db.SaveSettingJson(TrialSettingKey, new StoredTrial { StartedUtc = started });
        return started;
    }

    /// <summary>
    /// Keys of up to 14 characters come back unchanged. Longer ones keep the first 9 and last 4
    /// characters, so "ABCDEFGHIJKLMNOPQRST" becomes "ABCDEFGHI…-QRST".
    /// </summary>
    private static string MaskKey(string key)
    {
        if (key.Length <= 14)
        {
            return key;
        }

        return key[..9] + "…-" + key[^4..];
    }

    private sealed class StoredLicense
    {
        public string? LicenseKey { get; set; }
        public DateTimeOffset? ActivatedUtc { get; set; }
    }

    private sealed class StoredTrial
    {
        public DateTimeOffset StartedUtc { get; set; }
    }
}
