/*
 * Declares async load and save of a single YouTube settings object, each with an optional
 * cancellation token.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

public interface IYouTubeSettingsRepository
{
    Task<LocalYouTubeSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LocalYouTubeSettings settings, CancellationToken cancellationToken = default);
}
