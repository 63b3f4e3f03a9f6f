/*
 * Runs LocalMvpService against a real SQLite database and media folder created for each test under
 * the temp directory. It checks that sponsors, templates, YouTube and general settings, special
 * messages and playback records are stored, read back, reordered, published and deleted as
 * expected. InitializeAsync builds the database, one repository for every repository slot, and the
 * media paths. DisposeAsync clears the SQLite connection pools before deleting the folder, because
 * pooled connections can keep the database file open. Helpers write small files and build records
 * on one fixed day at a -3 hour offset.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Infrastructure.Media;
using BelriNix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace BelriNix.Tests.Persistence;

/// <summary>
/// LocalMvpService built as App.xaml.cs builds it, on one SqliteLocalMvpRepository over a fresh
/// database in a temporary folder.
/// </summary>
public sealed class LocalMvpServiceStorageTests : IAsyncLifetime
{
    /// <summary>
    /// Every playback record and the query use this one day, so all records fall inside the query
    /// range.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 3, 10);
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belrinix-store-" + Guid.NewGuid().ToString("N"));
    private LocalDatabase _database = null!;
    private SqliteLocalMvpRepository _repository = null!;
    private LocalMvpService _service = null!;

    public async Task InitializeAsync()
    {
        _database = new LocalDatabase(Path.Combine(_root, "data", "player.db"));
        await _database.InitializeAsync();
        _repository = new SqliteLocalMvpRepository(_database);
        var paths = new MediaLibraryPaths(Path.Combine(_root, "media"));
        paths.EnsureExists();
        // The single SqliteLocalMvpRepository fills every repository parameter, so all data lands
        // in the one database.
        _service = new LocalMvpService(_repository, _repository, _repository, new MediaImportService(paths, 1024L * 1024 * 1024),
            new LocalMediaConversionService(""), paths, new LogoImportService(paths.Root), _repository, _repository, _repository);
    }

    public Task DisposeAsync()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Imported_mp4_is_listed_duplicated_moved_to_a_renamed_client_and_deleted()
    {
        // After the duplicate is deleted, the original's file must still exist. It must also be
        // the only path that RemoteContentRepository reports as referenced.
        var sponsor = await _service.AddSponsorAsync(Mp4("promo.mp4"), "Promo", 20, 60, new Progress<double>(), company: "Loja");
        var copy = await _service.DuplicateSponsorAsync(sponsor);
        await _service.SaveSponsorAsync(sponsor with { Company = "Loja Centro", DailyStart = new TimeOnly(8, 0), DailyEnd = new TimeOnly(18, 0) });
        await _service.DeleteSponsorAsync(copy.Id);

        var stored = Assert.Single(await _service.GetSponsorsAsync());
        // The whole record must equal the edited sponsor, so saving kept every other field, Id and
        // LocalPath included.
        Assert.Equal(sponsor with { Company = "Loja Centro", DailyStart = new TimeOnly(8, 0), DailyEnd = new TimeOnly(18, 0) }, stored);
        Assert.True(File.Exists(stored.LocalPath));
        Assert.Equal(new[] { stored.LocalPath }, (await new RemoteContentRepository(_database).ReferencedPathsAsync()).ToArray());
    }

    [Fact]
    public async Task Templates_are_saved_reordered_and_deleted_and_sponsor_order_survives_a_reorder()
    {
        foreach (var name in new[] { "A", "B", "C" })
            await _service.SaveTemplateAsync(new LocalTemplateItem(Guid.NewGuid(), name, Path.Combine(_root, name + ".png"), 7, 0, true, name[0] - 'A', ClientName: "Loja"));
        var templates = await _service.GetTemplatesAsync();
        // Trace: A0 B1 C2. Moving C up by one gives A, C, B. Deleting A leaves C and B, which the
        // service numbers 1 and 2.
        await _service.ReorderTemplateAsync(templates[2].Id, -1);
        await _service.DeleteTemplateAsync(templates[0].Id);
        Assert.Equal(new[] { ("C", 1), ("B", 2) }, (await _service.GetTemplatesAsync()).Select(x => (x.Name, x.SortOrder)));

        var first = await _service.AddSponsorAsync(Mp4("a.mp4"), "A", 20, 60, new Progress<double>());
        var second = await _service.DuplicateSponsorAsync(first);
        // The duplicate, moved up by one, ends ahead of the sponsor it was copied from.
        await _service.ReorderAsync(second.Id, -1);
        Assert.Equal(new[] { second.Id, first.Id }, (await _service.GetSponsorsAsync()).Select(x => x.Id));
    }

    [Fact]
    public async Task YouTube_general_settings_and_partner_logos_are_saved_read_back_and_published()
    {
        var logo = await _service.AddLogoAsync(Write(Path.Combine(_root, "parceiro.png"), [1, 2, 3]));
        var youtube = new LocalYouTubeSettings("playlist", "PL123", "https://www.youtube.com/playlist?list=PL123", Volume: 30);
        await _service.SaveYouTubeAsync(youtube);
        await _service.SaveGeneralAsync(new LocalGeneralSettings(
            QrCode: new QrCodeSettings(true, 200, Url: "https://exemplo.com/mensagem"),
            MessagePresentation: new MessagePresentationSettings(Style: "Destaque"),
            DisplayOutput: new DisplayOutputProfile(3840, 2160),
            PartnerLogos: new PartnerLogoRotationSettings(false, 2, [new PartnerLogo(logo.Id, "Parceiro", logo.LocalPath, ClientName: "Loja")]),
            MediaClients: ["Loja"]));

        var general = await _service.GetGeneralAsync();
        Assert.Equal(youtube, await _service.GetYouTubeAsync());
        Assert.Equal((200, "Destaque", 3840, "Loja"), (general.QrCode!.Size, general.MessagePresentation!.Style, general.DisplayOutput!.PixelWidth, Assert.Single(general.MediaClients!)));
        // The service clamps the rotation interval to 5 seconds and enables it for the active logo.
        Assert.Equal((true, 5, logo.LocalPath), (general.PartnerLogos!.Enabled, general.PartnerLogos.IntervalSeconds, Assert.Single(general.PartnerLogos.Items).ImagePath));
        // Each PublishAsync raises the version by one, starting at 1. The published snapshot
        // carries the YouTube settings saved above.
        Assert.Equal(1, (await _service.PublishAsync()).Version);
        Assert.Equal((2, youtube), ((await _service.PublishAsync()).Version, (await _service.GetPublishedAsync())!.YouTube));
    }

    [Fact]
    public async Task Special_messages_are_listed_newest_first_and_archived_in_place()
    {
        var older = Message("Bem-vindo, Ana!", DateTimeOffset.UtcNow.AddMinutes(-5));
        var newer = Message("Parabéns, Rui!", DateTimeOffset.UtcNow);
        // Messages are written through the repository directly. Saving the same Id again replaces
        // the record instead of adding one, since the history holds exactly two entries.
        await _repository.SaveMessageAsync(older);
        await _repository.SaveMessageAsync(newer with { Status = SpecialMessageStatus.Completed, DisplayedAt = newer.CreatedAt, CompletedAt = newer.CreatedAt });
        await _repository.SaveMessageAsync(older with { Status = SpecialMessageStatus.Archived });

        var history = await _service.GetMessagesAsync();
        Assert.Equal(new[] { (newer.Id, SpecialMessageStatus.Completed), (older.Id, SpecialMessageStatus.Archived) }, history.Select(x => (x.Id, x.Status)));
        // The archived record equals the original apart from Status, so archiving changed no other
        // field.
        Assert.Equal(older with { Status = SpecialMessageStatus.Archived }, history[1]);
    }

    [Fact]
    public async Task Playbacks_added_like_the_telemetry_sink_are_summarised_paged_and_exported()
    {
        var sponsor = await _service.AddSponsorAsync(Mp4("promo.mp4"), "Promo", 20, 60, new Progress<double>(), company: "Loja");
        var template = new LocalTemplateItem(Guid.NewGuid(), "Faixa", Path.Combine(_root, "faixa.png"), 7, 0, true, 0, ClientName: "Loja");
        await _service.SaveTemplateAsync(template);
        // There is one video playback per status, starting hourly from 10:00 and lasting 20
        // seconds each. The two booleans are "completed" and "manual test".
        var statuses = new[] { ("Completed", true, false), ("Failed", false, false), ("Interrupted", false, false), ("ManualTest", true, true) };
        for (var i = 0; i < statuses.Length; i++)
            await _repository.AddPlaybackAsync(Play(sponsor.Id, i, statuses[i].Item1, statuses[i].Item2, statuses[i].Item3));
        await ((ITemplateItemRepository)_repository).AddPlaybackAsync(new TemplatePlaybackRecord(Guid.NewGuid(), template.Id, "PC-1",
            At(9), At(9).AddSeconds(7), Day, new TimeOnly(9, 0), 7, false, "1.0", At(9)));
        // The sponsor is deleted before querying, yet its playbacks are still counted and its
        // names still joined. Playback history therefore outlives the sponsor.
        await _service.DeleteSponsorAsync(sponsor.Id);

        var monitoring = _service.PlaybackMonitoring!;
        var query = new PlaybackQuery(Day, Day, PageSize: 3);
        var videos = await monitoring.QueryAllAsync(query, 100, default);
        var templates = await monitoring.QueryAllTemplatesAsync(query, 100, default);
        Assert.Empty(await _service.GetSponsorsAsync());
        Assert.Equal(new PlaybackDashboardSummary(4, 1, 1, 1, 1, 1, 20, At(10)), await monitoring.SummaryAsync(query, default));
        Assert.Equal(new TemplatePlaybackSummary(1, 1, 0, 7, At(9)), await _service.GetTemplatePlaybackSummaryAsync(query));
        // Video rows come newest first: ManualTest, at index 3, started last, at 13:00.
        Assert.Equal(new[] { "ManualTest", "Interrupted", "Failed", "Completed" }, videos.Select(x => x.Record.CompletionStatus));
        // videos[3] is the Completed play at 10:00, which counts toward the goal. SponsorName
        // shows the company and ContentName the sponsor's name.
        Assert.Equal(("Loja", "Promo", true), (videos[3].SponsorName, videos[3].ContentName, videos[3].CountsTowardGoal));
        Assert.Equal(("Faixa", "Loja"), (Assert.Single(templates).TemplateName, templates[0].ClientName));
        // The four video rows plus the one template row make five lines. The export holds two
        // lines besides them.
        Assert.Equal(2 + 5, PlaybackMonitoringService.ExportCsv(videos, templates, query).TrimEnd().Split(Environment.NewLine).Length);
        // Search matches part of the name alongside the status filter, so the Failed play is the
        // only hit. WasManualTest picks out the single manual test.
        Assert.Equal((1, 1), ((await _service.QueryPlaybacksAsync(query with { Status = "Failed", Search = "prom" })).TotalCount,
            (await _service.QueryPlaybacksAsync(query with { WasManualTest = true })).TotalCount));
    }

    [Fact]
    public async Task Bad_input_is_refused_before_anything_is_stored()
    {
        var notVideo = Write(Path.Combine(_root, "nota.txt"), [1, 2, 3]);
        var fakeMp4 = Write(Path.Combine(_root, "falso.mp4"), new byte[16]);

        // Both a text file and a .mp4 filled with zero bytes are refused, so the content is
        // checked, not only the extension.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AddSponsorAsync(notVideo, "Nota", 20, 60, new Progress<double>()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AddSponsorAsync(fakeMp4, "Falso", 20, 60, new Progress<double>()));
        // A template whose name is only whitespace is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.SaveTemplateAsync(new LocalTemplateItem(Guid.NewGuid(), " ", "x.png", 7, 0, true, 0)));
        Assert.Empty(await _service.GetSponsorsAsync());
        Assert.Empty(await _service.GetTemplatesAsync());
    }

    /// <summary>
    /// Writes a small header that passes the service's MP4 check, unlike the zero-filled file in
    /// the bad-input test.
    /// </summary>
    private string Mp4(string name) => Write(Path.Combine(_root, name), [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 2, 0]);

    private static string Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Times on Day at a fixed -3 hour offset, so every record stays on that day.
    /// </summary>
    private static DateTimeOffset At(int hour) => new(Day.ToDateTime(new TimeOnly(hour, 0)), TimeSpan.FromHours(-3));

    private static SponsorPlaybackRecord Play(Guid sponsorId, int index, string status, bool completed, bool manual) => new(Guid.NewGuid(), sponsorId, null, sponsorId,
        "PC-1", At(10 + index), At(10 + index).AddSeconds(20), Day, new TimeOnly(10 + index, 0), 20, status, completed, manual, null!, null!, "1.0", At(10 + index));

    private static SpecialScreenMessage Message(string text, DateTimeOffset created) => new(Guid.NewGuid(), "Ana", "Olá", "", SpecialMessageType.Welcome, "{nome}", text,
        "Elegante", "Centro da tela", 12, "Fade", "Fade", "", false, null, 1, 0, SpecialMessageStatus.Draft, created.ToUniversalTime());
}
