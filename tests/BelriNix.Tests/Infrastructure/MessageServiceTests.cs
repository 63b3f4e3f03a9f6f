/*
 * Drives NetlifyMessageService through an HttpClient whose handler answers by the last path
 * segment of each request, so the service runs unchanged while the test picks every reply. One
 * test walks the normal flow of listing, moderating and fetching an image. The other checks that
 * not-found, network and timeout failures come back as connection states and as empty, false or
 * null results rather than exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Infrastructure;

/// <summary>
/// NetlifyMessageService built as App.xaml.cs builds it, against a message server stood in by a
/// handler.
/// </summary>
public sealed class MessageServiceTests
{
    /// <summary>
    /// The installation the service is built with. Only messages carrying this ID should be listed
    /// as pending.
    /// </summary>
    private readonly Guid _installation = Guid.NewGuid();

    [Fact]
    public async Task Pending_messages_are_listed_moderated_and_their_image_fetched()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47];
        // Only the last path segment picks a reply, so any base address works. Every unlisted
        // endpoint answers 404.
        var handler = new ReplyHandler(request => request.RequestUri!.AbsolutePath.Split('/')[^1] switch
        {
            "get-pending-messages" => new(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new { messages = new[] { Message("m1", _installation), Message("m2", Guid.NewGuid()) } })
            },
            "approve-message" => new(HttpStatusCode.OK),
            "get-message-image" => new(HttpStatusCode.OK) { Content = new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } } },
            _ => new(HttpStatusCode.NotFound)
        });
        var service = Service(handler);

        // Of m1 and m2, only m1 carries this installation's ID, and it is upper-cased. The service
        // must filter by installation and match the ID regardless of letter case.
        var pending = Assert.Single(await service.GetPendingAsync());
        Assert.Equal(("m1", NetlifyMessagesConnectionState.Connected), (pending.Id, service.LastConnectionState));
        Assert.True(await service.ApproveAsync("m1"));
        // The handler has no route for rejection, so that call gets 404 and must return false.
        Assert.False(await service.RejectAsync("m1"));
        var image = await service.GetImageAsync("m1");
        Assert.Equal(png, image?.Content);
        Assert.Equal("image/png", image?.ContentType);
        // Every request, including the image fetch, must carry the proof header.
        Assert.All(handler.Requests, request => Assert.True(request.Headers.Contains("X-Device-Proof")));
    }

    [Fact]
    public async Task A_missing_function_a_network_failure_and_a_timeout_give_their_connection_states_and_no_result()
    {
        var missing = Service(new ReplyHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        var offline = Service(new ReplyHandler(_ => throw new HttpRequestException("offline")));
        // HttpClient reports timeouts as TaskCanceledException, so throwing it here exercises the
        // timeout path.
        var timedOut = Service(new ReplyHandler(_ => throw new TaskCanceledException("timeout")));

        Assert.Empty(await missing.GetApprovedAsync());
        Assert.Empty(await offline.GetApprovedAsync());
        Assert.Equal(NetlifyMessagesConnectionState.NotFound, missing.LastConnectionState);
        Assert.Equal(NetlifyMessagesConnectionState.Offline, offline.LastConnectionState);
        Assert.Null(await timedOut.GetImageAsync("m1"));
        Assert.False(await timedOut.MarkDisplayedAsync("m1"));
    }

    private NetlifyMessageService Service(ReplyHandler handler)
        => new(new HttpClient(handler), _installation, () => "device-token-1", new HeaderProof());

    private static object Message(string id, Guid installation)
        => new { id, installationId = installation.ToString().ToUpperInvariant(), name = "Ana", message = "Parabéns!", status = "PENDING" };
}
