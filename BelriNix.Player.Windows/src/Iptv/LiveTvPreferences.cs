namespace BelriNix.Player.Windows.Iptv;

/// <summary>Preferências da aba Futebol TV: favoritos, recentes, modo do catálogo e qualidade.</summary>
public sealed record LiveTvPreferences(string[]? Favorites, string[]? Recent, string CatalogMode, string Quality)
{
    /// <summary>Favourite stream ids; a missing list becomes empty.</summary>
    public string[] Favorites { get; init; } = Favorites ?? [];

    /// <summary>Recently played stream ids, most recent first; a missing list becomes empty.</summary>
    public string[] Recent { get; init; } = Recent ?? [];
}
