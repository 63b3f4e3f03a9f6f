/*
 * Maps the application's sponsor, template, settings, playback and message models to SQLite rows
 * through two helpers: ExecuteAsync for writes inside a transaction and QueryAsync for reads with
 * a row-mapping delegate, both of which build parameters through Command. Every call opens its own
 * connection from LocalDatabase, so no connection or state is shared between calls. Values without
 * a native SQLite type (GUIDs, dates, decimals, doubles, instants) are stored as invariant or
 * round-trip text and parsed back by the small reader helpers at the end. Settings are single JSON
 * documents keyed in local_settings. For each record kind, the playback lists, counts and
 * summaries share one WHERE clause.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;

namespace BelriNix.Infrastructure.Persistence;

/// <summary>
/// The local SQLite store behind LocalMvpService: sponsors (sponsor_videos with their media_assets
/// row), templates, settings JSON in local_settings, playback records and special messages. Rows and
/// the general.settings JSON have the same form that RemoteContentRepository writes. Deletes are
/// soft (deleted_utc), so playback records that point at a deleted item are kept.
/// </summary>
public sealed class SqliteLocalMvpRepository(LocalDatabase database)
    : ISponsorVideoRepository, IYouTubeSettingsRepository, ILocalSettingsRepository, IPlaybackRecordRepository, ITemplateItemRepository, ISpecialMessageRepository
{
    /// <summary>
    /// These are the keys of the three local_settings rows, each holding one JSON document; a key
    /// with no stored row makes the getters fall back to defaults, or to null for the published
    /// configuration.
    /// </summary>
    private const string GeneralKey = "general.settings";
    private const string YouTubeKey = "youtube.settings";
    private const string PublishedKey = "published.configuration";
    /// <summary>
    /// Decimals, dates, times and viewport doubles are written and parsed with this culture, so a
    /// value saved as 1500.5 reads back the same on a machine whose culture uses a comma as decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// This is the FROM/WHERE tail shared by the sponsor page, count and summary. Each optional
    /// filter is written as ($param IS NULL OR ...), so a null parameter turns that condition off.
    /// Dates compare as yyyy-MM-dd text, which sorts like the dates, and BETWEEN includes both
    /// ends. Device and search are substring LIKE matches; search looks at the sponsor name, the
    /// company and the media file name. The join has no deleted_utc check, so plays of deleted
    /// sponsors still appear.
    /// </summary>
    private const string SponsorPlaybackSource = """
 FROM sponsor_playback_records p JOIN sponsor_videos s ON s.id=p.sponsor_id JOIN media_assets m ON m.id=s.media_asset_id
 WHERE p.local_date BETWEEN $from AND $to AND ($sponsor IS NULL OR p.sponsor_id=$sponsor) AND ($status IS NULL OR p.completion_status=$status)
   AND ($device IS NULL OR p.device_id LIKE '%'||$device||'%') AND ($manual IS NULL OR p.was_manual_test=$manual)
   AND ($search IS NULL OR s.display_name LIKE '%'||$search||'%' OR s.company LIKE '%'||$search||'%' OR m.original_name LIKE '%'||$search||'%')
""";

    /// <summary>
    /// This is the template counterpart: it has no sponsor filter. Template plays store no
    /// completion status, so the status filter passes every row when it is null or 'Completed' and
    /// no row otherwise; a status of 'Failed' gives an empty page and a zero count.
    /// </summary>
    private const string TemplatePlaybackSource = """
 FROM template_playback_records p JOIN template_items t ON t.id=p.template_id
 WHERE p.local_date BETWEEN $from AND $to AND ($device IS NULL OR p.device_id LIKE '%'||$device||'%') AND ($manual IS NULL OR p.was_manual_test=$manual)
   AND ($search IS NULL OR t.name LIKE '%'||$search||'%' OR t.client_name LIKE '%'||$search||'%')
   AND ($status IS NULL OR $status='Completed')
""";

    /// <summary>
    /// Lists the sponsors that are not deleted, in their stored order.
    /// </summary>
    public Task<IReadOnlyList<LocalSponsorItem>> GetAllAsync(CancellationToken cancellationToken = default) => QueryAsync("""
SELECT s.id,s.media_asset_id,s.display_name,m.original_name,m.local_path,m.sha256,m.size_bytes,m.original_format,s.duration_seconds,s.interval_seconds,
       s.active,s.sort_order,m.status,m.thumbnail_path,s.company,s.contact_name,s.whatsapp,s.monthly_amount,s.contract_start,s.contract_end,s.due_day,
       s.contract_active,s.commercial_priority,s.goal_mode,s.manual_monthly_goal,s.commercial_plan,s.monthly_goal,s.notes,s.schedule_preset,s.daily_start,s.daily_end
  FROM sponsor_videos s JOIN media_assets m ON m.id=s.media_asset_id WHERE s.deleted_utc IS NULL ORDER BY s.sort_order
""", r => new LocalSponsorItem(Id(r, 0), Id(r, 1), r.GetString(2), r.GetString(3), Text(r, 4) ?? "", r.GetString(5), r.GetInt64(6), r.GetString(7),
        r.GetInt32(8), r.GetInt32(9), r.GetBoolean(10), r.GetInt32(11), r.GetString(12), Text(r, 13), r.GetString(14), r.GetString(15), r.GetString(16),
        decimal.Parse(r.GetString(17), Invariant), Text(r, 18) is { } start ? DateOnly.Parse(start, Invariant) : null,
        Text(r, 19) is { } end ? DateOnly.Parse(end, Invariant) : null, r.GetInt32(20), r.GetBoolean(21), r.GetInt32(22), r.GetString(23),
        r.IsDBNull(24) ? null : r.GetInt32(24), Text(r, 25), r.GetInt32(26), r.GetString(27), false, r.GetString(28),
        Text(r, 29) is { } from ? TimeOnly.Parse(from, Invariant) : null, Text(r, 30) is { } to ? TimeOnly.Parse(to, Invariant) : null), cancellationToken);

    /// <summary>
    /// Writes the media asset row and the sponsor row in one transaction; the asset keeps the
    /// processed file's name as its internal name, as remote content does.
    /// </summary>
    public Task UpsertAsync(LocalSponsorItem sponsor, CancellationToken cancellationToken = default) => ExecuteAsync("""
INSERT INTO media_assets(id,original_name,internal_name,original_format,size_bytes,sha256,status,created_utc,local_path,thumbnail_path)
VALUES($asset,$original,$internal,$format,$size,$hash,$status,$utc,$path,$thumbnail)
ON CONFLICT(id) DO UPDATE SET original_name=$original,internal_name=$internal,original_format=$format,size_bytes=$size,sha256=$hash,status=$status,local_path=$path,thumbnail_path=$thumbnail;
INSERT INTO sponsor_videos(id,media_asset_id,display_name,duration_seconds,active,sort_order,created_utc,interval_seconds,company,contact_name,whatsapp,monthly_amount,
  contract_start,contract_end,due_day,contract_active,commercial_priority,goal_mode,manual_monthly_goal,commercial_plan,monthly_goal,notes,deleted_utc,schedule_preset,daily_start,daily_end)
VALUES($id,$asset,$name,$duration,$active,$order,$utc,$interval,$company,$contact,$whatsapp,$amount,$contractStart,$contractEnd,$dueDay,$contractActive,$priority,$goalMode,
  $manualGoal,$plan,$goal,$notes,$deleted,$preset,$dailyStart,$dailyEnd)
ON CONFLICT(id) DO UPDATE SET media_asset_id=$asset,display_name=$name,duration_seconds=$duration,active=$active,sort_order=$order,interval_seconds=$interval,company=$company,
  contact_name=$contact,whatsapp=$whatsapp,monthly_amount=$amount,contract_start=$contractStart,contract_end=$contractEnd,due_day=$dueDay,contract_active=$contractActive,
  commercial_priority=$priority,goal_mode=$goalMode,manual_monthly_goal=$manualGoal,commercial_plan=$plan,monthly_goal=$goal,notes=$notes,deleted_utc=$deleted,
  schedule_preset=$preset,daily_start=$dailyStart,daily_end=$dailyEnd;
""", cancellationToken, ("$id", sponsor.Id.ToString()), ("$asset", sponsor.MediaAssetId.ToString()), ("$original", sponsor.OriginalName),
        ("$internal", Path.GetFileName(sponsor.LocalPath)), ("$format", sponsor.OriginalFormat), ("$size", sponsor.SizeBytes), ("$hash", sponsor.Sha256),
        ("$status", sponsor.Status), ("$utc", Utc(DateTimeOffset.UtcNow)), ("$path", sponsor.LocalPath), ("$thumbnail", sponsor.ThumbnailPath),
        ("$name", sponsor.Name), ("$duration", sponsor.DurationSeconds), ("$active", sponsor.IsActive), ("$order", sponsor.SortOrder),
        ("$interval", sponsor.IntervalSeconds), ("$company", sponsor.Company), ("$contact", sponsor.ContactName), ("$whatsapp", sponsor.WhatsApp),
        ("$amount", sponsor.MonthlyAmount.ToString(Invariant)), ("$contractStart", sponsor.ContractStart?.ToString("O", Invariant)),
        ("$contractEnd", sponsor.ContractEnd?.ToString("O", Invariant)), ("$dueDay", sponsor.DueDay), ("$contractActive", sponsor.ContractActive),
        ("$priority", sponsor.CommercialPriority), ("$goalMode", sponsor.GoalCalculationMode), ("$manualGoal", sponsor.ManualMonthlyGoal),
        ("$plan", sponsor.CommercialPlan), ("$goal", sponsor.MonthlyGoal), ("$notes", sponsor.Notes), ("$deleted", sponsor.IsDeleted ? Utc(DateTimeOffset.UtcNow) : null),
        ("$preset", sponsor.SchedulePreset), ("$dailyStart", sponsor.DailyStart?.ToString("O", Invariant)), ("$dailyEnd", sponsor.DailyEnd?.ToString("O", Invariant)));

    /// <summary>
    /// Marks the sponsor deleted and inactive, as a video that left a remote publication is; its
    /// playback records and media row stay.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => ExecuteAsync("UPDATE sponsor_videos SET active=0,deleted_utc=COALESCE(deleted_utc,$utc) WHERE id=$id", cancellationToken, ("$id", id.ToString()), ("$utc", Utc(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Appends one sponsor play. Nullable fields (campaign, failure reason, template) reach SQLite
    /// as NULL through Command, and instants go through Utc so that started_utc sorts
    /// chronologically for the newest-first queries.
    /// </summary>
    public Task AddPlaybackAsync(SponsorPlaybackRecord record, CancellationToken cancellationToken = default) => ExecuteAsync("""
INSERT INTO sponsor_playback_records(id,sponsor_id,campaign_id,media_id,device_id,started_utc,finished_utc,local_date,local_time,duration_seconds,completion_status,
  was_completed,was_manual_test,failure_reason,template_id,application_version,created_utc)
VALUES($id,$sponsor,$campaign,$media,$device,$started,$finished,$date,$time,$duration,$status,$completed,$manual,$reason,$template,$version,$created)
""", cancellationToken, ("$id", record.Id.ToString()), ("$sponsor", record.SponsorId.ToString()), ("$campaign", record.CampaignId?.ToString()),
        ("$media", record.MediaId.ToString()), ("$device", record.DeviceId), ("$started", Utc(record.StartedAtUtc)), ("$finished", Utc(record.FinishedAtUtc)),
        ("$date", record.LocalDate.ToString("O", Invariant)), ("$time", record.LocalTime.ToString("O", Invariant)), ("$duration", record.DurationSeconds),
        ("$status", record.CompletionStatus), ("$completed", record.WasCompleted), ("$manual", record.WasManualTest), ("$reason", record.FailureReason),
        ("$template", record.TemplateId), ("$version", record.ApplicationVersion), ("$created", Utc(record.CreatedAtUtc)));

    /// <summary>
    /// Newest plays first; a play counts toward the goal when it completed and was not a manual test.
    /// </summary>
    public async Task<PlaybackPage> QueryPlaybacksAsync(PlaybackQuery query, CancellationToken cancellationToken = default)
    {
        // A page below 1 is treated as 1, so the offset is never negative; with page 3 and
        // PageSize 50 the query skips 100 rows and returns rows 101 to 150.
        var page = Math.Max(1, query.Page);
        // Columns 0 to 16 rebuild the stored record. Columns 17 to 20 add the sponsor's company,
        // display name, media name and configured duration. The last argument derives the goal
        // flag from status column 10 and manual column 12. The shared filter parameters are spread
        // into one array together with the limit and offset.
        var items = await QueryAsync("""
SELECT p.id,p.sponsor_id,p.campaign_id,p.media_id,p.device_id,p.started_utc,p.finished_utc,p.local_date,p.local_time,p.duration_seconds,p.completion_status,
       p.was_completed,p.was_manual_test,p.failure_reason,p.template_id,p.application_version,p.created_utc,s.company,s.display_name,m.original_name,s.duration_seconds
""" + SponsorPlaybackSource + " ORDER BY p.started_utc DESC LIMIT $limit OFFSET $offset", r => new PlaybackListItem(
            new SponsorPlaybackRecord(Id(r, 0), Id(r, 1), Text(r, 2) is { } campaign ? Guid.Parse(campaign) : null, Id(r, 3), r.GetString(4), Time(r, 5)!.Value,
                Time(r, 6), DateOnly.Parse(r.GetString(7), Invariant), TimeOnly.Parse(r.GetString(8), Invariant), r.GetInt32(9), r.GetString(10), r.GetBoolean(11),
                r.GetBoolean(12), Text(r, 13) ?? "", Text(r, 14) ?? "", r.GetString(15), Time(r, 16)!.Value),
            r.GetString(17), r.GetString(18), r.GetString(19), r.GetInt32(20), r.GetString(10) == "Completed" && !r.GetBoolean(12)),
            cancellationToken, [.. Filter(query), ("$limit", query.PageSize), ("$offset", (page - 1) * query.PageSize)]);
        // The same filtered source without LIMIT gives the full match count for paging. An
        // aggregate with no GROUP BY always yields one row, so [0] exists even when nothing
        // matches.
        var total = (await QueryAsync("SELECT COUNT(*)" + SponsorPlaybackSource, r => r.GetInt32(0), cancellationToken, Filter(query)))[0];
        // The page echoed back is the clamped value, not the one asked for.
        return new PlaybackPage(items, total, page, query.PageSize);
    }

    /// <summary>
    /// Counts the filtered plays by status; screen seconds add only completed plays, and the last
    /// valid play is the newest completed one that was not a manual test.
    /// </summary>
    public async Task<PlaybackDashboardSummary> GetPlaybackSummaryAsync(PlaybackQuery query, CancellationToken cancellationToken = default) => (await QueryAsync("""
SELECT COUNT(*),SUM(p.completion_status='Completed'),SUM(p.completion_status='Failed'),SUM(p.completion_status='Interrupted'),SUM(p.was_manual_test),
       COUNT(DISTINCT p.sponsor_id),SUM(CASE WHEN p.completion_status='Completed' THEN p.duration_seconds ELSE 0 END),
       MAX(CASE WHEN p.completion_status='Completed' AND p.was_manual_test=0 THEN p.started_utc END)
""" + SponsorPlaybackSource, r => new PlaybackDashboardSummary(r.GetInt32(0), Count(r, 1), Count(r, 2), Count(r, 3), Count(r, 4), r.GetInt32(5), Count(r, 6), Time(r, 7)),
        cancellationToken, Filter(query)))[0];

    /// <summary>
    /// With no youtube.settings row yet, this returns the application's default settings rather
    /// than null.
    /// </summary>
    public async Task<LocalYouTubeSettings> GetAsync(CancellationToken cancellationToken = default)
        => await GetSettingAsync<LocalYouTubeSettings>(YouTubeKey, cancellationToken) ?? LocalYouTubeSettings.Default;

    /// <summary>
    /// Serialises the settings with the SupportProtocol JSON options and upserts them under
    /// youtube.settings.
    /// </summary>
    public Task SaveAsync(LocalYouTubeSettings settings, CancellationToken cancellationToken = default) => SaveSettingAsync(YouTubeKey, settings, cancellationToken);

    /// <summary>
    /// This is implemented explicitly because IYouTubeSettingsRepository and
    /// ILocalSettingsRepository both declare GetAsync(CancellationToken) with different return
    /// types, which one class cannot overload; callers reach it only through
    /// ILocalSettingsRepository. A missing row gives freshly constructed defaults.
    /// </summary>
    async Task<LocalGeneralSettings> ILocalSettingsRepository.GetAsync(CancellationToken cancellationToken)
        => await GetSettingAsync<LocalGeneralSettings>(GeneralKey, cancellationToken) ?? new LocalGeneralSettings();

    /// <summary>
    /// Stored under general.settings in the JSON form RemoteContentRepository reads and writes.
    /// </summary>
    public Task SaveAsync(LocalGeneralSettings settings, CancellationToken cancellationToken = default) => SaveSettingAsync(GeneralKey, settings, cancellationToken);

    /// <summary>
    /// Null until the first publication; LocalMvpService numbers the first one 1.
    /// </summary>
    public async Task<PublishedPlayerConfiguration> GetPublishedAsync(CancellationToken cancellationToken = default)
        => (await GetSettingAsync<PublishedPlayerConfiguration>(PublishedKey, cancellationToken))!;

    /// <summary>
    /// Overwrites the single published.configuration row, so only the latest publication is kept.
    /// </summary>
    public Task PublishAsync(PublishedPlayerConfiguration configuration, CancellationToken cancellationToken = default) => SaveSettingAsync(PublishedKey, configuration, cancellationToken);

    /// <summary>
    /// Lists the templates that are not deleted, in their stored order; viewport values are stored
    /// as invariant text.
    /// </summary>
    Task<IReadOnlyList<LocalTemplateItem>> ITemplateItemRepository.GetAllAsync(CancellationToken cancellationToken) => QueryAsync("""
SELECT id,name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,
       overlap_left,overlap_top,overlap_right,overlap_bottom,client_name
  FROM template_items WHERE deleted_utc IS NULL ORDER BY sort_order
""", r => new LocalTemplateItem(Id(r, 0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetBoolean(5), r.GetInt32(6),
        Number(r, 7), Number(r, 8), Number(r, 9), Number(r, 10), Number(r, 11), Number(r, 12), Number(r, 13), Number(r, 14), r.GetString(15)), cancellationToken);

    /// <summary>
    /// Inserts or updates a template by id. created_utc is set only on insert, because the update
    /// list leaves it out. Viewport and overlap doubles go through InvariantText so that Number can
    /// parse them back; 0.5 is stored as "0.5".
    /// </summary>
    public Task UpsertAsync(LocalTemplateItem template, CancellationToken cancellationToken = default) => ExecuteAsync("""
INSERT INTO template_items(id,name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,
  overlap_left,overlap_top,overlap_right,overlap_bottom,created_utc,client_name)
VALUES($id,$name,$path,$duration,$interval,$active,$order,$vx,$vy,$vw,$vh,$ol,$ot,$orr,$ob,$utc,$client)
ON CONFLICT(id) DO UPDATE SET name=$name,image_path=$path,display_seconds=$duration,interval_seconds=$interval,active=$active,sort_order=$order,
  viewport_x=$vx,viewport_y=$vy,viewport_width=$vw,viewport_height=$vh,overlap_left=$ol,overlap_top=$ot,overlap_right=$orr,overlap_bottom=$ob,client_name=$client
""", cancellationToken, ("$id", template.Id.ToString()), ("$name", template.Name), ("$path", template.ImagePath), ("$duration", template.DisplaySeconds),
        ("$interval", template.IntervalSeconds), ("$active", template.IsActive), ("$order", template.SortOrder), ("$vx", InvariantText(template.ViewportX)),
        ("$vy", InvariantText(template.ViewportY)), ("$vw", InvariantText(template.ViewportWidth)), ("$vh", InvariantText(template.ViewportHeight)), ("$ol", InvariantText(template.OverlapLeft)),
        ("$ot", InvariantText(template.OverlapTop)), ("$orr", InvariantText(template.OverlapRight)), ("$ob", InvariantText(template.OverlapBottom)), ("$utc", Utc(DateTimeOffset.UtcNow)),
        ("$client", template.ClientName));

    /// <summary>
    /// Marks the template deleted and inactive; its playback records stay for the reports.
    /// </summary>
    Task ITemplateItemRepository.DeleteAsync(Guid id, CancellationToken cancellationToken)
        => ExecuteAsync("UPDATE template_items SET active=0,deleted_utc=COALESCE(deleted_utc,$utc) WHERE id=$id", cancellationToken, ("$id", id.ToString()), ("$utc", Utc(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Swaps the template with its neighbour in the sign's direction and renumbers all listed
    /// templates 0..n-1; an unknown id or a move past either end changes nothing.
    /// </summary>
    public async Task ReorderAsync(Guid id, int direction, CancellationToken cancellationToken = default)
    {
        // Works on the current non-deleted order as GetAllAsync returns it, so deleted templates
        // keep their old sort_order and are never renumbered here.
        var ids = (await ((ITemplateItemRepository)this).GetAllAsync(cancellationToken)).Select(x => x.Id).ToList();
        // IndexOf gives -1 for an id that is not in the list, and that includes a deleted
        // template.
        var index = ids.IndexOf(id);
        // Only the sign of direction counts, so a move is always one place: with [A, B, C], moving
        // B by -5 gives target 0. A direction of 0 makes target equal index, which swaps B with
        // itself and then only renumbers.
        var target = index + Math.Sign(direction);
        if (index < 0 || target < 0 || target >= ids.Count) return;
        (ids[index], ids[target]) = (ids[target], ids[index]);
        // json_each over the serialised id array yields each element's position as key, so after
        // the swap [B, A, C] sets B to 0, A to 1 and C to 2 in one statement. JsonSerializer
        // writes each Guid in the same hyphenated form that id.ToString() stores, which is what
        // lets j.value match template_items.id.
        await ExecuteAsync("UPDATE template_items SET sort_order=(SELECT j.key FROM json_each($ids) j WHERE j.value=template_items.id) WHERE id IN (SELECT value FROM json_each($ids))",
            cancellationToken, ("$ids", JsonSerializer.Serialize(ids)));
    }

    /// <summary>
    /// Template plays have no status, campaign or failure columns; the template summary counts
    /// every stored row as completed unless it was a manual test.
    /// </summary>
    Task ITemplateItemRepository.AddPlaybackAsync(TemplatePlaybackRecord record, CancellationToken cancellationToken) => ExecuteAsync("""
INSERT INTO template_playback_records(id,template_id,device_id,started_utc,finished_utc,local_date,local_time,duration_seconds,was_manual_test,application_version,created_utc)
VALUES($id,$template,$device,$started,$finished,$date,$time,$duration,$manual,$version,$created)
""", cancellationToken, ("$id", record.Id.ToString()), ("$template", record.TemplateId.ToString()), ("$device", record.DeviceId), ("$started", Utc(record.StartedAtUtc)),
        ("$finished", Utc(record.FinishedAtUtc)), ("$date", record.LocalDate.ToString("O", Invariant)), ("$time", record.LocalTime.ToString("O", Invariant)),
        ("$duration", record.DurationSeconds), ("$manual", record.WasManualTest), ("$version", record.ApplicationVersion), ("$created", Utc(record.CreatedAtUtc)));

    /// <summary>
    /// Counts the plays that were not manual tests: completed sponsor videos and templates.
    /// </summary>
    public async Task<ExhibitionTypeSummary> GetExhibitionTypeSummaryAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default) => (await QueryAsync("""
SELECT (SELECT COUNT(*) FROM sponsor_playback_records WHERE local_date BETWEEN $from AND $to AND completion_status='Completed' AND was_manual_test=0),
       (SELECT COUNT(*) FROM template_playback_records WHERE local_date BETWEEN $from AND $to AND was_manual_test=0)
""", r => new ExhibitionTypeSummary(r.GetInt32(0), r.GetInt32(1)), cancellationToken, ("$from", from.ToString("O", Invariant)), ("$to", to.ToString("O", Invariant))))[0];

    /// <summary>
    /// Returns the template history page, newest first. It is built like the sponsor page but over
    /// TemplatePlaybackSource, and adds the template name and client name to each record.
    /// </summary>
    public async Task<TemplatePlaybackPage> QueryPlaybackHistoryAsync(PlaybackQuery query, CancellationToken cancellationToken = default)
    {
        // Uses the same clamping as the sponsor page: a page of 0 or less reads the first page.
        var page = Math.Max(1, query.Page);
        var items = await QueryAsync("""
SELECT p.id,p.template_id,p.device_id,p.started_utc,p.finished_utc,p.local_date,p.local_time,p.duration_seconds,p.was_manual_test,p.application_version,p.created_utc,
       t.name,t.client_name
""" + TemplatePlaybackSource + " ORDER BY p.started_utc DESC LIMIT $limit OFFSET $offset", r => new TemplatePlaybackListItem(
            new TemplatePlaybackRecord(Id(r, 0), Id(r, 1), r.GetString(2), Time(r, 3)!.Value, Time(r, 4), DateOnly.Parse(r.GetString(5), Invariant),
                TimeOnly.Parse(r.GetString(6), Invariant), r.GetInt32(7), r.GetBoolean(8), r.GetString(9), Time(r, 10)!.Value), r.GetString(11), r.GetString(12)),
            cancellationToken, [.. Filter(query), ("$limit", query.PageSize), ("$offset", (page - 1) * query.PageSize)]);
        // The total comes from the same template filter without LIMIT, read from the single
        // aggregate row.
        var total = (await QueryAsync("SELECT COUNT(*)" + TemplatePlaybackSource, r => r.GetInt32(0), cancellationToken, Filter(query)))[0];
        return new TemplatePlaybackPage(items, total, page, query.PageSize);
    }

    /// <summary>
    /// A template play that was not a manual test counts as completed, and only those add screen
    /// seconds and the last valid play.
    /// </summary>
    async Task<TemplatePlaybackSummary> ITemplateItemRepository.GetPlaybackSummaryAsync(PlaybackQuery query, CancellationToken cancellationToken) => (await QueryAsync("""
SELECT COUNT(*),SUM(p.was_manual_test=0),SUM(p.was_manual_test),SUM(CASE WHEN p.was_manual_test=0 THEN p.duration_seconds ELSE 0 END),
       MAX(CASE WHEN p.was_manual_test=0 THEN p.started_utc END)
""" + TemplatePlaybackSource, r => new TemplatePlaybackSummary(r.GetInt32(0), Count(r, 1), Count(r, 2), Count(r, 3), Time(r, 4)), cancellationToken, Filter(query)))[0];

    /// <summary>
    /// Every stored message, archived ones included, newest first.
    /// </summary>
    public Task<IReadOnlyList<SpecialScreenMessage>> GetMessagesAsync(CancellationToken token = default) => QueryAsync("""
SELECT id,person_name,salutation,custom_salutation,message_type,message_template,final_message,style,position_mode,duration_seconds,entrance_animation,
       exit_animation,logo_id,show_toast_animation,scheduled_at,repeat_count,repeat_interval_minutes,status,created_at,displayed_at,completed_at,failure_reason
  FROM special_screen_messages ORDER BY created_at DESC
""", r => new SpecialScreenMessage(Id(r, 0), r.GetString(1), r.GetString(2), Text(r, 3) ?? "", Enum.Parse<SpecialMessageType>(r.GetString(4)), r.GetString(5),
        r.GetString(6), r.GetString(7), r.GetString(8), r.GetInt32(9), r.GetString(10), r.GetString(11), Text(r, 12) ?? "", r.GetBoolean(13), Time(r, 14),
        r.GetInt32(15), r.GetInt32(16), Enum.Parse<SpecialMessageStatus>(r.GetString(17)), Time(r, 18)!.Value, Time(r, 19), Time(r, 20), Text(r, 21)), token);

    /// <summary>
    /// Inserts or replaces the message by id. The table has no columns for the photo, its sizes or
    /// a saved presentation, so those are not kept.
    /// </summary>
    public Task SaveMessageAsync(SpecialScreenMessage message, CancellationToken token = default) => ExecuteAsync("""
INSERT OR REPLACE INTO special_screen_messages(id,person_name,salutation,custom_salutation,message_type,message_template,final_message,style,position_mode,duration_seconds,
  entrance_animation,exit_animation,logo_id,show_toast_animation,scheduled_at,repeat_count,repeat_interval_minutes,status,created_at,displayed_at,completed_at,failure_reason)
VALUES($id,$person,$salutation,$custom,$type,$template,$final,$style,$position,$duration,$entrance,$exit,$logo,$toast,$scheduled,$repeat,$repeatInterval,$status,$created,
  $displayed,$completed,$reason)
""", token, ("$id", message.Id.ToString()), ("$person", message.PersonName), ("$salutation", message.Salutation), ("$custom", message.CustomSalutation),
        ("$type", message.MessageType.ToString()), ("$template", message.MessageTemplate), ("$final", message.FinalMessage), ("$style", message.Style),
        ("$position", message.PositionMode), ("$duration", message.DurationSeconds), ("$entrance", message.EntranceAnimation), ("$exit", message.ExitAnimation),
        ("$logo", message.LogoId), ("$toast", message.ShowToastAnimation), ("$scheduled", Utc(message.ScheduledAt)), ("$repeat", message.RepeatCount),
        ("$repeatInterval", message.RepeatIntervalMinutes), ("$status", message.Status.ToString()), ("$created", Utc(message.CreatedAt)),
        ("$displayed", Utc(message.DisplayedAt)), ("$completed", Utc(message.CompletedAt)), ("$reason", message.FailureReason));

    /// <summary>
    /// key is the conflict target in SaveSettingAsync, so there is at most one row per key. The
    /// pattern [var json] matches that single row; no row gives null, which the caller replaces
    /// with its own default.
    /// </summary>
    private async Task<T?> GetSettingAsync<T>(string key, CancellationToken token) where T : class
        => (await QueryAsync("SELECT value FROM local_settings WHERE key=$key", r => r.GetString(0), token, ("$key", key))) is [var json]
            ? JsonSerializer.Deserialize<T>(json, SupportProtocol.Json) : null;

    /// <summary>
    /// This is an upsert on the unique key: the first save inserts, and later saves replace the
    /// JSON and refresh updated_utc.
    /// </summary>
    private Task SaveSettingAsync<T>(string key, T value, CancellationToken token) => ExecuteAsync(
        "INSERT INTO local_settings(key,value,updated_utc) VALUES($key,$value,$utc) ON CONFLICT(key) DO UPDATE SET value=$value,updated_utc=$utc",
        token, ("$key", key), ("$value", JsonSerializer.Serialize(value, SupportProtocol.Json)), ("$utc", Utc(DateTimeOffset.UtcNow)));

    /// <summary>
    /// The filter values shared by the page, count and summary queries; SponsorId and Status are
    /// simply unused by the template queries.
    /// </summary>
    private static (string, object?)[] Filter(PlaybackQuery query) =>
    [
        ("$from", query.From.ToString("O", Invariant)), ("$to", query.To.ToString("O", Invariant)), ("$sponsor", query.SponsorId?.ToString()),
        ("$status", query.Status), ("$device", query.DeviceId), ("$manual", query.WasManualTest), ("$search", query.Search)
    ];

    /// <summary>
    /// Runs the statements in one transaction, so a sponsor's asset and sponsor rows are written together.
    /// </summary>
    private async Task ExecuteAsync(string sql, CancellationToken token, params (string Name, object? Value)[] values)
    {
        // Each write opens its own connection from LocalDatabase's connection string and disposes
        // it on return, so nothing stays open between calls.
        await using var connection = new SqliteConnection(database.ConnectionString);
        await connection.OpenAsync(token);
        // BeginTransactionAsync returns a DbTransaction; the cast gives the SqliteTransaction that
        // the command's Transaction property takes.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token);
        await using var command = Command(connection, sql, values);
        // Microsoft.Data.Sqlite will not run a command on a connection with a pending transaction
        // unless the command is enlisted in it, so this assignment is required.
        command.Transaction = transaction;
        // Every statement in the text runs here, including both inserts of a sponsor upsert. If
        // one throws, CommitAsync is never reached and disposing the transaction rolls all of them
        // back.
        await command.ExecuteNonQueryAsync(token);
        await transaction.CommitAsync(token);
    }

    /// <summary>
    /// Reads run without a transaction. Every row is materialised into a list before the reader and
    /// connection are disposed, so each mapping delegate must copy its values out of the reader
    /// while the row is current.
    /// </summary>
    private async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken token, params (string Name, object? Value)[] values)
    {
        await using var connection = new SqliteConnection(database.ConnectionString);
        await connection.OpenAsync(token);
        await using var command = Command(connection, sql, values);
        await using var reader = await command.ExecuteReaderAsync(token);
        var rows = new List<T>();
        while (await reader.ReadAsync(token)) rows.Add(map(reader));
        // An empty result gives an empty list, never null.
        return rows;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null value becomes DBNull.Value so the statement sees SQL NULL; the ($param IS NULL OR
        // ...) filters and every nullable column depend on this.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Reads a Guid stored as text; the column must not be NULL.
    /// </summary>
    private static Guid Id(SqliteDataReader reader, int index) => Guid.Parse(reader.GetString(index));
    private static string? Text(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
    /// <summary>
    /// In SQL, SUM over zero matching rows is NULL while COUNT(*) is 0; the summaries read their
    /// SUM columns through this helper so an empty filter gives 0.
    /// </summary>
    private static int Count(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? 0 : reader.GetInt32(index);
    /// <summary>
    /// Parses the invariant text written by InvariantText back into a double.
    /// </summary>
    private static double Number(SqliteDataReader reader, int index) => double.Parse(reader.GetString(index), Invariant);
    /// <summary>
    /// Parses the round-trip text written by Utc; a NULL column, such as a NULL finished_utc, gives
    /// null.
    /// </summary>
    private static DateTimeOffset? Time(SqliteDataReader reader, int index) => Text(reader, index) is { } value ? DateTimeOffset.Parse(value, Invariant) : null;

    /// <summary>
    /// Instants are stored in UTC round-trip form, so text order is time order.
    /// </summary>
    private static string? Utc(DateTimeOffset? value) => value?.ToUniversalTime().ToString("O", Invariant);
    /// <summary>
    /// Invariant formatting keeps a point as the decimal separator, so 12.5 is stored as "12.5"
    /// rather than "12,5" under pt-BR.
    /// </summary>
    private static string InvariantText(double value) => value.ToString(Invariant);
}
