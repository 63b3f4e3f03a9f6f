namespace BelriNix.Player.Windows.Iptv;

/// <summary>Conexão com uma lista Xtream (servidor, usuário e senha em texto claro na memória).</summary>
public sealed record XtreamConnection(
    Guid Id,
    string Name,
    string ServerUrl,
    string Username,
    string Password,
    bool AutoConnect)
{
    /// <summary>
    /// Builds a new connection from form or remote input: the server and user are trimmed (the
    /// server also loses its trailing slashes) and the password is kept exactly as typed.
    /// </summary>
    public static XtreamConnection Create(string name, string? server, string? username, string? password, bool autoConnect) =>
        new(Guid.NewGuid(), name, (server ?? "").Trim().TrimEnd('/'), (username ?? "").Trim(), password ?? "", autoConnect);
}
