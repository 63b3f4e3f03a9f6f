/*
 * Checks signed support envelopes, and the commands, module configurations and receipts carried in
 * them, before any of them is acted on; it also checks downloaded update packages. Each entry
 * point first calls VerifyEnvelope, which bounds and decodes the Base64 payload, checks its
 * signature and returns the decoded bytes. The caller then deserializes them as JSON with the
 * shared Json options and applies rules keyed to this installation's id and the caller's clock.
 * VerifyPackageAsync relies on the size and hash that Validate accepted for an update command, and
 * SupportRestartPolicy ties a restart request to the running executable and its parent process.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;
public static class SupportProtocol
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so every payload
    /// deserialized here must follow that shape.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string FunctionsUrl = "https://www.player-vendor.example/.netlify/functions";
    /// <summary>
    /// An envelope must carry exactly this key id, or VerifyEnvelope rejects it before any
    /// decoding.
    /// </summary>
    public const string KeyId = "norrovio-license-v1";
    public static string Root => Path.Combine(ProductDataPaths.LocalRoot, "support");

    /// <summary>
    /// The order matters: the signature is checked before deserializing, so unsigned bytes never
    /// reach the JSON reader, and the scope and expiry rules run last. A null result from the
    /// deserializer, such as a JSON literal null, is rejected as an empty command.
    /// </summary>
    public static SupportCommand Validate(SupportEnvelope envelope, Guid installationId, DateTimeOffset now, string? publicKey=null)
    {
        var bytes = VerifyEnvelope(envelope, publicKey);
        var command = JsonSerializer.Deserialize<SupportCommand>(bytes, Json) ?? throw new InvalidDataException("Empty command.");
        ValidateCommand(command, installationId, now); 
        return command;
    }

    /// <summary>
    /// Same checks as the other entry points, with a larger 131072-character payload limit, and no
    /// deserialization or further validation.
    /// </summary>
    internal static byte[] VerifyContentEnvelope(SupportEnvelope envelope, string? publicKey = null) =>
        VerifyEnvelope(envelope, publicKey, maxLength: 131072);

    public static RemoteModuleConfiguration ValidateModules(
        SupportEnvelope envelope, Guid installationId, DateTimeOffset now, string? publicKey = null)
    {
        var bytes = VerifyEnvelope(envelope, publicKey, maxLength: 32768);
        var configuration = JsonSerializer.Deserialize<RemoteModuleConfiguration>(bytes, Json)
            ?? throw new InvalidDataException("Missing module configuration.");
        // The number of defined module values caps the map size, so a configuration can't list
        // more entries than there are modules.
        var known = Enum.GetValues<PlayerModule>().Length;
        // The issue time may be up to five minutes in the future, which tolerates clock skew, but
        // it has no lower bound here. Keys are parsed case-sensitively, and Enum.TryParse also
        // accepts numeric strings such as "2".
        if (configuration.Kind != "module-config" ||
            !Guid.TryParse(configuration.InstallationId, out var parsed) || parsed != installationId ||
            configuration.Revision < 0 || configuration.IssuedAtUtc > now.AddMinutes(5) ||
            configuration.Modules.Count > known || configuration.Modules.Keys
                .Any(key => !Enum.TryParse<PlayerModule>(key, false, out _)))
            throw new InvalidDataException("Invalid module configuration.");
        return configuration;
    }

    /// <summary>
    /// maxLength limits the Base64 text, not the decoded bytes. The default of 16384 characters
    /// decodes to at most 12288 bytes. The 88-character signature length is the Base64 form of a
    /// 64-byte signature, including padding.
    /// </summary>
    private static byte[] VerifyEnvelope(SupportEnvelope envelope, string? publicKey = null, int maxLength = 16 * 1024)
    {
        if (envelope.KeyId != KeyId || string.IsNullOrEmpty(envelope.Payload) || envelope.Payload.Length > maxLength ||
            string.IsNullOrEmpty(envelope.Signature) || envelope.Signature.Length is not 88)
            throw new InvalidDataException("Invalid command envelope.");
        // Base64 failures are reported as InvalidDataException.
        byte[] bytes;
        byte[] signature;
        try
        {
            bytes = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException) { throw new InvalidDataException("Invalid command encoding."); }
        // The signature must cover this prefix line followed by the payload bytes, so a signature
        // made over the bare payload, or with a different prefix, fails to verify.
        var message = Encoding.UTF8.GetBytes("BelriNix.Support.v1\n").Concat(bytes).ToArray();
        // A caller-supplied key replaces the embedded default, which lets callers verify against
        // another key.
        if (!new Ed25519Verifier().Verify(message, signature, publicKey ?? "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA5hCrk8k549Plqz+hQk5Mpw/Sdv+eG20YBIbDtqSLrro=\n-----END PUBLIC KEY-----")) throw new InvalidDataException("Invalid command signature.");
        return bytes;
    }

    /// <summary>
    /// Receipts are checked only against the embedded default key. Unlike commands, the issue time
    /// must be within five minutes either way: issued at 10:00 and checked at 10:06 gives a
    /// 6-minute difference, so the receipt is rejected.
    /// </summary>
    public static void ValidateReceipt(SupportEnvelope envelope, Guid installationId, DateTimeOffset now)
    {
        var receipt = JsonSerializer.Deserialize<Receipt>(VerifyEnvelope(envelope), Json) ?? throw new InvalidDataException("Missing support receipt.");
        if (receipt.Kind != "receipt" || !Guid.TryParse(receipt.InstallationId, out var recipient) || recipient != installationId || (now - receipt.IssuedAtUtc).Duration()>TimeSpan.FromMinutes(5))
            throw new InvalidDataException("Invalid support receipt.");
    }

    private static void ValidateCommand(SupportCommand command, Guid installationId, DateTimeOffset now)
    {
        // These kinds get the 15-minute validity cap below. update, football-config,
        // refresh-catalog and reconnect-tv are accepted kinds but are not listed here, so they
        // keep up to seven days.
        bool ImmediateKind(string? k) => k is "restart-app" or "reset-pin" or "set-muted" or "display-start" or "display-capture" or "display-stop" or "playback-play" or "playback-next" or "playback-pause" or "youtube-open" or "message-show"
            or "agent-diagnose" or "device-restart" or "set-volume" or "sponsor-set-active" or "sponsor-update-schedule"
            or "agent-recover-player" or "sponsor-show-now" or "iptv-open-channel";
        // A command must name this installation, must not be expired, must expire after it was
        // issued, and may live at most seven days. Kinds outside the list are refused.
        if (!Guid.TryParse(command.Id, out _) ||
            !Guid.TryParse(command.InstallationId, out var recipient) ||
            recipient != installationId ||
            command.IssuedAtUtc > now.AddMinutes(5) || command.ExpiresAtUtc <= now ||
            command.ExpiresAtUtc > command.IssuedAtUtc.AddDays(7) || command.ExpiresAtUtc <= command.IssuedAtUtc ||
            command.Kind is not (
                "update" or "football-config" or "refresh-catalog" or "display-capture" or "reconnect-tv" or "display-stop" or "youtube-open" or "message-show" or "restart-app" or "reset-pin" or "set-muted" or "display-start" or "playback-play" or "playback-next" or "playback-pause" or "agent-diagnose" or "device-restart" or "set-volume" or "sponsor-set-active" or "sponsor-update-schedule" or "agent-recover-player" or "sponsor-show-now" or "iptv-open-channel"))
            throw new InvalidDataException("Invalid command scope or validity.");
        // Keep interactive command replay bounded. Catalog and package operations
        // keep their wider validity windows, while UI, media, sponsor and recovery
        // commands must not be reusable hours later.
        if (ImmediateKind(command.Kind) &&
            command.ExpiresAtUtc > command.IssuedAtUtc.AddMinutes(15))
            throw new InvalidDataException("Interactive command validity too long.");
        // Because && binds tighter than ||, the first clause rejects a null PIN or one outside 6
        // to 12 characters. The second clause is reached only for a 6 to 12 character PIN and
        // requires every character to be an ASCII digit, so "12345a" fails.
        if (command.Kind is "reset-pin" && command.Pin is not { Length: >=6 and <=12 } ||
            command.Kind == "reset-pin" && !command.Pin!.All(char.IsAsciiDigit))
            throw new InvalidDataException("Invalid support PIN.");
        if (command.Kind == "display-start" && command.Source is not ("youtube" or "sponsors")) throw new InvalidDataException("Invalid display source.");
        if (command.Kind == "set-volume" && command.Volume is not (>= 0 and <= 100))
            throw new InvalidDataException("Invalid display volume.");
        // A null token makes the ?.Length comparison true and is rejected; otherwise exactly 64
        // hex digits of either case are needed. The same token rule recurs for the other sponsor
        // kinds.
        if (command.Kind == "sponsor-set-active" &&
            (!Guid.TryParse(command.SponsorId, out _) || command.Active is null ||
             command.ExpectedInventoryToken?.Length != 64 || !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor mutation.");
        // The contract order is checked only when both dates are present; either one may be null
        // on its own.
        if (command.Kind == "sponsor-update-schedule" &&
            (!Guid.TryParse(command.SponsorId, out _) || command.DurationSeconds is not (>= 3 and <= 120) ||
             command.IntervalSeconds is not (>= 30 and <= 86400) || command.SortOrder is not (>= 0 and < 200) ||
             command.ContractStart is not null && command.ContractEnd is not null && command.ContractEnd < command.ContractStart ||
             command.ExpectedInventoryToken?.Length != 64 || !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor schedule mutation.");
        if (command.Kind == "sponsor-show-now" &&
            (!Guid.TryParse(command.SponsorId, out _) || command.ExpectedInventoryToken?.Length != 64 ||
             !command.ExpectedInventoryToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid sponsor selection.");
        if (command.Kind == "youtube-open")
        {
            // Url can't be null past TryCreate, so the length check is reached only for a parsed
            // absolute https URL on one of the listed hosts, with no user info and the default
            // port.
            if (!Uri.TryCreate(command.Url, UriKind.Absolute, out var youtube) || youtube.Scheme != "https" || youtube.Host is not ("youtube.com" or "www.youtube.com" or "youtu.be" or "music.youtube.com") || youtube.UserInfo.Length != 0 || !youtube.IsDefaultPort ||
                command.Url.Length > 500)
                throw new InvalidDataException("Invalid YouTube selection.");
        }
        // A channel id is 1 to 64 characters of ASCII letters, digits, '-' or '_', so a blank id
        // or one containing '.' is rejected.
        if (command.Kind == "iptv-open-channel" &&
            (string.IsNullOrWhiteSpace(command.ChannelId) ||
             command.ChannelId.Length > 64 || !command.ChannelId.All(value =>
                char.IsAsciiLetterOrDigit(value) || value is '-' or '_') ||
             command.ExpectedChannelCatalogToken?.Length != 64 ||
             !command.ExpectedChannelCatalogToken.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid IPTV channel selection.");
        // The position must match one of the three strings exactly, including case and accents.
        if (command.Kind == "message-show" && (string.IsNullOrWhiteSpace(command.Message) || command.Message.Length > 300 ||
            command.DurationSeconds is not (>= 5 and <= 60) || command.Position is not ("Centro inferior" or "Centro da tela" or "Superior")))
            throw new InvalidDataException("Invalid display message.");
        // Unlike the other URL checks, plain http is allowed and any host or port is accepted, but
        // the URL must carry no user info, query or fragment.
        if (command.Kind == "football-config" &&
            (!Uri.TryCreate(command.Server, UriKind.Absolute, out var server) ||
             server.Scheme is not ("http" or "https") || server.UserInfo.Length != 0 ||
             server.Query.Length != 0 || server.Fragment.Length != 0 ||
             command.Server.Length > 500 || string.IsNullOrWhiteSpace(command.Username) ||
             command.Username.Length > 160 || string.IsNullOrEmpty(command.Password) ||
             command.Password.Length > 300))
            throw new InvalidDataException("Invalid football configuration.");
        if (command.Kind == "update")
        {
            if (!Version.TryParse(command.Version, out _) || command.Version.Split('.').Length != 3 ||
                command.Size <= 0 || command.Sha256?.Length != 64 || !command.Sha256.All(Uri.IsHexDigit) ||
                !Uri.TryCreate(command.Url, UriKind.Absolute, out var package) || package.Scheme != "https" ||
                package.Host is not ("player-vendor.example" or "www.player-vendor.example") || package.UserInfo.Length != 0 ||
                !package.IsDefaultPort || command.NotBeforeUtc is null || command.NotAfterUtc is null ||
                command.NotAfterUtc <= command.NotBeforeUtc || command.NotAfterUtc > command.ExpiresAtUtc)
                throw new InvalidDataException("Invalid update package or maintenance window.");
        }
    }

    private sealed record Receipt(string Kind, string InstallationId, DateTimeOffset IssuedAtUtc);

    /// <summary>
    /// The precondition is a command already accepted by Validate as an update, since Sha256 is
    /// required to be present only for that kind.
    /// </summary>
    public static async Task VerifyPackageAsync(string path, SupportCommand command, CancellationToken token = default)
    {
        // Comparing sizes first rejects a wrong-length file without reading it for hashing.
        if (new FileInfo(path).Length != command.Size) throw new InvalidDataException("Package size mismatch.");
        await using var stream = File.OpenRead(path);
        var actual = await SHA256.HashDataAsync(stream, token);
        // FixedTimeEquals compares in time independent of where the bytes differ and returns false
        // for arrays of unequal length.
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(command.Sha256!))) throw new InvalidDataException("Package hash mismatch.");
    }
}

public static class SupportRestartPolicy
{
    /// <summary>
    /// Both the executable recorded in the request and the path actually running must resolve,
    /// case-insensitively, to the expected executable in helperDirectory. The parent's recorded
    /// start ticks must also match and its pid must be positive, which binds the request to one
    /// process instance. On success it returns the resolved target path.
    /// </summary>
    public static string ValidateTarget(SupportUpdateRequest request, string helperDirectory, string runningPath, long startedUtcTicks)
    {
        var target = Path.GetFullPath(Path.Combine(helperDirectory, "NORROVIO.Player.exe"));
        if (!Path.GetFullPath(request.PreviousExecutable).Equals(target, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFullPath(runningPath).Equals(target, StringComparison.OrdinalIgnoreCase) || request.ParentStartedUtcTicks != startedUtcTicks || request.ParentPid <= 0)
            throw new InvalidDataException("Recovery process identity mismatch.");
        return target;
    }
}
/// <summary>
/// The envelope plus the identity of the parent process that ValidateTarget compares against the
/// running process.
/// </summary>
public sealed record SupportUpdateRequest(
    SupportEnvelope Envelope,
    Guid InstallationId,
    int ParentPid,
    long ParentStartedUtcTicks,
    string PreviousExecutable);

public sealed record SupportUpdateResult(string CommandId, string Status);
