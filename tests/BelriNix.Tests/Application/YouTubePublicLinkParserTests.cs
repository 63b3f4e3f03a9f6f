/*
 * Checks that YouTubePublicLinkParser.Parse turns a public https YouTube link into player
 * settings, reading either a video id or a playlist id with its optional index, and that it throws
 * ArgumentException for any other link.
 */
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class YouTubePublicLinkParserTests
{
    /// <summary>
    /// A link with a list parameter is read as a playlist, and its v value is then ignored. The
    /// fifth case shows this: "bad" would be refused as a video id.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ", "video", "dQw4w9WgXcQ", null)]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "video", "dQw4w9WgXcQ", null)]
    [InlineData("https://www.youtube.com/shorts/dQw4w9WgXcQ", "video", "dQw4w9WgXcQ", null)]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=PLabcdefghij&index=3", "playlist", "PLabcdefghij", 3)]
    [InlineData("https://www.youtube.com/watch?v=bad&list=PLabcdefghij", "playlist", "PLabcdefghij", null)]
    public void Parse_reads_the_video_or_playlist_of_a_public_link(string url, string contentType, string contentId, int? index)
    {
        // The volume passed in (40) must come back unchanged in the settings.
        var settings = YouTubePublicLinkParser.Parse(url, 40, true, false);

        Assert.Equal((contentType, contentId, index, 40), (settings.ContentType, settings.ContentId, settings.CurrentPlaylistIndex, settings.Volume));
    }

    [Theory]
    [InlineData("http://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://vimeo.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=short")]
    [InlineData("não é um link")]
    public void Parse_rejects_links_that_are_not_https_youtube_or_name_no_video(string url)
    {
        Assert.Throws<ArgumentException>(() => YouTubePublicLinkParser.Parse(url, 50, true, true));
    }
}
