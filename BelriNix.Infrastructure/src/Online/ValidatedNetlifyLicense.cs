/*
 * Holds the update, issue and expiry times of a validated license.
 */
namespace BelriNix.Infrastructure.Online;

internal readonly record struct ValidatedNetlifyLicense(
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
