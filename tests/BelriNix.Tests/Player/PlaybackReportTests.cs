/*
 * Checks the playback report from two sides. First, template and video playbacks are stored in a
 * throwaway SQLite database through the local service, and the report view model's client,
 * content-type and status filters narrow what it loads. Second, the PDF builder produces a real
 * PDF whose page count grows with the history.
 */
using System.Reflection;
using System.Text;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Infrastructure.Media;
using BelriNix.Infrastructure.Persistence;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.ViewModels;
using Microsoft.Data.Sqlite;
using PdfSharpCore.Pdf.IO;

namespace BelriNix.Tests.Player;

public sealed class PlaybackReportTests
{
    [Fact]
    public async Task Report_filters_narrow_playbacks_stored_through_LocalMvpService()
    {
        // A GUID-named folder under the temp path keeps runs apart; the finally block deletes it
        // as a whole.
        var root = Path.Combine(Path.GetTempPath(), "belrinix-reports-" + Guid.NewGuid().ToString("N"));
        var database = new LocalDatabase(Path.Combine(root, "player.db"));
        await database.InitializeAsync();
        var repository = new SqliteLocalMvpRepository(database);
        var paths = new MediaLibraryPaths(Path.Combine(root, "media"));
        // The one repository fills every store role the service takes, so both playbacks land in
        // the same database the report later reads; 1L << 30 is a 1 GiB import limit.
        var service = new LocalMvpService(repository, repository, repository, new MediaImportService(paths, 1L << 30),
            new LocalMediaConversionService(""), paths, new LogoImportService(paths.Root), repository, repository, repository);
        try
        {
            var now = DateTimeOffset.Now;
            var (today, time) = (DateOnly.FromDateTime(now.Date), TimeOnly.FromDateTime(now.DateTime));
            // The template belongs to client "Loja B", which the client filter below picks out.
            var template = new LocalTemplateItem(Guid.NewGuid(), "Faixa", Path.Combine(root, "faixa.png"), 7, 0, true, 0, ClientName: "Loja B");
            await service.SaveTemplateAsync(template);
            await service.RecordTemplatePlaybackAsync(new TemplatePlaybackRecord(Guid.NewGuid(), template.Id, "PC-1", now, now, today, time, 7, false, "1.0", now));
            var video = Path.Combine(root, "promo.mp4");
            // The bytes start like an MP4 "ftyp" box, so the file can be added as a sponsor video.
            File.WriteAllBytes(video, [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 2, 0]);
            var sponsor = await service.AddSponsorAsync(video, "Promo", 20, 60, new Progress<double>(), company: "Loja A");
            // This playback is stored straight through the repository with status "Failed", so the
            // failure filter later has exactly one video row to find.
            await repository.AddPlaybackAsync(new SponsorPlaybackRecord(Guid.NewGuid(), sponsor.Id, null, sponsor.Id, "PC-1", now, now, today, time, 20,
                "Failed", false, false, "", "", "1.0", now));
            // The proxy stands in for the window side and answers every call with a stopped
            // preview.
            var report = new PlaybackControlViewModel(service.PlaybackMonitoring!, DispatchProxy.Create<IAdminInteractionService, StoppedScreen>(), () => []);

            await report.LoadAsync();
            // With no filter both playbacks count: one video plus one template makes 2.
            Assert.Equal((2, 1, 1), (report.Total, report.VideoTotal, report.TemplateTotal));
            report.SelectedClient = "Loja B";
            await report.LoadAsync();
            Assert.Equal("Template", Assert.Single(report.ReportEntries).ContentType);
            report.SelectedClient = "Todos os clientes";
            report.ContentType = "Vídeos e imagens";
            report.StatusFilter = "Concluídas";
            await report.LoadAsync();
            // The only video playback failed, so asking for completed videos leaves nothing.
            Assert.Empty(report.ReportEntries);
            report.StatusFilter = "Falhas";
            await report.LoadAsync();
            Assert.Equal(("Vídeo/imagem", "Falha"), (Assert.Single(report.ReportEntries).ContentType, report.ReportEntries[0].Status));
        }
        finally
        {
            // Pooled SQLite connections are released first so the database file is not held open
            // while the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Pdf_report_is_a_pdf_and_a_longer_history_takes_more_pages()
    {
        var day = new DateOnly(2026, 3, 10);
        // Builds a one-day report whose totals and history both have the given number of rows, all
        // for the same client.
        byte[] Report(int rows) => PlaybackPdfReport.Build(new PlaybackQuery(day, day), "Hoje", "Todos os clientes", "Todos", "Todas", "Todos",
            rows, rows, 0, "10.0 min", rows, "10.0 min/dia", [new ClientReportSummary("Loja", rows, 600, rows)],
            Enumerable.Range(0, rows).Select(i => new ReportHistoryItem(day, new TimeOnly(10, 0), "Vídeo/imagem", "Loja", $"Promo {i}", 20, "Concluída", "PC-1")).ToArray());
        // Import mode opens the generated bytes read-only just to count pages.
        static int Pages(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;

        var single = Report(1);
        // Every PDF file begins with the ASCII header "%PDF-".
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(single, 0, 5));
        Assert.Equal(1, Pages(single));
        // Two hundred history rows cannot fit on one page, so the builder must continue onto more.
        Assert.True(Pages(Report(200)) > 1);
    }

    /// <summary>The window side with the screen stopped: the report only asks it for the preview state.</summary>
    public class StoppedScreen : DispatchProxy
    {
        /// <summary>
        /// Whatever method is called, the same stopped preview snapshot comes back.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            new ScreenPreviewSnapshot("Parado", "", null, DateTimeOffset.Now, false, false);
    }
}
