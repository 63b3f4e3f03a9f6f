/*
 * Device registration that is switched off: it reports disabled, and every registration completes
 * immediately with false.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public sealed class DisabledDeviceRegistrationService : IDeviceRegistrationService
{
    public bool IsEnabled => false;

    public Task<bool> RegisterAsync(InstallationIdentity identity, string? activationCode = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
