using Microsoft.Data.Sqlite;

namespace BelriNix.Infrastructure.Persistence;

/// <summary>
/// Keeps no open connection, only a connection string, so each user of the database opens its own
/// SqliteConnection from ConnectionString.
/// </summary>
public sealed class LocalDatabase
{
    /// <summary>
    /// Built once in the constructor and never changed afterwards.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Lets other code open connections with the same settings: foreign keys enforced, pooling on
    /// and a 10 second command timeout.
    /// </summary>
    public string ConnectionString => _connectionString;
    public LocalDatabase(string databasePath)
    {
        // Rejects null, empty or whitespace paths before any file system work happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // SQLite can create the database file but not missing folders. GetFullPath resolves a
        // relative path against the current directory, so a name like "data/app.db" yields an
        // absolute parent folder. CreateDirectory then creates that folder, or does nothing if it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // ForeignKeys=true makes the provider turn on SQLite's foreign key enforcement for every
        // connection opened with this string; SQLite leaves it off by default. DefaultTimeout is
        // the command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder { DataSource=databasePath, ForeignKeys=true, Pooling=true, DefaultTimeout=10 }.ToString();
    }
    /// <summary>
    /// Must finish before other code relies on the tables. It can run on every start, because
    /// versions already recorded in the ledger are skipped. The migration order matters: later
    /// versions alter or reference tables created by earlier ones, such as version 2 adding columns
    /// to media_assets from version 1.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // One connection serves all steps and is disposed when the method returns.
        await using var connection = new SqliteConnection(_connectionString); await connection.OpenAsync(cancellationToken);
        // Runs outside any transaction, since SQLite cannot switch journal mode inside one.
        // journal_mode=WAL is stored in the database file and so holds for later connections.
        // synchronous and busy_timeout apply per connection, so here they cover only this one;
        // 10000 means waiting up to 10 seconds on a lock.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=10000;", cancellationToken);
        // The ledger must exist before the first ApplyMigrationAsync call queries it.
        await ExecuteAsync(connection, "CREATE TABLE IF NOT EXISTS schema_versions (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL)", cancellationToken);
        // Version 1 creates the base tables. IF NOT EXISTS leaves any table with the same name
        // untouched instead of failing.
        await ApplyMigrationAsync(connection, 1, """
CREATE TABLE IF NOT EXISTS local_settings (key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS youtube_accounts (id TEXT PRIMARY KEY, display_name TEXT NOT NULL, protected_token BLOB NULL, connected_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS youtube_playlists (id TEXT PRIMARY KEY, account_id TEXT NULL, title TEXT NOT NULL, thumbnail_url TEXT NULL, selected INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS media_assets (id TEXT PRIMARY KEY, original_name TEXT NOT NULL, internal_name TEXT NOT NULL UNIQUE, original_format TEXT NOT NULL, size_bytes INTEGER NOT NULL, sha256 TEXT NOT NULL, status TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sponsor_videos (id TEXT PRIMARY KEY, media_asset_id TEXT NOT NULL, display_name TEXT NOT NULL, duration_seconds INTEGER NOT NULL, active INTEGER NOT NULL, sort_order INTEGER NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(media_asset_id) REFERENCES media_assets(id));
CREATE TABLE IF NOT EXISTS sponsor_playlists (id TEXT PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sponsor_playlist_items (playlist_id TEXT NOT NULL, sponsor_video_id TEXT NOT NULL, sort_order INTEGER NOT NULL, PRIMARY KEY(playlist_id,sponsor_video_id));
CREATE TABLE IF NOT EXISTS templates (id TEXT PRIMARY KEY, name TEXT NOT NULL, definition_json TEXT NOT NULL, is_default INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS template_elements (id TEXT PRIMARY KEY, template_id TEXT NOT NULL, element_json TEXT NOT NULL, FOREIGN KEY(template_id) REFERENCES templates(id));
CREATE TABLE IF NOT EXISTS schedules (id TEXT PRIMARY KEY, definition_json TEXT NOT NULL, published INTEGER NOT NULL DEFAULT 0, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS playback_history (id TEXT PRIMARY KEY, sponsor_video_id TEXT NULL, event_name TEXT NOT NULL, occurred_utc TEXT NOT NULL, details_json TEXT NULL);
CREATE TABLE IF NOT EXISTS pending_sync_events (id TEXT PRIMARY KEY, event_json TEXT NOT NULL, created_utc TEXT NOT NULL);
""", cancellationToken);

        // SQLite's ADD COLUMN has no IF NOT EXISTS form, so running this twice would fail on a
        // duplicate column; only the ledger check prevents that. A NOT NULL column added to a
        // table with rows needs a default, so existing sponsor_videos rows get interval_seconds
        // 180.
        await ApplyMigrationAsync(connection, 2, """
ALTER TABLE media_assets ADD COLUMN local_path TEXT NULL;
ALTER TABLE media_assets ADD COLUMN thumbnail_path TEXT NULL;
ALTER TABLE media_assets ADD COLUMN processed_format TEXT NULL;
ALTER TABLE sponsor_videos ADD COLUMN interval_seconds INTEGER NOT NULL DEFAULT 180;
""", cancellationToken);

        // Every added NOT NULL column carries a default so existing sponsor rows stay valid. Money
        // amounts are stored as TEXT. The new tables here have no IF NOT EXISTS, so if one already
        // existed the transaction would fail and roll back, leaving version 3 unrecorded.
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
CREATE TABLE commercial_settings (key TEXT PRIMARY KEY, value_json TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE sponsor_value_history (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, old_amount TEXT NOT NULL, new_amount TEXT NOT NULL, old_goal INTEGER NOT NULL, new_goal INTEGER NOT NULL, changed_utc TEXT NOT NULL, FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
CREATE TABLE monthly_charges (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, competence_month TEXT NOT NULL, due_date TEXT NOT NULL, original_amount TEXT NOT NULL, discount_amount TEXT NOT NULL, additional_amount TEXT NOT NULL, final_amount TEXT NOT NULL, received_amount TEXT NOT NULL, status TEXT NOT NULL, received_at TEXT NULL, notes TEXT NOT NULL, UNIQUE(sponsor_id,competence_month), FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
CREATE TABLE financial_entries (id TEXT PRIMARY KEY, name TEXT NOT NULL, amount TEXT NOT NULL, entry_date TEXT NOT NULL, category TEXT NOT NULL, recurring INTEGER NOT NULL, notes TEXT NOT NULL, is_expense INTEGER NOT NULL, is_paid INTEGER NOT NULL);
CREATE TABLE sponsor_playback_records (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, campaign_id TEXT NULL, media_id TEXT NOT NULL, device_id TEXT NOT NULL, started_utc TEXT NOT NULL, finished_utc TEXT NULL, local_date TEXT NOT NULL, local_time TEXT NOT NULL, duration_seconds INTEGER NOT NULL, completion_status TEXT NOT NULL, was_completed INTEGER NOT NULL, was_manual_test INTEGER NOT NULL, failure_reason TEXT NULL, template_id TEXT NULL, application_version TEXT NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
CREATE INDEX ix_playback_sponsor_date ON sponsor_playback_records(sponsor_id,local_date);
CREATE TABLE sponsor_history (id TEXT PRIMARY KEY, sponsor_id TEXT NOT NULL, event_name TEXT NOT NULL, details_json TEXT NULL, occurred_utc TEXT NOT NULL, FOREIGN KEY(sponsor_id) REFERENCES sponsor_videos(id));
""", cancellationToken);


        // The unique index is partial: two rows with the same scheduled_at and final_message
        // conflict only while both have status Scheduled or Waiting. Once one row moves to another
        // status, an identical pair can be inserted again.
        await ApplyMigrationAsync(connection, 4, """
CREATE TABLE special_screen_messages(id TEXT PRIMARY KEY,person_name TEXT NOT NULL,salutation TEXT NOT NULL,custom_salutation TEXT NULL,message_type TEXT NOT NULL,message_template TEXT NOT NULL,final_message TEXT NOT NULL,style TEXT NOT NULL,position_mode TEXT NOT NULL,duration_seconds INTEGER NOT NULL,entrance_animation TEXT NOT NULL,exit_animation TEXT NOT NULL,logo_id TEXT NULL,show_toast_animation INTEGER NOT NULL,scheduled_at TEXT NULL,repeat_count INTEGER NOT NULL,repeat_interval_minutes INTEGER NOT NULL,status TEXT NOT NULL,created_at TEXT NOT NULL,displayed_at TEXT NULL,completed_at TEXT NULL,failure_reason TEXT NULL);
CREATE UNIQUE INDEX ix_special_message_schedule ON special_screen_messages(scheduled_at,final_message) WHERE status IN ('Scheduled','Waiting');
""", cancellationToken);

        // CHECK (id = 1) allows at most one row in local_license_state. remote_commands accepts
        // each idempotency_key only once, so a second insert with the same key fails.
        await ApplyMigrationAsync(connection, 5, """
CREATE TABLE IF NOT EXISTS installation_identity (installation_id TEXT PRIMARY KEY, device_id TEXT NOT NULL, device_name TEXT NOT NULL, created_utc TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS local_license_state (id INTEGER PRIMARY KEY CHECK (id = 1), value_json TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS authorized_mobile_devices (id TEXT PRIMARY KEY, value_json TEXT NOT NULL, status TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS remote_commands (id TEXT PRIMARY KEY, idempotency_key TEXT NOT NULL UNIQUE, status TEXT NOT NULL, expires_at TEXT NOT NULL, value_json TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_remote_commands_status ON remote_commands(status);
CREATE TABLE IF NOT EXISTS device_status_snapshots (id TEXT PRIMARY KEY, captured_utc TEXT NOT NULL, value_json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_device_status_snapshots_captured ON device_status_snapshots(captured_utc);
CREATE TABLE IF NOT EXISTS synchronization_state (key TEXT PRIMARY KEY, value_json TEXT NOT NULL, updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS local_audit_log (id TEXT PRIMARY KEY, action TEXT NOT NULL, result TEXT NOT NULL, reason TEXT NULL, installation_id TEXT NOT NULL, device_id TEXT NOT NULL, occurred_utc TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_local_audit_log_occurred ON local_audit_log(occurred_utc);
""", cancellationToken);

        // The foreign key from template_playback_records to template_items is enforced, because
        // the connection string turns foreign keys on.
        await ApplyMigrationAsync(connection, 6, """
CREATE TABLE IF NOT EXISTS template_items (id TEXT PRIMARY KEY, name TEXT NOT NULL, image_path TEXT NOT NULL, display_seconds INTEGER NOT NULL, interval_seconds INTEGER NOT NULL, active INTEGER NOT NULL, sort_order INTEGER NOT NULL, viewport_x TEXT NOT NULL, viewport_y TEXT NOT NULL, viewport_width TEXT NOT NULL, viewport_height TEXT NOT NULL, overlap_left TEXT NOT NULL, overlap_top TEXT NOT NULL, overlap_right TEXT NOT NULL, overlap_bottom TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS template_playback_records (id TEXT PRIMARY KEY, template_id TEXT NOT NULL, device_id TEXT NOT NULL, started_utc TEXT NOT NULL, finished_utc TEXT NULL, local_date TEXT NOT NULL, local_time TEXT NOT NULL, duration_seconds INTEGER NOT NULL, was_manual_test INTEGER NOT NULL, application_version TEXT NOT NULL, created_utc TEXT NOT NULL, FOREIGN KEY(template_id) REFERENCES template_items(id));
CREATE INDEX IF NOT EXISTS ix_template_playback_date ON template_playback_records(template_id,local_date);
""", cancellationToken);

        // Overwrites the viewport and overlap values of every template_items row present when
        // version 7 runs; rows added later keep whatever they are inserted with. On a fresh
        // database the table is still empty, so this affects zero rows.
        await ApplyMigrationAsync(connection, 7, """
UPDATE template_items SET
  viewport_x = '0.2458', viewport_y = '0', viewport_width = '0.7542', viewport_height = '0.7542',
  overlap_left = '0.01', overlap_top = '0', overlap_right = '0', overlap_bottom = '0.012';
""", cancellationToken);

        // json_set rewrites only the listed paths inside the stored JSON and keeps every other
        // key. The WHERE clause skips rows with malformed JSON and rows without a
        // broadcastTemplate object, since json_set would otherwise create that object.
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

        // Applies a second set of values to both template_items and the general.settings JSON in
        // one migration. On a fresh database versions 7, 8 and 9 all run in sequence, so any
        // matching rows end with the version 9 values.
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

        // CHECK(id=1) limits remote_content_state to a single row, holding one revision and
        // publication_id.
        await ApplyMigrationAsync(connection, 10, """
CREATE TABLE IF NOT EXISTS remote_content_items(id TEXT PRIMARY KEY,kind TEXT NOT NULL,fingerprint TEXT NOT NULL,removed INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS remote_content_state(id INTEGER PRIMARY KEY CHECK(id=1),revision INTEGER NOT NULL,publication_id TEXT NOT NULL);
""", cancellationToken);

        // Builds an organizations, business_units, managed_displays hierarchy linked by foreign
        // keys. ux_managed_displays_installation is partial, so any number of displays may have a
        // NULL installation_id, but a given non-null installation_id can belong to only one
        // display. campaign_content references media_assets from version 1.
        await ApplyMigrationAsync(connection, 11, """
CREATE TABLE IF NOT EXISTS organizations(
  id TEXT PRIMARY KEY, legal_name TEXT NOT NULL, display_name TEXT NOT NULL,
  tax_id TEXT NULL, time_zone_id TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS business_units(
  id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, name TEXT NOT NULL,
  address TEXT NULL, time_zone_id TEXT NOT NULL, active INTEGER NOT NULL DEFAULT 1,
  created_utc TEXT NOT NULL, FOREIGN KEY(organization_id) REFERENCES organizations(id));
CREATE INDEX IF NOT EXISTS ix_business_units_organization ON business_units(organization_id);
CREATE TABLE IF NOT EXISTS managed_displays(
  id TEXT PRIMARY KEY, business_unit_id TEXT NOT NULL, installation_id TEXT NULL,
  name TEXT NOT NULL, location TEXT NULL, status TEXT NOT NULL, created_utc TEXT NOT NULL,
  FOREIGN KEY(business_unit_id) REFERENCES business_units(id));
CREATE UNIQUE INDEX IF NOT EXISTS ux_managed_displays_installation
  ON managed_displays(installation_id) WHERE installation_id IS NOT NULL;
CREATE TABLE IF NOT EXISTS module_entitlements(
  organization_id TEXT NOT NULL, module TEXT NOT NULL, enabled INTEGER NOT NULL DEFAULT 0,
  valid_until_utc TEXT NULL, limits_json TEXT NULL, updated_utc TEXT NOT NULL,
  PRIMARY KEY(organization_id,module), FOREIGN KEY(organization_id) REFERENCES organizations(id));
CREATE TABLE IF NOT EXISTS campaigns(
  id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, business_unit_id TEXT NULL,
  name TEXT NOT NULL, kind TEXT NOT NULL, active INTEGER NOT NULL DEFAULT 1,
  starts_at_utc TEXT NULL, ends_at_utc TEXT NULL, created_utc TEXT NOT NULL,
  FOREIGN KEY(organization_id) REFERENCES organizations(id),
  FOREIGN KEY(business_unit_id) REFERENCES business_units(id));
CREATE INDEX IF NOT EXISTS ix_campaigns_scope ON campaigns(organization_id,business_unit_id,active);
CREATE TABLE IF NOT EXISTS campaign_content(
  campaign_id TEXT NOT NULL, media_asset_id TEXT NOT NULL, sort_order INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY(campaign_id,media_asset_id),
  FOREIGN KEY(campaign_id) REFERENCES campaigns(id), FOREIGN KEY(media_asset_id) REFERENCES media_assets(id));
CREATE TABLE IF NOT EXISTS legacy_content_links(
  legacy_kind TEXT NOT NULL, legacy_id TEXT NOT NULL, campaign_id TEXT NULL,
  created_utc TEXT NOT NULL, PRIMARY KEY(legacy_kind,legacy_id),
  FOREIGN KEY(campaign_id) REFERENCES campaigns(id));
""", cancellationToken);
    }
    /// <summary>
    /// Reads the ledger first and returns at once if the version is recorded. Otherwise it runs the
    /// migration SQL and inserts the ledger row inside one transaction. If any statement throws,
    /// the transaction is disposed without commit and rolls back, so neither the schema change nor
    /// the version row remains.
    /// </summary>
    private static async Task ApplyMigrationAsync(SqliteConnection connection, int version, string sql, CancellationToken cancellationToken)
    {
        // version is the ledger's primary key, so this count is always 0 or 1.
        await using var check = connection.CreateCommand(); check.CommandText="SELECT COUNT(*) FROM schema_versions WHERE version = $version"; check.Parameters.AddWithValue("$version",version);
        // Convert.ToInt32 turns the boxed 64-bit integer that SQLite returns for COUNT into an
        // int.
        if(Convert.ToInt32(await check.ExecuteScalarAsync(cancellationToken))>0)return;
        // BeginTransactionAsync returns a DbTransaction; the cast gives the SqliteTransaction that
        // ExecuteAsync and the command below take.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // The provider executes each semicolon-separated statement in the SQL text in turn, all
        // inside this transaction.
        await ExecuteAsync(connection,sql,cancellationToken,transaction);
        // Microsoft.Data.Sqlite throws if a command on a connection with a pending transaction
        // does not have that transaction set.
        await using var versionCommand = connection.CreateCommand(); versionCommand.Transaction=transaction;
        versionCommand.CommandText="INSERT INTO schema_versions(version, applied_utc) VALUES($version, $utc)";
        // "O" writes a round-trip ISO 8601 timestamp with its UTC offset.
        versionCommand.Parameters.AddWithValue("$version",version); versionCommand.Parameters.AddWithValue("$utc",DateTimeOffset.UtcNow.ToString("O"));
        // Committing only after the ledger insert makes the migration and its version row become
        // visible together.
        await versionCommand.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken);
    }
    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=sql; await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
