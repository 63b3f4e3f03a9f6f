/*
 * Typed exceptions for Xtream failures: one for rejected credentials with a fixed message, and one
 * for an unavailable server whose message appends the given reason.
 */
using System;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>Falhas do provedor Xtream mapeadas para exceções tipadas.</summary>
public sealed class XtreamAuthenticationException : Exception
{
    public XtreamAuthenticationException() : base("Usuário ou senha da lista Xtream inválidos.") { }
}

public sealed class XtreamServerUnavailableException : Exception
{
    public XtreamServerUnavailableException(string reason) : base("Servidor Xtream indisponível: " + reason) { }
}
