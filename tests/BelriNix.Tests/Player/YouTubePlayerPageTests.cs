using System.Text.RegularExpressions;
using BelriNix.Player.Windows.YouTube;

namespace BelriNix.Tests.Player;

public sealed class YouTubePlayerPageTests
{
    /// <summary>
    /// Reads the page where the player reads it (copied beside the program) and checks that every event
    /// name it emits, the state events included, passes the protocol.
    /// </summary>
    [Fact]
    public void Every_event_the_player_page_emits_is_accepted_by_the_protocol()
    {
        var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "youtube-player", "index.html"));
        var states = Regex.Match(page, @"EVENT_STATES = \[([^\]]*)\]").Groups[1].Value;
        var names = Regex.Matches(page, @"emit\([^'\n]*'(\w+)'").Concat(Regex.Matches(states, @"'(\w+)'")).Select(match => match.Groups[1].Value).ToList();

        Assert.Equal(8, names.Count);
        Assert.All(names, name => Assert.True(YouTubeMessageProtocol.TryParseIncoming(
            $$"""{"payload":{},"protocolVersion":1,"type":"event","name":"{{name}}","requestId":"{{Guid.NewGuid():N}}"}""", out _, out var error), error));
    }
}
