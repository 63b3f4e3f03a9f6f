/*
 * Keeps locally stored playback content in step with a remotely published manifest, using a SQLite
 * database. Each public method opens its own connection, and ApplyAsync does all its reads and
 * writes inside one transaction. The remote_content_items table lists the rows that came from
 * remote publications, with a fingerprint of each row's local state as last written. The
 * remote_content_state table keeps a single revision and publication pair, in row 1. ApplyAsync
 * checks those fingerprints for local edits, then upserts videos, templates and partner logos,
 * marks dropped items as removed and stores the new revision last.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;

namespace BelriNix.Infrastructure.Persistence;

public sealed class RemoteContentRepository(LocalDatabase database)
{
    /// <summary>
    /// Collects the full paths of files still in use: media of sponsor videos that are not deleted,
    /// template images whose id is not flagged removed, and partner logo images from the general
    /// settings. Paths go through GetFullPath and compare case-insensitively, so one file spelled
    /// two ways counts once.
    /// </summary>
    public async Task<HashSet<string>> ReferencedPathsAsync(CancellationToken token = default)
    {
        await using var c = new SqliteConnection(database.ConnectionString); await c.OpenAsync(token);
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT m.local_path FROM sponsor_videos s JOIN media_assets m ON m.id=s.media_asset_id WHERE s.deleted_utc IS NULL\nUNION SELECT image_path FROM template_items WHERE id NOT IN (SELECT id FROM remote_content_items WHERE removed=1)";
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token)) if (!r.IsDBNull(0)) paths.Add(Path.GetFullPath(r.GetString(0)));
        await using var settings = c.CreateCommand();
        settings.CommandText = "SELECT value FROM local_settings WHERE key='general.settings'";
        // With no settings row, or a value that is not a string, only the database paths are
        // returned. Logo paths are added only if the file exists right now, unlike database rows.
        if (await settings.ExecuteScalarAsync(token) is string json)
            foreach (var logo in JsonSerializer.Deserialize<LocalGeneralSettings>(json, SupportProtocol.Json)?.PartnerLogos?.Items ?? [])
                if (File.Exists(logo.ImagePath)) paths.Add(Path.GetFullPath(logo.ImagePath));
        return paths;
    }
    /// <summary>
    /// Returns the revision last stored by ApplyAsync, or 0 when no state row exists, because the
    /// null scalar falls back to 0.
    /// </summary>
    public async Task<long> RevisionAsync(CancellationToken token = default)
    {
        await using var c = new SqliteConnection(database.ConnectionString); await c.OpenAsync(token);
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT revision FROM remote_content_state WHERE id=1";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(token) ?? 0);
    }
    public async Task ApplyAsync(RemoteContentManifest manifest, IReadOnlyList<PreparedRemoteContent> prepared, CancellationToken token = default)
    {
        // The prepared list must match the manifest item by item and in the same order. Each file
        // must be fully qualified, present, exactly the declared Size in bytes and carry a
        // well-formed hash. Any mismatch throws before the database is opened.
        if (prepared.Count != manifest.Items.Length || prepared.Where((p, i) => p.Item != manifest.Items[i] || !Path.IsPathFullyQualified(p.Path) || !File.Exists(p.Path) || new FileInfo(p.Path).Length != p.Item.Size || !RemoteContentProtocol.IsHash(p.Sha256)).Any()) throw new InvalidDataException("Content preparation incomplete.");
        await using var c = new SqliteConnection(database.ConnectionString); await c.OpenAsync(token);
        using var tx = c.BeginTransaction();
        // These helpers attach every command to tx, which Microsoft.Data.Sqlite requires while a
        // transaction is pending on the connection.
        async Task<object?> ScalarAsync(string sql, params (string Name, object Value)[] values) { await using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value); return await cmd.ExecuteScalarAsync(token); }
        async Task ExecuteAsync(string sql, params (string Name, object Value)[] values) => await ScalarAsync(sql, values);
        // With a stored revision of 5, a manifest at 4 throws. A manifest at 5 returns without
        // writing if its publication id matches, and throws otherwise. Only a higher revision goes
        // on.
        var state = Convert.ToInt64(await ScalarAsync("SELECT revision FROM remote_content_state WHERE id=1") ?? 0);
        if (manifest.Revision < state) throw new InvalidDataException("Stale content publication.");
        if (manifest.Revision == state)
        {
            if ((string?)await ScalarAsync("SELECT publication_id FROM remote_content_state WHERE id=1") != manifest.PublicationId.ToString()) throw new InvalidDataException("Content revision mismatch.");
            return;
        }
        // Holds every tracked id, including removed ones, with the kind and fingerprint recorded
        // at the last apply.
        var current = new Dictionary<string, (string Kind, string Fingerprint)>();
        await using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT id,kind,fingerprint FROM remote_content_items"; await using var r = await cmd.ExecuteReaderAsync(token); while (await r.ReadAsync(token)) current[r.GetString(0)] = (r.GetString(1), r.GetString(2)); }
        // A missing settings row, or one that deserializes to null, falls back to the same
        // built-in defaults.
        var general = await ScalarAsync("SELECT value FROM local_settings WHERE key='general.settings'") is string settingsJson
            ? JsonSerializer.Deserialize<LocalGeneralSettings>(settingsJson, SupportProtocol.Json) ?? new(20, 180, "primary", null, null, 0, "Tela limpa", null, 1.0, "Superior direito")
            : new(20, 180, "primary", null, null, 0, "Tela limpa", null, 1.0, "Superior direito");
        // Builds the fingerprint of current local state. A logo is its settings entry serialized
        // as JSON, which gives "null" when the entry is absent. A video or template is a JSON
        // array of its columns, or "missing" when the row is gone. The same function records
        // fingerprints, so values match only if nothing changed since.
        async Task<string> LocalFingerprintAsync(string id, string kind)
            => kind == "logo"
                ? JsonSerializer.Serialize(general.PartnerLogos?.Items.FirstOrDefault(x => x.Id.ToString() == id), SupportProtocol.Json)
                : await ScalarAsync(kind == "video"
                    ? "SELECT json_array(s.media_asset_id,s.display_name,s.duration_seconds,s.interval_seconds,s.active,s.sort_order,s.deleted_utc,m.local_path) FROM sponsor_videos s JOIN media_assets m ON m.id=s.media_asset_id WHERE s.id=$id"
                    : "SELECT json_array(name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,overlap_left,overlap_top,overlap_right,overlap_bottom) FROM template_items WHERE id=$id",
                    ("$id", id)) as string ?? "missing";
        // Unless OverwriteLocal is set, any tracked item edited or deleted locally since the last
        // apply aborts everything with a conflict. This includes items already flagged removed.
        foreach (var (id, item) in current)
            if (!manifest.OverwriteLocal && await LocalFingerprintAsync(id, item.Kind) != item.Fingerprint) throw new RemoteContentConflictException(Guid.Parse(id));
        foreach (var p in prepared)
        {
            var id = p.Item.Id.ToString();
            // A known id must keep its kind. An unknown id that clashes with a local video,
            // template or logo is a conflict, so remote content never takes over a locally created
            // entry.
            if (current.TryGetValue(id, out var c0))
            {
                if (c0.Kind != p.Item.Kind) throw new InvalidDataException("Content type changed.");
            }
            else if (Convert.ToInt64(await ScalarAsync("SELECT (SELECT COUNT(*) FROM sponsor_videos WHERE id=$id)+(SELECT COUNT(*) FROM template_items WHERE id=$id)", ("$id", id))) > 0
                || general.PartnerLogos?.Items.Any(x => x.Id == p.Item.Id) == true)
            {
                throw new RemoteContentConflictException(p.Item.Id);
            }
            // A video whose asset id already belongs to a media row with a different path is also
            // a conflict.
            if (p.Item.Kind == "video" && Convert.ToInt64(await ScalarAsync("SELECT COUNT(*) FROM media_assets WHERE id=$asset AND local_path<>$path", ("$asset", p.Item.AssetId.ToString()), ("$path", p.Path))) > 0) throw new RemoteContentConflictException(p.Item.Id);
        }
        var preparedIds = prepared.Select(p => p.Item.Id.ToString()).ToHashSet();
        // Logos placed by earlier applies are dropped from the settings list. Local logos keep
        // their order and the prepared logos are appended after them.
        var priorRemoteLogoIds = current.Where(x => x.Value.Kind == "logo").Select(x => Guid.Parse(x.Key)).ToHashSet();
        var visual = general.PartnerLogos?.Items.Where(x => !priorRemoteLogoIds.Contains(x.Id)).ToList() ?? [];
        visual.AddRange(prepared.Where(x => x.Item.Kind == "logo").Select(x => new PartnerLogo(x.Item.Id, x.Item.Name, x.Path, x.Item.Active, x.Item.DurationSeconds, x.Item.Transition ?? "Fade")));
        // Without manifest logo settings, the defaults leave logos disabled. The rotation is
        // enabled only if the manifest enables it and at least one logo is active.
        var remoteLogo = manifest.LogoSettings ?? new(false, 7, "Superior direito", 100);
        general = general with { PartnerLogos = new(remoteLogo.Enabled && visual.Any(x => x.IsActive), remoteLogo.IntervalSeconds, visual, remoteLogo.Position, remoteLogo.OpacityPercent).Validate() };
        // The settings are saved before any rows change. The closure above captures the reassigned
        // general, so later logo fingerprints see these saved values.
        await ExecuteAsync("INSERT INTO local_settings(key,value,updated_utc) VALUES('general.settings',$value,$utc) ON CONFLICT(key) DO UPDATE SET value=$value,updated_utc=$utc", ("$value", JsonSerializer.Serialize(general, SupportProtocol.Json)), ("$utc", DateTimeOffset.UtcNow.ToString("O")));
        // Remote items are placed after local ones. If the highest local sort_order is 3, remote
        // videos get 4, 5 and so on; with no local rows they start at 0.
        var videoOrder = Convert.ToInt32(await ScalarAsync("SELECT COALESCE(MAX(sort_order),-1)+1 FROM sponsor_videos WHERE deleted_utc IS NULL AND id NOT IN (SELECT id FROM remote_content_items)"));
        var templateOrder = Convert.ToInt32(await ScalarAsync("SELECT COALESCE(MAX(sort_order),-1)+1 FROM template_items WHERE id NOT IN (SELECT id FROM remote_content_items)"));
        // Items missing from this manifest are handled here. Videos are deactivated and
        // soft-deleted, keeping any earlier deletion time, and templates are deactivated. Logos
        // were already left out of the settings. Each is then flagged removed with a fresh
        // fingerprint, so later applies can still catch local edits.
        foreach (var (id, item) in current.Where(p => !preparedIds.Contains(p.Key)))
        {
            if (item.Kind != "logo") await ExecuteAsync(item.Kind == "video" ? "UPDATE sponsor_videos SET active=0,deleted_utc=COALESCE(deleted_utc,$utc) WHERE id=$id" : "UPDATE template_items SET active=0 WHERE id=$id", ("$id", id), ("$utc", DateTimeOffset.UtcNow.ToString("O")));
            await ExecuteAsync("UPDATE remote_content_items SET removed=1,fingerprint=$fingerprint WHERE id=$id", ("$id", id), ("$fingerprint", await LocalFingerprintAsync(id, item.Kind)));
        }
        foreach (var p in prepared)
        {
            var item = p.Item; var id = item.Id.ToString(); var utc = DateTimeOffset.UtcNow.ToString("O");
            if (item.Kind == "video")
            {
                // On conflict only the path, size, hash and status are refreshed, and the original
                // name and creation time stay.
                await ExecuteAsync("INSERT INTO media_assets(id,original_name,internal_name,original_format,size_bytes,sha256,status,created_utc,local_path,processed_format)\nVALUES($asset,$name,$internal,'MP4',$size,$hash,'Pronto',$utc,$path,'MP4')\nON CONFLICT(id) DO UPDATE SET local_path=$path,size_bytes=$size,sha256=$hash,status='Pronto';", ("$asset", item.AssetId.ToString()), ("$name", item.Name + ".mp4"), ("$internal", Path.GetFileName(p.Path)), ("$size", item.Size), ("$hash", p.Sha256), ("$utc", utc), ("$path", p.Path));
                // A null Active counts as active. Clearing deleted_utc brings back a video that an
                // earlier apply removed.
                await ExecuteAsync("INSERT INTO sponsor_videos(id,media_asset_id,display_name,duration_seconds,active,sort_order,created_utc,interval_seconds)\nVALUES($id,$asset,$name,$duration,$active,$order,$utc,$interval)\nON CONFLICT(id) DO UPDATE SET media_asset_id=$asset,display_name=$name,duration_seconds=$duration,active=$active,sort_order=$order,interval_seconds=$interval,deleted_utc=NULL;", ("$id", id), ("$asset", item.AssetId.ToString()), ("$name", item.Name), ("$duration", item.DurationSeconds), ("$active", item.Active != false ? 1 : 0), ("$order", videoOrder++), ("$utc", utc), ("$interval", item.IntervalSeconds));
            }
            else if (item.Kind == "template")
            {
                // The viewport and overlap values are fixed and passed as invariant strings. They
                // are set only on insert, since the conflict update leaves them alone.
                await ExecuteAsync("INSERT INTO template_items(id,name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,overlap_left,overlap_top,overlap_right,overlap_bottom,created_utc)\nVALUES($id,$name,$path,$duration,$interval,$active,$order,$vx,$vy,$vw,$vh,$ol,$ot,$orr,$ob,$utc)\nON CONFLICT(id) DO UPDATE SET name=$name,image_path=$path,display_seconds=$duration,interval_seconds=$interval,active=$active,sort_order=$order;", ("$id", id), ("$name", item.Name), ("$path", p.Path), ("$duration", item.DurationSeconds), ("$interval", item.IntervalSeconds), ("$active", item.Active != false ? 1 : 0), ("$order", templateOrder++), ("$utc", utc), ("$vx", F(.2031)), ("$vy", F(0)), ("$vw", F(.7943)), ("$vh", F(.7759)), ("$ol", F(.01)), ("$ot", F(0)), ("$orr", F(0)), ("$ob", F(.012)));
            }
            // The fingerprint is computed after the upsert, so it records exactly what was just
            // written.
            await ExecuteAsync("INSERT INTO remote_content_items(id,kind,fingerprint,removed) VALUES($id,$kind,$fingerprint,0) ON CONFLICT(id) DO UPDATE SET fingerprint=$fingerprint,removed=0", ("$id", id), ("$kind", item.Kind), ("$fingerprint", await LocalFingerprintAsync(id, item.Kind)));
        }
        // The revision is saved last. Cancellation is checked once more before Commit, so a cancel
        // leaves the transaction uncommitted and it is rolled back when disposed.
        await ExecuteAsync("INSERT INTO remote_content_state(id,revision,publication_id) VALUES(1,$revision,$publication) ON CONFLICT(id) DO UPDATE SET revision=$revision,publication_id=$publication", ("$revision", manifest.Revision), ("$publication", manifest.PublicationId.ToString())); token.ThrowIfCancellationRequested(); tx.Commit();
    }

    /// <summary>
    /// The invariant culture always writes "." as the decimal separator, whatever the machine's
    /// culture.
    /// </summary>
    private static string F(double value) => value.ToString(CultureInfo.InvariantCulture);
}
