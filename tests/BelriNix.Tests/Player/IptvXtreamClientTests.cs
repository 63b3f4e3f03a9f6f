/*
 * Checks XtreamClient against an in-process handler that answers like an Xtream server. It covers
 * account info, refusal of a wrong password, parsing of categories and channels, the playback
 * address, and which server addresses count as valid.
 */
using System.Net;
using System.Text;
using BelriNix.Player.Windows.Iptv;

namespace BelriNix.Tests.Player;

public sealed class IptvXtreamClientTests
{
    /// <summary>
    /// The address has surrounding spaces and a trailing slash, which Create must trim, as the
    /// playback address test shows.
    /// </summary>
    private static readonly XtreamConnection Connection =
        XtreamConnection.Create("Futebol TV", " http://iptv.test:8080/ ", "ana", "p@ss", true);

    /// <summary>Answers like an Xtream server whose only account is ana / p@ss.</summary>
    private sealed class FakeXtreamServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var query = request.RequestUri!.Query;
            // The credentials must arrive in the query with the @ percent-encoded, or every call
            // gets auth 0. The action at the end of the query picks the reply, and any other query
            // gets the account info.
            var json = !query.Contains("username=ana&password=p%40ss") ? """{"user_info":{"auth":0}}"""
                : query.EndsWith("action=get_live_categories") ? """[{"category_id":"7","category_name":"Futebol"},{"category_id":7,"category_name":"Futebol"}]"""
                : query.EndsWith("action=get_live_streams") ? """[{"stream_id":9007199254740993,"name":"Premiere FHD","category_id":"7","stream_icon":"http://i/p.png"},{"name":"sem id"}]"""
                : """{"user_info":{"auth":1,"status":"Active","exp_date":"1767225600"},"server_info":{"url":"cdn.test","port":"80","server_protocol":"http"}}""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    private static XtreamClient Client() => new(new HttpClient(new FakeXtreamServer()));

    [Fact]
    public async Task Login_is_accepted_with_the_account_details()
    {
        var info = await Client().GetAccountInfoAsync(Connection, CancellationToken.None);

        // StreamingServerUrl is built from server_info's protocol, url and port.
        Assert.Equal((true, "Active", (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(1767225600), "http://cdn.test:80"),
            (info.Authenticated, info.Status, info.ExpiresAtUtc, info.StreamingServerUrl));
    }

    [Fact]
    public async Task Login_with_a_wrong_password_is_refused()
    {
        var connection = Connection with { Password = "errada" };

        await Assert.ThrowsAsync<XtreamAuthenticationException>(() => Client().AuthenticateAsync(connection, CancellationToken.None));
    }

    [Fact]
    public async Task Categories_and_channels_are_parsed()
    {
        var client = Client();

        var categories = await client.GetLiveCategoriesAsync(Connection, CancellationToken.None);
        var channels = await client.GetLiveStreamsAsync(Connection, CancellationToken.None);

        Assert.Equal(new[] { new XtreamCategory("7", "Futebol") }, categories);
        Assert.Equal(new[] { new XtreamChannel("9007199254740993", "Premiere FHD", "7", "http://i/p.png") }, channels);
    }

    [Fact]
    public void The_playback_address_carries_the_account_and_the_stream()
    {
        var uri = Client().CreatePlaybackUri(Connection, "42", "m3u8");

        Assert.Equal("http://iptv.test:8080/live/ana/p%40ss/42.m3u8", uri.AbsoluteUri);
    }

    [Fact]
    public void An_address_that_is_not_http_or_https_is_refused()
    {
        Assert.False(XtreamClient.IsValidServerUrl("ftp://iptv.test"));
        Assert.False(XtreamClient.IsValidServerUrl("iptv.test:8080"));
        Assert.True(XtreamClient.IsValidServerUrl("https://iptv.test"));
    }
}
