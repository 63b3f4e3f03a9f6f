/*
 * Wraps another ILicenseStateRepository and passes each state through
 * NetlifySignedLicenseStateValidator.ValidateCachedState at the current time on both reads and
 * writes, so callers only see or store what the validator returns.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

/// <summary>Revalidates every cached signed state before Application or UI can read it.</summary>
public sealed class ValidatingLicenseStateRepository : ILicenseStateRepository
{
    private readonly ILicenseStateRepository _inner;
    private readonly NetlifySignedLicenseStateValidator _validator;
    private readonly TimeProvider _timeProvider;

    public ValidatingLicenseStateRepository(
        ILicenseStateRepository inner,
        NetlifySignedLicenseStateValidator validator,
        TimeProvider? timeProvider = null)
    {
        _inner = inner;
        _validator = validator;
        // Falls back to the system clock; an injected TimeProvider fixes the time used for
        // validation.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<LicenseState?> GetAsync(CancellationToken cancellationToken = default)
    {
        var state = await _inner.GetAsync(cancellationToken).ConfigureAwait(false);
        // An empty store returns null without calling the validator.
        if (state is null)
        {
            return null;
        }
        var now = _timeProvider.GetUtcNow();
        return _validator.ValidateCachedState(state, now);
    }

    public Task SaveAsync(LicenseState state, CancellationToken cancellationToken = default)
        => _inner.SaveAsync(_validator.ValidateCachedState(state, _timeProvider.GetUtcNow()), cancellationToken);
}
