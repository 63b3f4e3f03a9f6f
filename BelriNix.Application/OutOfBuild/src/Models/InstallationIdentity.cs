/*
 * Immutable record holding installation and device IDs, a device name and UTC timestamps.
 */
namespace BelriNix.Application.Models;

public sealed record InstallationIdentity(
    Guid InstallationId,
    Guid DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
