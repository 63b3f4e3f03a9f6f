/*
 * Checks pure player rules: filtering football channel lists and choosing a quality variant per
 * channel, validating broadcast template media and sponsor videos by name, signature and size, and
 * turning a monitor rectangle into overlay bounds. File-based cases write small files into a
 * per-test temporary folder that Dispose deletes.
 */
using BelriNix.Player.Windows.Iptv;
using BelriNix.Player.Windows.SponsorPlayback;
using BelriNix.Player.Windows.Templates;

namespace BelriNix.Tests.Player;

public sealed class PlayerMediaRulesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("belrinix-media-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Regional_feeds_other_than_Goias_or_the_broadcasters_home_are_dropped()
    {
        // Expected IDs are 1, 2 and 5. The first network keeps its Goiânia and RJ feeds but loses
        // Minas, the second network's RJ feed is dropped, and a channel naming no region stays.
        XtreamChannel[] channels =
        [
            new("1", "Globo Goiânia HD", "1", null),
            new("2", "Globo RJ HD", "1", null),
            new("3", "Globo Minas HD", "1", null),
            new("4", "SBT RJ", "1", null),
            new("5", "ESPN 2 HD", "1", null)
        ];

        Assert.Equal(["1", "2", "5"], FootballChannelFilter.KeepPreferredMarket(channels).Select(channel => channel.StreamId));
    }

    [Fact]
    public void Each_channel_keeps_its_best_quality_variant_or_the_one_the_quality_setting_aims_at()
    {
        // Three variants of one channel differ only by HD, FHD or 4K tags, and one has a prefix. A
        // single result below shows the prefix does not stop them grouping as one channel.
        XtreamChannel[] channels =
        [
            new("1", "BR: ESPN 2 HD", "1", null),
            new("2", "ESPN 2 FHD", "1", null),
            new("3", "ESPN 2 4K", "1", null)
        ];

        // The "Qualidade máxima" setting picks the 4K variant, "Econômico" picks HD, and "Todas as
        // opções" keeps every variant.
        Assert.Equal("3", Assert.Single(FootballChannelFilter.SelectQuality(channels, "Qualidade máxima")).StreamId);
        Assert.Equal("1", Assert.Single(FootballChannelFilter.SelectQuality(channels, "Econômico")).StreamId);
        Assert.Equal(3, FootballChannelFilter.SelectQuality(channels, "Todas as opções").Count);
        // Names without a quality tag that differ by number count as distinct channels, so all
        // three remain.
        Assert.Equal(3, FootballChannelFilter.SelectQuality([new("4", "ESPN", "1", null), new("5", "ESPN 2", "1", null), new("6", "ESPN 3", "1", null)], "Qualidade máxima").Count);
    }

    [Fact]
    public void A_broadcast_template_image_of_another_type_is_refused()
    {
        var path = Path.Combine(_folder, "template.gif");
        // A GIF signature under a .gif name must be refused, and the message must list the
        // accepted formats.
        File.WriteAllBytes(path, "GIF89a"u8.ToArray());

        var refused = Assert.Throws<ArgumentException>(() => BroadcastTemplateImageValidator.ValidateAndCopy(path));
        Assert.Contains("PNG, JPG/JPEG, MP4, MOV ou WebM", refused.Message);
    }

    [Fact]
    public void A_broadcast_template_video_over_the_size_limit_is_refused()
    {
        var path = Path.Combine(_folder, "template.mp4");
        using (var file = File.Create(path))
        {
            // A valid ftyp header, then SetLength grows the file to one byte past MaxVideoBytes,
            // so only the size check can fail.
            file.Write([0, 0, 0, 24, .. "ftypisom"u8]);
            file.SetLength(BroadcastTemplateImageValidator.MaxVideoBytes + 1);
        }

        var refused = Assert.Throws<ArgumentException>(() => BroadcastTemplateImageValidator.ValidateAndCopy(path));
        Assert.Contains("256 MB", refused.Message);
    }

    [Theory]
    [InlineData("clip.mp4", "ftypisom", null)]
    [InlineData("clip.mp4", "RIFFAVI ", "SPONSOR_CONTAINER_INVALID")]
    [InlineData("clip.avi", "ftypisom", "SPONSOR_EXTENSION_NOT_ALLOWED")]
    public void A_sponsor_video_plays_only_as_an_allowed_MP4_container(string name, string marker, string? error)
    {
        var path = Path.Combine(_folder, name);
        // An 8-byte marker after a 4-byte size, padded with 64 zero bytes. The cases separate the
        // checks: an .mp4 name with an AVI marker fails on the container, and a valid marker under
        // .avi fails on the extension.
        File.WriteAllBytes(path, [0, 0, 0, 24, .. System.Text.Encoding.ASCII.GetBytes(marker), .. new byte[64]]);
        var video = new BelriNix.Domain.Entities.SponsorVideo(Guid.NewGuid(), "Clip", name, TimeSpan.FromSeconds(10), new string('a', 64));

        var result = new SponsorVideoValidator().Validate(video, new SponsorPlaybackOptions(_folder, 1024, TimeSpan.FromSeconds(10)));

        Assert.Equal(error, result.ErrorCode);
        // Path is set only on success and is null whenever an error code is returned.
        Assert.Equal(error is null ? path : null, result.Path);
    }

    [Fact]
    public void Overlay_bounds_take_the_monitor_edges_as_exclusive_and_refuse_an_empty_area()
    {
        // Right and bottom are exclusive, so left -1920 to right 0 gives a width of 1920 starting
        // at -1920. A zero-width rectangle throws.
        Assert.Equal(new OverlayBounds(-1920, 0, 1920, 1080), OverlayBoundsCalculator.FromMonitorRectangle(-1920, 0, 0, 1080));
        Assert.Throws<ArgumentOutOfRangeException>(() => OverlayBoundsCalculator.FromMonitorRectangle(0, 0, 0, 1080));
    }
}
