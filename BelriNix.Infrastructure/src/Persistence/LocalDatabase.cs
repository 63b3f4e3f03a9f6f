/*
 * Creates the local SQLite database file and brings its schema up to version 18 by running
 * numbered migrations in a fixed order over one connection. The constructor only prepares the
 * folder and the connection string. InitializeAsync must run before any repository uses
 * ConnectionString. Each ApplyMigrationAsync call looks its version up in schema_versions. It
 * skips a recorded version, and otherwise runs the SQL and records the version in one transaction.
 * Calling InitializeAsync again therefore only applies versions that are missing. Migrations 15 to
 * 17 drop the tables listed in RetiredTablesByMigration, and IsTableRetiredAtVersion reads that
 * same map.
 */
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace BelriNix.Infrastructure.Persistence;

public sealed class LocalDatabase
{
    private readonly string _connectionString;
    /// <summary>
    /// Doubles as the version number of the last ApplyMigrationAsync call in InitializeAsync, so it
    /// equals the newest schema version recorded in schema_versions.
    /// </summary>
    internal const int CurrentSchemaVersion = 18;
    /// <summary>
    /// Keyed by the migration that drops the tables. DropRetiredTablesSql looks up 15, 16 and 17
    /// directly, so removing one of these keys makes InitializeAsync throw KeyNotFoundException.
    /// IsTableRetiredAtVersion reads the same lists.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string[]> RetiredTablesByMigration = new Dictionary<int, string[]>
    {
        [15] = ["legacy_content_links", "campaign_content", "campaigns",
            "module_entitlements", "managed_displays", "business_units", "organizations"],
        [16] = ["authorized_mobile_devices", "remote_commands", "device_status_snapshots",
            "synchronization_state", "local_audit_log", "installation_identity"],
        [17] = ["template_elements", "templates", "sponsor_playlist_items", "sponsor_playlists",
            "youtube_playlists", "youtube_accounts", "pending_sync_events", "playback_history",
            "schedules", "sponsor_value_history", "sponsor_history", "commercial_settings",
            "financial_entries"]
    };

    public string ConnectionString => _connectionString;

    /// <summary>
    /// Null, empty or whitespace paths throw ArgumentException. GetFullPath resolves a relative
    /// path against the current directory before the parent folder is taken and created.
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public LocalDatabase(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // ForeignKeys = true turns on foreign key enforcement for every connection opened with
        // this string, so the REFERENCES clauses in the migrations are actually checked.
        // DefaultTimeout sets the command timeout to 10 seconds.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, ForeignKeys = true, Pooling = true, DefaultTimeout = 10 }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // journal_mode=WAL is stored in the database file and stays in effect afterwards.
        // synchronous and busy_timeout apply only to this connection, and busy_timeout makes it
        // wait up to 10000 ms for a lock instead of failing at once.
        await ExecuteAsync(connection, """PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=10000;""", cancellationToken);
        // schema_versions has to exist before the first ApplyMigrationAsync call, because that
        // call begins by counting rows in it.
        await ExecuteAsync(connection, "CREATE TABLE IF NOT EXISTS schema_versions (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL)", cancellationToken);
        // Migration 1 creates the base tables. Rows in sponsor_videos must point at an existing
        // media_assets id because foreign keys are enforced.
        await ApplyMigrationAsync(connection, 1, """
CREATE TABLE IF NOT EXISTS local_settings (key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS media_assets (id TEXT PRIMARY KEY, original_name TEXT NOT NULL, internal_name TEXT NOT NULL UNIQUE, original_format TEXT NOT NULL, size_bytes INTEGER NOT NULL, sha256 TEXT NOT NULL, status TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sponsor_videos (id TEXT PRIMARY KEY, media_asset_id TEXT NOT NULL, display_name TEXT NOT NULL, duration_seconds INTEGER NOT NULL, active INTEGER NOT NULL, sort_order INTEGER NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(media_asset_id) REFERENCES media_assets(id));
""", cancellationToken);
        // SQLite cannot repeat ADD COLUMN for an existing column, so these statements rely on the
        // schema_versions record to run only once. A NOT NULL column added to a table that already
        // has rows needs a non-null DEFAULT, as interval_seconds has here.
        await ApplyMigrationAsync(connection, 2, """
ALTER TABLE media_assets ADD COLUMN local_path TEXT NULL;
ALTER TABLE media_assets ADD COLUMN thumbnail_path TEXT NULL;
ALTER TABLE media_assets ADD COLUMN processed_format TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN interval_seconds INTEGER NOT NULL DEFAULT 180;
""", cancellationToken);
        // These CREATE TABLE statements have no IF NOT EXISTS. If any statement fails, the whole
        // migration rolls back and version 3 stays unrecorded. The UNIQUE(sponsor_id,
        // competence_month) pair allows at most one monthly charge per sponsor per month.
        await ApplyMigrationAsync(connection, 3, """
ALTER TABLE sponsor_videos ADD COLUMN company TEXT NOT NULL DEFAULT '';
ALTER TABLE sponsor_videos ADD COLUMN contact_name TEXT NOT NULL DEFAULT '';
ALTER TABLE sponsor_videos ADD COLUMN whatsapp TEXT NOT NULL DEFAULT '';
ALTER TABLE sponsor_videos ADD COLUMN monthly_amount TEXT NOT NULL DEFAULT '0';
ALTER TABLE sponsor_videos ADD COLUMN contract_start TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN contract_end TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN due_day INTEGER NOT NULL DEFAULT 10;
ALTER TABLE sponsor_videos ADD COLUMN contract_active INTEGER NOT NULL DEFAULT 1;
ALTER TABLE sponsor_videos ADD COLUMN commercial_priority INTEGER NOT NULL DEFAULT 0;
ALTER TABLE sponsor_videos ADD COLUMN goal_mode TEXT NOT NULL DEFAULT 'PorValor';
ALTER TABLE sponsor_videos ADD COLUMN manual_monthly_goal INTEGER NULL;
ALTER TABLE sponsor_videos ADD COLUMN commercial_plan TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN monthly_goal INTEGER NOT NULL DEFAULT 0;
ALTER TABLE sponsor_videos ADD COLUMN notes TEXT NOT NULL DEFAULT '';
ALTER TABLE sponsor_videos ADD COLUMN deleted_utc TEXT NULL;
CREATE TABLE monthly_charges (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, competence_month TEXT NOT NULL, due_date TEXT NOT NULL, original_amount TEXT NOT NULL, discount_amount TEXT NOT NULL, additional_amount TEXT NOT NULL, final_amount TEXT NOT NULL, received_amount TEXT NOT NULL, status TEXT NOT NULL, received_at TEXT NULL, notes TEXT NOT NULL, UNIQUE(sponsor_id,competence_month), FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
CREATE TABLE sponsor_playback_records (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, campaign_id TEXT NULL, media_id TEXT NOT NULL, device_id TEXT NOT NULL, started_utc TEXT NOT NULL, finished_utc TEXT NULL, local_date TEXT NOT NULL, local_time TEXT NOT NULL, duration_seconds INTEGER NOT NULL, completion_status TEXT NOT NULL, was_completed INTEGER NOT NULL, was_manual_test INTEGER NOT NULL, failure_reason TEXT NULL, template_id TEXT NULL, application_version TEXT NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
CREATE INDEX ix_playback_sponsor_date ON sponsor_playback_records(sponsor_id,local_date);
""", cancellationToken);
        // The partial unique index only covers rows whose status is Scheduled or Waiting. Two such
        // rows may not share scheduled_at and final_message, while rows in other states can repeat
        // them. SQLite treats NULLs as distinct here, so rows with a NULL scheduled_at never
        // collide.
        await ApplyMigrationAsync(connection, 4, """
CREATE TABLE special_screen_messages(id TEXT PRIMARY KEY,person_name TEXT NOT NULL,salutation TEXT NOT NULL,custom_salutation TEXT NULL,message_type TEXT NOT NULL,message_template TEXT NOT NULL,final_message TEXT NOT NULL,style TEXT NOT NULL,position_mode TEXT NOT NULL,duration_seconds INTEGER NOT NULL,entrance_animation TEXT NOT NULL,exit_animation TEXT NOT NULL,logo_id TEXT NULL,show_toast_animation INTEGER NOT NULL,scheduled_at TEXT NULL,repeat_count INTEGER NOT NULL,repeat_interval_minutes INTEGER NOT NULL,status TEXT NOT NULL,created_at TEXT NOT NULL,displayed_at TEXT NULL,completed_at TEXT NULL,failure_reason TEXT NULL);
CREATE UNIQUE INDEX ix_special_message_schedule ON special_screen_messages(scheduled_at,final_message) WHERE status IN ('Scheduled','Waiting');
""", cancellationToken);
        // CHECK (id = 1) limits the table to the single row that LicenseStateRepository reads and
        // upserts.
        await ApplyMigrationAsync(connection, 5, "CREATE TABLE IF NOT EXISTS local_license_state (id INTEGER PRIMARY KEY CHECK (id = 1), value_json TEXT NOT NULL, updated_utc TEXT NOT NULL);", cancellationToken);
        await ApplyMigrationAsync(connection, 6, """
CREATE TABLE IF NOT EXISTS template_items (id TEXT PRIMARY KEY, name TEXT NOT NULL, image_path TEXT NOT NULL, display_seconds INTEGER NOT NULL, interval_seconds INTEGER NOT NULL, active INTEGER NOT NULL, sort_order INTEGER NOT NULL, viewport_x TEXT NOT NULL, viewport_y TEXT NOT NULL, viewport_width TEXT NOT NULL, viewport_height TEXT NOT NULL, overlap_left TEXT NOT NULL, overlap_top TEXT NOT NULL, overlap_right TEXT NOT NULL, overlap_bottom TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS template_playback_records (id TEXT PRIMARY KEY, template_id TEXT NOT NULL, device_id TEXT NOT NULL, started_utc TEXT NOT NULL, finished_utc TEXT NULL, local_date TEXT NOT NULL, local_time TEXT NOT NULL, duration_seconds INTEGER NOT NULL, was_manual_test INTEGER NOT NULL, application_version TEXT NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(template_id) REFERENCES template_items(id));
CREATE INDEX IF NOT EXISTS ix_template_playback_date ON template_playback_records(template_id,local_date);
""", cancellationToken);
        // No WHERE clause, so every existing template_items row receives these viewport and
        // overlap texts.
        await ApplyMigrationAsync(connection, 7, """
UPDATE template_items SET
  viewport_x = '0.2458', viewport_y = '0', viewport_width = '0.7542', viewport_height = '0.7542',
  overlap_left = '0.01', overlap_top = '0', overlap_right = '0', overlap_bottom = '0.012';
""", cancellationToken);
        // The JSON is only rewritten for the general.settings row, and only when it parses and
        // already holds a broadcastTemplate value. Other settings keys and invalid JSON are left
        // untouched. json_set writes JSON numbers here, while template_items keeps the same
        // figures as text.
        await ApplyMigrationAsync(connection, 8, """
UPDATE local_settings
   SET value = json_set(value,
         '$.broadcastTemplate.viewportX', 0.2458,
         '$.broadcastTemplate.viewportY', 0.0,
         '$.broadcastTemplate.viewportWidth', 0.7542,
         '$.broadcastTemplate.viewportHeight', 0.7542,
         '$.broadcastTemplate.overlapLeft', 0.01,
         '$.broadcastTemplate.overlapTop', 0.0,
         '$.broadcastTemplate.overlapRight', 0.0,
         '$.broadcastTemplate.overlapBottom', 0.012)
 WHERE key = 'general.settings'
   AND json_valid(value)
   AND json_extract(value, '$.broadcastTemplate') IS NOT NULL;
""", cancellationToken);
        // Migration 9 repeats the two updates of migrations 7 and 8 with other figures. On a fresh
        // database all migrations run in order, so the values left in place come from the last
        // migration that writes them, which is 14.
        await ApplyMigrationAsync(connection, 9, """
UPDATE template_items SET
  viewport_x = '0.2031', viewport_y = '0', viewport_width = '0.7943', viewport_height = '0.7759',
  overlap_left = '0.01', overlap_top = '0', overlap_right = '0', overlap_bottom = '0.012';
UPDATE local_settings
   SET value = json_set(value,
         '$.broadcastTemplate.viewportX', 0.2031,
         '$.broadcastTemplate.viewportY', 0.0,
         '$.broadcastTemplate.viewportWidth', 0.7943,
         '$.broadcastTemplate.viewportHeight', 0.7759,
         '$.broadcastTemplate.overlapLeft', 0.01,
         '$.broadcastTemplate.overlapTop', 0.0,
         '$.broadcastTemplate.overlapRight', 0.0,
         '$.broadcastTemplate.overlapBottom', 0.012)
 WHERE key = 'general.settings'
   AND json_valid(value)
   AND json_extract(value, '$.broadcastTemplate') IS NOT NULL;
""", cancellationToken);
        // These tables are used by RemoteContentRepository. remote_content_state is held to a
        // single row by CHECK(id=1), and removed defaults to 0 for newly tracked items.
        await ApplyMigrationAsync(connection, 10, """
CREATE TABLE IF NOT EXISTS remote_content_items(id TEXT PRIMARY KEY,kind TEXT NOT NULL,fingerprint TEXT NOT NULL,removed INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS remote_content_state(id INTEGER PRIMARY KEY CHECK(id=1),revision INTEGER NOT NULL,publication_id TEXT NOT NULL);
""", cancellationToken);
        // A no-op statement, so version 11 is recorded without any schema change.
        await ApplyMigrationAsync(connection, 11, "SELECT 1;", cancellationToken);
        await ApplyMigrationAsync(connection, 12, """
ALTER TABLE sponsor_videos ADD COLUMN schedule_preset TEXT NOT NULL DEFAULT 'Todos os dias';
ALTER TABLE sponsor_videos ADD COLUMN daily_start TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN daily_end TEXT NULL;
""", cancellationToken);
        // The 'Sem cliente' default matches what RemoteContentRepository.NormalizeClient stores
        // for a blank client name.
        await ApplyMigrationAsync(connection, 13, """ALTER TABLE template_items ADD COLUMN client_name TEXT NOT NULL DEFAULT 'Sem cliente';""", cancellationToken);
        // The first settings update only needs the JSON to be valid, with no check that
        // templateVideoViewport already exists. The broadcastTemplate update keeps the guard used
        // in migrations 8 and 9. Overlaps are zeroed in both the table and the settings.
        await ApplyMigrationAsync(connection, 14, """
UPDATE template_items SET
  viewport_x = '0.203125', viewport_y = '0', viewport_width = '0.796875', viewport_height = '0.7768518518518519',
  overlap_left = '0', overlap_top = '0', overlap_right = '0', overlap_bottom = '0';
UPDATE local_settings
   SET value = json_set(value,
         '$.templateVideoViewport.viewportX', 0.203125,
         '$.templateVideoViewport.viewportY', 0.0,
         '$.templateVideoViewport.viewportWidth', 0.796875,
         '$.templateVideoViewport.viewportHeight', 0.7768518518518519,
         '$.templateVideoViewport.overlapLeft', 0.0,
         '$.templateVideoViewport.overlapTop', 0.0,
         '$.templateVideoViewport.overlapRight', 0.0,
         '$.templateVideoViewport.overlapBottom', 0.0)
 WHERE key = 'general.settings' AND json_valid(value);
UPDATE local_settings
   SET value = json_set(value,
         '$.broadcastTemplate.viewportX', 0.203125,
         '$.broadcastTemplate.viewportY', 0.0,
         '$.broadcastTemplate.viewportWidth', 0.796875,
         '$.broadcastTemplate.viewportHeight', 0.7768518518518519,
         '$.broadcastTemplate.overlapLeft', 0.0,
         '$.broadcastTemplate.overlapTop', 0.0,
         '$.broadcastTemplate.overlapRight', 0.0,
         '$.broadcastTemplate.overlapBottom', 0.0)
 WHERE key = 'general.settings'
   AND json_valid(value)
   AND json_extract(value, '$.broadcastTemplate') IS NOT NULL;
""", cancellationToken);
        // DROP TABLE IF EXISTS succeeds even when a listed table was never created, so databases
        // of any earlier version pass these steps.
        await ApplyMigrationAsync(connection, 15, DropRetiredTablesSql(15), cancellationToken);
        await ApplyMigrationAsync(connection, 16, DropRetiredTablesSql(16), cancellationToken);
        await ApplyMigrationAsync(connection, 17, DropRetiredTablesSql(17), cancellationToken);
        // The SQL for version 18 is chosen at run time. deleted_utc is added only when
        // template_items exists and lacks the column, and otherwise a no-op is recorded. The two
        // checks are evaluated before ApplyMigrationAsync looks at schema_versions, so they run on
        // every call.
        await ApplyMigrationAsync(connection, CurrentSchemaVersion,
            await TableExistsAsync(connection, "template_items", cancellationToken)
            && !await ColumnExistsAsync(connection, "template_items", "deleted_utc", cancellationToken)
                ? "ALTER TABLE template_items ADD COLUMN deleted_utc TEXT NULL;" : "SELECT 1;",
            cancellationToken);
    }

    /// <summary>
    /// Returns true when any migration at or below schemaVersion lists the table, using exact
    /// case-sensitive names. For example ("campaigns", 16) is true because 15 ≤ 16, while
    /// ("campaigns", 14) and ("Campaigns", 16) are false.
    /// </summary>
    internal static bool IsTableRetiredAtVersion(string table, long schemaVersion) =>
        RetiredTablesByMigration.Any(pair => pair.Key <= schemaVersion && pair.Value.Contains(table, StringComparer.Ordinal));

    /// <summary>
    /// Builds one DROP TABLE IF EXISTS statement per listed name, each quoted as an identifier and
    /// separated by newlines. Migration 16, for example, yields six statements that run as one
    /// batch.
    /// </summary>
    private static string DropRetiredTablesSql(int migration) => string.Join(Environment.NewLine,
        RetiredTablesByMigration[migration].Select(table => $"DROP TABLE IF EXISTS \"{table}\";"));

    /// <summary>
    /// Runs one migration at most once per database. The schema_versions row is what marks it as
    /// done.
    /// </summary>
    private static async Task ApplyMigrationAsync(SqliteConnection connection, int version, string sql, CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM schema_versions WHERE version = $version";
        check.Parameters.AddWithValue("$version", version);
        // A recorded version returns at once, before any transaction is opened.
        if (Convert.ToInt32(await check.ExecuteScalarAsync(cancellationToken)) > 0) return;
        // The migration SQL and its version row commit together. An exception before CommitAsync
        // disposes the transaction uncommitted, which rolls back both, so the migration is retried
        // on the next InitializeAsync.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await ExecuteAsync(connection, sql, cancellationToken, transaction);
        await using var versionCommand = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires every command on a connection with an open transaction to
        // be attached to it, or execution throws.
        versionCommand.Transaction = transaction;
        versionCommand.CommandText = "INSERT INTO schema_versions(version, applied_utc) VALUES($version, $utc)";
        versionCommand.Parameters.AddWithValue("$version", version);
        versionCommand.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
        await versionCommand.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string table, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        // EXISTS returns 0 or 1, and the name must match exactly as stored in sqlite_master.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name)";
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(await command.ExecuteScalarAsync(token)) != 0;
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection connection, string table, string column, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{table}\")";
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
