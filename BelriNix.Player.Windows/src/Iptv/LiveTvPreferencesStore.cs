using System.Text.Json;
using BelriNix.Infrastructure;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>Persists the live TV preferences (favourites, recent channels, catalogue mode and quality).</summary>
public sealed class LiveTvPreferencesStore
{
    private readonly string _filePath;

    public LiveTvPreferencesStore(string? filePath = null)
    {
        // As in XtreamCredentialStore, the file lives under the product's local data root unless a
        // path is given.
        _filePath = filePath ?? Path.Combine(ProductDataPaths.LocalRoot, "live-tv-preferences.json");
    }

    /// <summary>Loads the saved preferences; the defaults ("Futebol", "Equilibrado") when there is no readable file.</summary>
    public async Task<LiveTvPreferences> LoadAsync(CancellationToken cancellationToken)
    {
        var defaults = new LiveTvPreferences(null, null, "Futebol", "Equilibrado");
        if (!File.Exists(_filePath))
        {
            return defaults;
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<LiveTvPreferences>(
                stream, cancellationToken: cancellationToken).ConfigureAwait(false) ?? defaults;
        }
        catch (JsonException)
        {
            return defaults;
        }
    }

    /// <summary>Replaces the saved preferences with these.</summary>
    public async Task SaveAsync(LiveTvPreferences preferences, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(preferences);
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => DurableFile.WriteAllBytesAtomic(_filePath, payload), cancellationToken).ConfigureAwait(false);
    }
}
