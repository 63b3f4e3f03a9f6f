/*
 * Immutable records that hold configuration and license-check data: a versioned player
 * configuration, license-check settings whose defaults come from shared constants, a license
 * response kept entirely as strings, and message polling settings. The records only carry values
 * and do no checking of their own.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BelriNix.Application.Models;

/// <summary>
/// Templates defaults to null, so a configuration built without it carries null rather than an
/// empty list.
/// </summary>
public sealed record PublishedPlayerConfiguration(
    long Version,
    LocalYouTubeSettings YouTube,
    LocalGeneralSettings General,
    IReadOnlyList<LocalSponsorItem> Sponsors,
    IReadOnlyList<LocalTemplateItem>? Templates = null);
/// <summary>
/// Most defaults read the constants below, so a no-argument instance equals Official() with its
/// defaults; the 15-second timeout is a literal in both places.
/// </summary>
public sealed record OnlineLicenseConfig(
    bool Enabled = true,
    string Endpoint = OnlineLicenseConfig.OfficialEndpoint,
    string KeyId = OnlineLicenseConfig.OfficialKeyId,
    string SignatureAlgorithm = OnlineLicenseConfig.OfficialSignatureAlgorithm,
    string PublicKeyPem = OnlineLicenseConfig.OfficialPublicKeyPem,
    int RequestTimeoutSeconds = 15,
    int ValidationIntervalHours = OnlineLicenseConfig.OfficialValidationIntervalHours,
    int MaximumClockSkewMinutes = OnlineLicenseConfig.OfficialMaximumClockSkewMinutes)
{
    public const string OfficialEndpoint = "https://license.example/.netlify/functions/check-license";
    public const string OfficialKeyId = "norrovio-license-device-v2";
    public const string OfficialSignatureAlgorithm = "Ed25519";
    public const int OfficialValidationIntervalHours = 48;
    public const int OfficialMaximumClockSkewMinutes = 5;
    public const string OfficialPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA5hCrk8k549Plqz+hQk5Mpw/Sdv+eG20YBIbDtqSLrro=\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Only network use and timeout vary; every other field is always the matching constant.
    /// </summary>
    public static OnlineLicenseConfig Official(bool networkEnabled = true, int requestTimeoutSeconds = 15)
        => new(networkEnabled, OfficialEndpoint, OfficialKeyId, OfficialSignatureAlgorithm, OfficialPublicKeyPem,
            requestTimeoutSeconds, OfficialValidationIntervalHours, OfficialMaximumClockSkewMinutes);
}

/// <summary>
/// Timestamps arrive as unparsed strings.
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
    string DeviceBinding,
    string Signature);

public sealed record MessagesConfig(
    bool Enabled = true,
    int RequestTimeoutSeconds = 15,
    int PollingIntervalSeconds = 10);
