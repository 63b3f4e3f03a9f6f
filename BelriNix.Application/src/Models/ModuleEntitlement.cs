/*
 * Records whether an organization has one player module enabled, with an optional expiry and
 * optional string limits.
 */
using System.Collections.Generic;

namespace BelriNix.Application.Models;

public sealed record ModuleEntitlement(
    Guid OrganizationId,
    PlayerModule Module,
    bool Enabled,
    DateTimeOffset? ValidUntilUtc,
    IReadOnlyDictionary<string, string>? Limits = null);
