/*
 * Defines the stored record types for conversion jobs, security events and settings, grouped under
 * one store object, plus a client for a licensing HTTP API. The client reads its base URL once, at
 * construction. RegisterAndVerifyAsync is the shared step: it registers the device, verifies the
 * license, then syncs or clears the local activation from the reply. StartTrialAsync and
 * ActivateKeyAsync do their own local or API work first, then call it and merge its result with
 * the local outcome. Exceptions from the API calls become local-mode results instead of
 * propagating.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Melrerex.Shared;
using MelrerexLicenseCore;

namespace ZalreLia;

/// <summary>
/// Shared fields for stored records. CreatedAt and the string defaults are initializer values, so
/// they apply whenever an instance is constructed, and a deserializer that supplies the property
/// overwrites them.
/// </summary>
public abstract class SoftRecord
{
    public int Id { get; set; }
    public string CreatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public bool IsDeleted { get; set; }
    public string Status { get; set; } = "Aktif";
}

public class ConversionJob : SoftRecord
{
    public string SourceFile { get; set; } = "";
    public string SourceFormat { get; set; } = "";
    public string TargetFormat { get; set; } = "";
    public long OriginalSize { get; set; }
    public long NewSize { get; set; }
    public int RotateAngle { get; set; }
    public string DestinationPath { get; set; } = "";
    public string Result { get; set; } = "Bekliyor";
    public string ErrorMessage { get; set; } = "";
    
    public string Duration { get; set; } = "";
    public string Resolution { get; set; } = "Kaynak";
    public string Bitrate { get; set; } = "Orijinal";
    public string TrimStart { get; set; } = "";
    public string TrimEnd { get; set; } = "";
    public string SubtitlesPath { get; set; } = "";
    public string GpuAcceleration { get; set; } = "Kapalı";
    public string AudioMixMode { get; set; } = "Orijinal";
    public string CustomAudioPath { get; set; } = "";
    public double AudioMixRatio { get; set; } = 1.0;

    public string ProfileName { get; set; } = "Özel";
}

public class SecurityEvent : SoftRecord
{
    /// <summary>
    /// Date and Time come from two separate clock reads taken at construction.
    /// </summary>
    public string Date { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
    public string Time { get; set; } = DateTime.Now.ToString("HH:mm:ss");
    public string User { get; set; } = Environment.UserName;
    public string Machine { get; set; } = Environment.MachineName;
    public string Action { get; set; } = "";
    public string Result { get; set; } = "Başarılı";
    public string Details { get; set; } = "";
}

public class AppSettings
{
    public string DefaultDestination { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZalreLia");
    public bool OverwriteExisting { get; set; }
    public bool GpuEnabled { get; set; }
    public string PreferredGpu { get; set; } = "Auto";
    public string UpdatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
}

public class ZalreLiaStore
{
    public AppSettings Settings { get; set; } = new();
    public List<ConversionJob> History { get; set; } = [];
    public List<SecurityEvent> Events { get; set; } = [];
}

public sealed class ZalreLiaApiClient
{
    /// <summary>
    /// One static client serves every instance. A request exceeding four seconds throws, and the
    /// catch blocks below report that as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private readonly string _baseUrl;

    public ZalreLiaApiClient()
    {
        _baseUrl = LoadBaseUrl();
    }

    /// <summary>
    /// Registration must succeed before verification is attempted. Either request failing with a
    /// non-success status returns Connected false without touching local license state.
    /// </summary>
    public async Task<MelrerexApiPingResult> RegisterAndVerifyAsync(string appVersion)
    {
        var deviceId = MelrerexLicense.GetDeviceId();
        var request = new DeviceRegistrationRequest(deviceId, "ZalreLia", appVersion, Environment.MachineName, RuntimeInformation.OSDescription, "MELREREX_DEVICE_ID_V1");

        try
        {
            using var registerResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/devices/register", request);
            if (!registerResponse.IsSuccessStatusCode)
            {
                return new MelrerexApiPingResult(false, deviceId, "API cihaz kaydi basarisiz.", false);
            }

            using var verifyResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses/verify", request);
            if (!verifyResponse.IsSuccessStatusCode)
            {
                return new MelrerexApiPingResult(false, deviceId, "API lisans kontrolu basarisiz.", false);
            }

            var payload = await verifyResponse.Content.ReadFromJsonAsync<LicenseVerificationResponse>();
            // A missing or empty JSON body leaves payload null, so licenseActive is false.
            var licenseActive = payload?.LicenseActive == true;
            // RemoteDisabled is checked first. If the reply says both disabled and active, the
            // local activation is still cleared and not synced.
            if (payload?.RemoteDisabled == true)
            {
                MelrerexLicense.ClearLocalActivation("ZalreLia");
            }
            else if (licenseActive)
            {
                MelrerexLicense.SyncDashboardLicense("ZalreLia", payload!.LicenseModel, payload.ExpiresAt);
            }
            // For example, an active reply gives the synced message, while an inactive reply with
            // Status "Suspended" gives "API: Suspended". Connected is true in every case here.
            var status = payload is null ? "API cevap bos." : licenseActive ? "API: lisans aktif, lokal cihaz kaydi senkron" : "API: " + payload.Status;
            return new MelrerexApiPingResult(true, deviceId, status, licenseActive);
        }
        catch
        {
            // Any exception, including a timeout or unparsable JSON, lands here.
            return new MelrerexApiPingResult(false, deviceId, "API: offline, lokal mod", false);
        }
    }

    public async Task<MelrerexApiPingResult> StartTrialAsync(string fullName, string email, string phone, string appVersion)
    {
        var deviceId = MelrerexLicense.GetDeviceId();
        // The first value is the normalized email, or the device id when the email is blank. The
        // email field itself is trimmed and lowercased even when empty.
        var request = new CreateLicenseRequest(
            string.IsNullOrWhiteSpace(email) ? deviceId : email.Trim().ToLowerInvariant(),
            fullName.Trim(),
            email.Trim().ToLowerInvariant(),
            phone.Trim(),
            deviceId,
            1,
            15,
            "TRIAL_15_DAYS");

        try
        {
            using var response = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses", request);
            if (!response.IsSuccessStatusCode)
            {
                return new MelrerexApiPingResult(false, deviceId, "API deneme lisansi olusturulamadi.", false);
            }

            // The local trial starts only after the API accepts the create request, and
            // verification follows so the new server license can be picked up.
            var localOk = MelrerexLicense.StartTrialLocal(fullName, email, phone, "ZalreLia");
            var ping = await RegisterAndVerifyAsync(appVersion);
            // Connected and DeviceId come from the ping. For example, localOk true and
            // ping.LicenseActive false give LicenseActive true with the waiting message.
            return ping with { LicenseActive = ping.LicenseActive || localOk, Status = localOk && !ping.LicenseActive ? "15 gun deneme basladi, API eslesmesi bekliyor." : ping.Status };
        }
        catch
        {
            // On any exception the trial is attempted locally alone, and Connected then mirrors
            // whether it succeeded.
            var localOk = MelrerexLicense.StartTrialLocal(fullName, email, phone, "ZalreLia");
            return new MelrerexApiPingResult(localOk, deviceId, localOk ? "Lokal 15 gun deneme basladi." : "Kayit bilgileri gecersiz.", localOk);
        }
    }

    /// <summary>
    /// The key is checked locally first, so an invalid key returns without any network call.
    /// </summary>
    public async Task<MelrerexApiPingResult> ActivateKeyAsync(string licenseKey, string appVersion)
    {
        var deviceId = MelrerexLicense.GetDeviceId();
        var localOk = MelrerexLicense.ActivateLocal(licenseKey, "ZalreLia");
        if (!localOk)
        {
            return new MelrerexApiPingResult(false, deviceId, "Lisans anahtari gecersiz.", false);
        }

        var ping = await RegisterAndVerifyAsync(appVersion);
        // This is read after verification, so it reflects any clearing caused by a RemoteDisabled
        // reply.
        var usable = MelrerexLicense.HasUsableLicense("ZalreLia");
        // When the API is unreachable, the result is active based on the local activation alone,
        // without consulting usable.
        if (!ping.Connected)
        {
            return new MelrerexApiPingResult(true, deviceId, "Lokal lisans aktif, API offline.", true);
        }

        return ping with
        {
            LicenseActive = ping.LicenseActive || usable,
            Status = usable && !ping.LicenseActive
                ? "Lokal lisans aktif, API eslesmesi bekliyor."
                : ping.Status
        };
    }

    /// <summary>
    /// Reads the optional config file beside the executable. A missing file, invalid JSON or a
    /// blank BaseUrl all fall back to the loopback default.
    /// </summary>
    private static string LoadBaseUrl()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "melrerex-api.json");
        if (File.Exists(configPath))
        {
            try
            {
                var config = JsonSerializer.Deserialize<ApiConfig>(File.ReadAllText(configPath));
                if (!string.IsNullOrWhiteSpace(config?.BaseUrl))
                {
                    return config.BaseUrl.TrimEnd('/');
                }
            }
            catch
            {
            }
        }

        return "http://127.0.0.1:5088";
    }

    private sealed class ApiConfig
    {
        public string BaseUrl { get; set; } = "";
    }
}

/// <summary>
/// The result type shared by all three client methods. Its callers derive variants with
/// with-expressions that replace only LicenseActive and Status.
/// </summary>
public sealed record MelrerexApiPingResult(bool Connected, string DeviceId, string Status, bool LicenseActive = false);
