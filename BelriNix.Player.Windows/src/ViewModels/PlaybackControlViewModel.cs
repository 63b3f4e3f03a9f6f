/*
 * Drives a playback monitoring screen: filter properties build a PlaybackQuery, and LoadAsync
 * sends it to PlaybackMonitoringService, then filters the results locally by content type and
 * client. From those results it fills the observable collections the view binds to, derives the
 * indicator totals, and builds the paged report history. Most filter setters reset the report page
 * to 1 and start a reload. The two sync guards and direct writes to backing fields keep
 * programmatic changes from starting extra loads. Export commands reload first, so the CSV and PDF
 * reflect the filters in force at export time.
 */
using System.Collections.ObjectModel;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class PlaybackControlViewModel : ObservableObject
{
    /// <summary>
    /// Number of history rows per report page; paging is done in memory over _allReportEntries, and
    /// this value is also passed as the query's page size.
    /// </summary>
    private const int ReportPageSize = 50;

    private readonly PlaybackMonitoringService _service;
    private readonly IAdminInteractionService _ui;
    /// <summary>
    /// Called again on every load and sync, so sponsor and client lists always reflect the caller's
    /// current sponsor set rather than a copy taken at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<SponsorItemViewModel>> _sponsors;
    private readonly Func<IReadOnlyList<TemplateItemViewModel>> _templates;
    /// <summary>
    /// Owned by LoadAsync: each new load cancels and disposes the previous source, so only the most
    /// recent load publishes results.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private Guid? _sponsorId;
    private bool _loading;
    /// <summary>
    /// True while SponsorOptions is being rebuilt, so the resulting selection change does not start
    /// another load.
    /// </summary>
    private bool _syncingSponsors;
    /// <summary>
    /// Same role as _syncingSponsors, but for ClientOptions and SelectedClient.
    /// </summary>
    private bool _syncingClients;
    private PlaybackListItem? _selected;
    private string _period = "Hoje";
    private string _status = "Todas";
    private string _search = string.Empty;
    private string _lastUpdate = "-";
    private string _device = string.Empty;
    private string _playbackType = "Todos";
    private string _exportStatus = string.Empty;
    private string _selectedClient = "Todos os clientes";
    private string _contentType = "Todos";
    private DateTime? _dateFrom = DateTime.Today;
    private DateTime? _dateTo = DateTime.Today;
    private SponsorFilterOption _selectedSponsorOption = new(null, "Todos os patrocinadores");
    private int _page = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Snapshots of the last loaded and locally filtered results, shared by the summaries, report
    /// builders and exports.
    /// </summary>
    private IReadOnlyList<PlaybackListItem> _currentVideos = [];
    private IReadOnlyList<TemplatePlaybackListItem> _currentTemplates = [];
    /// <summary>
    /// Full merged and sorted history; ReportEntries only ever holds one page slice of it.
    /// </summary>
    private IReadOnlyList<ReportHistoryItem> _allReportEntries = [];

    public ObservableCollection<PlaybackListItem> Playbacks { get; } = [];
    public ObservableCollection<TemplatePlaybackListItem> TemplatePlaybacks { get; } = [];
    public ObservableCollection<UpcomingPlaybackItem> Upcoming { get; } = [];
    public ObservableCollection<SponsorGoalItem> Goals { get; } = [];
    public ObservableCollection<OperationalAlert> Alerts { get; } = [];
    public ObservableCollection<DailyPlaybackBar> DailyBars { get; } = [];
    public ObservableCollection<ReportHistoryItem> ReportEntries { get; } = [];
    public ObservableCollection<ClientReportSummary> ClientSummaries { get; } = [];
    public ObservableCollection<string> ClientOptions { get; } = ["Todos os clientes"];
    public ObservableCollection<SponsorFilterOption> SponsorOptions { get; } = [new(null, "Todos os patrocinadores")];

    public IReadOnlyList<string> Periods { get; } = ["Hoje", "Ontem", "Últimos 7 dias", "Este mês", "Personalizado"];
    public IReadOnlyList<string> Statuses { get; } = ["Todas", "Concluídas", "Falhas", "Interrompidas", "Teste manual"];
    public IReadOnlyList<string> PlaybackTypes { get; } = ["Todos", "Exibição real", "Teste manual"];
    public IReadOnlyList<string> ContentTypes { get; } = ["Todos", "Vídeos e imagens", "Templates"];

    public PlaybackControlViewModel(
        PlaybackMonitoringService service,
        IAdminInteractionService ui,
        Func<IReadOnlyList<SponsorItemViewModel>> sponsors,
        Func<IReadOnlyList<TemplateItemViewModel>>? templates = null)
    {
        _service = service;
        _ui = ui;
        _sponsors = sponsors;
        // Without a template source, an empty list is used, so client option syncing can call it
        // unconditionally.
        _templates = templates ?? (() => Array.Empty<TemplateItemViewModel>());
        // Paging commands do not query the service; they only re-slice the history already held in
        // memory.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        NextPageCommand = new AsyncRelayCommand(_ => ChangePageAsync(1));
        PreviousPageCommand = new AsyncRelayCommand(_ => ChangePageAsync(-1));
        ExportCsvCommand = new AsyncRelayCommand(_ => ExportAsync());
        ExportPdfCommand = new AsyncRelayCommand(_ => ExportPdfAsync());
        ResetFiltersCommand = new AsyncRelayCommand(_ => ResetFiltersAsync());
        // Takes a fresh preview snapshot each time the command runs and hands it to the expanded
        // preview.
        OpenPreviewCommand = new RelayCommand(_ => _ui.ShowExpandedPreview(_ui.GetPreviewSnapshot()));
        ClearDetailsCommand = new RelayCommand(_ => SelectedPlayback = null);
    }

    public string Period
    {
        get => _period;
        set
        {
            if (Set(ref _period, value))
            {
                // Must run before the reload so BuildQuery and the date pickers agree on the new
                // range.
                UpdateDateRangeFromPeriod();
                Page = 1;
                _ = LoadAsync();
            }
        }
    }

    public string StatusFilter
    {
        get => _status;
        set { if (Set(ref _status, value)) { Page = 1; _ = LoadAsync(); } }
    }

    public string Search
    {
        get => _search;
        // Text filters are debounced instead of reloading on every keystroke; DebouncedLoadAsync
        // also resets the page.
        set { if (Set(ref _search, value)) _ = DebouncedLoadAsync(); }
    }

    public string DeviceFilter
    {
        get => _device;
        set { if (Set(ref _device, value)) _ = DebouncedLoadAsync(); }
    }

    public string PlaybackType
    {
        get => _playbackType;
        set { if (Set(ref _playbackType, value)) { Page = 1; _ = LoadAsync(); } }
    }

    public string ContentType
    {
        get => _contentType;
        set { if (Set(ref _contentType, value)) { Page = 1; _ = LoadAsync(); } }
    }

    public string SelectedClient
    {
        get => _selectedClient;
        set
        {
            // Blank values fall back to the all-clients entry; no reload happens while
            // SyncClientOptions is restoring the selection.
            if (Set(ref _selectedClient, string.IsNullOrWhiteSpace(value) ? "Todos os clientes" : value) && !_syncingClients)
            {
                Page = 1;
                _ = LoadAsync();
            }
        }
    }

    public DateTime? DateFrom
    {
        get => _dateFrom;
        set
        {
            if (Set(ref _dateFrom, value))
            {
                // The period is switched through its backing field, so the Period setter does not
                // run UpdateDateRangeFromPeriod and overwrite the date just picked.
                if (Period != "Personalizado") { _period = "Personalizado"; Raise(nameof(Period)); }
                Page = 1;
                _ = LoadAsync();
            }
        }
    }

    public DateTime? DateTo
    {
        get => _dateTo;
        set
        {
            if (Set(ref _dateTo, value))
            {
                if (Period != "Personalizado") { _period = "Personalizado"; Raise(nameof(Period)); }
                Page = 1;
                _ = LoadAsync();
            }
        }
    }

    public SponsorFilterOption SelectedSponsorOption
    {
        get => _selectedSponsorOption;
        set
        {
            // A null selection, for example from a list being cleared, falls back to the first
            // option or a fresh all-sponsors entry.
            var normalized = value ?? SponsorOptions.FirstOrDefault() ?? new SponsorFilterOption(null, "Todos os patrocinadores");
            if (Set(ref _selectedSponsorOption, normalized))
            {
                // Keeps the sponsor id used by BuildQuery in step with the picked option.
                _sponsorId = normalized.Id;
                if (!_syncingSponsors)
                {
                    Page = 1;
                    _ = LoadAsync();
                }
            }
        }
    }

    public Guid? SponsorId
    {
        get => _sponsorId;
        set { if (Set(ref _sponsorId, value)) { Page = 1; _ = LoadAsync(); } }
    }

    public string LastUpdate { get => _lastUpdate; private set => Set(ref _lastUpdate, value); }
    public string? ExportStatus { get => _exportStatus; private set => Set(ref _exportStatus, value); }
    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    /// <summary>
    /// PageLabel is computed, so it is raised by hand whenever Page or TotalPages changes.
    /// </summary>
    public int Page { get => _page; private set { if (Set(ref _page, value)) Raise(nameof(PageLabel)); } }
    public int TotalPages { get => _totalPages; private set { if (Set(ref _totalPages, value)) Raise(nameof(PageLabel)); } }
    public string PageLabel => $"Página {Page} de {TotalPages}";
    public PlaybackListItem? SelectedPlayback
    {
        get => _selected;
        set { if (Set(ref _selected, value)) Raise(nameof(HasSelection)); }
    }
    public bool HasSelection => SelectedPlayback is not null;
    public int Total { get; private set; }
    public int VideoTotal { get; private set; }
    public int TemplateTotal { get; private set; }
    public int Completed { get; private set; }
    public int Failed { get; private set; }
    public int Interrupted { get; private set; }
    public int ActiveSponsors { get; private set; }
    public double AveragePerDay { get; private set; }
    public string AdvertisingTime { get; private set; } = "0 min";
    public string AverageScreenTimePerDay { get; private set; } = "0 min/dia";
    public string LastValid { get; private set; } = "Nenhuma";

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }
    public AsyncRelayCommand PreviousPageCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public AsyncRelayCommand ExportPdfCommand { get; }
    public AsyncRelayCommand ResetFiltersCommand { get; }
    public RelayCommand OpenPreviewCommand { get; }
    public RelayCommand ClearDetailsCommand { get; }

    public async Task LoadAsync()
    {
        // Superseding a running load: its token is cancelled, so it stops at its next cancellation
        // check without touching the collections.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;
        IsLoading = true;
        // Sponsor options are refreshed before the query is built, so a sponsor that has been
        // removed falls back to the all-sponsors option.
        SyncSponsorOptions();
        _sponsorId = _selectedSponsorOption.Id;
        try
        {
            var query = BuildQuery();
            // All three requests run at once; the template query drops the sponsor filter, so
            // templates are never narrowed by sponsor.
            var videosTask = _service.QueryAllAsync(query with { Page = 1, PageSize = 200 }, 100000, token);
            var templatesTask = _service.QueryAllTemplatesAsync(query with { SponsorId = null, Page = 1, PageSize = 200 }, 100000, token);
            var summaryTask = _service.SummaryAsync(query, token);
            await Task.WhenAll(videosTask, templatesTask, summaryTask);
            // WhenAll may complete even after a newer load has started; this check stops stale
            // results from replacing fresh ones.
            token.ThrowIfCancellationRequested();
            var videos = videosTask.Result.AsEnumerable();
            var templates = templatesTask.Result.AsEnumerable();
            // Content type and client are applied here on the fetched lists, not in the query sent
            // to the service.
            if (ContentType == "Vídeos e imagens") templates = [];
            else if (ContentType == "Templates") videos = [];
            if (SelectedClient != "Todos os clientes")
            {
                videos = videos.Where(item => string.Equals(ResolveClientName(item), SelectedClient, StringComparison.OrdinalIgnoreCase));
                templates = templates.Where(item => string.Equals(NormalizeClient(item.ClientName), SelectedClient, StringComparison.OrdinalIgnoreCase));
            }
            // Materialised once so the deferred filters are not re-run by every count and sum
            // below.
            _currentVideos = videos.ToArray();
            _currentTemplates = templates.ToArray();
            // Runs after filtering, so clients seen in the data are added while the current
            // selection is kept when it still exists.
            SyncClientOptions(_currentVideos, _currentTemplates);
            Playbacks.Clear();
            foreach (var item in _currentVideos) Playbacks.Add(item);
            TemplatePlaybacks.Clear();
            foreach (var item in _currentTemplates) TemplatePlaybacks.Add(item);
            VideoTotal = _currentVideos.Count;
            TemplateTotal = _currentTemplates.Count;
            Total = VideoTotal + TemplateTotal;
            // Every template row counts as completed; only video rows are split by their
            // CompletionStatus.
            Completed = _currentVideos.Count(item => item.Record.CompletionStatus == "Completed") + TemplateTotal;
            Failed = _currentVideos.Count(item => item.Record.CompletionStatus == "Failed");
            Interrupted = _currentVideos.Count(item => item.Record.CompletionStatus == "Interrupted");
            // Distinct clients across videos and templates, compared case-insensitively, become
            // the active sponsor count.
            var activeClients = _currentVideos
                .Select(ResolveClientName)
                .Concat(_currentTemplates.Select(item => NormalizeClient(item.ClientName)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            ActiveSponsors = activeClients.Length;
            // Video seconds count only completed rows; template seconds all count.
            var seconds = _currentVideos.Where(item => item.Record.CompletionStatus == "Completed").Sum(item => item.Record.DurationSeconds)
                        + _currentTemplates.Sum(item => item.Record.DurationSeconds);
            AdvertisingTime = FormatDuration(seconds);
            // DefaultIfEmpty makes an empty list yield the default timestamp, which the check
            // below shows as "Nenhuma".
            var videoLast = _currentVideos.Select(item => item.Record.StartedAtUtc).DefaultIfEmpty().Max();
            var templateLast = _currentTemplates.Select(item => item.Record.StartedAtUtc).DefaultIfEmpty().Max();
            var last = videoLast > templateLast ? videoLast : templateLast;
            LastValid = last == default ? "Nenhuma" : last.ToLocalTime().ToString("dd/MM HH:mm:ss");
            // Inclusive day count, at least 1: a range from the 1st to the 7th gives 7 days, so 15
            // completions show as 2.1 per day.
            var days = Math.Max(1, query.To.DayNumber - query.From.DayNumber + 1);
            AveragePerDay = Math.Round(Completed / (double)days, 1);
            AverageScreenTimePerDay = FormatDuration((int)Math.Round(seconds / (double)days)) + "/dia";
            // When local filtering leaves nothing but the server summary reports playbacks, the
            // indicators come from the summary instead; video and overall totals both take the
            // summary total.
            if (Total == 0 && summaryTask.Result.Total > 0)
            {
                var summary = summaryTask.Result;
                VideoTotal = summary.Total;
                Total = summary.Total;
                Completed = summary.Completed;
                Failed = summary.Failed;
                Interrupted = summary.Interrupted;
                ActiveSponsors = summary.ActiveSponsors;
                AdvertisingTime = FormatDuration(summary.TotalAdvertisingSeconds);
                AveragePerDay = Math.Round(summary.Completed / (double)days, 1);
                AverageScreenTimePerDay = FormatDuration((int)Math.Round(summary.TotalAdvertisingSeconds / (double)days)) + "/dia";
                LastValid = summary.LastValidPlayback?.ToLocalTime().ToString("dd/MM HH:mm:ss") ?? "Nenhuma";
            }
            BuildDailyBars(query, _currentVideos, _currentTemplates);
            BuildReportEntries(_currentVideos, _currentTemplates);
            BuildClientSummaries(days);
            RaiseIndicators();
            // Awaited last, so the alerts read the Failed and Total values set above.
            await BuildOperationalPanelsAsync(query, token);
            LastUpdate = DateTime.Now.ToString("HH:mm:ss");
        }
        catch (OperationCanceledException) { }
        finally
        {
            // A cancelled load leaves IsLoading alone, because the newer load that cancelled it is
            // still running and owns the flag.
            if (!token.IsCancellationRequested) IsLoading = false;
        }
    }

    /// <summary>
    /// Translates the UI filter labels into a PlaybackQuery; the period and status mappings depend
    /// on these exact label strings.
    /// </summary>
    private PlaybackQuery BuildQuery()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var (from, to) = Period switch
        {
            "Ontem" => (today.AddDays(-1), today.AddDays(-1)),
            "Últimos 7 dias" => (today.AddDays(-6), today),
            "Este mês" => (new DateOnly(today.Year, today.Month, 1), today),
            "Personalizado" => (DateOnly.FromDateTime((DateFrom ?? DateTime.Today).Date),
                                DateOnly.FromDateTime((DateTo ?? DateTime.Today).Date)),
            _ => (today, today)
        };
        // A reversed custom range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        string? status = StatusFilter switch
        {
            "Concluídas" => "Completed", "Falhas" => "Failed", "Interrompidas" => "Interrupted", _ => null
        };
        // A playback type of real or manual overrides the status choice: status "Teste manual"
        // with type "Exibição real" yields testOnly false.
        bool? testOnly = StatusFilter == "Teste manual" ? true : null;
        if (PlaybackType == "Teste manual") testOnly = true;
        else if (PlaybackType == "Exibição real") testOnly = false;
        return new PlaybackQuery(from, to, SponsorId, status, string.IsNullOrWhiteSpace(DeviceFilter) ? null : DeviceFilter.Trim(), testOnly, Search, Page, ReportPageSize);
    }

    /// <summary>
    /// Takes the current text, waits 350 ms and loads only if neither filter changed meanwhile, so
    /// a burst of typing ends in a single load.
    /// </summary>
    private async Task DebouncedLoadAsync()
    {
        var search = Search;
        var device = DeviceFilter;
        await Task.Delay(350);
        if (search != Search || device != DeviceFilter) return;
        Page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Writes the backing fields directly, because the DateFrom and DateTo setters would switch the
    /// period to custom and start their own loads.
    /// </summary>
    private void UpdateDateRangeFromPeriod()
    {
        // A custom period keeps whatever dates the user picked.
        if (Period == "Personalizado")
            return;

        var today = DateTime.Today;
        var (from, to) = Period switch
        {
            "Ontem" => (today.AddDays(-1), today.AddDays(-1)),
            "Últimos 7 dias" => (today.AddDays(-6), today),
            "Este mês" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (today, today)
        };

        _dateFrom = from;
        _dateTo = to;
        Raise(nameof(DateFrom));
        Raise(nameof(DateTo));
    }

    /// <summary>
    /// Rebuilds the sponsor dropdown only when the sponsor set or its name order has changed, so an
    /// unchanged list keeps its items and selection.
    /// </summary>
    private void SyncSponsorOptions()
    {
        var sponsors = _sponsors();
        // Slot 0 is always the all-sponsors entry, so the rest are compared against the sponsors
        // sorted by name.
        if (SponsorOptions.Count == sponsors.Count + 1 &&
            SponsorOptions.Skip(1).Select(x => x.Id).SequenceEqual(sponsors.OrderBy(x => x.Name).Select(x => (Guid?)x.Id)))
            return;

        var current = _selectedSponsorOption?.Id;
        _syncingSponsors = true;
        try
        {
            SponsorOptions.Clear();
            SponsorOptions.Add(new SponsorFilterOption(null, "Todos os patrocinadores"));
            foreach (var sponsor in sponsors.OrderBy(x => x.Name))
                SponsorOptions.Add(new SponsorFilterOption(sponsor.Id, sponsor.Name));
            // The previous selection is restored by id; if that sponsor is gone, the all-sponsors
            // entry is selected.
            _selectedSponsorOption = SponsorOptions.FirstOrDefault(x => x.Id == current) ?? SponsorOptions[0];
            Raise(nameof(SelectedSponsorOption));
        }
        finally
        {
            _syncingSponsors = false;
        }
    }

    /// <summary>
    /// Client choices combine sponsor companies, template clients and the clients in the loaded
    /// data, so a client with no playbacks in range stays selectable.
    /// </summary>
    private void SyncClientOptions(IEnumerable<PlaybackListItem> videos, IEnumerable<TemplatePlaybackListItem> templates)
    {
        var current = SelectedClient;
        var clients = _sponsors()
            .Select(item => NormalizeClient(item.Company))
            .Concat(_templates().Select(item => NormalizeClient(item.ClientName)))
            .Concat(videos.Select(ResolveClientName))
            .Concat(templates.Select(item => NormalizeClient(item.ClientName)))
            .Where(item => item != "Sem cliente")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item)
            .ToArray();
        _syncingClients = true;
        try
        {
            ClientOptions.Clear();
            ClientOptions.Add("Todos os clientes");
            foreach (var client in clients) ClientOptions.Add(client);
            // The earlier choice is kept only if that exact string is still present; otherwise the
            // filter falls back to all clients.
            _selectedClient = ClientOptions.Contains(current) ? current : "Todos os clientes";
            Raise(nameof(SelectedClient));
        }
        finally { _syncingClients = false; }
    }

    /// <summary>
    /// Every filter is reset through its backing field so that no setter starts a load; change
    /// notices are raised afterwards and one load runs at the end.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _period = "Hoje";
        _dateFrom = DateTime.Today;
        _dateTo = DateTime.Today;
        _selectedClient = "Todos os clientes";
        _contentType = "Todos";
        _status = "Todas";
        _playbackType = "Todos";
        _search = string.Empty;
        _device = string.Empty;
        // Uses the current first option, which SyncSponsorOptions keeps as the all-sponsors entry.
        _selectedSponsorOption = SponsorOptions.FirstOrDefault() ?? new SponsorFilterOption(null, "Todos os patrocinadores");
        _sponsorId = null;
        Raise(nameof(Period));
        Raise(nameof(DateFrom));
        Raise(nameof(DateTo));
        Raise(nameof(SelectedClient));
        Raise(nameof(ContentType));
        Raise(nameof(StatusFilter));
        Raise(nameof(PlaybackType));
        Raise(nameof(Search));
        Raise(nameof(DeviceFilter));
        Raise(nameof(SelectedSponsorOption));
        Page = 1;
        await LoadAsync();
    }

    private Task ChangePageAsync(int delta)
    {
        // Clamped to the pages that exist: on page 3 of 3, a step of +1 stays on 3 and nothing is
        // re-sliced.
        var next = Math.Clamp(Page + delta, 1, TotalPages);
        if (next != Page)
        {
            Page = next;
            ApplyReportPage();
        }
        return Task.CompletedTask;
    }

    private async Task ExportAsync()
    {
        try
        {
            ExportStatus = "Preparando exportação completa...";
            // Reloads first, so the file holds exactly what the current filters produce.
            await LoadAsync();
            var query = BuildQuery() with { Page = 1, PageSize = 200 };
            // The CSV is built from the loaded snapshots; the query is passed to the exporter with
            // page 1 and a page size of 200.
            var saved = _ui.SaveCsv($"exibicoes-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                PlaybackMonitoringService.ExportCsv(_currentVideos, _currentTemplates, query));
            // The count covers videos and templates; a false return from the save dialog is
            // reported as a cancelled export.
            ExportStatus = saved ? $"Exportação concluída • {_currentVideos.Count + _currentTemplates.Count:N0} registros (vídeos e templates)" : "Exportação cancelada";
        }
        catch (Exception ex)
        {
            ExportStatus = "Não foi possível concluir a exportação";
            // Any failure during reload, build or save ends here and is shown to the user as an
            // error message.
            _ui.ShowMessage(ex.Message, true);
        }
    }

    private async Task ExportPdfAsync()
    {
        try
        {
            ExportStatus = "Gerando relatório PDF...";
            await LoadAsync();
            // The PDF uses the indicators, client summaries and full history from the reload just
            // done, not only the visible report page.
            var bytes = PlaybackPdfReport.Build(BuildQuery(), Period, SelectedClient, ContentType, StatusFilter, PlaybackType,
                Total, VideoTotal, TemplateTotal, AdvertisingTime, AveragePerDay, AverageScreenTimePerDay,
                ClientSummaries.ToArray(), _allReportEntries);
            var saved = _ui.SavePdf($"relatorio-exibicoes-{DateTime.Now:yyyyMMdd-HHmm}.pdf", bytes);
            ExportStatus = saved ? $"PDF concluído • {Total:N0} inserções consolidadas" : "Exportação cancelada";
        }
        catch (Exception ex)
        {
            ExportStatus = "Não foi possível gerar o PDF";
            _ui.ShowMessage(ex.Message, true);
        }
    }

    /// <summary>
    /// Fills the upcoming list, the sponsor goal progress and the operational alerts; runs at the
    /// end of LoadAsync with the same query and token.
    /// </summary>
    private async Task BuildOperationalPanelsAsync(PlaybackQuery query, CancellationToken token)
    {
        var now = DateTime.Now;
        // Only sponsors eligible at this moment are considered, ordered by their saved sort order.
        var ordered = _sponsors().Where(x => SponsorScheduleFactory.IsEligible(x.ToModel(), now)).OrderBy(x => x.ToModel().SortOrder).ToArray();
        Upcoming.Clear();
        // At most 8 upcoming items, numbered from 1 in sort order.
        for (var i = 0; i < ordered.Length && i < 8; i++)
        {
            var sponsor = ordered[i];
            Upcoming.Add(new UpcomingPlaybackItem($"{i + 1}º", sponsor.Name, sponsor.DurationSeconds, sponsor.CommercialPriority, "Ordem salva na programação"));
        }

        var goalTasks = ordered.Select(async sponsor =>
        {
            // One summary request per eligible sponsor, run concurrently, using the current date
            // range but any status and excluding manual tests.
            var summary = await _service.SummaryAsync(query with { SponsorId = sponsor.Id, Status = null, WasManualTest = false }, token);
            var current = summary.Completed;
            var remaining = Math.Max(0, sponsor.MonthlyGoal - current);
            // A goal of 200 with 90 completed gives 45.0% and "Em risco"; a zero goal gives 0% and
            // is also marked at risk.
            var percent = sponsor.MonthlyGoal == 0 ? 0m : Math.Round(current * 100m / sponsor.MonthlyGoal, 1);
            return new SponsorGoalItem(sponsor.Name, sponsor.MonthlyGoal, current, remaining, percent, percent >= 100 ? "Meta cumprida" : percent < 50 ? "Em risco" : "Dentro da meta");
        });
        var goals = await Task.WhenAll(goalTasks);
        // Stops before replacing the goals if a newer load has cancelled this one.
        token.ThrowIfCancellationRequested();
        Goals.Clear();
        foreach (var goal in goals) Goals.Add(goal);

        Alerts.Clear();
        // Alerts are rebuilt from the indicators just computed; more than one alert can apply at
        // the same time.
        if (!_ui.GetPreviewSnapshot().IsLive) Alerts.Add(new OperationalAlert("Telão parado", "O telão não está em execução.", "Atenção"));
        if (Failed >= 3) Alerts.Add(new OperationalAlert("Falhas repetidas", $"{Failed} falhas no período selecionado.", "Crítico"));
        if (Total == 0) Alerts.Add(new OperationalAlert("Sem registros recentes", "Nenhuma exibição foi registrada no período.", "Informativo"));
    }

    private void BuildDailyBars(
        PlaybackQuery query,
        IEnumerable<PlaybackListItem> videos,
        IEnumerable<TemplatePlaybackListItem> templates)
    {
        // Shows at most 14 days, ending at the range end: a 30-day range gives bars for its last
        // 14 days.
        var days = Math.Min(14, Math.Max(1, query.To.DayNumber - query.From.DayNumber + 1));
        var first = query.To.AddDays(-(days - 1));
        var raw = Enumerable.Range(0, days)
            .Select(offset => first.AddDays(offset))
            .Select(date => new
            {
                Date = date,
                Count = videos.Count(item => item.Record.LocalDate == date) +
                        templates.Count(item => item.Record.LocalDate == date)
            })
            .ToArray();
        // Scaling floor of 1 so an empty range does not divide by zero.
        var max = Math.Max(1, raw.Max(item => item.Count));
        DailyBars.Clear();
        foreach (var item in raw)
            DailyBars.Add(new DailyPlaybackBar(item.Date.ToString("dd/MM"), item.Count, Math.Max(4, item.Count * 82d / max)));
    }

    /// <summary>
    /// Merges videos and templates into one history, newest first, then recomputes the page count
    /// and shows the current page.
    /// </summary>
    private void BuildReportEntries(
        IEnumerable<PlaybackListItem> videoItems,
        IEnumerable<TemplatePlaybackListItem> templateItems)
    {
        var videos = videoItems.Select(item => new ReportHistoryItem(
            item.Record.LocalDate,
            item.Record.LocalTime,
            "Vídeo/imagem",
            ResolveClientName(item),
            item.ContentName,
            item.Record.DurationSeconds,
            CompletionStatusLabel(item.Record),
            item.Record.DeviceId));
        var templatesEntries = templateItems.Select(item => new ReportHistoryItem(
            item.Record.LocalDate,
            item.Record.LocalTime,
            "Template",
            NormalizeClient(item.ClientName),
            item.TemplateName,
            item.Record.DurationSeconds,
            item.Record.WasManualTest ? "Teste manual" : "Concluída",
            item.Record.DeviceId));
        _allReportEntries = videos.Concat(templatesEntries)
            .OrderByDescending(item => item.LocalDate)
            .ThenByDescending(item => item.LocalTime)
            .ToArray();
        // Ceiling division with a floor of 1: 120 entries give 3 pages, and no entries still give
        // 1 page.
        TotalPages = Math.Max(1, (int)Math.Ceiling(_allReportEntries.Count / (double)ReportPageSize));
        // Pulls the page back if the new results have fewer pages, for example page 4 after a
        // filter leaves only 2.
        if (Page > TotalPages) Page = TotalPages;
        ApplyReportPage();
    }

    private void ApplyReportPage()
    {
        ReportEntries.Clear();
        // Page 3 skips 100 entries and takes up to 50, so 120 entries leave 20 on the last page.
        foreach (var entry in _allReportEntries.Skip((Page - 1) * ReportPageSize).Take(ReportPageSize))
            ReportEntries.Add(entry);
    }

    /// <summary>
    /// Groups the loaded rows by client, case-insensitively; insertions count every row, while
    /// seconds count only completed videos and all templates.
    /// </summary>
    private void BuildClientSummaries(int days)
    {
        var summaries = _currentVideos.Select(item => new
            {
                Client = ResolveClientName(item),
                Seconds = item.Record.CompletionStatus == "Completed" ? item.Record.DurationSeconds : 0
            })
            .Concat(_currentTemplates.Select(item => new
            {
                Client = NormalizeClient(item.ClientName),
                Seconds = item.Record.DurationSeconds
            }))
            .GroupBy(item => item.Client, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ClientReportSummary(
                group.Key,
                group.Count(),
                group.Sum(item => item.Seconds),
                Math.Round(group.Count() / (double)days, 1)))
            .OrderByDescending(item => item.Insertions)
            .ThenBy(item => item.ClientName)
            .ToArray();
        ClientSummaries.Clear();
        foreach (var item in summaries) ClientSummaries.Add(item);
    }

    /// <summary>
    /// Prefers the company of the sponsor whose id matches the record and falls back to the name
    /// stored on the item.
    /// </summary>
    private string ResolveClientName(PlaybackListItem item) =>
        NormalizeClient(_sponsors().FirstOrDefault(candidate => candidate.Id == item.Record.SponsorId)?.Company ?? item.SponsorName);

    private static string NormalizeClient(string? value) => string.IsNullOrWhiteSpace(value) ? "Sem cliente" : value.Trim();

    private static string FormatDuration(int totalSeconds)
    {
        // Negative input is treated as zero; from one hour upward the value is shown in hours, for
        // example 5400 seconds as 1.5 h, and 90 seconds as 1.5 min, formatted in the current
        // culture.
        var value = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return value.TotalHours >= 1
            ? $"{value.TotalHours:N1} h"
            : $"{value.TotalMinutes:N1} min";
    }

    /// <summary>
    /// The indicator properties have plain private setters without notifications, so this must run
    /// after every recalculation for the view to update.
    /// </summary>
    private void RaiseIndicators()
    {
        Raise(nameof(Total)); Raise(nameof(VideoTotal)); Raise(nameof(TemplateTotal)); Raise(nameof(Completed)); Raise(nameof(Failed));
        Raise(nameof(Interrupted)); Raise(nameof(ActiveSponsors)); Raise(nameof(AdvertisingTime));
        Raise(nameof(AverageScreenTimePerDay));
        Raise(nameof(LastValid)); Raise(nameof(AveragePerDay));
    }

    internal static string CompletionStatusLabel(SponsorPlaybackRecord record) =>
        record.WasManualTest ? "Teste manual" : record.CompletionStatus switch { "Completed" => "Concluída", "Failed" => "Falha", "Interrupted" => "Interrompida", _ => record.CompletionStatus };
}
