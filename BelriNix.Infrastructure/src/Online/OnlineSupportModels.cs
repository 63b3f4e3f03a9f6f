/*
 * Immutable records with value equality that hold support receipts, player update manifests and
 * remote module configuration; all but the nested experience settings carry a kind, an
 * installation id and an issue time.
 */
using System;
using System.Collections.Generic;

namespace BelriNix.Infrastructure.Online;

public sealed record SupportReceipt(
    string Kind,
    string InstallationId,
    DateTimeOffset IssuedAtUtc,
    SupportLicenseStatus LicenseStatus
);

public sealed record PlayerUpdateManifest(
    string Kind,
    string InstallationId,
    string Version,
    string Sha256,
    long Size,
    string Url,
    string TrustMode,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc
);

public sealed record RemoteExperienceConfiguration(
    string UnitLabel,
    string StartModule,
    string NavigationDensity,
    IReadOnlyDictionary<string, string> Labels
);

/// <summary>
/// Experience is optional and defaults to null, so a configuration may carry module switches with
/// no experience settings.
/// </summary>
public sealed record RemoteModuleConfiguration(
    string Kind,
    string InstallationId,
    long Revision,
    DateTimeOffset IssuedAtUtc,
    IReadOnlyDictionary<string, bool> Modules,
    RemoteExperienceConfiguration? Experience = null
);
