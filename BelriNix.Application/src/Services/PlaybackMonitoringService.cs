using System.Globalization;
using System.Text;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

/// <summary>
/// Reads the playback history for the reports tab: whole filtered sets through the repositories'
/// page queries, the dashboard summary and the CSV export.
/// </summary>
public sealed class PlaybackMonitoringService
{
    private readonly IPlaybackRecordRepository _playbacks;
    private readonly ITemplateItemRepository? _templates;

    public PlaybackMonitoringService(IPlaybackRecordRepository playbacks, ITemplateItemRepository? templates = null)
    {
        _playbacks = playbacks ?? throw new ArgumentNullException(nameof(playbacks));
        _templates = templates;
    }

    /// <summary>
    /// Pages through the sponsor plays from query.Page on until maxRows rows or the last page.
    /// </summary>
    public async Task<IReadOnlyList<PlaybackListItem>> QueryAllAsync(PlaybackQuery query, int maxRows, CancellationToken cancellationToken)
    {
        var rows = new List<PlaybackListItem>();
        for (var page = Math.Max(1, query.Page); rows.Count < maxRows; page++)
        {
            var result = await _playbacks.QueryPlaybacksAsync(query with { Page = page }, cancellationToken);
            rows.AddRange(result.Items.Take(maxRows - rows.Count));
            if (result.Items.Count == 0 || page >= result.TotalPages) break;
        }

        return rows;
    }

    /// <summary>
    /// The template twin of QueryAllAsync; empty when no template repository was given.
    /// </summary>
    public async Task<IReadOnlyList<TemplatePlaybackListItem>> QueryAllTemplatesAsync(PlaybackQuery query, int maxRows, CancellationToken cancellationToken)
    {
        var rows = new List<TemplatePlaybackListItem>();
        if (_templates is null) return rows;
        for (var page = Math.Max(1, query.Page); rows.Count < maxRows; page++)
        {
            var result = await _templates.QueryPlaybackHistoryAsync(query with { Page = page }, cancellationToken);
            rows.AddRange(result.Items.Take(maxRows - rows.Count));
            if (result.Items.Count == 0 || page >= result.TotalPages) break;
        }

        return rows;
    }

    public Task<PlaybackDashboardSummary> SummaryAsync(PlaybackQuery query, CancellationToken cancellationToken)
        => _playbacks.GetPlaybackSummaryAsync(query, cancellationToken);

    /// <summary>
    /// Semicolon-separated text: the period, a header, then one line a play, sponsor plays first.
    /// </summary>
    public static string ExportCsv(IReadOnlyList<PlaybackListItem> videos, IReadOnlyList<TemplatePlaybackListItem> templates, PlaybackQuery query)
    {
        var culture = CultureInfo.InvariantCulture;
        var csv = new StringBuilder();
        csv.AppendLine($"Período;{query.From.ToString("dd/MM/yyyy", culture)} a {query.To.ToString("dd/MM/yyyy", culture)}");
        csv.AppendLine("Tipo;Data;Hora;Cliente;Conteúdo;Duração (s);Status;Teste manual;Dispositivo");
        foreach (var item in videos)
        {
            var record = item.Record;
            AppendLine(csv, "Vídeo/imagem", record.LocalDate, record.LocalTime, item.SponsorName, item.ContentName,
                record.DurationSeconds, record.CompletionStatus, record.WasManualTest, record.DeviceId);
        }

        foreach (var item in templates)
        {
            var record = item.Record;
            AppendLine(csv, "Template", record.LocalDate, record.LocalTime, item.ClientName, item.TemplateName,
                record.DurationSeconds, "Completed", record.WasManualTest, record.DeviceId);
        }

        return csv.ToString();
    }

    private static void AppendLine(StringBuilder csv, string type, DateOnly date, TimeOnly time, string client, string content,
        int seconds, string status, bool manual, string device)
    {
        var culture = CultureInfo.InvariantCulture;
        csv.AppendJoin(';', type, date.ToString("yyyy-MM-dd", culture), time.ToString("HH:mm:ss", culture), Escape(client),
            Escape(content), seconds.ToString(culture), Escape(status), manual ? "Sim" : "Não", Escape(device));
        csv.AppendLine();
    }

    // Quotes a field that holds the separator, a quote or a line break, doubling inner quotes.
    private static string Escape(string? value)
    {
        value ??= "";
        return value.IndexOfAny([';', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
