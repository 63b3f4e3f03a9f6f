using System.Text.Json;
using BelriNix.Infrastructure;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>
/// Keeps the last live TV catalogue on disk, so the list opens at once and survives a server
/// outage. Holds one catalogue, tagged with the account it belongs to.
/// </summary>
public sealed class XtreamCatalogStore
{
    private readonly string _filePath;

    public XtreamCatalogStore(string? filePath = null)
    {
        // As in XtreamCredentialStore, the file lives under the product's local data root unless a
        // path is given.
        _filePath = filePath ?? Path.Combine(ProductDataPaths.LocalRoot, "live-tv-catalog.json");
    }

    /// <summary>Returns the saved catalogue of this server and user, or null when there is none or it is unreadable.</summary>
    public async Task<XtreamCatalogSnapshot?> LoadAsync(XtreamConnection connection, CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var snapshot = await JsonSerializer.DeserializeAsync<XtreamCatalogSnapshot>(
                stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A catalogue of another account is not shown for this one.
            return snapshot is not null
                && string.Equals(snapshot.ServerUrl, connection.ServerUrl, StringComparison.OrdinalIgnoreCase)
                && string.Equals(snapshot.Username, connection.Username, StringComparison.Ordinal)
                ? snapshot
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Replaces the saved catalogue with this one, stamped with the current UTC time; the password is not stored.</summary>
    public async Task SaveAsync(
        XtreamConnection connection,
        IReadOnlyList<XtreamCategory> categories,
        IReadOnlyList<XtreamChannel> channels,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new XtreamCatalogSnapshot(
            connection.ServerUrl, connection.Username, categories, channels, DateTimeOffset.UtcNow));
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => DurableFile.WriteAllBytesAtomic(_filePath, payload), cancellationToken).ConfigureAwait(false);
    }
}
