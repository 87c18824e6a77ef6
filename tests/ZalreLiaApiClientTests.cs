/*
 * Tests ZalreLiaApiClient and MelrerexLicense against a temporary data folder, with and without
 * the stub licence API running. xUnit builds a new instance for each test, so each test gets its
 * own temp directory through XDG_DATA_HOME, which on Unix is where .NET resolves
 * LocalApplicationData; Dispose deletes that directory. Online tests start the stub on
 * localhost:5088 and dispose it when they finish.
 */
using MelrerexLicenseCore;
using Xunit;

namespace ZalreLia.Tests;

public sealed class ZalreLiaApiClientTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
    private readonly ZalreLiaApiClient _client = new();

    public ZalreLiaApiClientTests()
    {
        // Set before any licence call, so StatePath resolves inside the temp directory for this
        // test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public async Task VerifyOfflineFallsBackToLocalMode()
    {
        var result = await _client.RegisterAndVerifyAsync("1.0.0");

        // No API host is started here, so the expected result reports offline local mode with the
        // local device id.
        Assert.Equal(new MelrerexApiPingResult(false, MelrerexLicense.GetDeviceId(), "API: offline, lokal mod", false), result);
    }

    [Fact]
    public async Task OfflineTrialNeedsNameStartsOnceAndStaysClearedAfterDisable()
    {
        var invalid = await _client.StartTrialAsync(" ", "ayse@example.com", "5551234567", "1.0.0");
        var badEmail = await _client.StartTrialAsync("Ayse Kaya", "ayse", "5551234567", "1.0.0");
        Assert.Equal("Kayit bilgileri gecersiz.", invalid.Status);
        Assert.Equal("Kayit bilgileri gecersiz.", badEmail.Status);
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));

        var started = await _client.StartTrialAsync("Ayse Kaya", "ayse@example.com", "5551234567", "1.0.0");
        Assert.Equal("Lokal 15 gun deneme basladi.", started.Status);
        Assert.True(MelrerexLicense.HasUsableLicense("ZalreLia"));

        // After clearing, the next trial finds the existing inactive record; StartTrialLocal then
        // returns HasUsableLicense, which is false, so the trial is not restarted.
        MelrerexLicense.ClearLocalActivation("ZalreLia");
        var again = await _client.StartTrialAsync("Ayse Kaya", "ayse@example.com", "5551234567", "1.0.0");
        Assert.False(again.LicenseActive);
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("WmFscmVMaWF8TElGRVRJTUV8.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==")]
    public async Task ActivateRejectsEmptyAndForgedKeys(string key)
    {
        var result = await _client.ActivateKeyAsync(key, "1.0.0");

        Assert.Equal("Lisans anahtari gecersiz.", result.Status);
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));
    }

    [Fact]
    public void DashboardLicenseIsUsableOnlyUntilItsExpiry()
    {
        // An expiry one day in the past is stored as active yet fails the future-expiry check.
        MelrerexLicense.SyncDashboardLicense("ZalreLia", "YEARLY", DateTime.UtcNow.AddDays(-1));
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));

        // A null expiry counts as no limit, so the same product becomes usable.
        MelrerexLicense.SyncDashboardLicense("ZalreLia", "LIFETIME", null);
        Assert.True(MelrerexLicense.HasUsableLicense("ZalreLia"));
    }

    [Fact]
    public async Task VerifyOnlineReportsTheApiStatusWithoutLicence()
    {
        await using var api = MelrerexApi.Program.Build("http://localhost:5088");
        await api.StartAsync();

        var result = await _client.RegisterAndVerifyAsync("1.0.0");

        // The stub answers verification with licenseActive false, and its status text is expected
        // with an "API: " prefix.
        Assert.Equal(new MelrerexApiPingResult(true, MelrerexLicense.GetDeviceId(), "API: Bu cihaz icin lisans yok.", false), result);
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));
    }

    [Fact]
    public async Task TrialRefusedOnlineStartsNoLocalTrial()
    {
        await using var api = MelrerexApi.Program.Build("http://localhost:5088");
        await api.StartAsync();

        var result = await _client.StartTrialAsync("Ayse Kaya", "ayse@example.com", "5551234567", "1.0.0");

        // The stub answers licence creation with 403; the assertion below checks that no usable
        // local state was written in its place.
        Assert.Equal(new MelrerexApiPingResult(false, MelrerexLicense.GetDeviceId(), "API deneme lisansi olusturulamadi.", false), result);
        Assert.False(MelrerexLicense.HasUsableLicense("ZalreLia"));
    }
}
