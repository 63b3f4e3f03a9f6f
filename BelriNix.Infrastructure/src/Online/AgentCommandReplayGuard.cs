/*
 * Keeps a small JSON state file recording the last accepted command and its issue time, and uses
 * it to refuse repeated or older commands. LoadAndMigrate reads the file and gives any state that
 * has a command ID but no issue time a fallback issue time, then writes that migrated form back. A
 * missing file yields an empty state, while an unreadable or malformed one is replaced by a
 * "state-invalid" record. Begin checks a command through CanAccept and returns the next state,
 * which the caller persists with Save.
 */
namespace BelriNix.Infrastructure.Online;

/// <summary>Persistent ordering state for pull commands; a new watermark rejects older signed offline commands.</summary>
public sealed record AgentCommandState(string? CommandId, string Status, int? DiskFreeMb, DateTimeOffset? LastIssuedAtUtc = null);

public static class AgentCommandReplayGuard
{
    public const int MaximumStateBytes = 64 * 1024;

    public static AgentCommandState LoadAndMigrate(string path, DateTimeOffset now)
    {
        // The floor starts at the current time and moves forward to the file's last write time if
        // that is later, so a migrated watermark is never earlier than now.
        var legacyFloor = now;
        try
        {
            try
            {
                File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder yields an empty state with no watermark and no last
                // command ID.
                return new AgentCommandState(null, "none", null);
            }
            catch (DirectoryNotFoundException)
            {
                return new AgentCommandState(null, "none", null);
            }

            var lastWrite = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            if (lastWrite > legacyFloor) legacyFloor = lastWrite;
            if (new FileInfo(path).Length > MaximumStateBytes) throw new InvalidDataException("Agent anti-replay state is oversized.");
            var json = File.ReadAllText(path);
            var deserialized = System.Text.Json.JsonSerializer.Deserialize<AgentCommandState>(
                json, Online.SupportProtocol.Json)
                ?? throw new InvalidDataException("Agent anti-replay state is empty.");
            var migrated = Parse(json, legacyFloor);
            // Only states holding a command ID without an issue time are rewritten, so the floor
            // assigned on this load stays fixed on later loads.
            if (deserialized.CommandId is not null && deserialized.LastIssuedAtUtc is null) Save(path, migrated);
            return migrated;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException
            or UnauthorizedAccessException or InvalidDataException or System.Security.SecurityException)
        {
            // The reset state keeps the floor as its watermark, so after a bad file only commands
            // issued after that moment pass CanAccept; a failure to save it is ignored.
            var invalid = new AgentCommandState(null, "state-invalid", null, legacyFloor);
            try { Save(path, invalid); }
            catch (Exception saveException) when (saveException is IOException
                or UnauthorizedAccessException or System.Security.SecurityException) { }
            return invalid;
        }
    }

    public static AgentCommandState Parse(string json, DateTimeOffset legacyFloorUtc)
    {
        var state = System.Text.Json.JsonSerializer.Deserialize<AgentCommandState>(
            json, Online.SupportProtocol.Json)
            ?? throw new InvalidDataException("Agent anti-replay state is empty.");
        if (string.IsNullOrWhiteSpace(state.Status)
            || state.CommandId is not null && string.IsNullOrWhiteSpace(state.CommandId))
        {
            throw new InvalidDataException("Agent anti-replay state is malformed.");
        }

        return state.CommandId is not null && state.LastIssuedAtUtc is null
            ? state with { LastIssuedAtUtc = legacyFloorUtc }
            : state;
    }

    /// <summary>
    /// A command passes only if its ID differs from the last one by ordinal comparison and its
    /// issue time is strictly after the watermark. For example, with a 10:00 watermark, a command
    /// issued at 10:00 is rejected and one at 10:01 is accepted.
    /// </summary>
    public static bool CanAccept(string? lastCommandId, DateTimeOffset? watermarkUtc, SupportCommand command) =>
        !StringComparer.Ordinal.Equals(command.Id, lastCommandId)
        && (watermarkUtc is null || command.IssuedAtUtc > watermarkUtc.Value);

    public static AgentCommandState Begin(AgentCommandState state, SupportCommand command)
    {
        if (!CanAccept(state.CommandId, state.LastIssuedAtUtc, command)) throw new InvalidDataException("Stale Agent command.");
        return state with { CommandId = command.Id, Status = "executing", LastIssuedAtUtc = command.IssuedAtUtc };
    }

    public static void Save(string path, AgentCommandState state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (string.IsNullOrWhiteSpace(state.Status)) throw new ArgumentException("Agent status is required.", nameof(state));
        DurableFile.WriteAllTextAtomic(path, System.Text.Json.JsonSerializer.Serialize(state, Online.SupportProtocol.Json));
    }
}
