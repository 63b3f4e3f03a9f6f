/*
 * Stores a single license state as a JSON document in row 1 of local_license_state, opening and
 * disposing a new SQLite connection on every call. SaveAsync inserts or overwrites that row, and
 * GetAsync returns null until the first save. The table comes from migration 5 in
 * LocalDatabase.InitializeAsync, so that method must have run first.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Persistence;

public sealed class LicenseStateRepository : ILicenseStateRepository
{
    /// <summary>
    /// Both reads and writes use these same Web defaults, so the camelCase property names written
    /// by SaveAsync are the ones GetAsync reads back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _connectionString;
    public LicenseStateRepository(LocalDatabase database) => _connectionString = database.ConnectionString;
    public async Task<LicenseState?> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM local_license_state WHERE id = 1";
        // With no row the scalar is null, and the "as string" cast keeps it null, so GetAsync
        // returns null rather than throwing.
        var value = await command.ExecuteScalarAsync(cancellationToken) as string;
        return value is null ? null : JsonSerializer.Deserialize<LicenseState>(value, JsonOptions);
    }
    public async Task SaveAsync(LicenseState state, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The table's CHECK (id = 1) allows only id 1, so ON CONFLICT turns each later save into
        // an update of that one row.
        command.CommandText = "INSERT INTO local_license_state(id, value_json, updated_utc) VALUES(1, $value, $updated)\nON CONFLICT(id) DO UPDATE SET value_json=$value, updated_utc=$updated";
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(state, JsonOptions));
        // The "O" round-trip format keeps the offset and full precision in updated_utc.
        command.Parameters.AddWithValue("$updated", state.UpdatedAtUtc.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    private async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(token);
        return connection;
    }
}
