using System;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>Status da conta Xtream retornado pelo endpoint de autenticação.</summary>
public sealed record XtreamAccountInfo(
    bool Authenticated,
    string? Status,
    DateTimeOffset? ExpiresAtUtc,
    string? StreamingServerUrl = null);

/// <summary>Categoria (grupo) de canais/VOD no Xtream.</summary>
public sealed record XtreamCategory(string CategoryId, string CategoryName)
{
    /// <summary>
    /// ToString returns the name so that combo boxes bound straight to categories show readable
    /// text.
    /// </summary>
    public override string ToString() => CategoryName;
}

/// <summary>Canal ao vivo do catálogo Xtream. <c>StreamId</c> vem como string para aceitar IDs grandes.</summary>
public sealed record XtreamChannel(
    string StreamId,
    string Name,
    string? CategoryId,
    string? StreamIcon,
    string? ContainerExtension = null);
