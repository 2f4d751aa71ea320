using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WelneLia.Enterprise.Licensing;

/// <summary>Why a licence key was refused.</summary>
public enum EnterpriseLicenseError
{
    None,
    Empty,
    Malformed,
    InvalidSignature,
    Expired
}

/// <summary>
/// Checks licence keys of the form <c>SPEL-ENT-{payload}.{signature}</c>: the payload is Base64Url
/// text "1;maxDevices;expiresUnixSeconds (0 = none);features;customerTag", the signature an ECDSA
/// P-256 / SHA-256 signature over the payload bytes. Only the public key is held here, so keys can
/// be checked but not made.
/// </summary>
public static class EnterpriseLicenseCodec
{
    private const string Prefix = "SPEL-ENT-";

    /// <summary>
    /// SubjectPublicKeyInfo in standard Base64; replacing it makes every key issued so far fail the
    /// signature check.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7UDYALeAquQEpXUbEhUhtlXJCFRaZMdGmR/iPA25M85fvziLggLF5z/ohaBDA7QtFnn34vwpX0E3P69GTAeR1Q==";

    public static bool TryValidate(string? key, out EnterpriseLicenseInfo? info, out EnterpriseLicenseError error)
    {
        error = Decode(key, out info);
        // Expiry is checked only after format and signature passed, so a forged key is never
        // reported as expired.
        if (error == EnterpriseLicenseError.None && info!.IsExpired(DateTimeOffset.UtcNow))
        {
            error = EnterpriseLicenseError.Expired;
        }

        return error == EnterpriseLicenseError.None;
    }

    /// <summary>Checks the signature like <see cref="TryValidate"/> but accepts an expired key.</summary>
    public static bool TryDecodeIgnoringExpiry(string? key, out EnterpriseLicenseInfo? info) =>
        Decode(key, out info) == EnterpriseLicenseError.None;

    public static string? GetGermanErrorMessage(EnterpriseLicenseError error) => error switch
    {
        EnterpriseLicenseError.None => null,
        EnterpriseLicenseError.Empty => "Lizenzschlüssel erforderlich.",
        EnterpriseLicenseError.Malformed => "Lizenzschlüssel hat ein ungültiges Format (erwartet SPEL-ENT-…).",
        EnterpriseLicenseError.InvalidSignature => "Lizenzschlüssel ist ungültig (Signatur stimmt nicht).",
        EnterpriseLicenseError.Expired => "Lizenzschlüssel ist abgelaufen.",
        _ => "Lizenzschlüssel ist ungültig."
    };

    private static EnterpriseLicenseError Decode(string? key, out EnterpriseLicenseInfo? info)
    {
        info = null;
        // Whitespace is removed anywhere in the key, so a key wrapped across lines still
        // validates.
        var normalized = string.Concat((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
        if (normalized.Length == 0)
        {
            return EnterpriseLicenseError.Empty;
        }

        // The prefix is case-sensitive; a missing prefix leaves no parts and ends as Malformed.
        var parts = normalized.StartsWith(Prefix, StringComparison.Ordinal)
            ? normalized[Prefix.Length..].Split('.')
            : [];
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2)
            {
                return EnterpriseLicenseError.Malformed;
            }

            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return EnterpriseLicenseError.Malformed;
        }

        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // .NET verifies the fixed-length r||s form (IEEE P1363), 64 bytes for P-256, not DER;
            // a DER signature fails here.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                return EnterpriseLicenseError.InvalidSignature;
            }
        }

        // The limit of 5 keeps any ';' in the customer tag inside the last field.
        var fields = Encoding.UTF8.GetString(payload).Split(';', 5);
        if (fields.Length != 5
            || fields[0] != "1"
            || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxDevices)
            || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var expires)
            || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var features))
        {
            return EnterpriseLicenseError.Malformed;
        }

        info = new EnterpriseLicenseInfo
        {
            NormalizedKey = normalized,
            MaxDevices = maxDevices,
            ExpiresUtc = expires > 0 ? DateTimeOffset.FromUnixTimeSeconds(expires) : null,
            Features = (EnterpriseLicenseFeatures)features & EnterpriseLicenseFeatures.All,
            CustomerTag = fields[4],
            Fingerprint = Convert.ToHexString(SHA256.HashData(signature))[..16]
        };
        return EnterpriseLicenseError.None;
    }

    private static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: length 10 gets two '='; a length of 1 mod 4 gets three and
        // fails as Malformed.
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
