/*
 * Contract for attaching installation-bound proof, built from an installation ID and a credential,
 * to an outgoing HTTP request.
 */
namespace BelriNix.Infrastructure.Online;

public interface IDeviceRequestProof
{
    Task ApplyAsync(
        HttpRequestMessage request,
        Guid installationId,
        string credential,
        CancellationToken cancellationToken = default);
}
