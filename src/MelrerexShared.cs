/*
 * Records for device registration, licence creation and verification replies; the verification
 * reply carries the same licence model and nullable expiry that the local state keeps.
 */
namespace Melrerex.Shared;

public sealed record DeviceRegistrationRequest(string DeviceId, string AppName, string AppVersion, string MachineName, string OsDescription, string DeviceIdScheme);

public sealed record CreateLicenseRequest(string Customer, string FullName, string Email, string Phone, string DeviceId, int MaxDevices, int DurationDays, string LicenseModel);

public sealed record LicenseVerificationResponse(bool LicenseActive, bool RemoteDisabled, string LicenseModel, DateTime? ExpiresAt, string Status);
