namespace BelriNix.Tests.Infrastructure;

/// <summary>
/// Stands in for an outside server: every request is answered by the given function (which may
/// throw, as a network failure does) and kept for inspection. Nothing leaves the process.
/// </summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(reply(request));
    }
}
