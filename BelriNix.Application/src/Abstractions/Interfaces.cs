/*
 * Declares the contracts the application layer works through: control of an embedded YouTube
 * player, time and delay sources, device keys and installation identity, license policy, state,
 * validation and token signature checks, audit logging, local settings, mobile device records, and
 * media and logo import and conversion. It also defines small records that cross these boundaries:
 * the result of a media import and the data for sponsor playback completion or failure. Only the
 * player controller carries behavior here, in two default methods; everything else is pure
 * contract.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

/// <summary>
/// Returned by IMediaImportService.ImportAsync. Status is a plain string, so its allowed values are
/// set by whatever produces the record.
/// </summary>
public sealed record ImportedMedia(Guid Id, string OriginalName, string InternalPath, string Sha256, long SizeBytes, string OriginalFormat, string Status);

/// <summary>
/// Every player operation is asynchronous and cancellable, and GetStateAsync reports the player
/// state as a string rather than an enum.
/// </summary>
public interface IYouTubeController
{
    Task InitializeAsync(CancellationToken cancellationToken);
    Task LoadVideoAsync(string videoId, CancellationToken cancellationToken);
    Task LoadPlaylistAsync(string playlistId, CancellationToken cancellationToken);

    /// <summary>
    /// The default forwards to LoadVideoAsync with the same videoId and token and drops playlistId
    /// and zeroBasedIndex. An implementation that does not override it therefore loads the item as
    /// a standalone video, whether or not an index is given.
    /// </summary>
    Task LoadPlaylistItemAsync(string playlistId, string videoId, int? zeroBasedIndex, CancellationToken cancellationToken)
        => LoadVideoAsync(videoId, cancellationToken);

    Task PlayAsync(CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task SetVolumeAsync(int volume, CancellationToken cancellationToken);
    Task<string> GetStateAsync(CancellationToken cancellationToken);
    Task<double> GetCurrentTimeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The default returns an already completed task without seeking, so callers get no error and
    /// no position change unless the implementation overrides it.
    /// </summary>
    Task SeekAsync(double seconds, CancellationToken cancellationToken) => Task.CompletedTask;
    Task ReloadAsync(CancellationToken cancellationToken);
}

/// <summary>
/// VideoId is required on completion but nullable on failure, so a failure can be reported without
/// being tied to a video.
/// </summary>
public sealed record SponsorPlaybackCompletedEventArgs(Guid VideoId, TimeSpan ActualDuration, bool TimedOut);
public sealed record SponsorPlaybackFailedEventArgs(Guid? VideoId, string ErrorCode);

/// <summary>
/// IClock and IDelayProvider put the current time and waiting behind injected interfaces instead of
/// direct calls to DateTimeOffset.UtcNow or Task.Delay.
/// </summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public interface IDelayProvider
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>
/// SignAsync and DecryptAsync take only the data, so the implementation chooses the key.
/// ExportPublicKey is synchronous and needs the material from GetOrCreateAsync.
/// </summary>
public interface IDeviceKeyService
{
    Task<DeviceKeyMaterial> GetOrCreateAsync(CancellationToken cancellationToken = default);
    string ExportPublicKey(DeviceKeyMaterial material);
    Task<byte[]> SignAsync(byte[] data, CancellationToken cancellationToken = default);
    Task<byte[]> DecryptAsync(byte[] data, CancellationToken cancellationToken = default);
}

public interface IInstallationIdentityRepository
{
    Task<InstallationIdentity?> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(InstallationIdentity identity, CancellationToken cancellationToken = default);
}

public interface IInstallationIdentityService
{
    Task<InstallationIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Every check is a synchronous function of a LicenseState the caller passes in. None of them loads
/// state itself.
/// </summary>
public interface ILicensePolicyService
{
    bool CanOpenApplication(LicenseState state);
    bool CanStartDisplay(LicenseState state);
    bool CanUseRemoteControl(LicenseState state);
    bool CanCreateSchedule(LicenseState state);
    bool CanShowSponsor(LicenseState state);
    bool CanShowMessage(LicenseState state);
    bool CanAccessBackup(LicenseState state);
    bool CanAccessDiagnostics(LicenseState state);
    bool CanAccessLicenseScreen(LicenseState state);
    LicenseRestrictions GetCurrentRestrictions(LicenseState state);
}

public interface ILicenseStateRepository
{
    Task<LicenseState> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicenseState state, CancellationToken cancellationToken = default);
}

public interface IDeviceRegistrationService
{
    bool IsEnabled { get; }
    Task<bool> RegisterAsync(InstallationIdentity identity, string? activationCode = null, CancellationToken cancellationToken = default);
}

public interface IDeviceStatusSnapshotRepository
{
    Task SaveAsync(DeviceStatusSnapshot snapshot, CancellationToken cancellationToken = default);
    Task<DeviceStatusSnapshot?> GetLastAsync(CancellationToken cancellationToken = default);
}

public interface IDeviceStatusProvider
{
    Task<DeviceStatusSnapshot> CaptureAsync(CancellationToken cancellationToken = default);
}

public interface ILicenseValidationService
{
    bool IsEnabled { get; }
    Task<LicenseState> ValidateAsync(LicenseState current, CancellationToken cancellationToken = default);
}

/// <summary>
/// TryValidateSigned follows the Try pattern: the bool gives the outcome and error carries the
/// reason. The caller supplies the installation and device IDs the payload is checked against.
/// </summary>
public interface ILicenseTokenValidator
{
    bool TryValidateStructure(SignedLicenseTokenPayload payload, out string error);
    bool TryValidateSigned(string payloadJson, string signatureBase64, string backendPublicKeyBase64, Guid expectedInstallationId, Guid expectedDeviceId, out SignedLicenseTokenPayload? payload, out string error);
}

/// <summary>
/// Takes raw bytes and a PEM key, while TryValidateSigned receives base64 strings.
/// </summary>
public interface IEd25519PublicKeyVerifier
{
    bool Verify(byte[] data, byte[] signature, string publicKeyPem);
}

public interface ILocalAuditLogRepository
{
    /// <summary>
    /// The caller supplies occurredAtUtc, so the repository does not stamp the entry time itself.
    /// </summary>
    Task AppendAsync(string action, string result, string? reason, Guid installationId, Guid deviceId, DateTimeOffset occurredAtUtc, CancellationToken cancellationToken = default);
}

public interface ILocalSettingsRepository
{
    Task<LocalGeneralSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LocalGeneralSettings settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// Published player configuration is read and written separately from the editable general
    /// settings.
    /// </summary>
    Task<PublishedPlayerConfiguration> GetPublishedAsync(CancellationToken cancellationToken = default);
    Task PublishAsync(PublishedPlayerConfiguration configuration, CancellationToken cancellationToken = default);
}

public interface IMobileDeviceRepository
{
    Task<IReadOnlyList<AuthorizedMobileDevice>> GetAllAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(AuthorizedMobileDevice device, CancellationToken cancellationToken = default);
}

public interface IMediaPathProvider { string GetProcessedPath(Guid id); }
public interface ILogoImportService { Task<ImportedLogo> ImportAsync(string sourcePath, CancellationToken cancellationToken); }
public interface IMediaImportService { Task<ImportedMedia> ImportAsync(string sourcePath, CancellationToken cancellationToken); }
/// <summary>
/// Progress is reported through the caller's IProgress&lt;double&gt;; the scale of the values is
/// left to the implementation.
/// </summary>
public interface IMediaConversionService { Task ConvertAsync(string inputPath, string outputPath, IProgress<double> progress, CancellationToken cancellationToken); }
