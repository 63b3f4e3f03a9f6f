/*
 * Tests the semicolon-separated CSV export that puts sponsor plays and template plays for a period
 * in one file.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class PlaybackMonitoringServiceTests
{
    [Fact]
    public void ExportCsv_writes_one_line_a_play_after_the_period_and_header()
    {
        var day = new DateOnly(2026, 12, 1);
        var play = new SponsorPlaybackRecord(Guid.NewGuid(), Guid.NewGuid(), null, Guid.NewGuid(), "PC-1", DateTimeOffset.UtcNow, null,
            day, new TimeOnly(10, 0), 20, "Completed", true, false, "", "", "1.0", DateTimeOffset.UtcNow);
        var template = new TemplatePlaybackRecord(Guid.NewGuid(), Guid.NewGuid(), "PC-1", DateTimeOffset.UtcNow, null, day, new TimeOnly(11, 0), 10, false, "1.0", DateTimeOffset.UtcNow);
        var csv = PlaybackMonitoringService.ExportCsv(
            [new PlaybackListItem(play, "Loja; Centro", "Vídeo", "a.mp4", 20, true)],
            [new TemplatePlaybackListItem(template, "Faixa", "Loja")],
            new PlaybackQuery(day, day));

        // The expected layout is a period line, then a header, then one line for the sponsor play
        // and one for the template play. A name that contains the separator is quoted.
        var lines = csv.TrimEnd().Split(Environment.NewLine);
        Assert.Equal(4, lines.Length);
        Assert.Contains("\"Loja; Centro\"", lines[2]);
        Assert.StartsWith("Template;", lines[3]);
    }
}
