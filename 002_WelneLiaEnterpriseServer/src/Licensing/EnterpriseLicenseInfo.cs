namespace WelneLia.Enterprise.Licensing;

/// <summary>The contents of a licence key whose signature was checked.</summary>
public sealed class EnterpriseLicenseInfo
{
    public string NormalizedKey { get; init; } = string.Empty;

    /// <summary>Device limit; zero or less means unlimited.</summary>
    public int MaxDevices { get; init; }

    public bool IsUnlimitedDevices => MaxDevices <= 0;

    /// <summary>End of validity; null means the key never expires.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    public EnterpriseLicenseFeatures Features { get; init; }
    public string CustomerTag { get; init; } = string.Empty;

    /// <summary>Short hash of the key, to tell keys apart without showing them.</summary>
    public string Fingerprint { get; init; } = string.Empty;

    public bool IsExpired(DateTimeOffset now) => ExpiresUtc is { } expires && now >= expires;

    /// <summary>Whether one more device may join a fleet that already has <paramref name="count"/>.</summary>
    public bool AllowsDeviceCount(int count) => IsUnlimitedDevices || count < MaxDevices;
}
