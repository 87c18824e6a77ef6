/*
 * Keeps one JSON licence state per product under the local application data folder and decides
 * whether that state is usable. A local trial is written only when no state exists yet. Signed
 * keys are checked against an embedded ECDSA public key and then stored through
 * SyncDashboardLicense, the same path used for server-supplied licences. Every write goes through
 * Save, and HasUsableLicense reads the file back. StartTrialLocal never overwrites an existing
 * state, so a deactivated record blocks a second trial.
 */
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelrerexLicenseCore;

public static class MelrerexLicense
{
    // ECDSA P-256 public key (SubjectPublicKeyInfo) that licence keys are verified against; no private key is kept here.
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsrO7ZE8c+0dyMv6am+jm+jcNPmWaPVscX8eT1vPEy3zephMft+zYqPAZ51MTMKZkryKmkhbEB33ee7KYVauJsQ==";

    /// <summary>
    /// Serialized as-is with System.Text.Json. A null ExpiresAt means the licence has no expiry.
    /// </summary>
    private sealed record LicenseState(bool Active, string LicenseModel, DateTime? ExpiresAt, DateTime? TrialStartedAt, string FullName, string Email, string Phone);

    public static string GetDeviceId()
    {
        // The same machine and user name always hash to the same 64-character hex id; changing
        // either one gives a new id.
        var source = "MELREREX_DEVICE_ID_V1|" + Environment.MachineName + "|" + Environment.UserName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    public static bool StartTrialLocal(string fullName, string email, string phone, string product)
    {
        // A name is required. Email is optional, but if one is given it must parse as a
        // MailAddress after trimming.
        if (string.IsNullOrWhiteSpace(fullName) || (!string.IsNullOrWhiteSpace(email) && !MailAddress.TryCreate(email.Trim(), out _)))
        {
            return false;
        }

        // Any existing state, even an inactive or expired one, stops a new trial. The call only
        // reports whether that existing state is still usable.
        if (Load(product) is not null)
        {
            return HasUsableLicense(product);
        }

        var now = DateTime.UtcNow;
        // The trial lasts 15 days from now: a start at 10:00 UTC on day 1 expires at 10:00 UTC on
        // day 16.
        Save(product, new LicenseState(true, "TRIAL_15_DAYS", now.AddDays(15), now, fullName.Trim(), email.Trim(), phone.Trim()));
        return true;
    }

    public static bool ActivateLocal(string licenseKey, string product)
    {
        // A key is "payload.signature", with both parts in base64. An empty key splits into one
        // part and is rejected here.
        var parts = licenseKey.Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The payload text must hold exactly three fields (product, licence model, expiry),
            // and the first must equal the product asked for.
            var fields = Encoding.UTF8.GetString(payload).Split('|');
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256) || fields.Length != 3 || fields[0] != product)
            {
                return false;
            }

            // An empty expiry field means no expiry. Otherwise the date is parsed in the invariant
            // culture and treated as UTC.
            DateTime? expiresAt = fields[2] == "" ? null : DateTime.Parse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            // A null expiry makes this comparison false, so keys without an expiry pass.
            if (expiresAt <= DateTime.UtcNow)
            {
                return false;
            }

            SyncDashboardLicense(product, fields[1], expiresAt);
            return true;
        }
        catch (FormatException)
        {
            // Bad base64 in either part, or an unparsable date, ends up here and rejects the key.
            return false;
        }
    }

    public static bool HasUsableLicense(string product)
    {
        var state = Load(product);
        // A missing file gives false. Otherwise the state must be active, with no expiry or an
        // expiry still in the future.
        return state is { Active: true } && (state.ExpiresAt is null || state.ExpiresAt > DateTime.UtcNow);
    }

    public static void SyncDashboardLicense(string product, string licenseModel, DateTime? expiresAt)
    {
        // With no stored state, the licence starts from a blank record, so contact fields stay
        // empty.
        var state = Load(product) ?? new LicenseState(true, "", null, null, "", "", "");
        // Keeps the trial start and contact details already stored and replaces only the activity,
        // model and UTC expiry.
        Save(product, state with { Active = true, LicenseModel = licenseModel, ExpiresAt = expiresAt?.ToUniversalTime() });
    }

    public static void ClearLocalActivation(string product)
    {
        // Nothing is written when no state exists. The record is marked inactive rather than
        // deleted, so it still blocks a new local trial.
        if (Load(product) is { } state)
        {
            Save(product, state with { Active = false });
        }
    }

    /// <summary>
    /// For product "ZalreLia" this is LocalApplicationData/Melrerex/ZalreLia.json; the product
    /// string is used directly as the file name.
    /// </summary>
    private static string StatePath(string product) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Melrerex", product + ".json");

    private static LicenseState? Load(string product)
    {
        var path = StatePath(product);
        return File.Exists(path) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) : null;
    }

    private static void Save(string product, LicenseState state)
    {
        var path = StatePath(product);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }
}
