namespace BelriNix.Player.Windows.Iptv;

/// <summary>JSON form of an <see cref="XtreamConnection"/>; the password is stored DPAPI-protected in Base64.</summary>
public sealed record StoredXtreamConnection(
    Guid Id,
    string Name,
    string ServerUrl,
    string Username,
    string ProtectedPasswordBase64,
    bool AutoConnect);
