using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Infrastructure;

/// <summary>
/// The device proof the program hands in is CngDeviceRequestProof, whose Windows key store does not
/// exist here; this one only marks each request it is applied to.
/// </summary>
internal sealed class HeaderProof : IDeviceRequestProof
{
    public Task ApplyAsync(HttpRequestMessage request, Guid installationId, string credential, CancellationToken cancellationToken = default)
    {
        request.Headers.Add("X-Device-Proof", "test");
        return Task.CompletedTask;
    }
}
