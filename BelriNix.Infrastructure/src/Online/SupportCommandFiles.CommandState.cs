using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using BelriNix.Infrastructure.Updates;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Replay state of the player's remote commands: command-state.json is the canonical record, and
/// result.json with last-command-issued.txt keep the older two-file form beside it. A command id
/// runs once, and only a command issued after the last one is accepted.
/// </summary>
public static partial class SupportCommandFiles
{
    private const string CommandStateFileName = "command-state.json";
    private const string ResultFileName = "result.json";
    private const string WatermarkFileName = "last-command-issued.txt";
    private const int MaximumStateBytes = 64 * 1024;
    private static readonly string[] TerminalStatuses = ["applied", "failed", "rolled-back"];

    /// <summary>
    /// The startup read: the recovered state, with a command left "executing" by a process that
    /// ended marked failed, so the panel sees a final state and the command never runs twice.
    /// </summary>
    public static SupportCommandState? LoadCommandStateForStartup(DateTimeOffset now)
    {
        var state = LoadCommandStateOrRecover(now);
        if (state is not { Status: "executing" }) return state;
        var failed = state with { Status = "failed" };
        WriteCommandState(failed);
        return failed;
    }

    /// <summary>
    /// Reads the canonical state, taking a newer status that WriteResult left in result.json for
    /// the same command. Without a canonical file the two-file form is promoted; an unreadable or
    /// oversized state becomes a failed barrier dated at least now, so older commands stay refused.
    /// </summary>
    public static SupportCommandState? LoadCommandStateOrRecover(DateTimeOffset now, string? supportRoot = null)
    {
        var root = supportRoot ?? SupportProtocol.Root;
        var canonicalPath = Path.Combine(root, CommandStateFileName);
        var resultPath = Path.Combine(root, ResultFileName);
        var watermarkPath = Path.Combine(root, WatermarkFileName);
        try
        {
            var result = File.Exists(resultPath)
                ? JsonSerializer.Deserialize<SupportCommandResult>(ReadLimited(resultPath), SupportProtocol.Json)
                : null;
            if (File.Exists(canonicalPath))
            {
                var canonical = ParseCommandState(ReadLimited(canonicalPath));
                // Only read here: writing the merge back could overwrite a status or a newer command
                // that another thread or the helper records at the same moment.
                return result is not null && result.CommandId == canonical.CommandId && !string.IsNullOrWhiteSpace(result.Status)
                    ? canonical with { Status = result.Status }
                    : canonical;
            }

            DateTimeOffset? watermark = File.Exists(watermarkPath)
                ? DateTimeOffset.Parse(File.ReadAllText(watermarkPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : null;
            if (watermark is null && result is null) return null;
            var promoted = new SupportCommandState(watermark ?? now, result?.CommandId ?? "legacy-watermark", result?.Status ?? "failed");
            WriteCommandState(promoted, root);
            return promoted;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException
            or FormatException or InvalidDataException)
        {
            Trace.TraceWarning("COMMAND_STATE_RECOVERED: {0}", exception.GetType().Name);
            var floor = now;
            foreach (var path in new[] { canonicalPath, resultPath, watermarkPath })
            {
                if (File.Exists(path) && new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) is var written && written > floor)
                    floor = written;
            }

            var barrier = new SupportCommandState(floor, "state-invalid", "failed");
            WriteCommandState(barrier, root);
            return barrier;
        }
    }

    public static SupportCommandState ParseCommandState(string json)
    {
        var state = JsonSerializer.Deserialize<SupportCommandState>(json, SupportProtocol.Json)
            ?? throw new JsonException("Command state is empty.");
        if (string.IsNullOrWhiteSpace(state.CommandId) || string.IsNullOrWhiteSpace(state.Status))
            throw new JsonException("Command state is malformed.");
        return state;
    }

    /// <summary>
    /// Writes the canonical file, then the result and the watermark, so both forms agree.
    /// </summary>
    public static void WriteCommandState(SupportCommandState state, string? supportRoot = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var root = supportRoot ?? SupportProtocol.Root;
        DurableFile.WriteAllTextAtomic(Path.Combine(root, CommandStateFileName), JsonSerializer.Serialize(state, SupportProtocol.Json));
        DurableFile.WriteAllTextAtomic(Path.Combine(root, ResultFileName),
            JsonSerializer.Serialize(new SupportCommandResult(state.CommandId, state.Status), SupportProtocol.Json));
        DurableFile.WriteAllTextAtomic(Path.Combine(root, WatermarkFileName), state.IssuedAtUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The later of the two by issue time; on a tie the durable state wins, since other processes
    /// record results there.
    /// </summary>
    public static SupportCommandState? SelectEffectiveState(SupportCommandState? durable, SupportCommandState? memory)
        => durable is null ? memory : memory is null || durable.IssuedAtUtc >= memory.IssuedAtUtc ? durable : memory;

    /// <summary>
    /// A new id issued strictly after the last command; with no history any command passes.
    /// </summary>
    public static bool CanAccept(SupportCommandState? state, SupportCommand command)
        => state is null || !StringComparer.Ordinal.Equals(command.Id, state.CommandId) && command.IssuedAtUtc > state.IssuedAtUtc;

    /// <summary>
    /// The same command and envelope, left unfinished ("accepted" or "waiting-idle") and not yet
    /// expired, may be carried on.
    /// </summary>
    public static bool CanResumeCommand(SupportCommandState? state, SupportCommand command, string fingerprint, DateTimeOffset now)
        => state is not null
            && StringComparer.Ordinal.Equals(command.Id, state.CommandId)
            && StringComparer.Ordinal.Equals(fingerprint, state.CommandFingerprint)
            && state.Status is "accepted" or "waiting-idle"
            && now < command.ExpiresAtUtc;

    public static SupportCommandState BeginValidatedCommand(SupportCommand command, string fingerprint, SupportCommandState? state)
    {
        if (!CanAccept(state, command)) throw new InvalidDataException("Stale remote command.");
        var begun = new SupportCommandState(command.IssuedAtUtc, command.Id, "accepted", command.Kind, fingerprint);
        WriteCommandState(begun);
        return begun;
    }

    public static SupportCommandState ResumeValidatedCommand(SupportCommand command, string fingerprint, SupportCommandState? state, DateTimeOffset now)
    {
        if (!CanResumeCommand(state, command, fingerprint, now)) throw new InvalidDataException("Remote command cannot be resumed.");
        var resumed = state! with { Status = "accepted", Kind = command.Kind };
        WriteCommandState(resumed);
        return resumed;
    }

    /// <summary>
    /// Removes temporaries left by interrupted atomic writes and the restart files of commands that
    /// are no longer in progress; the current unfinished command keeps its files.
    /// </summary>
    public static void SweepSupportArtifacts()
    {
        var root = SupportProtocol.Root;
        if (!Directory.Exists(root)) return;
        var current = LoadCommandStateOrRecover(DateTimeOffset.UtcNow);
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            var separator = name.IndexOf(".restart", StringComparison.Ordinal);
            var staleRestart = separator > 0 && Guid.TryParseExact(name[..separator], "D", out _)
                && (current is null || name[..separator] != current.CommandId || TerminalStatuses.Contains(current.Status));
            // A temporary younger than a minute may still be in another writer's hands (the helper's result).
            var temporary = name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && name.Length > 37
                && Guid.TryParseExact(name[^36..^4], "N", out _) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-1);
            if (!staleRestart && !temporary) continue;
            try { File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("SUPPORT_ARTIFACT_SWEEP_FAILED: {0}", exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// The distribution check: the declared version must be canonical (three parts) and match the
    /// player's file version, and the player must carry the trusted executable's Authenticode
    /// publisher, or, while a temporary unsigned release is active, both must be unsigned.
    /// </summary>
    public static bool TryValidatePlayerDistribution(string trustedExecutable, string playerPath, string declaredVersion,
        TemporaryUnsignedReleasePolicy? temporaryUnsignedPolicy, DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(trustedExecutable) || !File.Exists(playerPath)) return false;
            if (!Version.TryParse(declaredVersion, out var declared) || declared.Build < 0 || declared.Revision >= 0) return false;
            var info = FileVersionInfo.GetVersionInfo(playerPath);
            if (new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) != declared) return false;
            if (temporaryUnsignedPolicy?.IsActive(now) == true)
                AuthenticodeTrust.RequireUnsignedPortableExecutables([trustedExecutable, playerPath]);
            else
                AuthenticodeTrust.RequireSamePublisher(trustedExecutable, playerPath);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or Win32Exception or PlatformNotSupportedException or DllNotFoundException
            or EntryPointNotFoundException or ArgumentException)
        {
            Trace.TraceError("PLAYER_DISTRIBUTION_REJECTED: {0}", exception.GetType().Name);
            return false;
        }
    }

    private static string ReadLimited(string path)
    {
        if (new FileInfo(path).Length > MaximumStateBytes) throw new InvalidDataException("Command state is oversized.");
        return File.ReadAllText(path);
    }
}
