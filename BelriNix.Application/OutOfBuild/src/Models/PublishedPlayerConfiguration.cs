/*
 * Plain records with no behaviour: a versioned snapshot of player settings, sponsors and optional
 * templates, the settings for online license checks with built-in defaults, and the fields of a
 * signed license response.
 */
namespace BelriNix.Application.Models;

using BelriNix.Domain.Entities;
using System.Collections.Generic;

/// <summary>
/// Sponsors is required, but Templates defaults to null, so a configuration can be built with no
/// template list.
/// </summary>
public sealed record PublishedPlayerConfiguration(
    long Version,
    LocalYouTubeSettings YouTube,
    LocalGeneralSettings General,
    IReadOnlyList<LocalSponsorItem> Sponsors,
    IReadOnlyList<LocalTemplateItem>? Templates = null);

/// <summary>
/// The public key defaults to the constant below, which must be a compile-time const to serve as a
/// default parameter value.
/// </summary>
public sealed record OnlineLicenseConfig(
    bool Enabled = true,
    string Endpoint = "https://licensing.example/.netlify/functions/check-license",
    string KeyId = "norrovio-license-v1",
    string SignatureAlgorithm = "Ed25519",
    string PublicKeyPem = OnlineLicenseConfig.HomologationPublicKeyPem,
    int RequestTimeoutSeconds = 15,
    int ValidationIntervalHours = 48,
    int MaximumClockSkewMinutes = 5)
{
    public const string HomologationPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA5hCrk8k549Plqz+hQk5Mpw/Sdv+eG20YBIbDtqSLrro=\n-----END PUBLIC KEY-----";
}

/// <summary>
/// Every field, the timestamps included, is a plain string rather than a parsed date.
/// </summary>
public sealed record NetlifyLicenseResponse(
    string InstallationId,
    string Status,
    string Reason,
    string UpdatedAtUtc,
    string IssuedAtUtc,
    string ExpiresAtUtc,
    string KeyId,
    string SignatureAlgorithm,
    string Signature);
