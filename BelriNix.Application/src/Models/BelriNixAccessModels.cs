
/*
 * Immutable records for a user's authorized mobile device and the caps on devices, sessions,
 * administrators and operators.
 */
namespace BelriNix.Application.Models;

public sealed record AuthorizedMobileDevice(
    Guid Id,
    string UserId,
    string? DeviceName,
    string? DevicePlatform,
    string DeviceIdentifier,
    MobileDeviceStatus Status,
    DateTimeOffset? AuthorizedAtUtc,
    DateTimeOffset? LastSeenAtUtc,
    DateTimeOffset? RevokedAtUtc,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Every cap has a default, so new MobileAccessLimits() gives 3 devices, 3 sessions, 1
/// administrator and 2 operators.
/// </summary>
public sealed record MobileAccessLimits(
    int MaxMobileDevices = 3,
    int MaxConcurrentSessions = 3,
    int MaxAdministrators = 1,
    int MaxOperators = 2);
