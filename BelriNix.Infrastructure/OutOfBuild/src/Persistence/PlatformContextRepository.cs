/*
 * Seeds a local SQLite database, in one transaction, with a default organization and business
 * unit, a display for this installation, an entitlement for each player module, and a campaign
 * mirroring each sponsor video. Every insert uses INSERT OR IGNORE or ON CONFLICT DO NOTHING, so
 * repeated calls add only missing rows. The one overwrite is the display's name and status.
 * ExecuteAsync binds the named parameters and runs each SQL batch on the shared connection and
 * transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Persistence;

/// <summary>Cria e reconcilia o contexto operacional local sem migrar mídias grandes.</summary>
public sealed class PlatformContextRepository
{
    /// <summary>
    /// Fixed ids make every call target the same organization and unit rows, so their inserts do
    /// nothing after the first run.
    /// </summary>
    private const string DefaultOrganizationId = "00000000-0000-0000-0000-000000000001";
    private const string DefaultUnitId = "00000000-0000-0000-0000-000000000002";
    private readonly LocalDatabase _database;

    public PlatformContextRepository(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>Garante a hierarquia mínima e liga campanhas ao conteúdo legado.</summary>
    public async Task EnsureDefaultContextAsync(Guid installationId, string deviceName, CancellationToken cancellationToken = default)
    {
        // The round-trip "O" format stores the UTC time as ISO 8601 text, and every row written in
        // this call shares that timestamp.
        var now = DateTimeOffset.UtcNow.ToString("O");
        await using var connection = new SqliteConnection(_database.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Nothing persists until the final commit, so an exception or cancellation before it
        // leaves the database unchanged.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await ExecuteAsync(connection, transaction, """
INSERT OR IGNORE INTO organizations(id,legal_name,display_name,tax_id,time_zone_id,created_utc)
VALUES($organization,'Empresa local','Empresa local',NULL,'America/Sao_Paulo',$now);
INSERT OR IGNORE INTO business_units(id,organization_id,name,address,time_zone_id,active,created_utc)
VALUES($unit,$organization,'Unidade principal',NULL,'America/Sao_Paulo',1,$now);
""", cancellationToken,
            ("$organization", DefaultOrganizationId), ("$unit", DefaultUnitId), ("$now", now));
        // The display id equals the installation id, so a rerun skips the insert and the UPDATE
        // refreshes the name and sets the status back to Active.
        await ExecuteAsync(connection, transaction, """
INSERT OR IGNORE INTO managed_displays(id,business_unit_id,installation_id,name,location,status,created_utc)
VALUES($display,$unit,$installation,$name,NULL,'Active',$now)
;
UPDATE managed_displays SET name=$name,status='Active' WHERE installation_id=$installation;
""", cancellationToken,
            ("$display", installationId.ToString("D")), ("$unit", DefaultUnitId), ("$installation", installationId.ToString("D")),
            ("$name", deviceName), ("$now", now));

        // Each enum value gets an enabled row with no expiry or limits, and rows that already
        // exist, including disabled ones, are left as they are.
        foreach (var module in Enum.GetValues<PlayerModule>())
        {
            await ExecuteAsync(connection, transaction, """
INSERT INTO module_entitlements(organization_id,module,enabled,valid_until_utc,limits_json,updated_utc)
VALUES($organization,$module,1,NULL,NULL,$now)
ON CONFLICT(organization_id,module) DO NOTHING;
""", cancellationToken, ("$organization", DefaultOrganizationId), ("$module", module.ToString()), ("$now", now));
        }

        // Campaign ids come from sponsor ids, so sponsor 7 becomes 'legacy-sponsor-7'. The link
        // and content rows then point at that campaign, and sponsors mirrored earlier are skipped.
        // Only media asset ids are copied, not the media.
        await ExecuteAsync(connection, transaction, """
INSERT OR IGNORE INTO campaigns(id,organization_id,business_unit_id,name,kind,active,starts_at_utc,ends_at_utc,created_utc)
SELECT 'legacy-sponsor-' || s.id,$organization,$unit,s.display_name,'Sponsorship',s.active,NULL,NULL,s.created_utc
  FROM sponsor_videos s;
INSERT OR IGNORE INTO legacy_content_links(legacy_kind,legacy_id,campaign_id,created_utc)
SELECT 'sponsor_video',s.id,'legacy-sponsor-' || s.id,$now FROM sponsor_videos s;
INSERT OR IGNORE INTO campaign_content(campaign_id,media_asset_id,sort_order)
SELECT 'legacy-sponsor-' || s.id,s.media_asset_id,s.sort_order FROM sponsor_videos s;
""", cancellationToken, ("$organization", DefaultOrganizationId), ("$unit", DefaultUnitId), ("$now", now));
        await transaction.CommitAsync(cancellationToken);
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection, SqliteTransaction transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is given that transaction.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
