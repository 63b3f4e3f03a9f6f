namespace BelriNix.Player.Windows.Iptv;

/// <summary>Saved live TV catalogue and the account (server and user) it was loaded from.</summary>
public sealed record XtreamCatalogSnapshot(
    string ServerUrl,
    string Username,
    IReadOnlyList<XtreamCategory> Categories,
    IReadOnlyList<XtreamChannel> Channels,
    DateTimeOffset SavedAtUtc);
