/*
 * Checks two JSON stores in a temporary folder. XtreamCatalogStore saves a catalogue tied to its
 * connection, returns it only for that same account, and keeps the password out of the file.
 * LiveTvPreferencesStore returns defaults before any save and the saved values afterwards.
 */
using BelriNix.Player.Windows.Iptv;

namespace BelriNix.Tests.Player;

public sealed class IptvStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("iptv-stores-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task The_catalogue_is_saved_and_loaded_for_its_own_account_only()
    {
        var store = new XtreamCatalogStore(Path.Combine(_folder, "live-tv-catalog.json"));
        var connection = XtreamConnection.Create("Futebol TV", "http://iptv.test", "ana", "segredo", true);
        XtreamCategory[] categories = [new("7", "Futebol")];
        XtreamChannel[] channels = [new("42", "Premiere FHD", "7", null)];

        await store.SaveAsync(connection, categories, channels, CancellationToken.None);
        var loaded = await store.LoadAsync(connection, CancellationToken.None);
        // Changing only the username makes LoadAsync return null, so the catalogue is matched to
        // the account and not just the server.
        var other = await store.LoadAsync(connection with { Username = "bia" }, CancellationToken.None);

        Assert.Equal(categories, loaded!.Categories);
        Assert.Equal(channels, loaded.Channels);
        // SavedAtUtc is stamped at save time.
        Assert.True(DateTimeOffset.UtcNow - loaded.SavedAtUtc < TimeSpan.FromMinutes(1));
        Assert.Null(other);
        Assert.DoesNotContain("segredo", File.ReadAllText(Path.Combine(_folder, "live-tv-catalog.json")));
    }

    [Fact]
    public async Task The_preferences_are_saved_and_loaded()
    {
        var store = new LiveTvPreferencesStore(Path.Combine(_folder, "live-tv-preferences.json"));

        var initial = await store.LoadAsync(CancellationToken.None);
        // Recent is passed as null yet loads back as an empty array.
        await store.SaveAsync(new LiveTvPreferences(["42"], null, "Completo", "SD"), CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);

        Assert.Equal((0, "Futebol", "Equilibrado"), (initial.Favorites.Length, initial.CatalogMode, initial.Quality));
        Assert.Equal(new[] { "42" }, loaded.Favorites);
        Assert.Equal((0, "Completo", "SD"), (loaded.Recent.Length, loaded.CatalogMode, loaded.Quality));
    }
}
