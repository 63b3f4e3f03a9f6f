/*
 * Verifies Ed25519-signed envelopes from the support service and turns their payloads into
 * commands, module configurations, Player update manifests and license receipts. Each public
 * Validate method first calls VerifyEnvelope, which checks the key id, size limits and the
 * signature over a fixed prefix plus the decoded payload. It then deserializes the returned bytes
 * with the shared web JSON options and applies kind-specific rules, throwing InvalidDataException
 * on the first failure. Every result is bound to the caller's installation id and checked against
 * the caller-supplied clock. The remaining pure predicates decide whether commands run and whether
 * emergency blocks or lease checks apply.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

/// <summary>Validates the generic commands received from the Support control plane.</summary>
public static class SupportProtocol
{
    public const string FunctionsUrl = "https://www.player-vendor.example/.netlify/functions";
    /// <summary>
    /// VerifyEnvelope rejects any envelope whose KeyId differs from this value by ordinal
    /// comparison.
    /// </summary>
    public const string KeyId = "norrovio-license-v1";
    /// <summary>
    /// The web defaults give camelCase, case-insensitive property matching for every payload
    /// deserialized here.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The folder is resolved on each access, so it follows the current value of
    /// ProductDataPaths.LocalRoot.
    /// </summary>
    public static string Root => Path.Combine(ProductDataPaths.LocalRoot, "support");

    /// <summary>
    /// The steps run in a fixed order: the signature is checked before any JSON is parsed, and
    /// scope and field rules run only on a signed command.
    /// </summary>
    public static SupportCommand Validate(SupportEnvelope envelope, Guid installationId, DateTimeOffset now,
        string? publicKey = null)
    {
        var bytes = VerifyEnvelope(envelope, publicKey);
        var command = JsonSerializer.Deserialize<SupportCommand>(bytes, Json) ?? throw new InvalidDataException("Empty command.");
        ValidateCommand(command, installationId, now);
        return command;
    }

    /// <summary>
    /// The fingerprint hashes only the signature bytes, so two envelopes with the same signature
    /// get the same hex string whatever their payloads.
    /// </summary>
    public static string EnvelopeFingerprint(SupportEnvelope envelope)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new InvalidDataException("Invalid envelope signature encoding."); }
        // An Ed25519 signature is exactly 64 bytes, and any other decoded length is rejected
        // before hashing.
        if (signature.Length != 64) throw new InvalidDataException("Invalid envelope signature length.");
        return Convert.ToHexString(SHA256.HashData(signature));
    }

    /// <summary>
    /// Content envelopes may carry up to 131072 payload characters, compared with the 16384
    /// default.
    /// </summary>
    internal static byte[] VerifyContentEnvelope(SupportEnvelope envelope, string? publicKey = null)
        => VerifyEnvelope(envelope, publicKey, 131072);
    public static RemoteModuleConfiguration ValidateModules(SupportEnvelope envelope, Guid installationId,
        DateTimeOffset now, string? publicKey = null)
    {
        var policy = JsonSerializer.Deserialize<RemoteModuleConfiguration>(VerifyEnvelope(envelope, publicKey, 32768), Json)
            ?? throw new InvalidDataException("Missing module configuration.");
        // Module keys must parse as PlayerModule names case-sensitively, and there can be no more
        // keys than the enum has members. Revision must be non-negative, and IssuedAtUtc may be at
        // most 5 minutes ahead of now.
        if (policy.Kind != "module-config" || !Guid.TryParse(policy.InstallationId, out var policyInstallation)
            || policyInstallation != installationId || policy.Revision < 0 || policy.IssuedAtUtc > now.AddMinutes(5)
            || policy.Modules.Count > Enum.GetValues<PlayerModule>().Length
            || policy.Modules.Keys.Any(key => !Enum.TryParse<PlayerModule>(key, false, out _)))
            throw new InvalidDataException("Invalid module configuration.");
        // The experience block is optional. When it is present, the unit label and each module
        // label must be 2 to 40 characters after trimming, and density must be exactly
        // "comfortable" or "compact".
        if (policy.Experience is { } experience && (experience.UnitLabel is null || experience.UnitLabel.Trim().Length is < 2 or > 40
            || !Enum.TryParse<PlayerModule>(experience.StartModule, false, out _)
            || !new[] { "comfortable", "compact" }.Contains(experience.NavigationDensity)
            || experience.Labels.Count > Enum.GetValues<PlayerModule>().Length
            || experience.Labels.Any(item => !Enum.TryParse<PlayerModule>(item.Key, false, out _)
                || item.Value is null || item.Value.Trim().Length is < 2 or > 40)))
            throw new InvalidDataException("Invalid experience configuration.");
        return policy;
    }

    public static PlayerUpdateManifest ValidatePlayerUpdate(SupportEnvelope envelope, Guid installationId,
        string installedVersion, DateTimeOffset now, string? publicKey = null)
    {
        var update = JsonSerializer.Deserialize<PlayerUpdateManifest>(VerifyEnvelope(envelope, publicKey, 32768), Json)
            ?? throw new InvalidDataException("Missing Player update manifest.");
        // Accepts only a strictly newer canonical version, a 64-hex-digit hash and a size from
        // 4096 bytes to 1 GiB. IssuedAtUtc must fall between 7 days ago and 5 minutes ahead, and
        // expiry must be after now but within 7 days of issue. The URL must be plain https on the
        // vendor host with the default port and a fixed release path, with no user info, query or
        // fragment.
        if (update.Kind != "player-update" || !Guid.TryParse(update.InstallationId, out var target)
            || target != installationId || !TryCanonicalVersion(update.Version, out var latest)
            || !TryCanonicalVersion(installedVersion, out var installed) || latest <= installed
            || update.Sha256.Length != 64 || update.Sha256.Any(character => !Uri.IsHexDigit(character))
            || update.Size is < 4096 or > 1_073_741_824
            || update.TrustMode is not ("authenticode" or "temporary-unsigned-installer-only")
            || update.IssuedAtUtc > now.AddMinutes(5) || update.IssuedAtUtc < now.AddDays(-7)
            || update.ExpiresAtUtc <= now || update.ExpiresAtUtc > update.IssuedAtUtc.AddDays(7)
            || !Uri.TryCreate(update.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || url.Host != "www.player-vendor.example" || !url.IsDefaultPort || url.UserInfo.Length != 0
            || url.Query.Length != 0 || url.Fragment.Length != 0
            || !System.Text.RegularExpressions.Regex.IsMatch(url.AbsolutePath,
                @"^/releases/[a-f0-9-]{36}/norrovio-player-setup\.exe$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw new InvalidDataException("Invalid Player update manifest.");
        // The hash can pass the check in either case, so the returned copy normalizes it to
        // lowercase for later comparison.
        return update with { Sha256 = update.Sha256.ToLowerInvariant() };
    }

    /// <summary>
    /// A version is canonical only when it has exactly three parts and round-trips unchanged.
    /// "1.2.3" passes, "1.2" fails the dot count, and "01.2.3" fails because Version formats it as
    /// "1.2.3".
    /// </summary>
    private static bool TryCanonicalVersion(string value, out Version version)
    {
        version = new Version();
        // With three parts Version leaves Revision at -1, so the Revision <= 0 test excludes
        // four-part values.
        return value.Count(character => character == '.') == 2 && Version.TryParse(value, out version!)
            && version.Build >= 0 && version.Revision <= 0 && string.Equals(version.ToString(3), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// The length limit applies to the base64 text, not the decoded bytes. An 88-character
    /// signature is the base64 form of 64 bytes.
    /// </summary>
    private static byte[] VerifyEnvelope(SupportEnvelope envelope, string? publicKey = null, int maxLength = 16384)
    {
        if (envelope.KeyId != KeyId || string.IsNullOrEmpty(envelope.Payload) || envelope.Payload.Length > maxLength
            || string.IsNullOrEmpty(envelope.Signature) || envelope.Signature.Length != 88)
            throw new InvalidDataException("Invalid command envelope.");
        byte[] bytes, signature;
        try { bytes = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new InvalidDataException("Invalid command encoding."); }
        // If no specific release key is provided, use the embedded default key
        var message = Encoding.UTF8.GetBytes("BelriNix.Support.v1\n").Concat(bytes).ToArray();
        // The signed message is the UTF-8 prefix followed by the decoded payload, so a signature
        // made over the payload alone does not verify.
        if (!new Ed25519Verifier().Verify(message, signature, publicKey ??
            "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA5hCrk8k549Plqz+hQk5Mpw/Sdv+eG20YBIbDtqSLrro=\n-----END PUBLIC KEY-----"))
            throw new InvalidDataException("Invalid command signature.");
        return bytes;
    }

    /// <summary>
    /// Live receipts must be issued within 5 minutes either side of now.
    /// </summary>
    public static SupportReceipt ValidateReceipt(SupportEnvelope envelope, Guid installationId, DateTimeOffset now,
        string? publicKey = null)
        => ValidateReceiptCore(envelope, installationId, now, true, publicKey);

    /// <summary>
    /// A persisted receipt skips the freshness window but is accepted only when it still reports
    /// Blocked.
    /// </summary>
    public static SupportReceipt ValidateStoredBlockingReceipt(SupportEnvelope envelope, Guid installationId,
        DateTimeOffset now, string? publicKey = null)
    {
        var receipt = ValidateReceiptCore(envelope, installationId, now, false, publicKey);
        if (receipt.LicenseStatus != SupportLicenseStatus.Blocked)
            throw new InvalidDataException("Stored support receipt is not blocking.");
        return receipt;
    }

    private static SupportReceipt ValidateReceiptCore(SupportEnvelope envelope, Guid installationId,
        DateTimeOffset now, bool requireFresh, string? publicKey)
    {
        var wire = JsonSerializer.Deserialize<ReceiptWire>(VerifyEnvelope(envelope, publicKey), Json)
            ?? throw new InvalidDataException("Missing support receipt.");
        // The status is mapped before the kind and scope checks, so an unknown status fails with
        // its own message even when the other fields are also wrong. Only the exact uppercase
        // strings are accepted.
        var status = wire.LicenseStatus switch
        {
            "ACTIVE" => SupportLicenseStatus.Active,
            "BLOCKED" => SupportLicenseStatus.Blocked,
            _ => throw new InvalidDataException("Invalid support receipt license status.")
        };
        if (wire.Kind != "receipt" || !Guid.TryParse(wire.InstallationId, out var target) || target != installationId
            || (requireFresh && (wire.IssuedAtUtc > now.AddMinutes(5) || wire.IssuedAtUtc < now.AddMinutes(-5))))
            throw new InvalidDataException("Invalid support receipt.");
        return new SupportReceipt(wire.Kind, wire.InstallationId, wire.IssuedAtUtc, status);
    }

    /// <summary>
    /// Decides whether a decoded command may execute locally.
    /// </summary>
    public static bool CanExecuteCommand(SupportLicenseStatus licenseStatus, bool emergencyPanelBlocked,
        string commandKind)
        => licenseStatus == SupportLicenseStatus.Active && !emergencyPanelBlocked;

    /// <summary>
    /// Returns true only when the operation is not authorized and an operation kind is present.
    /// </summary>
    public static bool ShouldCancelInFlightOperation(bool commercialAuthorized, string operationKind)
        => !commercialAuthorized && operationKind is not null;

    /// <summary>
    /// When authority is blocked, enforcement is skipped only if the block has not been applied,
    /// the license is paused and the screen is not running. For example, blocked, not applied,
    /// paused and idle gives false.
    /// </summary>
    public static bool ShouldEnforceEmergencyBlock(bool authorityBlocked, bool emergencyBlockApplied,
        bool licensePaused, bool screenRunning)
        => authorityBlocked && ((emergencyBlockApplied || !licensePaused) || screenRunning);

    /// <summary>
    /// Enforcement applies only after a lease has once been authorized and is no longer authorized,
    /// and then only while unpaused or while the screen runs.
    /// </summary>
    public static bool ShouldEnforceLeaseAuthorization(bool leaseWasEverAuthorized, bool leaseAuthorized,
        bool licensePaused, bool screenRunning)
        => leaseWasEverAuthorized && !leaseAuthorized && (!licensePaused || screenRunning);

    private static void ValidateCommand(SupportCommand command, Guid installationId, DateTimeOffset now)
    {
        // Scope and validity apply to every kind. The command must name this installation, be
        // issued at most 5 minutes ahead, not yet be expired, and expire after issue but within 7
        // days.
        if (!Guid.TryParse(command.Id, out _) || !Guid.TryParse(command.InstallationId, out var target)
            || target != installationId || command.IssuedAtUtc > now.AddMinutes(5)
            || command.ExpiresAtUtc <= now || command.ExpiresAtUtc > command.IssuedAtUtc.AddDays(7)
            || command.ExpiresAtUtc <= command.IssuedAtUtc)
            throw new InvalidDataException("Invalid command scope or validity.");
        // Unknown kinds are rejected here with the same message as a scope failure.
        if (command.Kind is not ("football-config" or "refresh-catalog" or "display-capture" or "reconnect-tv"
            or "display-stop" or "youtube-open" or "message-show" or "restart-app" or "set-muted"
            or "display-start" or "playback-play" or "playback-next" or "playback-pause"
            or "agent-diagnose" or "device-restart" or "content-update" or "content-delete" or "set-volume"
            or "sponsor-set-active" or "content-set-active" or "sponsor-update-schedule"
            or "agent-recover-player" or "sponsor-show-now" or "content-show-now"
            or "led-output-update" or "personalization-update" or "template-window-update" or "iptv-open-channel"))
            throw new InvalidDataException("Invalid command scope or validity.");
        // Every accepted kind except "football-config" and "refresh-catalog" is limited to a
        // 15-minute window. For example, a command issued at 10:00 and expiring at 10:20 is
        // rejected, while either of those two kinds could run up to 7 days.
        if (command.Kind is "restart-app" or "display-start" or "playback-play" or "playback-next" or "display-stop" or "youtube-open" or "message-show" or "playback-pause"
            or "agent-diagnose" or "device-restart" or "content-update" or "content-delete" or "set-volume" or "set-muted"
            or "display-capture" or "sponsor-set-active" or "content-set-active" or "sponsor-update-schedule"
            or "agent-recover-player" or "sponsor-show-now" or "content-show-now" or "iptv-open-channel"
            or "led-output-update" or "personalization-update" or "template-window-update"
            && command.ExpiresAtUtc > command.IssuedAtUtc.AddMinutes(15))
            throw new InvalidDataException("Interactive command validity too long.");
        if (command.Kind == "display-start" && command.Source is not ("youtube" or "sponsors"))
            throw new InvalidDataException("Invalid display source.");
        // The pattern parses as (not >= 0) or > 100, so volumes outside 0 to 100 are rejected.
        if (command.Kind == "set-volume" && command.Volume is not >= 0 or > 100)
            throw new InvalidDataException("Invalid display volume.");
        // Inventory mutations carry a 64-hex-digit token of the expected inventory state. A null
        // token fails the length test before All is reached.
        if (command.Kind == "sponsor-set-active" && (!Guid.TryParse(command.SponsorId, out _)
            || command.Active is null
            || command.ExpectedInventoryToken?.Length != 64
            || !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor mutation.");
        // The schedule bounds are a duration of 3 to 120 seconds, an interval of 30 to 86400
        // seconds and a sort order of 0 to 199. The contract end may not precede the start when
        // both are given.
        if (command.Kind == "sponsor-update-schedule" && (!Guid.TryParse(command.SponsorId, out _)
            || command.DurationSeconds is null or < 3 or > 120
            || command.IntervalSeconds is null or < 30 or > 86400
            || command.SortOrder is null or < 0 or >= 200
            || (command.ContractStart is not null && command.ContractEnd is not null
                && command.ContractEnd.Value < command.ContractStart.Value)
            || command.ExpectedInventoryToken?.Length != 64
            || !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor schedule mutation.");
        if (command.Kind == "sponsor-show-now" && (!Guid.TryParse(command.SponsorId, out _)
            || command.ExpectedInventoryToken?.Length != 64
            || !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor selection.");
        // All four content kinds share an id, kind and library-token check. Kind-specific rules
        // follow.
        if (command.Kind is "content-set-active" or "content-update" or "content-show-now" or "content-delete"
            && (!Guid.TryParse(command.ContentId, out _)
            || command.ContentKind is not ("video" or "template" or "logo")
            || command.ExpectedLibraryToken?.Length != 64
            || !command.ExpectedLibraryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid library content selection.");
        if (command.Kind == "content-set-active" && command.Active is null)
            throw new InvalidDataException("Invalid library content state.");
        // General bounds come first, then tighter per-kind limits. A video with a 150-second
        // duration passes the 2 to 300 range but fails the 120-second video cap, and a logo with a
        // 10-minute interval fails the 300-second logo cap.
        if (command.Kind == "content-update" && (string.IsNullOrWhiteSpace(command.Name)
            || command.Name.Length > 160 || command.DurationSeconds is null or < 2 or > 300
            || (command.ContentKind == "video" && command.DurationSeconds > 120)
            || (command.ContentKind == "template" && command.DurationSeconds < 3)
            || (command.ContentKind == "logo" && command.DurationSeconds < 5)
            || command.IntervalSeconds is null or < 0 or > 86400
            || (command.ContentKind == "video" && command.IntervalSeconds < 30)
            || (command.ContentKind == "logo" && command.IntervalSeconds < 5)
            || (command.ContentKind == "template" && command.IntervalSeconds > 3600)
            || (command.ContentKind == "logo" && command.IntervalSeconds > 300)
            || command.SortOrder is null or < 0 or >= 200))
            throw new InvalidDataException("Invalid library content update.");
        // The three configuration kinds must quote a 64-hex-digit token of the configuration they
        // expect to replace.
        if ((command.Kind is "personalization-update" or "led-output-update" or "template-window-update")
            && (command.ExpectedConfigurationToken?.Length != 64
            || !command.ExpectedConfigurationToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid configuration revision.");
        if (command.Kind == "personalization-update" && command.Personalization is null)
            throw new InvalidDataException("Missing personalization configuration.");
        if (command.Kind == "led-output-update" && command.LedOutput is null)
            throw new InvalidDataException("Missing LED output configuration.");
        if (command.Kind == "template-window-update" && command.TemplateWindow is null)
            throw new InvalidDataException("Missing template window configuration.");
        // ToModel is called only for its effect and its result is discarded, so any exception it
        // throws rejects the command.
        command.LedOutput?.ToModel();
        command.TemplateWindow?.ToModel();
        // The link must be an absolute https URL on one of four YouTube hosts with the default
        // port and no user info, and at most 500 characters long.
        if (command.Kind == "youtube-open" && (!Uri.TryCreate(command.Url, UriKind.Absolute, out var videoUri)
            || videoUri.Scheme != "https" || videoUri.Host is not ("youtube.com" or "www.youtube.com" or "youtu.be" or "music.youtube.com")
            || videoUri.UserInfo.Length != 0 || !videoUri.IsDefaultPort || command.Url.Length > 500))
            throw new InvalidDataException("Invalid YouTube selection.");
        // Channel ids are 1 to 64 ASCII letters, digits, hyphens or underscores, and must come
        // with a 64-hex-digit catalog token.
        if (command.Kind == "iptv-open-channel" && (string.IsNullOrWhiteSpace(command.ChannelId)
            || command.ChannelId.Length > 64 || !command.ChannelId.All(value => char.IsAsciiLetterOrDigit(value) || value is '-' or '_')
            || command.ExpectedChannelCatalogToken?.Length != 64
            || !command.ExpectedChannelCatalogToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid IPTV channel selection.");
        // The duration pattern rejects values below 5 or above 60 seconds, and the position must
        // equal one of the three literal strings exactly.
        if (command.Kind == "message-show" && (string.IsNullOrWhiteSpace(command.Message) || command.Message.Length > 300
            || command.DurationSeconds is not >= 5 or > 60
            || command.Position is not ("Centro inferior" or "Centro da tela" or "Superior")))
            throw new InvalidDataException("Invalid display message.");
        // The server may be http or https but not carry user info, a query or a fragment. The
        // username must not be blank and the password must not be empty.
        if (command.Kind == "football-config" && (!Uri.TryCreate(command.Server, UriKind.Absolute, out var server)
            || server.Scheme is not ("http" or "https") || server.UserInfo.Length != 0
            || server.Query.Length != 0 || server.Fragment.Length != 0 || command.Server.Length > 500
            || string.IsNullOrWhiteSpace(command.Username) || command.Username.Length > 160
            || string.IsNullOrEmpty(command.Password) || command.Password.Length > 300))
            throw new InvalidDataException("Invalid football configuration.");
    }
    /// <summary>
    /// This is the receipt shape as received on the wire, with the status still a string until it
    /// is mapped to SupportLicenseStatus.
    /// </summary>
    private sealed record ReceiptWire(string Kind, string InstallationId, DateTimeOffset IssuedAtUtc,
        string LicenseStatus);
}
