/*
 * Checks the YouTube boundary rules: which links yield video or playlist ids, which navigations
 * the web view allows, which commands may be serialized, and which incoming messages the protocol
 * accepts, including the size limit checked before parsing.
 */
using System.Text;
using BelriNix.Player.Windows.YouTube;

namespace BelriNix.Tests.Player;

public sealed class YouTubeRulesTests
{
    /// <summary>
    /// The id is found even when "list" comes before "v" and when a time parameter follows. Plain
    /// http, the music subdomain and a leading space are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?list=PL12345678&v=dQw4w9WgXcQ", true)]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?t=10", true)]
    [InlineData("http://www.youtube.com/watch?v=dQw4w9WgXcQ", false)]
    [InlineData("https://music.youtube.com/watch?v=dQw4w9WgXcQ", false)]
    [InlineData(" dQw4w9WgXcQ", false)]
    public void A_video_id_is_taken_only_from_an_https_YouTube_link_or_a_bare_id(string input, bool accepted)
    {
        Assert.Equal(accepted, YouTubeIdValidator.TryExtractVideoId(input, out var id));
        if (accepted) Assert.Equal("dQw4w9WgXcQ", id);
    }

    [Fact]
    public void A_YouTube_Mix_is_a_valid_playlist_id_but_cannot_be_loaded()
    {
        // The Mix value passes as a playlist id but is reported as not loadable, unlike an
        // ordinary "PL" id.
        Assert.True(YouTubeIdValidator.TryExtractPlaylistId("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=RDdQw4w9WgXcQ", out var mix));
        Assert.False(YouTubeIdValidator.IsLoadablePlaylistId(mix));
        Assert.True(YouTubeIdValidator.IsLoadablePlaylistId("PL12345678"));
    }

    [Theory]
    [InlineData("https://app.belrinix.local/player.html", true)]
    [InlineData("http://app.belrinix.local/player.html", false)]
    [InlineData("https://www.youtube.com/", false)]
    public void The_web_view_navigates_only_to_the_local_https_origin(string url, bool allowed)
        => Assert.Equal(allowed, YouTubeNavigationPolicy.IsAllowedTopLevelNavigation(url));

    [Fact]
    public void A_command_is_serialized_only_with_a_payload_its_rules_accept()
    {
        // The anonymous object's VideoId appears as camel-case "videoId" in the JSON.
        var json = YouTubeMessageProtocol.SerializeCommand(YouTubeCommand.Create("loadVideo", new { VideoId = "dQw4w9WgXcQ" }));

        Assert.Contains("\"videoId\":\"dQw4w9WgXcQ\"", json);
        // Volume 101 breaks the setVolume payload rule, and the exception message carries the
        // error code.
        var refused = Assert.Throws<ArgumentException>(() =>
            YouTubeMessageProtocol.SerializeCommand(YouTubeCommand.Create("setVolume", new { Volume = 101 })));
        Assert.Equal("PAYLOAD_INVALID", refused.Message);
        // A command name the protocol does not know is refused even without a payload.
        Assert.Throws<ArgumentException>(() => YouTubeMessageProtocol.SerializeCommand(YouTubeCommand.Create("evaluateScript")));
    }

    /// <summary>
    /// Only the first case passes; the others fail on event name, protocol version, a missing
    /// requestId and broken JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"protocolVersion":1,"type":"event","name":"playing","requestId":"r1","payload":{}}""", null)]
    [InlineData("""{"protocolVersion":1,"type":"event","name":"navigate","requestId":"r1","payload":{}}""", "EVENT_NOT_ALLOWED")]
    [InlineData("""{"protocolVersion":2,"type":"event","name":"playing","requestId":"r1","payload":{}}""", "PROTOCOL_VERSION_UNSUPPORTED")]
    [InlineData("""{"protocolVersion":1,"type":"event","name":"playing","payload":{}}""", "REQUEST_ID_INVALID")]
    [InlineData("{", "MESSAGE_INVALID_JSON")]
    public void An_incoming_message_is_accepted_only_within_the_protocol(string json, string? error)
    {
        Assert.Equal(error is null, YouTubeMessageProtocol.TryParseIncoming(json, out var message, out var code));
        Assert.Equal(error, code);
        Assert.Equal(error is null, message is not null);
    }

    [Fact]
    public void An_oversized_incoming_message_is_refused_before_parsing()
    {
        // Each 'é' takes two bytes in UTF-8, so half the limit in characters fills the limit
        // exactly, and the two quote bytes push it 2 over. The content is still valid JSON, so the
        // rejection comes from size alone.
        var json = new StringBuilder("\"").Append('é', YouTubeMessageProtocol.MaximumMessageBytes / 2).Append('"').ToString();

        Assert.False(YouTubeMessageProtocol.TryParseIncoming(json, out _, out var error));
        Assert.Equal("MESSAGE_TOO_LARGE", error);
    }
}
