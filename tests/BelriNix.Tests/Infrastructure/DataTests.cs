/*
 * Exercises the local data layer against real files in a per-test temporary folder: SQLite schema
 * creation and migration, the installation identity file, moving a legacy data tree into the
 * current one, media import and cancelling an external conversion process. Each test builds its
 * inputs with the private Write and Execute helpers and reads results back with Query. Query opens
 * a fresh SQLite connection each time, so the assertions see only what reached disk. Dispose
 * clears the connection pools before deleting the folder, because pooled connections can keep the
 * database files open.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelriNix.Infrastructure;
using BelriNix.Infrastructure.Identity;
using BelriNix.Infrastructure.Media;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace BelriNix.Tests.Infrastructure;

/// <summary>The local data the three programs start from, each on its own temporary folder.</summary>
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class anew for every test, so each test gets its own folder and no
    /// files are shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("belrinix-data-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections hold their database files open, and open files cannot be
        // deleted on Windows. Clearing the pools first lets the recursive delete remove every
        // database the test created.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task A_new_database_gets_the_schema_and_an_older_one_is_migrated_keeping_its_rows()
    {
        var fresh = new LocalDatabase(Path.Combine(_root, "new.db"));
        await fresh.InitializeAsync();
        var older = Path.Combine(_root, "old.db");
        // Hand-builds an older database with versions 1 through 14 filled in by a recursive CTE, a
        // template_items table with no deleted_utc column and a campaigns table. Initializing it
        // must bring it to version 18 and keep the existing row.
        Execute(older, """
CREATE TABLE schema_versions (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL);
WITH RECURSIVE v(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM v WHERE n < 14) INSERT INTO schema_versions SELECT n, '2025-01-01' FROM v;
CREATE TABLE template_items (id TEXT PRIMARY KEY, name TEXT NOT NULL);
INSERT INTO template_items VALUES ('t1', 'Abertura');
CREATE TABLE campaigns (id TEXT);
""");

        await new LocalDatabase(older).InitializeAsync();

        // Joins the highest version and a count of four expected tables into one scalar, so one
        // comparison checks both; "18 4" means every migration ran and every table exists.
        Assert.Equal("18 4", Query(Path.Combine(_root, "new.db"), "SELECT MAX(version) || ' ' || (SELECT COUNT(*) FROM sqlite_master WHERE name IN ('local_settings', 'local_license_state', 'remote_content_state', 'template_items')) FROM schema_versions"));
        // The filter on deleted_utc only runs once migration has added that column, so on an
        // unmigrated schema the query itself fails. A campaigns count of 0 means the table was
        // removed.
        Assert.Equal("18 Abertura 0", Query(older, "SELECT (SELECT MAX(version) FROM schema_versions) || ' ' || name || ' ' || (SELECT COUNT(*) FROM sqlite_master WHERE name = 'campaigns') FROM template_items WHERE deleted_utc IS NULL"));
    }

    [Fact]
    public async Task The_installation_identity_is_the_same_on_the_next_start_even_with_a_damaged_file()
    {
        var configuration = Path.Combine(_root, "configuration");
        // Two separate instances on the same folder must agree, so the identity has to come from
        // disk. The lone "{" written afterwards is invalid JSON, and the third call must still
        // return the first value.
        var first = await new InstallationIdentityService(configuration).GetOrCreateAsync();
        var second = await new InstallationIdentityService(configuration).GetOrCreateAsync();
        File.WriteAllText(Path.Combine(configuration, "installation.json"), "{");

        Assert.Equal(first, second);
        Assert.Equal(first, await new InstallationIdentityService(configuration).GetOrCreateAsync());
    }

    [Fact]
    public async Task The_legacy_tree_moves_into_the_current_one_over_an_empty_database()
    {
        // Builds a legacy tree holding media, a device token, a command-state file and a database.
        // Next to it sits a current tree whose database is initialized but holds no rows.
        string legacy = Path.Combine(_root, "BelriNix"), current = Path.Combine(_root, "NORROVIO PLAYER");
        string legacyConfiguration = Path.Combine(_root, "legacy-configuration"), configuration = Path.Combine(_root, "configuration");
        var logo = Write(Path.Combine(legacy, "media", "logo.png"), [1, 2, 3]);
        Write(Path.Combine(legacy, "support", "device-token.bin"), [4, 5]);
        Write(Path.Combine(legacy, "support", "command-state.json"), """{"issuedAtUtc":"2026-01-02T03:04:05+00:00","commandId":"c7","status":"completed"}"""u8.ToArray());
        Write(Path.Combine(legacyConfiguration, "installation.json"), "{}"u8.ToArray());
        var legacyDatabase = new LocalDatabase(Path.Combine(legacy, "data", "belrinix.db"));
        await legacyDatabase.InitializeAsync();
        // The stored settings JSON holds the absolute legacy logo path. The final assertion
        // expects migration to rewrite it to the path under the current media folder.
        Execute(Path.Combine(legacy, "data", "belrinix.db"), "INSERT INTO local_settings VALUES ('general.settings', $value, 'x')", JsonSerializer.Serialize(new { logo }));
        var currentDatabase = Path.Combine(current, "data", "norrovio-player.db");
        await new LocalDatabase(currentDatabase).InitializeAsync();
        // Releases pooled handles on both databases before the migration works on those files.
        SqliteConnection.ClearAllPools();

        // Arguments are legacy data, current data, legacy configuration, current configuration.
        // Afterwards both legacy folders must be gone and their contents must be under the current
        // ones.
        ProductDataPaths.EnsureCompatibilityMigration(legacy, current, legacyConfiguration, configuration);

        Assert.False(Directory.Exists(legacy) || Directory.Exists(legacyConfiguration));
        Assert.True(File.Exists(Path.Combine(current, "support", "device-token.bin")) && File.Exists(Path.Combine(configuration, "installation.json")));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(current, "media", "logo.png")));
        Assert.Equal("c7", SupportCommandFiles.ParseCommandState(File.ReadAllText(Path.Combine(current, "support", "command-state.json"))).CommandId);
        // Serializing the expected path with JsonSerializer escapes separators the way the stored
        // JSON does, for example doubling backslashes on Windows.
        Assert.Contains(JsonSerializer.Serialize(Path.Combine(current, "media", "logo.png")), Query(currentDatabase, "SELECT value FROM local_settings"));
    }

    [Fact]
    public async Task A_small_mp4_is_taken_and_a_file_that_is_not_a_video_is_refused()
    {
        var paths = new MediaLibraryPaths(Path.Combine(_root, "media"));
        var import = new MediaImportService(paths, 1024);
        // Exactly one 16-byte ftyp box: a big-endian size of 16, the ftyp type with major brand
        // isom and a 4-byte minor version. The second file only has an .mp4 name over plain text.
        var mp4 = Write(Path.Combine(_root, "promo.mp4"), [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 2, 0]);
        var fake = Write(Path.Combine(_root, "falso.mp4"), "nao e um video"u8.ToArray());

        var imported = await import.ImportAsync(mp4, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => import.ImportAsync(fake, CancellationToken.None));

        // Expects lowercase hex SHA-256 of the source bytes, so the content must be hashed
        // unchanged.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(mp4))).ToLowerInvariant(), imported.Sha256);
        // A single file in Source at the reported path, with Temporary empty, shows that neither
        // import, including the refused one, left files behind.
        Assert.Equal(imported.InternalPath, Assert.Single(Directory.GetFiles(paths.Source)));
        Assert.Empty(Directory.GetFiles(paths.Temporary));
    }

    [Fact]
    public async Task A_cancelled_conversion_stops_ffmpeg()
    {
        var pidFile = Path.Combine(_root, "ffmpeg.pid");
        // The script records its own PID, then execs sleep, so the long-running process keeps that
        // same PID. It produces nothing, so only cancellation can end the conversion.
        var ffmpeg = Write(Path.Combine(_root, "ffmpeg"), Encoding.ASCII.GetBytes($"#!/bin/sh\necho $$ > '{pidFile}'\nexec sleep 60\n"));
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // One second into the 60-second sleep, cancellation fires while the process is still
        // running.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        // The script doubles as the input path, since only the cancellation path is checked here.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new LocalMediaConversionService(ffmpeg).ConvertAsync(ffmpeg, Path.Combine(_root, "out.mp4"), null, cancel.Token));

        try
        {
            // GetProcessById throws ArgumentException when no process has that PID, and the catch
            // treats that as already stopped. Otherwise the process must exit within five seconds.
            using var process = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
            Assert.True(process.WaitForExit(5000));
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Creates any missing parent folders and returns the path, so a test can create a file and
    /// keep its path in one expression.
    /// </summary>
    private static string Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Every command gets a $value parameter, empty by default, so SQL that uses it and SQL that
    /// does not go through the same helper.
    /// </summary>
    private static void Execute(string database, string sql, string value = "")
    {
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns only the first column of the first row as a string, which is why the tests build
    /// composite checks by concatenating values in SQL.
    /// </summary>
    private static string? Query(string database, string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToString(command.ExecuteScalar());
    }
}
