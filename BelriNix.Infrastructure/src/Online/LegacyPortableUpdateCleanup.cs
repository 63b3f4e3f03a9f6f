/*
 * Retires the portable update state under one or two support roots. It refuses to run if any
 * recorded portable release is newer than the installed Player. Otherwise, under an exclusive lock
 * file, it deletes retained release directories, settled version records and GUID-named command
 * artifacts, fails any unfinished update command, and finally writes a completion marker.
 * RetireAroundCompatibilityMigration checks both roots before any deletion, retires each existing
 * root, runs the caller's migration, and then retires the current root once more. Paths are
 * checked for reparse points before they are read or deleted, and any malformed record stops the
 * run with an exception rather than being skipped.
 */
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Retires the portable in-place update mechanism in the support directory:
/// retained releases, settled records and pending portable update commands.
/// </summary>
public static class LegacyPortableUpdateCleanup
{
    /// <summary>
    /// Written last by EnsureRetired and skipped by the artifact sweep, so its presence means every
    /// destructive step of a pass finished.
    /// </summary>
    internal const string MarkerFileName = ".portable-update-retired-v1.complete";
    /// <summary>
    /// Settled records removed by exact name; the first three also feed the version floor read by
    /// ReadHighestPortableVersion.
    /// </summary>
    private static readonly string[] ExactFiles =
    [
        "current-version.txt", "rollback-version.txt", "committed-release.json", "updater-error.txt"
    ];

    /// <summary>
    /// Both roots are floor-checked before either is touched, so a newer release recorded in one
    /// root blocks deletions in both. Null roots default to the legacy local support directory and
    /// the current support protocol root.
    /// </summary>
    public static void RetireAroundCompatibilityMigration(
        string installedExecutable,
        string installedVersion,
        Action migrate,
        string? legacySupportRoot = null,
        string? currentSupportRoot = null)
    {
        ArgumentNullException.ThrowIfNull(migrate);
        if (!TryCanonicalVersion(installedVersion, out var parsedInstalledVersion))
            throw new InvalidDataException("Installed Player version is not canonical.");
        var executable = Path.GetFullPath(installedExecutable);
        if (!string.Equals(Path.GetFileName(executable), "NORROVIO.Player.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed Player executable is invalid.");
        var legacyRoot = Path.GetFullPath(legacySupportRoot ?? Path.Combine(ProductDataPaths.LegacyLocalRoot, "support"));
        var currentRoot = Path.GetFullPath(currentSupportRoot ?? SupportProtocol.Root);
        // A higher-floor guard applies to any portable support state that can command an update.
        EnsureNoHigherPortableFloor(parsedInstalledVersion, legacyRoot);
        EnsureNoHigherPortableFloor(parsedInstalledVersion, currentRoot);
        if (Directory.Exists(legacyRoot))
            EnsureRetired(executable, installedVersion, legacyRoot);
        if (Directory.Exists(currentRoot))
            EnsureRetired(executable, installedVersion, currentRoot);
        // The final pass runs even if the current root did not exist before, because EnsureRetired
        // creates its root.
        migrate();

        // Re-run under the updater lock and remove every adjacent update entry again
        // after compatibility support has been migrated.
        EnsureRetired(executable, installedVersion, currentRoot);
    }

    /// <summary>
    /// A missing root passes. A root that is a reparse point, an invalid record, or a floor above
    /// the installed version throws; for example, installed 1.4.0 with releases/1.5.0 present
    /// throws.
    /// </summary>
    private static void EnsureNoHigherPortableFloor(Version installedVersion, string supportRoot)
    {
        // Nothing is deleted here; a newer retired floor only blocks the older installed Player.
        if (!Directory.Exists(supportRoot))
            return;
        RejectReparse(supportRoot);
        if (ReadHighestPortableVersion(supportRoot) is { } portableFloor && portableFloor > installedVersion)
            throw new InvalidDataException("The installed Player is older than the retired portable release floor.");
    }

    /// <summary>
    /// Validates its own arguments, so it can be called alone. Already removed files and
    /// directories are skipped, so a rerun after an interrupted pass completes the remaining steps
    /// and rewrites the marker.
    /// </summary>
    public static void EnsureRetired(string installedExecutable, string installedVersion, string? supportRoot = null)
    {
        if (!TryCanonicalVersion(installedVersion, out var parsedInstalledVersion))
            throw new InvalidDataException("Installed Player version is not canonical.");
        if (!string.Equals(Path.GetFileName(Path.GetFullPath(installedExecutable)), "NORROVIO.Player.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed Player executable is invalid.");
        var root = Path.GetFullPath(supportRoot ?? SupportProtocol.Root);
        Directory.CreateDirectory(root);
        RejectReparse(root);
        var lockPath = Path.Combine(root, "updater.lock");
        // FileShare.None makes a second concurrent open of the lock fail with an IOException
        // instead of waiting, so two retirements of one root cannot interleave; the floor is
        // rechecked under the lock.
        using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (ReadHighestPortableVersion(root) is { } portableFloor && portableFloor > parsedInstalledVersion)
                throw new InvalidDataException("The installed Player is older than the retired portable release floor.");

            // Deleting a retained portable image is not a rollback; no rollback is invoked here.
            var releasesRoot = Path.Combine(root, "releases");
            if (Directory.Exists(releasesRoot))
            {
                RejectReparse(releasesRoot);
                // Each release tree is scanned for reparse points first, so the recursive delete
                // only runs on a tree that contains no links.
                foreach (var directory in Directory.EnumerateDirectories(releasesRoot))
                {
                    RejectTreeReparse(directory);
                    // Stop an agent running from this release before deleting its executable.
                    var older = Path.Combine(directory, "NORROVIO.Player.exe");
                    if (File.Exists(older))
                        SupportAgentHandoff.StopPreviousAgentAsync(older, default).GetAwaiter().GetResult();
                    Directory.Delete(directory, recursive: true);
                }
                // A leftover entry, such as a plain file directly inside releases, fails the pass
                // before the marker is written, so a later run retries.
                if (Directory.EnumerateFileSystemEntries(releasesRoot).Any())
                    throw new IOException("Portable release directory could not be emptied.");
                Directory.Delete(releasesRoot);
            }

            // These exact settled names are no longer consumed once retirement runs.
            foreach (var name in ExactFiles)
                DeleteExact(Path.Combine(root, name));

            // Remove pending portable command artifacts, then fail any unfinished update command.
            DeletePortableCommandArtifacts(root);
            FailLegacyUpdateCommand(root);

            // The marker is after all destructive work. A crash earlier can resume.
            DurableFile.WriteAllTextAtomic(
                Path.Combine(root, MarkerFileName),
                DateTimeOffset.UtcNow.ToString("O"));
        }
        // Runs only after the stream is closed; an exception inside the block leaves the lock file
        // in place and skips the marker.
        DeleteExact(lockPath);
    }

    /// <summary>
    /// Returns the highest version across both text markers, the committed JSON record and the
    /// release directory names, or null when none exist. Example: current 1.4.0, rollback 1.3.2 and
    /// releases/1.5.0 give 1.5.0. Any non-canonical value throws instead of being ignored.
    /// </summary>
    private static Version? ReadHighestPortableVersion(string root)
    {
        Version? highest = null;
        foreach (var name in new[] { "current-version.txt", "rollback-version.txt" })
        {
            var path = Path.Combine(root, name);
            if (!File.Exists(path)) continue;
            // Surrounding whitespace such as a trailing newline is trimmed before the strict
            // canonical check.
            if (!TryCanonicalVersion(File.ReadAllText(path).Trim(), out var version))
                throw new InvalidDataException("Portable release marker is invalid.");
            if (highest is null || version > highest) highest = version;
        }

        var committedPath = Path.Combine(root, "committed-release.json");
        if (File.Exists(committedPath))
        {
            // The record must be 1 to 65,536 bytes before it is read and parsed, and its version
            // property must hold a canonical version string.
            var length = new FileInfo(committedPath).Length;
            if (length is <= 0 or > 65_536)
                throw new InvalidDataException("Portable release record is invalid.");
            // This is a bounded inspection of a retired portable record.
            using var document = JsonDocument.Parse(File.ReadAllText(committedPath));
            if (!document.RootElement.TryGetProperty("version", out var value) ||
                !TryCanonicalVersion(value.GetString(), out var version))
            {
                throw new InvalidDataException("Portable release record is invalid.");
            }
            if (highest is null || version > highest) highest = version;
        }

        var releasesRoot = Path.Combine(root, "releases");
        if (!Directory.Exists(releasesRoot)) return highest;
        RejectReparse(releasesRoot);
        foreach (var directory in Directory.EnumerateDirectories(releasesRoot))
        {
            var name = Path.GetFileName(directory);
            // A canonical version name identifies a retained release; known transient
            // staging names are accepted without counting as a floor.
            if (TryCanonicalVersion(name, out var version))
            {
                if (highest is null || version > highest) highest = version;
            }
            else if (!IsCanonicalStagingDirectory(name))
            {
                throw new InvalidDataException("Unexpected directory in the retired portable release root.");
            }
        }
        return highest;
    }

    /// <summary>
    /// Accepts a canonical version, then .staging- at a positive index, then a non-empty suffix
    /// that Guid.TryParse accepts; 1.4.0.staging- alone fails the length check.
    /// </summary>
    private static bool IsCanonicalStagingDirectory(string name)
    {
        var separator = name.IndexOf(".staging-", StringComparison.Ordinal);
        return separator > 0 &&
            separator + ".staging-".Length < name.Length &&
            TryCanonicalVersion(name[..separator], out _) &&
            Guid.TryParse(name[(separator + ".staging-".Length)..], out _);
    }

    /// <summary>
    /// Deletes only top-level files named as a hyphenated GUID (format D) plus one listed suffix: a
    /// GUID followed by .request.json is removed, while notes.zip stays because notes is not a
    /// GUID.
    /// </summary>
    private static void DeletePortableCommandArtifacts(string root)
    {
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            if (name.Equals(MarkerFileName, StringComparison.OrdinalIgnoreCase)) continue;
            // Match only canonical, known RESENHA portable command-artifact shapes. A
            // non-GUID user/support file is left intact.
            var suffix = new[] { ".zip.partial", ".request.json", ".prepared", ".healthy", ".zip" }
                .FirstOrDefault(value => name.EndsWith(value, StringComparison.OrdinalIgnoreCase));
            if (suffix is not null && Guid.TryParseExact(name[..^suffix.Length], "D", out _))
                DeleteExact(path);
        }
    }

    /// <summary>
    /// A null state or a command of another kind is left alone; failed, applied and rolled-back
    /// count as terminal, and any other status is rewritten as failed.
    /// </summary>
    private static void FailLegacyUpdateCommand(string root)
    {
        // An update command that is not already terminal is marked as failed.
        var state = SupportCommandFiles.LoadCommandStateOrRecover(DateTimeOffset.UtcNow, root);
        if (state?.Kind == "update" && state.Status is not ("failed" or "applied" or "rolled-back"))
        {
            SupportCommandFiles.WriteCommandState(state with { Status = "failed" }, root);
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. Each child directory is checked before it is pushed
    /// and every file is checked by attribute, so the walk does not descend through a directory
    /// link.
    /// </summary>
    private static void RejectTreeReparse(string directory)
    {
        var stack = new Stack<string>();
        stack.Push(directory);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            RejectReparse(current);
            foreach (var file in Directory.EnumerateFiles(current))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse point found in retired portable release.");
            }
            foreach (var child in Directory.EnumerateDirectories(current))
            {
                RejectReparse(child);
                stack.Push(child);
            }
        }
    }

    /// <summary>
    /// File.GetAttributes throws for a missing path; every caller passes a path that was just
    /// created, checked or enumerated.
    /// </summary>
    private static void RejectReparse(string path)
    {
        // Do not follow a retired portable release name with remove/move semantics.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Portable release path is a reparse point.");
    }

    /// <summary>
    /// A missing file is a no-op, so reruns and the settled-file loop treat names that were already
    /// removed as done.
    /// </summary>
    private static void DeleteExact(string path)
    {
        if (!File.Exists(path)) return;
        File.Delete(path);
    }

    private static bool TryCanonicalVersion(string? value, out Version version)
    {
        if (Version.TryParse(value, out var parsed) && parsed.Build >= 0 && parsed.Revision < 0 &&
            string.Equals(parsed.ToString(3), value, StringComparison.Ordinal))
        {
            version = parsed;
            return true;
        }
        version = new Version();
        return false;
    }
}
