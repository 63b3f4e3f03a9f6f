namespace BelriNix.Application.Models;

/// <summary>
/// Estado consolidado da conexão com a API pública de mensagens do Netlify.
/// Separa falha de rede de chave inválida.
/// </summary>
public enum NetlifyMessagesConnectionState
{
    /// <summary>
    /// Network errors are kept apart from key, installation and licence problems, so callers can
    /// retry the first and tell the operator about the others.
    /// </summary>
    Unknown,
    Connected,
    Connecting,
    NetworkError,
    Unauthorized,
    InstallationNotRegistered,
    LicenseBlocked,
    ServiceError,
    ServiceDisabled,
    NotFound,
    Reachable,
    Offline,
    Disabled,
    Error,
    Rejected,
    LicenseValidationUnavailable,
    Unavailable
}
