/*
 * Coordinates local player content: it imports and converts sponsor videos, edits and orders
 * sponsors and templates, stores settings, and publishes a versioned snapshot. Storage is
 * delegated to the injected repositories and media services. The logo, history and template
 * dependencies are optional: calls needing a missing one throw InvalidOperationException, except
 * that template listing and messages return empty lists and PlaybackMonitoring returns null.
 * Additions and duplicates set SortOrder to the current count, and reordering renumbers it.
 */
namespace BelriNix.Application.Services;

using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

public sealed class LocalMvpService
{
    private readonly ISponsorVideoRepository _sponsors;
    private readonly IYouTubeSettingsRepository _youtube;
    private readonly ILocalSettingsRepository _settings;
    private readonly IMediaImportService _import;
    private readonly IMediaConversionService _conversion;
    private readonly IMediaPathProvider _paths;
    private readonly ILogoImportService? _logoImport;
    private readonly IPlaybackRecordRepository? _playbacks;
    private readonly ITemplateItemRepository? _templates;
    private readonly ISpecialMessageRepository? _messages;

    public LocalMvpService(
        ISponsorVideoRepository sponsors,
        IYouTubeSettingsRepository youtube,
        ILocalSettingsRepository settings,
        IMediaImportService import,
        IMediaConversionService conversion,
        IMediaPathProvider paths,
        ILogoImportService? logoImport = null,
        IPlaybackRecordRepository? playbacks = null,
        ITemplateItemRepository? templates = null,
        ISpecialMessageRepository? messages = null)
    {
        _sponsors = sponsors;
        _youtube = youtube;
        _settings = settings;
        _import = import;
        _conversion = conversion;
        _paths = paths;
        _logoImport = logoImport;
        _playbacks = playbacks;
        _templates = templates;
        _messages = messages;
    }

    public Task<IReadOnlyList<LocalSponsorItem>> GetSponsorsAsync(CancellationToken token = default) => _sponsors.GetAllAsync(token);
    public Task<LocalYouTubeSettings> GetYouTubeAsync(CancellationToken token = default) => _youtube.GetAsync(token);
    public Task<LocalGeneralSettings> GetGeneralAsync(CancellationToken token = default) => _settings.GetAsync(token);

    public Task SaveGeneralAsync(LocalGeneralSettings settings, CancellationToken token = default)
    {
        // Values are normalized before validation. The interval is clamped to 5–300 s, and Enabled
        // is recomputed from whether any logo is active, overriding the caller's flag. Example: 2
        // s with no active logos is saved as 5 s and disabled.
        if (settings.PartnerLogos is { } rotation)
            settings = settings with { PartnerLogos = rotation with { IntervalSeconds = Math.Clamp(rotation.IntervalSeconds, 5, 300), Enabled = rotation.Items.Any(logo => logo.IsActive) } };

        ValidateTimes(settings.DefaultDurationSeconds, settings.DefaultIntervalSeconds);
        settings.UnifiedPlayback?.Validate();

        if (settings.LogoOpacity is < 0.10 or > 1)
            throw new ArgumentOutOfRangeException(nameof(settings.LogoOpacity), "A opacidade deve ficar entre 10% e 100%.");

        settings.PartnerLogos?.Validate();
        return _settings.SaveAsync(settings, token);
    }

    /// <summary>
    /// Steps: validate times, check the source extension, import, check the imported copy, convert
    /// it, then store. The item gets status Pronto and a SortOrder equal to the current count, so
    /// it lands last. A blank name falls back to the original file name without extension, and a
    /// blank company to Sem cliente.
    /// </summary>
    public async Task<LocalSponsorItem> AddSponsorAsync(string sourcePath, string friendlyName, int duration, int interval, IProgress<double> progress, CancellationToken token = default, string? company = null)
    {
        ValidateTimes(duration, interval);
        if (!SponsorMedia.IsVideo(sourcePath)) throw new InvalidOperationException("A biblioteca de vídeos aceita somente MP4, MOV, AVI, MKV ou WebM.");

        var imported = await _import.ImportAsync(sourcePath, token);
        if (!SponsorMedia.IsVideo(imported.InternalPath))
        {
            // The processed path is passed only so the helper can locate the library's source
            // folder.
            TryDeleteOwnedImport(imported.InternalPath, _paths.GetProcessedPath(imported.Id));
            throw new InvalidOperationException("O arquivo importado não é um vídeo compatível.");
        }
        var output = _paths.GetProcessedPath(imported.Id);
        try
        {
            await _conversion.ConvertAsync(imported.InternalPath, output, progress, token);
            var current = await _sponsors.GetAllAsync(token);
            // The stored size is read from the converted file, so a missing output throws here and
            // goes through the cleanup below.
            var item = new LocalSponsorItem(imported.Id, imported.Id, string.IsNullOrWhiteSpace(friendlyName) ? Path.GetFileNameWithoutExtension(imported.OriginalName) : friendlyName.Trim(), imported.OriginalName, output, imported.Sha256, new FileInfo(output).Length, imported.OriginalFormat, duration, interval, true, current.Count, "Pronto", null, string.IsNullOrWhiteSpace(company) ? "Sem cliente" : company.Trim());
            await _sponsors.UpsertAsync(item, token);
            // After a successful store only the converted file is kept, and the raw import copy is
            // removed.
            TryDeleteOwnedImport(imported.InternalPath, output);
            return item;
        }
        catch
        {
            // Any failure, cancellation included, tries to remove both the partial output and the
            // import copy before rethrowing.
            TryDelete(output);
            TryDeleteOwnedImport(imported.InternalPath, output);
            throw;
        }
    }

    public Task SaveSponsorAsync(LocalSponsorItem item, CancellationToken token = default)
    {
        ValidateTimes(item.DurationSeconds, item.IntervalSeconds);
        ValidateSchedule(item);
        return _sponsors.UpsertAsync(item, token);
    }

    public async Task<LocalSponsorItem> DuplicateSponsorAsync(LocalSponsorItem source, CancellationToken token = default)
    {
        ValidateTimes(source.DurationSeconds, source.IntervalSeconds);
        var current = await _sponsors.GetAllAsync(token);
        // Only Id, Name and SortOrder change; every other value, including the video path, carries
        // over.
        var copy = source with { Id = Guid.NewGuid(), Name = source.Name + " (cópia)", SortOrder = current.Count };
        await _sponsors.UpsertAsync(copy, token);
        return copy;
    }

    public Task DeleteSponsorAsync(Guid id, CancellationToken token = default) => _sponsors.DeleteAsync(id, token);
    public Task SaveYouTubeAsync(LocalYouTubeSettings value, CancellationToken token = default) => _youtube.SaveAsync(value, token);

    /// <summary>
    /// Only the sign of direction matters, so any value moves the item by at most one place. An
    /// unknown id or a move past either end changes nothing.
    /// </summary>
    public async Task ReorderAsync(Guid id, int direction, CancellationToken token = default)
    {
        var items = (await _sponsors.GetAllAsync(token)).OrderBy(x => x.SortOrder).ToList();
        var index = items.FindIndex(x => x.Id == id);
        var target = index + Math.Sign(direction);
        if (index < 0 || target < 0 || target >= items.Count)
            return;

        (items[index], items[target]) = (items[target], items[index]);
        // Every item is rewritten with its position, which also closes gaps. Example: orders 0, 2,
        // 5 become 0, 1, 2.
        for (var i = 0; i < items.Count; i++)
            await _sponsors.UpsertAsync(items[i] with { SortOrder = i }, token);
    }

    public async Task<PublishedPlayerConfiguration> PublishAsync(CancellationToken token = default)
    {
        // The new version is the previous one plus one, so the first publish is version 1.
        var previous = await _settings.GetPublishedAsync(token);
        var all = await _sponsors.GetAllAsync(token);
        // A sponsor is published only if it passes SponsorScheduleFactory.IsOperational, has
        // status Pronto and its file still exists. Templates likewise need to be active with an
        // existing image.
        var active = all.Where(x => SponsorScheduleFactory.IsOperational(x) && x.Status == "Pronto" && File.Exists(x.LocalPath)).OrderBy(x => x.SortOrder).ToArray();
        var youtubeSettings = await _youtube.GetAsync(token);
        var general = await _settings.GetAsync(token);
        var templatesList = _templates is null ? Array.Empty<LocalTemplateItem>() : (await _templates.GetAllAsync(token)).Where(x => x.IsActive && File.Exists(x.ImagePath)).OrderBy(x => x.SortOrder).ToArray();
        var configuration = new PublishedPlayerConfiguration((previous?.Version ?? 0) + 1, youtubeSettings, general, active, templatesList);
        await _settings.PublishAsync(configuration, token);
        return configuration;
    }

    public Task<PublishedPlayerConfiguration?> GetPublishedAsync(CancellationToken token = default) => _settings.GetPublishedAsync(token);

    /// <summary>
    /// The missing-library exception is thrown at call time, not through the returned task. The
    /// same holds for the Templates property and the history calls.
    /// </summary>
    public Task<ImportedLogo> AddLogoAsync(string path, CancellationToken token = default) => (_logoImport ?? throw new InvalidOperationException("A biblioteca de logomarcas não foi configurada.")).ImportAsync(path, token);

    public Task<IReadOnlyList<LocalTemplateItem>> GetTemplatesAsync(CancellationToken token = default) => _templates is null ? Task.FromResult<IReadOnlyList<LocalTemplateItem>>(Array.Empty<LocalTemplateItem>()) : _templates.GetAllAsync(token);

    /// <summary>
    /// Validate runs before saving, and whatever it returns is what gets stored.
    /// </summary>
    public Task SaveTemplateAsync(LocalTemplateItem item, CancellationToken token = default) => Templates.UpsertAsync(item.Validate(), token);

    public Task DeleteTemplateAsync(Guid id, CancellationToken token = default) => Templates.DeleteAsync(id, token);

    public Task ReorderTemplateAsync(Guid id, int direction, CancellationToken token = default) => Templates.ReorderAsync(id, direction, token);
    public Task RecordTemplatePlaybackAsync(TemplatePlaybackRecord record, CancellationToken token = default) => Templates.AddPlaybackAsync(record, token);
    public Task<TemplatePlaybackPage> QueryTemplatePlaybacksAsync(PlaybackQuery query, CancellationToken token = default) => Templates.QueryPlaybackHistoryAsync(query, token);
    public Task<TemplatePlaybackSummary> GetTemplatePlaybackSummaryAsync(PlaybackQuery query, CancellationToken token = default) => Templates.GetPlaybackSummaryAsync(query, token);
    public Task<ExhibitionTypeSummary> GetExhibitionTypeSummaryAsync(DateOnly from, DateOnly to, CancellationToken token = default) => Templates.GetExhibitionTypeSummaryAsync(from, to, token);

    public Task<PlaybackPage> QueryPlaybacksAsync(PlaybackQuery query, CancellationToken token = default) => (_playbacks ?? throw new InvalidOperationException("O histórico de exibições não foi configurado.")).QueryPlaybacksAsync(query, token);

    public Task<PlaybackDashboardSummary> GetPlaybackSummaryAsync(PlaybackQuery query, CancellationToken token = default) => (_playbacks ?? throw new InvalidOperationException("O histórico de exibições não foi configurado.")).GetPlaybackSummaryAsync(query, token);

    /// <summary>
    /// Without a message repository this returns an empty list instead of throwing.
    /// </summary>
    public Task<IReadOnlyList<SpecialScreenMessage>> GetMessagesAsync(CancellationToken token = default)
        => _messages?.GetMessagesAsync(token) ?? Task.FromResult<IReadOnlyList<SpecialScreenMessage>>(Array.Empty<SpecialScreenMessage>());

    /// <summary>
    /// Each read creates a new monitoring service over the same repositories.
    /// </summary>
    public PlaybackMonitoringService? PlaybackMonitoring
        => _playbacks is null ? null : new PlaybackMonitoringService(_playbacks, _templates);

    private ITemplateItemRepository Templates
        => _templates ?? throw new InvalidOperationException("O repositório de templates não foi configurado.");

    /// <summary>
    /// Duration must be 3 to 120 s inclusive; the interval only has a lower bound of 30 s.
    /// </summary>
    private static void ValidateTimes(int duration, int interval)
    {
        if (duration is < 3 or > 120) throw new ArgumentOutOfRangeException(nameof(duration), "Use duração entre 3 e 120 segundos.");
        if (interval < 30) throw new ArgumentOutOfRangeException(nameof(interval), "O intervalo mínimo é 30 segundos.");
    }

    private static void ValidateSchedule(LocalSponsorItem item)
    {
        // The preset must match one of three exact strings. A daily window is checked only when
        // both ends are set, and its end must be strictly later.
        if (item.SchedulePreset is not ("Todos os dias" or "Segunda a sexta" or "Fim de semana"))
            throw new ArgumentException("Selecione um conjunto de dias válido.");
        if (item.DailyStart is { } start && item.DailyEnd is { } end && end <= start)
            throw new ArgumentException("O horário final deve ser posterior ao horário inicial.");
    }

    // Removes only files created by this service under source to avoid leaving raw video copies.
    private static void TryDeleteOwnedImport(string importPath, string outputPath)
    {
        // Example: an output at root/x/a.mp4 makes root the library. The import is then deleted
        // only if it sits directly in root/source, compared case-insensitively.
        var sourceRoot = Path.GetDirectoryName(Path.GetFullPath(importPath));
        var processedRoot = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        var libraryRoot = processedRoot is null ? null : Directory.GetParent(processedRoot)?.FullName;
        if (sourceRoot is null || libraryRoot is null || !sourceRoot.Equals(Path.Combine(libraryRoot, "source"), StringComparison.OrdinalIgnoreCase))
            return;
        TryDelete(importPath);
    }

    private static void TryDelete(string path)
    {
        // Cleanup is best effort: a blank path is ignored, and I/O or permission errors are
        // swallowed so they never replace an exception being rethrown.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
