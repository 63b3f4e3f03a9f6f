/*
 * Brings local sponsor videos, template images and partner logos in line with a published remote
 * content manifest. remote_content_items holds each remote item's kind and a fingerprint of its
 * local data, and remote_content_state holds the last applied revision. ApplyAsync validates the
 * prepared files and refuses stale or mismatched revisions. It raises a conflict when tracked
 * content was edited locally or a new id collides with local content. Then, in one transaction, it
 * rewrites the general settings, retires dropped items, upserts the rest, records fresh
 * fingerprints and stores the revision. ReferencedPathsAsync and RevisionAsync are independent
 * reads over the same tables.
 */
using Microsoft.Data.Sqlite;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;
using System.Text.Json;

namespace BelriNix.Infrastructure.Persistence;

public sealed class RemoteContentRepository(LocalDatabase database)
{
    /// <summary>
    /// Collects the full paths of media still in use: the files of sponsor videos that are not
    /// deleted, the images of templates that are not deleted and not marked removed remotely, and
    /// partner logo images from settings. Inactive templates still count. The set ignores case and
    /// uses full paths, so one file spelled two ways is counted once.
    /// </summary>
    public async Task<HashSet<string>> ReferencedPathsAsync(CancellationToken token = default)
    {
        await using var c = new SqliteConnection(database.ConnectionString);
        await c.OpenAsync(token);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT m.local_path FROM sponsor_videos s JOIN media_assets m ON m.id=s.media_asset_id WHERE s.deleted_utc IS NULL\nUNION SELECT image_path FROM template_items WHERE deleted_utc IS NULL AND id NOT IN (SELECT id FROM remote_content_items WHERE removed=1)";
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token)) if (!r.IsDBNull(0)) paths.Add(Path.GetFullPath(r.GetString(0)));
        await using var settings = c.CreateCommand();
        settings.CommandText = "SELECT value FROM local_settings WHERE key='general.settings'";
        // Without a general.settings row only database paths are returned. A logo whose file no
        // longer exists on disk is left out.
        if (await settings.ExecuteScalarAsync(token) is string value)
            foreach (var logo in JsonSerializer.Deserialize<LocalGeneralSettings>(value, SupportProtocol.Json)?.PartnerLogos?.Items ?? [])
                if (File.Exists(logo.ImagePath)) paths.Add(Path.GetFullPath(logo.ImagePath));
        return paths;
    }

    public async Task<long> RevisionAsync(CancellationToken token = default)
    {
        await using var c = new SqliteConnection(database.ConnectionString); await c.OpenAsync(token);
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT revision FROM remote_content_state WHERE id=1";
        // Before any apply there is no state row, so the scalar is null and the result is 0.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(token) ?? 0L);
    }

    public async Task ApplyAsync(RemoteContentManifest manifest, IReadOnlyList<PreparedRemoteContent> prepared, CancellationToken token = default)
    {
        // prepared must line up index by index with manifest.Items. Each entry needs the same
        // item, a fully qualified path to an existing file whose length equals the item Size, and
        // a Sha256 that RemoteContentProtocol.IsHash accepts. The file is not rehashed here. Any
        // mismatch throws before the database is opened.
        if (prepared.Count != manifest.Items.Length || prepared.Where((p, i) => p.Item != manifest.Items[i] || !Path.IsPathFullyQualified(p.Path) || !File.Exists(p.Path)
            || new FileInfo(p.Path).Length != p.Item.Size || !RemoteContentProtocol.IsHash(p.Sha256)).Any()) throw new InvalidDataException("Content preparation incomplete.");
        await using var c = new SqliteConnection(database.ConnectionString);
        // Every write below uses this transaction. An exception before Commit disposes it
        // uncommitted, so settings and rows stay as they were.
        await c.OpenAsync(token); using var tx = c.BeginTransaction();
        {
            // Runs sql inside the transaction with the given name/value pairs as parameters.
            // Execute reuses it and discards the scalar.
            async Task<object?> Scalar(string sql, params (string, object?)[] values)
            {
                await using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
                foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
                return await cmd.ExecuteScalarAsync(token);
            }
            async Task Execute(string sql, params (string, object?)[] values) => await Scalar(sql, values);
            // Revision gate. Suppose the stored state is revision 5 with publication A. A manifest
            // at revision 4 throws stale; revision 5 with publication B throws mismatch; revision
            // 5 with A returns without writing; revision 6 proceeds.
            var currentRevision = Convert.ToInt64(await Scalar("SELECT revision FROM remote_content_state WHERE id=1") ?? 0L);
            if (manifest.Revision < currentRevision) throw new InvalidDataException("Stale content publication.");
            if (manifest.Revision == currentRevision && (await Scalar("SELECT publication_id FROM remote_content_state WHERE id=1") as string) != $"{manifest.PublicationId}")
                throw new InvalidDataException("Content revision mismatch.");
            if (manifest.Revision == currentRevision) return;
            // Holds every item ever applied, removed ones included, keyed by id text.
            var prior = new Dictionary<string, (string Kind, string Fingerprint)>();
            await using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id,kind,fingerprint FROM remote_content_items";
                await using var r = await cmd.ExecuteReaderAsync(token);
                while (await r.ReadAsync(token)) prior[r.GetString(0)] = (r.GetString(1), r.GetString(2));
            }
            var settingsValue = await Scalar("SELECT value FROM local_settings WHERE key='general.settings'") as string;
            // A missing settings row or JSON null falls back to default settings.
            LocalGeneralSettings general = settingsValue is null ? new LocalGeneralSettings() : JsonSerializer.Deserialize<LocalGeneralSettings>(settingsValue, SupportProtocol.Json) ?? new LocalGeneralSettings();
            foreach (var (id, old) in prior)
            {
                // The fingerprint is recomputed from the current local data. A deleted row yields
                // "missing", and removed items are compared with the fingerprint stored when they
                // were removed.
                var local = await LocalFingerprint(id, old.Kind);
                // Unless the manifest says to overwrite, every item applied earlier must still
                // match the fingerprint stored for it. An exact match passes, and so do two
                // tolerated forms: an older fingerprint that lacks one trailing field, and an older
                // template fingerprint that, once its sort order is left out, lacks only that field.
                // Any other difference throws a conflict before anything is written.
                if (!manifest.OverwriteLocal && local != old.Fingerprint && !IsLegacyFingerprintCompatible(old.Kind, old.Fingerprint, local)
                    && !(old.Kind == "template" && IsLegacyFingerprintCompatible(old.Kind, TemplateFingerprintWithoutOrder(old.Fingerprint), local)))
                    throw new RemoteContentConflictException(Guid.Parse(id));
            }
            // A tracked id may not change kind. An untracked id must not already name a local
            // sponsor video, template or partner logo, so remote content never overwrites local
            // content.
            foreach (var p in prepared) { var id=p.Item.Id.ToString(); if(prior.TryGetValue(id, out var old)) { if(old.Kind!=p.Item.Kind) throw new InvalidDataException("Content type changed."); }
                else if (Convert.ToInt64(await Scalar("SELECT (SELECT COUNT(*) FROM sponsor_videos WHERE id=$id)+(SELECT COUNT(*) FROM template_items WHERE id=$id)", ("$id",id)))!=0 || general.PartnerLogos?.Items.Any(x=>x.Id==p.Item.Id)==true) throw new RemoteContentConflictException(p.Item.Id);
                // A video whose asset id is already stored with a different local_path conflicts.
                // A NULL local_path makes <> yield NULL, so such a row is not counted.
                if (p.Item.Kind=="video" && Convert.ToInt64(await Scalar("SELECT COUNT(*) FROM media_assets WHERE id=$asset AND local_path<>$path", ("$asset",p.Item.AssetId.ToString()), ("$path",p.Path)))!=0) throw new RemoteContentConflictException(p.Item.Id); }
            var current = prepared.Select(p => p.Item.Id.ToString()).ToHashSet();
            // Logos applied earlier are dropped from the list, local logos are kept, and the
            // manifest's logos are appended in manifest order. A remote logo missing from the
            // manifest therefore disappears from settings.
            var priorRemoteLogoIds = prior.Where(x=>x.Value.Kind=="logo").Select(x=>Guid.Parse(x.Key)).ToHashSet();
            var logos = (general.PartnerLogos?.Items ?? []).Where(x=>!priorRemoteLogoIds.Contains(x.Id)).ToList();
            logos.AddRange(prepared.Where(x=>x.Item.Kind=="logo").Select(x=>new PartnerLogo(x.Item.Id,x.Item.Name,x.Path,x.Item.Active,x.Item.DurationSeconds,x.Item.Transition??"Fade",NormalizeClient(x.Item.ClientName))));
            // Without manifest logo settings, this fallback keeps rotation disabled.
            var logoSettings = manifest.LogoSettings ?? new RemoteLogoSettings(false, 7, "Superior direito", 100);
            var template = manifest.Items.FirstOrDefault(x => x.Kind == "template");
            // Viewport precedence: the manifest viewport first, then the first template item's
            // values with per-field defaults, and the existing setting only when the manifest has
            // no template.
            var viewport = manifest.TemplateViewport ?? (template is null ? general.TemplateVideoViewport
                : new TemplateVideoViewportSettings(template.ViewportX ?? .203125, template.ViewportY ?? 0, template.ViewportWidth ?? .796875, template.ViewportHeight ?? .7768518518518519,
                    template.OverlapLeft ?? 0, template.OverlapTop ?? 0, template.OverlapRight ?? 0, template.OverlapBottom ?? 0));
            var playback = manifest.PlaybackRules;
            // Rotation is enabled only when the settings allow it and at least one logo is active.
            // Each playback rule left null keeps the current value.
            general = general with { PartnerLogos = new PartnerLogoRotationSettings(logoSettings.Enabled && logos.Any(x=>x.IsActive), logoSettings.IntervalSeconds, logos, logoSettings.Position, logoSettings.OpacityPercent).Validate(),
                TemplateVideoViewport = viewport?.Validate(),
                DefaultDurationSeconds = playback?.VideoDurationSeconds ?? general.DefaultDurationSeconds,
                DefaultIntervalSeconds = playback?.VideoIntervalSeconds ?? general.DefaultIntervalSeconds,
                TemplateDisplaySeconds = playback?.TemplateDurationSeconds ?? general.TemplateDisplaySeconds,
                TemplateIntervalSeconds = playback?.TemplateIntervalSeconds ?? general.TemplateIntervalSeconds };
            general.ValidatePlaybackIntervals();
            // Settings are saved before the items. LogoFingerprint reads the in-memory general
            // built above, so logo fingerprints reflect these new settings.
            await Execute("INSERT INTO local_settings(key,value,updated_utc) VALUES('general.settings',$value,$utc) ON CONFLICT(key) DO UPDATE SET value=$value,updated_utc=$utc",
                ("$value",JsonSerializer.Serialize(general, SupportProtocol.Json)),("$utc",DateTimeOffset.UtcNow.ToString("O")));
            // New remote videos are placed after the highest order among local, non-deleted,
            // untracked videos. COALESCE with -1 starts an empty list at 0. If the local maximum
            // is 4, remote videos get 5, 6 and so on in manifest order on every apply.
            var nextVideoOrder=Convert.ToInt32(await Scalar("SELECT COALESCE(MAX(sort_order),-1)+1 FROM sponsor_videos WHERE deleted_utc IS NULL AND id NOT IN (SELECT id FROM remote_content_items)"));
            // Template orders skip only rows marked removed. Remote templates that are still
            // present keep their own order (see below).
            var nextTemplateOrder=Convert.ToInt32(await Scalar("SELECT COALESCE(MAX(sort_order),-1)+1 FROM template_items WHERE id NOT IN (SELECT id FROM remote_content_items WHERE removed=1)"));
            // Items dropped from the manifest become inactive. Videos are also soft-deleted, and
            // COALESCE keeps the first deletion time. Logos were already dropped from settings.
            // Each item is marked removed with its current fingerprint, which later conflict
            // checks compare against.
            foreach (var (id,(kind,fp)) in prior.Where(p=>!current.Contains(p.Key)))
            {
                if(kind!="logo") await Execute(kind=="video"?"UPDATE sponsor_videos SET active=0,deleted_utc=COALESCE(deleted_utc,$utc) WHERE id=$id":"UPDATE template_items SET active=0 WHERE id=$id",("$id",id),("$utc",DateTimeOffset.UtcNow.ToString("O")));
                await Execute("UPDATE remote_content_items SET removed=1,fingerprint=$fingerprint WHERE id=$id",("$id",id),("$fingerprint",await LocalFingerprint(id,kind)));
            }
            foreach(var p in prepared){var item=p.Item;var idText=item.Id.ToString();var now=DateTimeOffset.UtcNow.ToString("O");
                // Insert-only columns such as original_name and created_utc stay unchanged when
                // the asset already exists.
                if(item.Kind=="video"){await Execute("INSERT INTO media_assets(id,original_name,internal_name,original_format,size_bytes,sha256,status,created_utc,local_path,processed_format)\nVALUES($asset,$name,$internal,'MP4',$size,$hash,'Pronto',$utc,$path,'MP4')\nON CONFLICT(id) DO UPDATE SET local_path=$path,size_bytes=$size,sha256=$hash,status='Pronto';",("$asset",item.AssetId.ToString()),("$name",item.Name+".mp4"),("$internal",Path.GetFileName(p.Path)),("$size",item.Size),("$hash",p.Sha256),("$utc",now),("$path",p.Path));
                    // Setting deleted_utc to NULL revives a video that was soft-deleted before,
                    // and its sort order is reassigned from nextVideoOrder.
                    await Execute("INSERT INTO sponsor_videos(id,media_asset_id,display_name,duration_seconds,active,sort_order,created_utc,interval_seconds,company)\nVALUES($id,$asset,$name,$duration,$active,$order,$utc,$interval,$client)\nON CONFLICT(id) DO UPDATE SET media_asset_id=$asset,display_name=$name,duration_seconds=$duration,active=$active,sort_order=$order,interval_seconds=$interval,company=$client,deleted_utc=NULL;",("$id",idText),("$asset",item.AssetId.ToString()),("$name",item.Name),("$duration",item.DurationSeconds),("$active",item.Active?1:0),("$order",nextVideoOrder++),("$utc",now),("$interval",item.IntervalSeconds),("$client",NormalizeClient(item.ClientName)));}
                else if(item.Kind=="template"){var order=await Scalar("SELECT t.sort_order FROM template_items t LEFT JOIN remote_content_items r ON r.id=t.id WHERE t.id=$id AND COALESCE(r.removed,0)=0",("$id",idText)) is { } existingOrder?Convert.ToInt32(existingOrder):nextTemplateOrder++;
                    await Execute("INSERT INTO template_items(id,name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,overlap_left,overlap_top,overlap_right,overlap_bottom,created_utc,client_name)\nVALUES($id,$name,$path,$duration,$interval,$active,$order,$vx,$vy,$vw,$vh,$ol,$ot,$orr,$ob,$utc,$client)\nON CONFLICT(id) DO UPDATE SET name=$name,image_path=$path,display_seconds=$duration,interval_seconds=$interval,active=$active,sort_order=$order,\nviewport_x=$vx,viewport_y=$vy,viewport_width=$vw,viewport_height=$vh,overlap_left=$ol,overlap_top=$ot,overlap_right=$orr,overlap_bottom=$ob,client_name=$client;",("$id",idText),("$name",item.Name),("$path",p.Path),("$duration",item.DurationSeconds),("$interval",item.IntervalSeconds),("$active",item.Active?1:0),("$order",order),("$utc",now),("$client",NormalizeClient(item.ClientName)),
                        ("$vx",InvariantText(item.ViewportX ?? .203125)),("$vy",InvariantText(item.ViewportY ?? 0)),("$vw",InvariantText(item.ViewportWidth ?? .796875)),("$vh",InvariantText(item.ViewportHeight ?? .7768518518518519)),
                        ("$ol",InvariantText(item.OverlapLeft ?? 0)),("$ot",InvariantText(item.OverlapTop ?? 0)),("$orr",InvariantText(item.OverlapRight ?? 0)),("$ob",InvariantText(item.OverlapBottom ?? 0)));}
                // The fingerprint is taken after the write, so the next apply checks local edits
                // against exactly what this apply stored. removed=0 revives items that reappear.
                await Execute("INSERT INTO remote_content_items(id,kind,fingerprint,removed) VALUES($id,$kind,$fingerprint,0) ON CONFLICT(id) DO UPDATE SET fingerprint=$fingerprint,removed=0",
                    ("$id",idText),("$kind",item.Kind),("$fingerprint",await LocalFingerprint(idText,item.Kind)));}
            // The revision is stored last. The cancellation check just before Commit means a
            // cancelled apply leaves nothing written.
            await Execute("INSERT INTO remote_content_state(id,revision,publication_id) VALUES(1,$revision,$publication) ON CONFLICT(id) DO UPDATE SET revision=$revision,publication_id=$publication",
                ("$revision",manifest.Revision),("$publication",manifest.PublicationId.ToString()));
            token.ThrowIfCancellationRequested(); tx.Commit();

            // Serializes the logo from the updated settings. A logo that is absent serializes as
            // "null".
            string LogoFingerprint(string id) => JsonSerializer.Serialize(general.PartnerLogos?.Items.FirstOrDefault(x => x.Id.ToString() == id), SupportProtocol.Json);
            // The video fingerprint covers sponsor and asset fields including sort_order and
            // deleted_utc, while the template fingerprint leaves sort_order out. A missing row
            // gives "missing", which never matches a stored fingerprint.
            async Task<string> LocalFingerprint(string id, string kind) => kind == "logo" ? LogoFingerprint(id)
                : (string?)await Scalar(kind == "video"
                    ? "SELECT json_array(s.media_asset_id,s.display_name,s.duration_seconds,s.interval_seconds,s.active,s.sort_order,s.deleted_utc,m.local_path,s.company) FROM sponsor_videos s JOIN media_assets m ON m.id=s.media_asset_id WHERE s.id=$id"
                    : "SELECT json_array(name,image_path,display_seconds,interval_seconds,active,viewport_x,viewport_y,viewport_width,viewport_height,overlap_left,overlap_top,overlap_right,overlap_bottom,client_name) FROM template_items WHERE id=$id",
                    ("$id", id)) ?? "missing";
        }
    }

    /// <summary>
    /// The older template fingerprint has 14 fields, and index 5 is the order field, which the
    /// current one leaves out. Any other shape, or unparsable text, comes back unchanged.
    /// </summary>
    private static string TemplateFingerprintWithoutOrder(string fingerprint)
    {
        try
        {
            using var parsed = JsonDocument.Parse(fingerprint);
            var values = parsed.RootElement.EnumerateArray().ToArray();
            if (values.Length != 14) return fingerprint;
            // JsonElement.GetRawText preserves the original numeric literals.
            return "[" + string.Join(',', values.Where((_, index) => index != 5).Select(x => x.GetRawText())) + "]";
        }
        catch (JsonException) { return fingerprint; }
    }

    /// <summary>
    /// Only video and template fingerprints can match this way. The elements are compared by raw
    /// JSON text, ordinally, so 1 and 1.0 differ.
    /// </summary>
    private static bool IsLegacyFingerprintCompatible(string kind, string previous, string current)
    {
        if (kind is not "video" and not "template") return false;
        try
        {
            using var oldDocument = JsonDocument.Parse(previous);
            using var newDocument = JsonDocument.Parse(current);
            var oldValues = oldDocument.RootElement.EnumerateArray().Select(x => x.GetRawText()).ToArray();
            // For example, an 8-field video fingerprint without company matches a current 9-field
            // one whose first 8 fields are identical. "missing" fails to parse, so it yields
            // false.
            var newValues = newDocument.RootElement.EnumerateArray().Select(x => x.GetRawText()).ToArray();
            // A single appended entry keeps an older fingerprint valid for its original prefix.
            return newValues.Length == oldValues.Length + 1 && oldValues.SequenceEqual(newValues.Take(oldValues.Length), StringComparer.Ordinal);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Null, empty or whitespace falls back to 'Sem cliente', the template_items column default.
    /// Other values are trimmed.
    /// </summary>
    private static string NormalizeClient(string value) => string.IsNullOrWhiteSpace(value) ? "Sem cliente" : value.Trim();
    /// <summary>
    /// Invariant culture always writes '.' as the decimal separator, so stored viewport texts and
    /// fingerprints do not vary with the machine culture.
    /// </summary>
    private static string InvariantText(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
