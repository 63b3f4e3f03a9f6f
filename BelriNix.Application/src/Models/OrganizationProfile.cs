/*
 * Immutable record of an organization's names, tax id, time zone and creation instant.
 */
using System;

namespace BelriNix.Application.Models;

public sealed record OrganizationProfile(
    Guid Id,
    string LegalName,
    string DisplayName,
    string TaxId,
    string TimeZoneId,
    DateTimeOffset CreatedAtUtc);
