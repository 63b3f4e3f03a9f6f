/*
 * Loads and saves one local YouTube settings object; GetAsync returns a single value, not a list.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

/// <summary>
/// Configuração local do YouTube.
/// </summary>
public interface IYouTubeSettingsRepository
{
    Task<LocalYouTubeSettings> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(LocalYouTubeSettings settings, CancellationToken cancellationToken = default);
}
