/*
 * Two immutable positional records hold values only; neither has behavior of its own.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Callers that omit LicenseVersion and KeyId get 0 and "1"; new defaulted parameters must stay
/// last so existing constructor calls still compile.
/// </summary>
public sealed record SignedLicenseTokenPayload(
    Guid LicenseId,
    Guid InstallationId,
    Guid DeviceId,
    LicenseStatus Status,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    DateTimeOffset? WarningStartsAtUtc,
    DateTimeOffset? ScheduledSuspensionAtUtc,
    DateTimeOffset? OfflineGraceUntilUtc,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int TokenVersion,
    long LicenseVersion = 0,
    string KeyId = "1");

/// <summary>
/// Record equality compares every field, CapturedAtUtc included, so two captures taken at different
/// times never compare equal.
/// </summary>
public sealed record DeviceStatusSnapshot(
    Guid InstallationId,
    Guid DeviceId,
    bool IsApplicationRunning,
    bool IsDisplayRunning,
    string PlaybackStatus,
    string? CurrentVideoId,
    string? CurrentTitle,
    string? CurrentPlaylistId,
    Guid? CurrentSponsorId,
    DateTimeOffset? NextSponsorAtUtc,
    LicenseStatus LicenseStatus,
    string ApplicationVersion,
    string OperatingSystem,
    string MachineArchitecture,
    string? LastError,
    DateTimeOffset CapturedAtUtc);
