/*
 * Builds the playback report PDF in memory with PdfSharpCore and returns its bytes. Build draws
 * everything through local functions that share the current page, its graphics object and the
 * vertical cursor y. NewPage resets y to the top margin, EnsureRoom starts a new page before a
 * line would pass the bottom margin, and Line and Row draw text and then advance y. All dates and
 * numbers use the pt-BR culture.
 */
using System.Globalization;
using BelriNix.Application.Models;
using BelriNix.Player.Windows.ViewModels;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Writes the reports tab's playback report as an A4 PDF: the filters, the indicators, the
/// per-client summary and the whole filtered history, continued on as many pages as it needs.
/// Fonts come from the system (Arial where present, the first installed family otherwise).
/// </summary>
public static class PlaybackPdfReport
{
    /// <summary>
    /// Margin applies on every side, and LineHeight is the step y advances per row; on A4 (about
    /// 595 by 842 points) text runs between x 40 and 555.
    /// </summary>
    private const double Margin = 40, LineHeight = 14;
    /// <summary>
    /// With pt-BR, 1234 formatted as N0 gives 1.234, and 3.5 formatted as N1 gives 3,5.
    /// </summary>
    private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// These are fixed x positions and widths in points with 3-point gaps: Data spans 40 to 94 and
    /// Hora starts at 97. The last column ends at 490 + 65 = 555, the right margin.
    /// </summary>
    private static readonly (string Title, double X, double Width)[] HistoryColumns =
    [
        ("Data", 40, 54), ("Hora", 97, 40), ("Tipo", 140, 56), ("Cliente", 199, 80),
        ("Conteúdo", 282, 104), ("Duração", 389, 40), ("Status", 432, 55), ("Dispositivo", 490, 65)
    ];
    private static readonly (string Title, double X, double Width)[] ClientColumns =
        [("Cliente", 40, 215), ("Inserções", 260, 75), ("Tempo de tela", 340, 95), ("Média/dia", 440, 75)];

    public static byte[] Build(PlaybackQuery query, string period, string client, string contentType, string status,
        string playbackType, int total, int videoTotal, int templateTotal, string advertisingTime, double averagePerDay,
        string averageScreenTimePerDay, ClientReportSummary[] clients, IReadOnlyList<ReportHistoryItem> entries)
    {
        var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
        var titleFont = new XFont("Arial", 16, XFontStyle.Bold, options);
        var headingFont = new XFont("Arial", 11, XFontStyle.Bold, options);
        var boldFont = new XFont("Arial", 8, XFontStyle.Bold, options);
        var bodyFont = new XFont("Arial", 8, XFontStyle.Regular, options);
        using var document = new PdfDocument();
        document.Info.Title = "Relatório de exibições";
        // page and graphics start empty and are first set by NewPage, which must run before any
        // drawing helper.
        PdfPage page = null!;
        XGraphics? graphics = null;
        var y = 0d;

        void NewPage()
        {
            graphics?.Dispose();
            page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page);
            y = Margin;
        }

        // Starts a new page when the next line would cross the bottom margin; returns whether it did.
        bool EnsureRoom()
        {
            // There is room while y plus one line stays within the page height less the bottom
            // margin, about 842 - 40 = 802 points on A4.
            if (y + LineHeight <= page.Height.Point - Margin) return false;
            NewPage();
            return true;
        }

        void Text(string text, XFont font, double x, double width)
        {
            // Cells too long for their column are cut and end in an ellipsis.
            var fitted = text;
            // Each pass drops the last two characters, which after the first pass are one letter
            // and the previous ellipsis, then adds a new ellipsis, so the text shrinks one letter
            // at a time. For example, "Cliente longo" becomes "Cliente lon…", then "Cliente lo…",
            // until it fits or only the ellipsis is left.
            while (fitted.Length > 1 && graphics!.MeasureString(fitted, font).Width > width)
                fitted = fitted[..^2] + "…";
            graphics!.DrawString(fitted, font, XBrushes.Black, x, y);
        }

        void Line(string text, XFont font, double height = LineHeight)
        {
            EnsureRoom();
            Text(text, font, Margin, page.Width.Point - 2 * Margin);
            // height lets titles and section ends add extra space, such as 24 after the title
            // instead of 14.
            y += height;
        }

        void Row(XFont font, (string Title, double X, double Width)[] columns, params string[] cells)
        {
            // Row never breaks the page itself, so callers run EnsureRoom first; cells must have
            // at least as many entries as there are columns.
            for (var i = 0; i < columns.Length; i++)
                Text(cells[i], font, columns[i].X, columns[i].Width);
            y += LineHeight;
        }

        NewPage();
        y += 10;
        Line("Relatório de exibições", titleFont, 24);
        Line($"Período: {period} ({query.From.ToString("dd/MM/yyyy", Brazil)} a {query.To.ToString("dd/MM/yyyy", Brazil)})", bodyFont);
        Line($"Cliente: {client} • Tipo de conteúdo: {contentType} • Status: {status} • Tipo de exibição: {playbackType}", bodyFont);
        Line($"Gerado em {DateTime.Now.ToString("dd/MM/yyyy HH:mm", Brazil)}", bodyFont, 24);

        Line("Indicadores", headingFont, 18);
        Line($"Inserções: {total.ToString("N0", Brazil)} (vídeos e imagens: {videoTotal.ToString("N0", Brazil)}, templates: {templateTotal.ToString("N0", Brazil)})", bodyFont);
        Line($"Tempo de publicidade: {advertisingTime}", bodyFont);
        Line($"Média por dia: {averagePerDay.ToString("N1", Brazil)} inserções • Tempo médio de tela: {averageScreenTimePerDay}", bodyFont, 24);

        Line("Resumo por cliente", headingFont, 18);
        EnsureRoom();
        Row(boldFont, ClientColumns, ClientColumns.Select(column => column.Title).ToArray());
        if (clients.Length == 0) Line("Nenhum cliente no período.", bodyFont);
        foreach (var summary in clients)
        {
            EnsureRoom();
            Row(bodyFont, ClientColumns, summary.ClientName, summary.Insertions.ToString("N0", Brazil), summary.ScreenTimeText,
                summary.AveragePerDay.ToString("N1", Brazil));
        }
        y += 10;

        Line($"Histórico ({entries.Count.ToString("N0", Brazil)} registros)", headingFont, 18);
        EnsureRoom();
        Row(boldFont, HistoryColumns, HistoryColumns.Select(column => column.Title).ToArray());
        if (entries.Count == 0) Line("Nenhuma exibição no período.", bodyFont);
        foreach (var entry in entries)
        {
            // A continued history repeats its column titles at the top of the new page.
            if (EnsureRoom()) Row(boldFont, HistoryColumns, HistoryColumns.Select(column => column.Title).ToArray());
            Row(bodyFont, HistoryColumns, entry.LocalDate.ToString("dd/MM/yyyy", Brazil), entry.LocalTime.ToString("HH:mm:ss", Brazil),
                entry.ContentType, entry.ClientName, entry.ContentName, $"{entry.DurationSeconds} s", entry.Status, entry.DeviceId);
        }

        graphics?.Dispose();
        using var stream = new MemoryStream();
        // Passing false keeps the MemoryStream open after saving so that ToArray can still read
        // it.
        document.Save(stream, false);
        return stream.ToArray();
    }
}
