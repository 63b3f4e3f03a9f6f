/*
 * Moves a per-user data folder and a machine-wide configuration folder from a legacy product name
 * to the current one, then deletes the legacy folders. EnsureCompatibilityMigration drives every
 * step in a fixed order. It clears temporary files left by an interrupted run and copies or
 * compares the SQLite database through SQLite's backup API. It copies files that database rows
 * point to, rewrites the stored paths and copies plain files only where no current copy exists. It
 * then merges replay-guard state by freshness or stops on a conflict. A completion marker, written
 * only after all of this succeeds, makes later calls skip to deleting the legacy folders; most
 * failures throw InvalidDataException before that point, so the legacy sources stay in place for
 * the next start.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;

namespace BelriNix.Infrastructure;

public static partial class ProductDataPaths
{
    /// <summary>
    /// Folder name of the current identity, used under both the per-user root and the configuration
    /// root, so changing it moves every path built below.
    /// </summary>
    public const string ProductFolderName = "NORROVIO PLAYER";
    /// <summary>
    /// Folder name of the legacy identity; its trees are only read from during migration and are
    /// deleted once the completion marker exists.
    /// </summary>
    public const string LegacyProductFolderName = "BelriNix";
    /// <summary>
    /// Name of the file in the current local root whose presence means the migration finished; it
    /// is written after every migration step, so a crash before it leaves the whole run repeatable.
    /// </summary>
    internal const string CompatibilityMarkerFileName = ".legacy-migration-v2.complete";

    /// <summary>
    /// Per-user root that holds the database, the support state folder and the completion marker.
    /// </summary>
    public static string LocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductFolderName);

    /// <summary>
    /// Per-user legacy counterpart of LocalRoot.
    /// </summary>
    public static string LegacyLocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LegacyProductFolderName);

    /// <summary>
    /// Machine-wide configuration root under CommonApplicationData, as opposed to the per-user
    /// LocalRoot.
    /// </summary>
    public static string ConfigurationRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NORROVIO-AI",
        ProductFolderName,
        "configuration");

    /// <summary>
    /// Legacy counterpart of ConfigurationRoot, differing only in the product folder segment.
    /// </summary>
    public static string LegacyConfigurationRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NORROVIO-AI",
        LegacyProductFolderName,
        "configuration");

    /// <summary>
    /// Must stay equal to the currentDatabase path the migration builds from its localRoot
    /// argument, since the two are composed separately.
    /// </summary>
    public static string DatabasePath => Path.Combine(LocalRoot, "data", "norrovio-player.db");

    /// <summary>
    /// Only joins the name onto the current configuration root; it neither checks that the file
    /// exists nor that the name stays inside that root.
    /// </summary>
    public static string ResolveConfigurationFile(string fileName) =>
        Path.Combine(ConfigurationRoot, fileName);

    /// <summary>
    /// Performs the one-time migration from the BelriNix product identity
    /// and removes the legacy trees once the migration is complete.
    /// </summary>
    public static void EnsureCompatibilityMigration() =>
        EnsureCompatibilityMigration(
            LegacyLocalRoot,
            LocalRoot,
            LegacyConfigurationRoot,
            ConfigurationRoot);

    /// <summary>
    /// Taking the four roots as arguments lets the same steps run against any folders; the public
    /// overload supplies the real ones.
    /// </summary>
    internal static void EnsureCompatibilityMigration(
        string legacyLocalRoot,
        string localRoot,
        string legacyConfigurationRoot,
        string configurationRoot)
    {
        // Both current roots are created first so artifact cleanup, the marker write and the
        // copies below always have a folder to work in; an existing folder is left as it is.
        Directory.CreateDirectory(localRoot);
        Directory.CreateDirectory(configurationRoot);

        string marker = Path.Combine(localRoot, CompatibilityMarkerFileName);
        // Per-user files: the two connection and catalog files take new names, while the support
        // files keep theirs and only change root.
        var copyPairs = new List<(string Source, string Destination)>
        {
            (Path.Combine(legacyLocalRoot, "football-tv-connections.json"),
                Path.Combine(localRoot, "live-tv-connections.json")),
            (Path.Combine(legacyLocalRoot, "football-tv-catalog.json"),
                Path.Combine(localRoot, "live-tv-catalog.json")),
            (Path.Combine(legacyLocalRoot, "support", "device-token.bin"),
                Path.Combine(localRoot, "support", "device-token.bin")),
            (Path.Combine(legacyLocalRoot, "support", "modules-envelope.json"),
                Path.Combine(localRoot, "support", "modules-envelope.json")),
            (Path.Combine(legacyLocalRoot, "support", "content-revision.json"),
                Path.Combine(localRoot, "support", "content-revision.json"))
        };
        // Configuration files keep their names and move from the legacy configuration root to the
        // current one.
        copyPairs.AddRange(new[]
        {
            "installation.json",
            "installation.json.bak",
            "online-license.json",
            "messages.json"
        }.Select(file => (
            Path.Combine(legacyConfigurationRoot, file),
            Path.Combine(configurationRoot, file))));

        string legacyDatabase = Path.Combine(legacyLocalRoot, "data", "belrinix.db");
        string currentDatabase = Path.Combine(localRoot, "data", "norrovio-player.db");
        // Presence of this older marker switches the run into resume mode below; it is removed
        // once the completion marker is written.
        string v1Marker = Path.Combine(localRoot, ".legacy-migration-v1.complete");
        // Temporary files from an interrupted run are removed from both current roots before
        // anything else; only the local root passes the database, so a leftover rollback file
        // there makes the database pass quick_check before deletion.
        CleanupMigrationArtifacts(localRoot, currentDatabase);
        CleanupMigrationArtifacts(configurationRoot, null);
        // With the completion marker present nothing is migrated again; the run only removes the
        // older marker and retries deleting the legacy trees, whose earlier deletion failures were
        // only traced.
        if (File.Exists(marker))
        {
            DeleteLegacySource(v1Marker);
            CleanupLegacyTrees(
                legacyLocalRoot,
                localRoot,
                legacyConfigurationRoot,
                configurationRoot);
            return;
        }

        bool resumeAfterDatabaseBackup = File.Exists(v1Marker);
        if (resumeAfterDatabaseBackup)
        {
            // A prior run may have crashed after creating the backup and
            // rewriting its paths but before publishing the complete marker.
            // In that case legacy and current files intentionally diverge, so
            // re-comparing content at that exact recovery boundary is wrong.
            if (File.Exists(currentDatabase))
                ValidateDatabase(currentDatabase);
        }
        else
        {
            // Outside resume mode the legacy database is copied when no current one exists, or
            // compared with it; a divergent, non-empty current database throws here, before any
            // asset, file or replay state is migrated.
            BackupDatabaseIfMissing(
                legacyDatabase,
                currentDatabase,
                legacyLocalRoot,
                localRoot);
        }

        // Assets are copied before paths are rewritten because MigrateReferencedAssets only finds
        // rows whose paths still start with the legacy root; after the rewrite those rows would no
        // longer match.
        if (File.Exists(currentDatabase))
        {
            MigrateReferencedAssets(currentDatabase, legacyLocalRoot, localRoot);
            RewriteDatabasePaths(currentDatabase, legacyLocalRoot, localRoot);
        }

        // In resume mode the plain file copies are skipped; otherwise each pair is copied only
        // where the current file is missing, and a differing current file is kept with a trace.
        if (!resumeAfterDatabaseBackup)
        {
            foreach (var pair in copyPairs)
                CopyCurrentWins(pair.Source, pair.Destination);
        }

        string legacySupport = Path.Combine(legacyLocalRoot, "support");
        string currentSupport = Path.Combine(localRoot, "support");

        // The replay and receipt states are merged last, so a conflict among them throws before
        // the completion marker is written and the whole run repeats on the next start.
        MigratePlayerAntiReplayState(legacySupport, currentSupport);
        MigrateConflictSensitiveFile(
            Path.Combine(legacySupport, "blocked-license-receipt.json"),
            Path.Combine(currentSupport, "blocked-license-receipt.json"),
            "blocking receipt");
        // The floor passed here is the moment of the call, so an Agent state file's earlier write
        // time is raised to that moment before it is parsed.
        MigrateAgentAntiReplayState(
            Path.Combine(legacySupport, "agent-result.json"),
            Path.Combine(currentSupport, "agent-result.json"),
            DateTimeOffset.UtcNow);

        // The completion marker goes first, then the older marker is removed, then the trees; a
        // crash between these steps lands in the early-return branch above on the next run, which
        // finishes the same cleanup.
        WriteMarkerAtomically(marker);
        DeleteLegacySource(v1Marker);
        CleanupLegacyTrees(
            legacyLocalRoot,
            localRoot,
            legacyConfigurationRoot,
            configurationRoot);

    }

    /// <summary>
    /// An existing destination is never overwritten, and a differing one is only traced; a missing
    /// source does nothing. A missing destination is filled by copying into a uniquely named temp,
    /// comparing its SHA-256 with the source and renaming it into place, so a partial copy never
    /// appears under the final name.
    /// </summary>
    private static void CopyCurrentWins(string source, string destination)
    {
        if (!File.Exists(source)) return;
        if (File.Exists(destination))
        {
            if (!HashesMatch(source, destination))
            {
                Trace.TraceInformation(
                    "LEGACY_FILE_SUPERSEDED_BY_CURRENT: {0}",
                    Path.GetFileName(destination));
            }
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The ".migration.tmp" suffix is what CleanupMigrationArtifacts matches on the next run if
        // this process dies before the finally block runs.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".migration.tmp";
        try
        {
            File.Copy(source, temporary);
            if (!HashesMatch(source, temporary))
                throw new InvalidDataException("Legacy file copy validation failed.");
            // Move without overwrite throws if a destination appeared meanwhile; the filter
            // catches only that case, and any other move error propagates after the finally block.
            try { File.Move(temporary, destination); }
            catch (IOException) when (File.Exists(destination))
            {
                // A concurrent current file won. Prove that it is already
                // equivalent rather than silently losing the legacy source.
                if (!HashesMatch(source, destination))
                {
                    Trace.TraceInformation(
                        "LEGACY_FILE_SUPERSEDED_BY_CURRENT: {0}",
                        Path.GetFileName(destination));
                }
            }
        }
        finally
        {
            // Also runs after a successful move, when the temp is already gone and nothing is
            // deleted; cleanup errors are traced so they do not replace an exception already in
            // flight.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning(
                    "LEGACY_COPY_TEMP_CLEANUP_FAILED: {0}",
                    exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Stricter than CopyCurrentWins: after an optional copy, the destination must match the source
    /// in length and then in SHA-256, otherwise InvalidDataException names the colliding file.
    /// Comparing lengths first avoids hashing files that cannot be equal.
    /// </summary>
    private static void CopyAndVerify(string source, string destination)
    {
        if (!File.Exists(destination))
            CopyCurrentWins(source, destination);

        var sourceInfo = new FileInfo(source);
        var destinationInfo = new FileInfo(destination);
        if (sourceInfo.Length != destinationInfo.Length || !HashesMatch(source, destination))
            throw new InvalidDataException("Legacy asset collision at '" + destinationInfo.Name + "'.");
    }

    /// <summary>
    /// Streams both files fully through SHA-256 and compares the two digests; a missing file makes
    /// File.OpenRead throw.
    /// </summary>
    private static bool HashesMatch(string first, string second)
    {
        using var firstStream = File.OpenRead(first);
        using var secondStream = File.OpenRead(second);
        return SHA256.HashData(firstStream).AsSpan().SequenceEqual(
            SHA256.HashData(secondStream));
    }

    /// <summary>
    /// Runs three steps in order: merge the result and watermark pair, take a fresher legacy
    /// canonical command-state file, then fold whatever pair remains into one canonical file. The
    /// floor is the latest of the current time and the write times of six files on both sides, read
    /// before any of them is changed; a missing file adds nothing.
    /// </summary>
    private static void MigratePlayerAntiReplayState(
        string legacySupport,
        string currentSupport)
    {
        // Stamp every otherwise-timestamp-less inherited state with one OS
        // write time captured before reading any legacy file.
        DateTimeOffset migrationFloorUtc = MaximumTimestamp(
            DateTimeOffset.UtcNow,
            LastWriteTimeUtcOrThrow(Path.Combine(legacySupport, "result.json")),
            LastWriteTimeUtcOrThrow(Path.Combine(legacySupport, "last-command-issued.txt")),
            LastWriteTimeUtcOrThrow(Path.Combine(legacySupport, "command-state.json")),
            LastWriteTimeUtcOrThrow(Path.Combine(currentSupport, "result.json")),
            LastWriteTimeUtcOrThrow(Path.Combine(currentSupport, "last-command-issued.txt")),
            LastWriteTimeUtcOrThrow(Path.Combine(currentSupport, "command-state.json")));

        MigratePlayerLegacyPair(legacySupport, currentSupport);
        // A legacy canonical command-state file is carried over when no current one exists or
        // when it is strictly fresher; on a tie the current file is kept. Only the canonical file
        // is written, so the step below still weighs it against the current result/watermark pair.
        string legacyCanonicalPath = Path.Combine(legacySupport, "command-state.json");
        string currentCanonicalPath = Path.Combine(currentSupport, "command-state.json");
        if (File.Exists(legacyCanonicalPath))
        {
            // Reading both sides through ReadCommandStateFile rejects an oversized or unparsable
            // file with InvalidDataException before the current file is touched.
            SupportCommandState legacyCanonical = ReadCommandStateFile(legacyCanonicalPath, "Legacy");
            if (!File.Exists(currentCanonicalPath)
                || legacyCanonical.IssuedAtUtc > ReadCommandStateFile(currentCanonicalPath, "Current").IssuedAtUtc)
            {
                Directory.CreateDirectory(currentSupport);
                // The raw legacy text is written rather than a re-serialised copy; it has already
                // parsed successfully above.
                DurableFile.WriteAllTextAtomic(currentCanonicalPath, File.ReadAllText(legacyCanonicalPath));
            }
        }
        EnsureCanonicalPlayerCommandState(currentSupport, migrationFloorUtc);
    }

    /// <summary>
    /// Decides from each side's watermark and result file. An empty legacy side does nothing and an
    /// empty current side takes legacy. Two watermarks are ordered by time, with a tie merging
    /// results. Without two watermarks, results naming different commands throw, as does a result
    /// present on one side only where the other side would win or be ignored.
    /// </summary>
    private static void MigratePlayerLegacyPair(
        string legacySupport,
        string currentSupport)
    {
        PlayerAntiReplayState legacy = ReadPlayerAntiReplayState(legacySupport);
        if (!legacy.HasState) return;
        PlayerAntiReplayState current = ReadPlayerAntiReplayState(currentSupport);
        if (!current.HasState)
        {
            ApplyPlayerAntiReplayState(legacy, currentSupport);
            return;
        }

        // Only an unambiguous freshness order may combine the pair.
        if (legacy.WatermarkUtc is { } legacyWatermark
            && current.WatermarkUtc is { } currentWatermark)
        {
            // Example: a legacy watermark one minute after the current one copies legacy over
            // current; one minute before leaves current untouched.
            if (legacyWatermark > currentWatermark)
            {
                ApplyPlayerAntiReplayState(legacy, currentSupport);
                return;
            }
            if (legacyWatermark < currentWatermark) return;

            MergeEqualWatermarkResult(legacy, current, currentSupport);
            return;
        }

        // From here at most one side has a watermark, so freshness cannot be ordered; results that
        // name different commands throw.
        if (legacy.Result is not null && current.Result is not null
            && !string.Equals(
                legacy.Result.CommandId,
                current.Result.CommandId,
                StringComparison.Ordinal))
        {
            throw AntiReplayConflict();
        }

        // Only legacy has a watermark, so legacy replaces current, unless doing so would delete a
        // current result that legacy lacks.
        if (legacy.WatermarkUtc is not null)
        {
            if (legacy.Result is null && current.Result is not null)
                throw AntiReplayConflict();
            ApplyPlayerAntiReplayState(legacy, currentSupport);
            return;
        }

        // Neither side, or only current, has a watermark: current is kept, but a legacy result
        // with no current counterpart throws rather than being dropped.
        if (legacy.Result is not null && current.Result is null)
            throw AntiReplayConflict();
    }

    /// <summary>
    /// Folds the current result and watermark pair into the canonical command-state file written
    /// through SupportCommandFiles. A pair without a watermark is timed at the latest of the floor
    /// and three files' write times; a missing result becomes command id "legacy-watermark" with
    /// status "failed". The pair replaces the canonical state only when strictly newer; otherwise
    /// the canonical state is written back, and with neither present nothing is written.
    /// </summary>
    private static void EnsureCanonicalPlayerCommandState(
        string currentSupport,
        DateTimeOffset migrationFloorUtc)
    {
        SupportCommandState? canonical = null;
        string canonicalPath = Path.Combine(currentSupport, "command-state.json");
        string resultPath = Path.Combine(currentSupport, "result.json");
        string watermarkPath = Path.Combine(currentSupport, "last-command-issued.txt");

        if (File.Exists(canonicalPath))
            canonical = ReadCommandStateFile(canonicalPath, "Current");

        PlayerAntiReplayState detached = ReadPlayerAntiReplayState(currentSupport);
        // Example: a result with no watermark file, a floor of 12:00 and result.json last written
        // at 12:03 gives an issue time of 12:03.
        SupportCommandState? detachedState = detached.HasState
            ? new SupportCommandState(
                detached.WatermarkUtc
                    ?? MaximumTimestamp(
                        migrationFloorUtc,
                        LastWriteTimeUtcOrThrow(resultPath),
                        LastWriteTimeUtcOrThrow(watermarkPath),
                        LastWriteTimeUtcOrThrow(canonicalPath)),
                detached.Result?.CommandId ?? "legacy-watermark",
                detached.Result?.Status ?? "failed",
                null,
                null)
            : null;

        // A detached single watermark can be newer than the last two-file
        // transaction. Since it cannot authenticate a side effect, promote
        // it as a failed terminal barrier when its independently stored
        // watermark is the freshest value rather than discarding it.
        SupportCommandState? canonicalCandidate = canonical is null
            ? detachedState
            : detachedState is not null && detachedState.IssuedAtUtc > canonical.IssuedAtUtc
                ? detachedState
                : canonical;
        if (canonicalCandidate is not null)
            SupportCommandFiles.WriteCommandState(canonicalCandidate, currentSupport);
    }

    /// <summary>
    /// A file over 64 KiB is refused before it is read, and the migration stops with the source
    /// still in place; side ("Legacy" or "Current") names the file in the error.
    /// </summary>
    private static SupportCommandState ReadCommandStateFile(string path, string side)
    {
        if (new FileInfo(path).Length > 65536)
            throw new InvalidDataException(
                side + " command state is oversized; source was preserved.");
        try
        {
            // Any exception from the parser other than the three filtered types passes through
            // unwrapped.
            return SupportCommandFiles.ParseCommandState(File.ReadAllText(path));
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(
                side + " command state is invalid; source was preserved.",
                exception);
        }
    }

    /// <summary>
    /// Null candidates are skipped, so with every file missing the result is the initial value;
    /// with 12:00 and candidates null and 12:05 it is 12:05.
    /// </summary>
    private static DateTimeOffset MaximumTimestamp(
        DateTimeOffset initial,
        params DateTimeOffset?[] candidates)
    {
        DateTimeOffset result = initial;
        foreach (DateTimeOffset? candidate in candidates)
            if (candidate is { } timestamp && timestamp > result) result = timestamp;
        return result;
    }

    /// <summary>
    /// A missing file gives null, which MaximumTimestamp ignores; a write time that cannot be read
    /// stops the migration instead of computing the floor without it.
    /// </summary>
    private static DateTimeOffset? LastWriteTimeUtcOrThrow(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // GetLastWriteTimeUtc returns a UTC time, so a zero offset describes it exactly.
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(
                "Could not establish a durable command-state floor; source was preserved.",
                exception);
        }
    }

    /// <summary>
    /// Used only when both watermarks are equal: differing command ids throw, a legacy result fills
    /// a missing current one, and in every other case current is left as it is.
    /// </summary>
    private static void MergeEqualWatermarkResult(
        PlayerAntiReplayState legacy,
        PlayerAntiReplayState current,
        string currentSupport)
    {
        if (legacy.Result is not null && current.Result is not null
            && !string.Equals(
                legacy.Result.CommandId,
                current.Result.CommandId,
                StringComparison.Ordinal))
        {
            throw AntiReplayConflict();
        }

        // An equal watermark with a missing current result takes the legacy
        // result for that same instant.
        if (current.Result is null && legacy.ResultJson is not null)
            WriteTextAtomically(
                Path.Combine(currentSupport, "result.json"), legacy.ResultJson);
    }

    /// <summary>
    /// Returns the exception instead of throwing so call sites read "throw AntiReplayConflict()";
    /// the error is traced when it is created.
    /// </summary>
    private static InvalidDataException AntiReplayConflict()
    {
        Trace.TraceError("LEGACY_ANTI_REPLAY_CONFLICT: command states cannot be ordered safely.");
        return new InvalidDataException(
            "Legacy and current command anti-replay states conflict; both were preserved.");
    }

    /// <summary>
    /// Either field alone counts as state; ResultJson keeps the raw file text so it can be written
    /// back verbatim, while Result is its parsed form used to compare command ids.
    /// </summary>
    private sealed record PlayerAntiReplayState(
        DateTimeOffset? WatermarkUtc,
        string? ResultJson,
        SupportCommandResult? Result)
    {
        public bool HasState => WatermarkUtc is not null || Result is not null;
    }

    /// <summary>
    /// Missing files give nulls; a present file must parse or InvalidDataException is thrown. The
    /// watermark is parsed with the invariant culture and round-trip kind, matching the "O" format
    /// ApplyPlayerAntiReplayState writes.
    /// </summary>
    private static PlayerAntiReplayState ReadPlayerAntiReplayState(string supportRoot)
    {
        DateTimeOffset? watermark = null;
        string watermarkPath = Path.Combine(supportRoot, "last-command-issued.txt");
        if (File.Exists(watermarkPath))
        {
            if (!DateTimeOffset.TryParse(
                    File.ReadAllText(watermarkPath),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out DateTimeOffset parsed))
                throw new InvalidDataException("Command watermark is invalid; source was preserved.");
            watermark = parsed;
        }

        string resultPath = Path.Combine(supportRoot, "result.json");
        if (!File.Exists(resultPath))
            return new PlayerAntiReplayState(watermark, null, null);

        string json = File.ReadAllText(resultPath);
        SupportCommandResult? result;
        try
        {
            result = JsonSerializer.Deserialize<SupportCommandResult>(
                json, SupportProtocol.Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "Command result is invalid; source was preserved.", exception);
        }
        // A JSON "null" document deserialises to null and is refused here together with results
        // whose command id or status is blank.
        if (result is null
            || string.IsNullOrWhiteSpace(result.CommandId)
            || string.IsNullOrWhiteSpace(result.Status))
        {
            throw new InvalidDataException(
                "Command result is invalid; source was preserved.");
        }
        return new PlayerAntiReplayState(watermark, json, result);
    }

    /// <summary>
    /// Writes the watermark when there is one, then makes result.json match the state, so a state
    /// without a result deletes an existing current result instead of leaving one from another
    /// command.
    /// </summary>
    private static void ApplyPlayerAntiReplayState(
        PlayerAntiReplayState state,
        string currentSupport)
    {
        if (state.WatermarkUtc is { } watermark)
            WriteTextAtomically(
                Path.Combine(currentSupport, "last-command-issued.txt"),
                watermark.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

        string destination = Path.Combine(currentSupport, "result.json");
        if (state.ResultJson is not null)
            WriteTextAtomically(destination, state.ResultJson);
        else if (File.Exists(destination))
            File.Delete(destination);
    }

    /// <summary>
    /// Identical content passes and a missing destination is copied, but any difference throws and
    /// keeps both files, unlike CopyCurrentWins which keeps current and only traces.
    /// </summary>
    private static void MigrateConflictSensitiveFile(
        string source,
        string destination,
        string stateName)
    {
        if (!File.Exists(source)) return;
        if (!File.Exists(destination))
        {
            CopyCurrentWins(source, destination);
            return;
        }
        if (HashesMatch(source, destination)) return;

        Trace.TraceError("LEGACY_SECURITY_STATE_CONFLICT: {0}", stateName);
        throw new InvalidDataException(
            "Legacy and current " + stateName + " conflict; both were preserved.");
    }

    /// <summary>
    /// Parses each side through AgentCommandReplayGuard with its write time raised to the floor,
    /// then saves whichever has the later LastIssuedAtUtc. A missing time counts as MinValue and a
    /// tie keeps current. A missing destination gets the parsed legacy state saved in the current
    /// schema; a missing source does nothing.
    /// </summary>
    private static void MigrateAgentAntiReplayState(
        string source,
        string destination,
        DateTimeOffset migrationFloorUtc)
    {
        if (!File.Exists(source)) return;

        DateTimeOffset legacyWriteTime = new(File.GetLastWriteTimeUtc(source), TimeSpan.Zero);
        if (legacyWriteTime < migrationFloorUtc)
            legacyWriteTime = migrationFloorUtc;
        AgentCommandState legacy;
        try
        {
            legacy = AgentCommandReplayGuard.Parse(
                File.ReadAllText(source), legacyWriteTime);
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            throw new InvalidDataException(
                "Legacy Agent anti-replay state is invalid; source was preserved.", exception);
        }

        if (!File.Exists(destination))
        {
            // Copy through the Agent parser so the migration writes the
            // validated current schema.
            AgentCommandReplayGuard.Save(destination, legacy);
            return;
        }

        // The current side is parsed with the same floor so both states are judged against the
        // same lower time bound.
        DateTimeOffset destinationWriteTime = new(
            File.GetLastWriteTimeUtc(destination), TimeSpan.Zero);
        if (destinationWriteTime < migrationFloorUtc)
            destinationWriteTime = migrationFloorUtc;
        AgentCommandState current;
        try
        {
            current = AgentCommandReplayGuard.Parse(
                File.ReadAllText(destination), destinationWriteTime);
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            throw new InvalidDataException(
                "Current Agent anti-replay state is invalid; both states were preserved.", exception);
        }

        DateTimeOffset legacyFloor = legacy.LastIssuedAtUtc ?? DateTimeOffset.MinValue;
        DateTimeOffset currentFloor = current.LastIssuedAtUtc ?? DateTimeOffset.MinValue;
        AgentCommandReplayGuard.Save(
            destination,
            legacyFloor > currentFloor ? legacy : current);
    }

    /// <summary>
    /// Single point through which the migration writes small text state files atomically via
    /// DurableFile.
    /// </summary>
    private static void WriteTextAtomically(string destination, string value)
    {
        DurableFile.WriteAllTextAtomic(destination, value);
    }

    /// <summary>
    /// Each distinct referenced path, compared ignoring case, that lies under the legacy root is
    /// copied to the same relative place under the current root; other paths and files that no
    /// longer exist are skipped, and a differing file already at the destination throws.
    /// </summary>
    private static void MigrateReferencedAssets(string database, string legacyRoot, string currentRoot)
    {
        foreach (string sourcePath in ReadReferencedPaths(database, legacyRoot).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!TryMapLegacyPath(sourcePath, legacyRoot, currentRoot, out string source, out string destination))
                continue;
            if (File.Exists(source)) CopyAndVerify(source, destination);
        }
    }

    /// <summary>
    /// Collects candidate paths from three known path columns and from every string inside JSON
    /// setting values; tables or columns that do not exist are skipped. The list is unfiltered, and
    /// TryMapLegacyPath later decides which entries are legacy paths.
    /// </summary>
    private static IReadOnlyList<string> ReadReferencedPaths(string database, string legacyRoot)
    {
        var values = new List<string>();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // One transaction makes every read below see the same snapshot of the database.
        using var transaction = connection.BeginTransaction();
        AddColumnValues(connection, transaction, values, "media_assets", "local_path");
        AddColumnValues(connection, transaction, values, "media_assets", "thumbnail_path");
        AddColumnValues(connection, transaction, values, "template_items", "image_path");

        if (HasColumn(connection, transaction, "local_settings", "value"))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT value FROM local_settings";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string value = reader.GetString(0);
                // A setting that is not JSON is tolerated only while it does not contain the
                // legacy root, raw or JSON-escaped; otherwise a path inside it could not be found,
                // so the run stops.
                try
                {
                    using var document = JsonDocument.Parse(value);
                    AddJsonStrings(document.RootElement, values);
                }
                catch (JsonException) when (!ContainsLegacyRoot(value, legacyRoot))
                {
                    // No path can hide in unreadable non-path text.
                }
                catch (JsonException)
                {
                    throw new InvalidDataException(
                        "Settings contain an unreadable legacy path; source was preserved.");
                }
            }
        }

        return values;
    }

    private static void AddColumnValues(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ICollection<string> values,
        string table,
        string column)
    {
        if (!HasColumn(connection, transaction, table, column)) return;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table and column names are concatenated into the SQL and come only from the fixed calls
        // above; NULL and blank values are filtered in SQL before GetString reads them.
        command.CommandText = "SELECT " + column + " FROM " + table + " "
            + "WHERE " + column + " IS NOT NULL AND trim(" + column + ") <> ''";
        using var reader = command.ExecuteReader();
        while (reader.Read()) values.Add(reader.GetString(0));
    }

    /// <summary>
    /// Walks the JSON tree recursively and keeps every non-empty string from arrays and object
    /// values; property names, numbers, booleans and nulls are ignored. For {"a":["x",1,{"b":"y"}]}
    /// it adds "x" and "y".
    /// </summary>
    private static void AddJsonStrings(JsonElement element, ICollection<string> values)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                string text = element.GetString() ?? string.Empty;
                if (text.Length > 0) values.Add(text);
                break;
            case JsonValueKind.Array:
                foreach (JsonElement child in element.EnumerateArray()) AddJsonStrings(child, values);
                break;
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                    AddJsonStrings(property.Value, values);
                break;
        }
    }

    /// <summary>
    /// Checks for the full legacy path both as written and in its JSON-escaped form, where each
    /// backslash is doubled; the [1..^1] slice strips the quotes JsonSerializer puts around a
    /// string, so C:\Old becomes C:\\Old.
    /// </summary>
    private static bool ContainsLegacyRoot(string value, string legacyRoot)
    {
        string raw = Path.GetFullPath(legacyRoot);
        string escaped = JsonSerializer.Serialize(raw)[1..^1];
        return value.Contains(raw, StringComparison.OrdinalIgnoreCase)
            || value.Contains(escaped, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a fully qualified path under the legacy root to the same relative path under the
    /// current root. Relative paths, the root itself and paths outside it return false with empty
    /// outputs. Example: legacy root C:\Old and value C:\Old\media\a.png give that file as source
    /// and the current root plus media\a.png as destination.
    /// </summary>
    private static bool TryMapLegacyPath(
        string value,
        string legacyRoot,
        string currentRoot,
        out string source,
        out string destination)
    {
        source = destination = string.Empty;
        // Relative values are refused because GetFullPath would resolve them against the working
        // directory rather than the legacy root.
        if (!Path.IsPathFullyQualified(value)) return false;

        string root = Path.GetFullPath(legacyRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string candidate = Path.GetFullPath(value);
        // The separator is appended so that a sibling folder whose name only starts with the root
        // name, such as "BelriNix2", does not match.
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;

        // A relative result that climbs out of the root is refused, so the destination cannot land
        // outside the current root.
        string relative = Path.GetRelativePath(root, candidate);
        if (relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative == "..")
            return false;

        source = candidate;
        destination = Path.GetFullPath(Path.Combine(currentRoot, relative));
        return true;
    }

    /// <summary>
    /// With neither database present nothing happens, and with only legacy it is copied to the
    /// current path. With both, each must pass quick_check and they are compared. A match, even one
    /// that needs the path rewrite, leaves both alone. An empty current database is replaced by
    /// legacy, one that strictly extends legacy is kept with a trace, and any other difference
    /// throws.
    /// </summary>
    private static void BackupDatabaseIfMissing(
        string source,
        string destination,
        string legacyRoot,
        string currentRoot)
    {
        if (!File.Exists(source) && !File.Exists(destination)) return;
        if (File.Exists(destination))
        {
            ValidateDatabase(destination);
            if (File.Exists(source))
            {
                ValidateDatabase(source);
                if (!DatabasesEquivalentAfterPathMigration(
                        source, destination, legacyRoot, currentRoot))
                {
                    if (IsPristineDatabase(destination))
                    {
                        // First launch of the renamed executable creates an
                        // empty current database before migration can run.
                        // A schema-only file has no user bytes to preserve, so
                        // replacing it is not gambling.
                        ReplacePristineDatabase(source, destination);
                    }
                    else if (CurrentDatabaseStrictlySupersedesLegacy(
                                 source,
                                 destination,
                                 legacyRoot,
                                 currentRoot))
                    {
                        // This database is a strict newer superset of the
                        // legacy file.
                        Trace.TraceInformation(
                            "LEGACY_DATABASE_SUPERSEDED_BY_CURRENT: current migration lineage strictly extends legacy.");
                    }
                    else
                    {
                        Trace.TraceError(
                            "LEGACY_DATABASE_CONFLICT: current and legacy databases contain divergent state.");
                        throw new InvalidDataException(
                            "Legacy and current databases diverged before migration; both were preserved.");
                    }
                }
            }
            return;
        }

        // Reached only when the legacy database exists and the current one does not.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        CopyDatabaseAtomically(source, destination);
    }

    /// <summary>
    /// Current supersedes legacy only if both schema_versions histories are valid and current has
    /// more entries, none beyond LocalDatabase.CurrentSchemaVersion. Legacy's entries must be a
    /// prefix of current's with equal versions and timestamps. Every row of a path-rewritten legacy
    /// copy must also be kept or replaced by newer rows in current. Example: legacy versions 1 to 3
    /// with current 1 to 5 and equal timestamps for 1 to 3 passes the history test.
    /// </summary>
    private static bool CurrentDatabaseStrictlySupersedesLegacy(
        string legacyDatabase,
        string currentDatabase,
        string legacyRoot,
        string currentRoot)
    {
        var legacyLineage = ReadMigrationLineage(legacyDatabase);
        var currentLineage = ReadMigrationLineage(currentDatabase);
        if (!IsValidMigrationLineage(legacyLineage)
            || !IsValidMigrationLineage(currentLineage)
            || currentLineage.Count > LocalDatabase.CurrentSchemaVersion
            || currentLineage.Count <= legacyLineage.Count)
        {
            return false;
        }

        for (int i = 0; i < legacyLineage.Count; i++)
        {
            if (legacyLineage[i].Version != currentLineage[i].Version
                || !string.Equals(
                    legacyLineage[i].AppliedUtc,
                    currentLineage[i].AppliedUtc,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Legacy is compared after the same path rewrite the migration applies, so rewritten path
        // columns do not count as lost rows; the staged copy is deleted in finally, and if the
        // process dies artifact cleanup matches its suffix.
        string staged = currentDatabase + "."
            + Guid.NewGuid().ToString("N") + ".supersession.tmp";
        try
        {
            CopyDatabaseAtomically(legacyDatabase, staged);
            RewriteDatabasePaths(staged, legacyRoot, currentRoot);
            return LegacyRowsArePreservedOrSuperseded(
                staged,
                currentDatabase,
                currentLineage[^1].Version);
        }
        finally
        {
            DeleteLegacySource(staged);
        }
    }

    /// <summary>
    /// Valid means non-empty, versions exactly 1, 2, 3 and so on with no gap, and parseable apply
    /// times that never go backwards; equal times are allowed. Versions 1 then 3, or 10:00 then
    /// 09:00, fail.
    /// </summary>
    private static bool IsValidMigrationLineage(IReadOnlyList<(long Version, string AppliedUtc)> lineage)
    {
        if (lineage.Count == 0) return false;
        DateTimeOffset? previous = null;
        for (int i = 0; i < lineage.Count; i++)
        {
            var (version, appliedUtc) = lineage[i];
            if (version != i + 1
                || !DateTimeOffset.TryParse(
                    appliedUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out DateTimeOffset applied)
                || (previous is not null && applied < previous))
            {
                return false;
            }
            previous = applied;
        }
        return true;
    }

    /// <summary>
    /// Opens the legacy copy read-only and attaches current as "canonical", then checks each legacy
    /// table except schema_versions in name order. The table must exist in current unless it is
    /// retired at the given version, every legacy column must exist in current, and its rows must
    /// be contained. The first failing table ends the loop with false.
    /// </summary>
    private static bool LegacyRowsArePreservedOrSuperseded(
        string legacyDatabase,
        string currentDatabase,
        long currentSchemaVersion)
    {
        bool result = true;
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = legacyDatabase,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var attach = connection.CreateCommand())
        {
            // The current file name is bound as a parameter, so the path needs no quoting in the
            // SQL.
            attach.CommandText = "ATTACH DATABASE $current AS canonical";
            attach.Parameters.AddWithValue("$current", currentDatabase);
            attach.ExecuteNonQuery();
        }

        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT name FROM main.sqlite_master
 WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name <> 'schema_versions'
 ORDER BY name
""";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }

        foreach (string table in tables)
        {
            using var existsCommand = connection.CreateCommand();
            existsCommand.CommandText = "SELECT EXISTS(SELECT 1 FROM canonical.sqlite_master WHERE type='table' AND name=$table)";
            existsCommand.Parameters.AddWithValue("$table", table);
            if (Convert.ToInt32(existsCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 1)
            {
                if (LocalDatabase.IsTableRetiredAtVersion(table, currentSchemaVersion))
                {
                    // Tables retired by the current schema are intentionally
                    // dropped.
                    continue;
                }
                result = false;
                break;
            }

            string[] legacyColumns = ReadColumns(connection, "main", table);
            string[] currentColumns = ReadColumns(connection, "canonical", table);
            if (legacyColumns.Any(column => !currentColumns.Contains(
                    column,
                    StringComparer.Ordinal)))
            {
                result = false;
                break;
            }

            // The two settings-like tables hold keyed state that may be overwritten later, so they
            // are judged by update time; every other table must contain each legacy row exactly.
            bool contained = table switch
            {
                "local_settings" => NewerStateRowsSupersedeLegacy(
                    connection,
                    table,
                    "key",
                    "value",
                    "updated_utc",
                    legacyColumns),
                "local_license_state" => NewerStateRowsSupersedeLegacy(
                    connection,
                    table,
                    "id",
                    "value_json",
                    "updated_utc",
                    legacyColumns),
                _ => ExactLegacyRowsAreContained(connection, table, legacyColumns)
            };

            if (!contained)
            {
                result = false;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// True when no legacy row lacks an exact twin in current, comparing every legacy column with
    /// IS so that NULL matches NULL. Extra current rows and columns are ignored, and several
    /// identical legacy rows are all satisfied by one current row.
    /// </summary>
    private static bool ExactLegacyRowsAreContained(
        SqliteConnection connection,
        string table,
        IReadOnlyList<string> columns)
    {
        if (columns.Count == 0) return false;
        string quotedTable = QuoteIdentifier(table);
        string predicate = string.Join(
            " AND ",
            columns.Select(column => "current." + QuoteIdentifier(column)
                + " IS legacy." + QuoteIdentifier(column)));
        using var containsCommand = connection.CreateCommand();
        containsCommand.CommandText = $"""
SELECT EXISTS(
    SELECT 1 FROM main.{quotedTable} AS legacy
     WHERE NOT EXISTS(
        SELECT 1 FROM canonical.{quotedTable} AS current WHERE {predicate}
     )
)
""";
        return Convert.ToInt32(
            containsCommand.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// Each legacy row needs a current row with the same key whose update time is later, or equal
    /// with an identical value; a time julianday cannot parse on either side fails the match.
    /// Example: legacy key k at time t against current k at t+1 with another value passes; current
    /// k at t with another value fails.
    /// </summary>
    private static bool NewerStateRowsSupersedeLegacy(
        SqliteConnection connection,
        string table,
        string keyColumn,
        string valueColumn,
        string updatedColumn,
        IReadOnlyList<string> columns)
    {
        // A legacy table lacking the key, value or update column cannot be judged this way and
        // counts as not superseded.
        if (!new[] { keyColumn, valueColumn, updatedColumn }.All(required =>
                columns.Contains(required, StringComparer.Ordinal)))
            return false;

        string quotedTable = QuoteIdentifier(table);
        string key = QuoteIdentifier(keyColumn);
        string value = QuoteIdentifier(valueColumn);
        string updated = QuoteIdentifier(updatedColumn);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
SELECT EXISTS(
    SELECT 1 FROM main.{quotedTable} AS legacy
     WHERE NOT EXISTS(
        SELECT 1 FROM canonical.{quotedTable} AS current
         WHERE current.{key} IS legacy.{key}
           AND julianday(current.{updated}) IS NOT NULL
           AND julianday(legacy.{updated}) IS NOT NULL
           AND (
                julianday(current.{updated}) > julianday(legacy.{updated})
                OR (julianday(current.{updated}) = julianday(legacy.{updated})
                    AND current.{value} IS legacy.{value})
           )
     )
)
""";
        return Convert.ToInt32(
            command.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// Returns an empty list when schema_versions is missing or any row has a NULL version or apply
    /// time; IsValidMigrationLineage then rejects that empty list.
    /// </summary>
    private static List<(long Version, string AppliedUtc)> ReadMigrationLineage(string database)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var exists = connection.CreateCommand())
        {
            exists.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='schema_versions')";
            if (Convert.ToInt32(
                    exists.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) != 1)
            {
                return [];
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT version, applied_utc FROM schema_versions ORDER BY version";
        using var reader = command.ExecuteReader();
        var lineage = new List<(long, string)>();
        while (reader.Read())
        {
            if (reader.IsDBNull(0) || reader.IsDBNull(1)) return [];
            lineage.Add((reader.GetInt64(0), reader.GetString(1)));
        }
        return lineage;
    }

    /// <summary>
    /// Compares logical fingerprints twice: legacy as it stands against current, then a staged
    /// legacy copy after RewriteDatabasePaths. Either match counts as equivalent, and the staged
    /// copy is deleted in finally.
    /// </summary>
    private static bool DatabasesEquivalentAfterPathMigration(
        string source,
        string destination,
        string legacyRoot,
        string currentRoot)
    {
        byte[] expected = ComputeLogicalDatabaseFingerprint(destination);

        byte[] directHash = ComputeLogicalDatabaseFingerprint(source);
        // Both arguments are SHA-256 digests of equal length, so this is a plain equality test of
        // the fingerprints.
        if (CryptographicOperations.FixedTimeEquals(directHash, expected)) return true;

        // This comparison copy is exactly what RewriteDatabasePaths can change.
        // Equality after the same rewrite proves safe resume instead of
        // mistaking the crash window for genuine divergence.
        string staged = destination + "." + Guid.NewGuid().ToString("N") + ".comparison.tmp";
        try
        {
            CopyDatabaseAtomically(source, staged);
            RewriteDatabasePaths(staged, legacyRoot, currentRoot);
            return CryptographicOperations.FixedTimeEquals(
                ComputeLogicalDatabaseFingerprint(staged),
                expected);
        }
        finally
        {
            DeleteLegacySource(staged);
        }
    }

    /// <summary>
    /// Copies through the SQLite backup API into a uniquely named temp, runs quick_check, then
    /// renames it into place; any failure deletes the temp and rethrows. Move does not overwrite,
    /// so an existing destination makes the copy fail.
    /// </summary>
    private static void CopyDatabaseAtomically(string source, string destination)
    {
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".migration.tmp";
        try
        {
            BackupDatabase(source, temporary);
            ValidateDatabase(temporary);
            File.Move(temporary, destination);
        }
        catch
        {
            // Never publish a failed temp.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception cleanup) when (
                cleanup is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning(
                    "LEGACY_DATABASE_PARTIAL_CLEANUP_FAILED: {0}",
                    cleanup.GetType().Name);
            }
            throw;
        }
    }

    /// <summary>
    /// Keeps a validated rollback copy of the empty database, then backs the legacy database up
    /// over the destination in place. If that or quick_check fails, the rollback content is backed
    /// up again and the first error rethrown; the rollback file is deleted in finally, and a
    /// leftover one makes the next run check the current database before cleanup.
    /// </summary>
    private static void ReplacePristineDatabase(string source, string destination)
    {
        // Keep the generated empty database until the replacement copy and
        // validation succeed. The old file is not user data by definition.
        string rollback = destination + "." + Guid.NewGuid().ToString("N") + ".rollback.tmp";
        CopyDatabaseAtomically(destination, rollback);
        try
        {
            // The backup replaces the destination database's content through an open connection
            // instead of replacing the file itself.
            BackupDatabase(source, destination);
            ValidateDatabase(destination);
        }
        catch
        {
            BackupDatabase(rollback, destination);
            ValidateDatabase(destination);
            throw;
        }
        finally { DeleteLegacySource(rollback); }
    }

    /// <summary>
    /// Opens the source read-only and the destination with create access, then copies through
    /// Microsoft.Data.Sqlite's BackupDatabase; pooling is off so disposing the connections closes
    /// the files.
    /// </summary>
    private static void BackupDatabase(string source, string destination)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = destination,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        using var sourceConnection = new SqliteConnection(sourceBuilder.ToString());
        using var destinationConnection = new SqliteConnection(destinationBuilder.ToString());
        sourceConnection.Open();
        destinationConnection.Open();
        // Backup preserves schema, logical data, WAL-visible bytes, triggers,
        // indexes, views, and integrity constraints through SQLite's pager API.
        sourceConnection.BackupDatabase(destinationConnection);
    }

    /// <summary>
    /// Pristine means every user table other than schema_versions has no rows, so the schema and
    /// version rows may exist; a database with no user tables counts as pristine too.
    /// </summary>
    private static bool IsPristineDatabase(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var tables = connection.CreateCommand();
        tables.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name <> 'schema_versions' AND name NOT LIKE 'sqlite_%'";
        using var reader = tables.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        // The reader is closed before the per-table queries run on the same connection.
        reader.Close();

        foreach (string name in names)
        {
            using var count = connection.CreateCommand();
            // QuoteIdentifier receives the actual table name only.
            count.CommandText = "SELECT EXISTS(SELECT 1 FROM " + QuoteIdentifier(name) + " LIMIT 1)";
            if (Convert.ToInt32(count.ExecuteScalar()) != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Hashes with SHA-256, in a fixed order, the application_id and user_version values, each
    /// schema object's type, name, table and SQL, then every table's rows sorted by all columns.
    /// Equal logical content therefore gives the same digest even when page layout or insertion
    /// order differ.
    /// </summary>
    private static byte[] ComputeLogicalDatabaseFingerprint(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Hash database-wide header identifiers before logical tables.
        AppendScalar(hash, connection, "PRAGMA application_id;");
        AppendScalar(hash, connection, "PRAGMA user_version;");

        var objects = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT type,name,tbl_name,coalesce(sql,'')
  FROM sqlite_master
 WHERE name NOT LIKE 'sqlite_%'
 ORDER BY type,name,tbl_name,sql;
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < 4; i++)
                    AppendValue(hash, reader.GetValue(i));
                // A marker byte after each schema row, and a different one after each data row,
                // keeps record boundaries in the hash.
                AppendBoundary(hash, 0x7E);
                if (string.Equals(reader.GetString(0), "table", StringComparison.Ordinal))
                    objects.Add(reader.GetString(1));
            }
        }

        // Tables are read in ordinal name order so two databases are hashed in the same sequence
        // whatever the culture.
        foreach (string table in objects.OrderBy(name => name, StringComparer.Ordinal))
        {
            AppendBytes(hash, Encoding.UTF8.GetBytes(table));
            string[] columns = ReadColumns(connection, table);
            string columnList = string.Join(",", columns.Select(QuoteIdentifier));
            string orderList = string.Join(",", columns.Select(QuoteIdentifier));
            using var command = connection.CreateCommand();
            // Sorting by every column gives a row order that does not depend on rowid or insertion
            // order.
            command.CommandText = $"SELECT {columnList} FROM {QuoteIdentifier(table)} ORDER BY {orderList}";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    AppendValue(hash, reader.GetValue(i));
                AppendBoundary(hash, 0x7F);
            }
        }
        return hash.GetHashAndReset();
    }

    private static string[] ReadColumns(SqliteConnection connection, string table) =>
        ReadColumns(connection, "main", table);

    private static string[] ReadColumns(
        SqliteConnection connection,
        string schema,
        string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {QuoteIdentifier(schema)}.table_info({QuoteIdentifier(table)})";
        using var reader = command.ExecuteReader();
        var columns = new List<string>();
        while (reader.Read()) columns.Add(reader.GetString(1));
        if (columns.Count == 0)
            throw new InvalidDataException("Database table '" + table + "' has no readable columns.");
        return columns.ToArray();
    }

    /// <summary>
    /// Doubles embedded double quotes and wraps the name in quotes, so a table named a"b becomes
    /// "a""b".
    /// </summary>
    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// A NULL result is passed on as DBNull so AppendValue always receives a value.
    /// </summary>
    private static void AppendScalar(IncrementalHash hash, SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        AppendValue(hash, command.ExecuteScalar() ?? DBNull.Value);
    }

    /// <summary>
    /// Prefixes the bytes with their length as a little-endian 64-bit integer, so adjacent names
    /// cannot run together: "ab" then "c" hashes differently from "a" then "bc".
    /// </summary>
    private static void AppendBytes(IncrementalHash hash, ReadOnlySpan<byte> bytes)
    {
        Span<byte> length = stackalloc byte[sizeof(long)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Adds one byte marking the end of a record.
    /// </summary>
    private static void AppendBoundary(IncrementalHash hash, byte value)
    {
        Span<byte> bytes = stackalloc byte[] { value };
        hash.AppendData(bytes);
    }

    private static void ValidateDatabase(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check;";
        string result = Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Legacy database validation failed.");
    }

    /// <summary>
    /// Replaces the legacy root prefix with the current one in the three path columns and inside
    /// setting values, in one transaction, then runs quick_check. A second run leaves already
    /// rewritten values alone unless the current root itself contains the legacy one.
    /// </summary>
    private static void RewriteDatabasePaths(string database, string legacyRoot, string currentRoot)
    {
        if (!File.Exists(database)) return;

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var transaction = connection.BeginTransaction();

        RewriteColumnIfPresent(connection, transaction, "media_assets", "local_path", legacyRoot, currentRoot);
        RewriteColumnIfPresent(connection, transaction, "media_assets", "thumbnail_path", legacyRoot, currentRoot);
        RewriteColumnIfPresent(connection, transaction, "template_items", "image_path", legacyRoot, currentRoot);

        if (HasColumn(connection, transaction, "local_settings", "value"))
        {
            // The JSON-escaped forms double backslashes, so C:\Old is searched as C:\\Old inside
            // JSON strings.
            string legacyJson = JsonSerializer.Serialize(Path.GetFullPath(legacyRoot))[1..^1];
            string currentJson = JsonSerializer.Serialize(Path.GetFullPath(currentRoot))[1..^1];
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // JSON replacement runs first so escaped Windows paths keep canonical backslashes.
            command.CommandText = """
UPDATE local_settings
   SET value = replace(replace(value, $legacyJson, $currentJson), $legacy, $current)
 WHERE instr(value, $legacyJson) > 0 OR instr(value, $legacy) > 0;
""";
            command.Parameters.AddWithValue("$legacyJson", legacyJson);
            command.Parameters.AddWithValue("$currentJson", currentJson);
            command.Parameters.AddWithValue("$legacy", Path.GetFullPath(legacyRoot));
            command.Parameters.AddWithValue("$current", Path.GetFullPath(currentRoot));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        ValidateDatabase(database);
    }

    private static void RewriteColumnIfPresent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        string legacyRoot,
        string currentRoot)
    {
        if (!HasColumn(connection, transaction, table, column)) return;
        string legacy = Path.GetFullPath(legacyRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string current = Path.GetFullPath(currentRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A value matches when it equals the root or continues with the platform separator or '/',
        // so C:\Old2\x stays as it is while C:\Old\a.png becomes C:\New\a.png; table and column
        // names come only from the fixed calls above.
        command.CommandText = $"""
UPDATE {table}
   SET {column} = $current || substr({column}, length($legacy) + 1)
 WHERE {column} = $legacy
    OR substr({column}, 1, length($legacy) + 1) = $legacy || $separator
    OR substr({column}, 1, length($legacy) + 1) = $legacy || '/';
""";
        command.Parameters.AddWithValue("$legacy", legacy);
        command.Parameters.AddWithValue("$current", current);
        command.Parameters.AddWithValue("$separator", Path.DirectorySeparatorChar.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The table is matched exactly through a parameter and the column ignoring case; both queries
    /// carry the caller's transaction, which Microsoft.Data.Sqlite requires while one is open on
    /// the connection.
    /// </summary>
    private static bool HasColumn(SqliteConnection connection, SqliteTransaction transaction, string table, string column)
    {
        using var exists = connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table";
        exists.Parameters.AddWithValue("$table", table);
        if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return false;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void WriteMarkerAtomically(string marker)
    {
        // Holds the completion time in round-trip format; the migration only checks that the file
        // exists.
        DurableFile.WriteAllTextAtomic(marker, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Best-effort delete also used for staging files: a missing file is ignored, and IO or access
    /// errors are traced instead of thrown.
    /// </summary>
    private static void DeleteLegacySource(string source)
    {
        if (!File.Exists(source)) return;
        try { File.Delete(source); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                "LEGACY_SOURCE_CLEANUP_FAILED: {0}",
                exception.GetType().Name);
        }
    }

    private static void CleanupLegacyTrees(
        string legacyLocalRoot,
        string localRoot,
        string legacyConfigurationRoot,
        string configurationRoot)
    {
        DeleteLegacyTree(legacyLocalRoot, localRoot);
        DeleteLegacyTree(legacyConfigurationRoot, configurationRoot);
    }

    /// <summary>
    /// Throws rather than delete a drive or share root, or a legacy folder equal to the current one
    /// ignoring case. Otherwise it deletes recursively and only traces IO or access errors, so a
    /// locked file leaves the tree for the next run's early-return branch.
    /// </summary>
    private static void DeleteLegacyTree(string legacyRoot, string currentRoot)
    {
        if (!Directory.Exists(legacyRoot)) return;
        string legacy = Path.GetFullPath(legacyRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        string current = Path.GetFullPath(currentRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (legacy.Length <= Path.GetPathRoot(legacy)!.Length
            || string.Equals(legacy, current, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Unsafe legacy cleanup target.");
        }
        try { Directory.Delete(legacy, recursive: true); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                "LEGACY_TREE_CLEANUP_FAILED: {0}",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, skipping reparse points, and collects
    /// files matching the temp suffixes of the copy, comparison, rollback and supersession steps. A
    /// rollback temp makes the current database pass quick_check before anything is deleted. A
    /// delete that fails throws out of the migration.
    /// </summary>
    private static void CleanupMigrationArtifacts(string root, string? currentDatabase)
    {
        if (!Directory.Exists(root)) return;

        var artifacts = new List<string>();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            DirectoryInfo directory = pending.Pop();
            // Never enumerate or delete through links/reparse points that
            // can span outside the NORROVIO PLAYER import tree.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // The trailing '*' also matches names with extra text after the suffix, such as SQLite
            // journal files beside a staged database.
            foreach (string pattern in new[] { "*.migration.tmp*", "*.comparison.tmp*", "*.rollback.tmp*", "*.supersession.tmp*" })
                artifacts.AddRange(directory.EnumerateFiles(pattern).Select(file => file.FullName));
            foreach (DirectoryInfo child in directory.EnumerateDirectories())
                pending.Push(child);
        }
        if (artifacts.Count == 0) return;

        if (artifacts.Any(path => path.EndsWith(".rollback.tmp", StringComparison.OrdinalIgnoreCase))
            && currentDatabase is not null && File.Exists(currentDatabase))
        {
            ValidateDatabase(currentDatabase);
        }
        foreach (string artifact in artifacts) File.Delete(artifact);
    }
}
