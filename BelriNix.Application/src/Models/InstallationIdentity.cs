namespace BelriNix.Application.Models;

/// <summary>Identidade única desta instalação desktop.</summary>
/// <param name="InstallationId">Identificador estável gerado na primeira execução.</param>
/// <param name="DeviceId">Identificador do dispositivo associado.</param>
/// <param name="DeviceName">Nome de apresentação do dispositivo.</param>
/// <param name="CreatedAtUtc">Instante de criação em UTC.</param>
/// <param name="UpdatedAtUtc">Última alteração em UTC.</param>
public sealed record InstallationIdentity(
    Guid InstallationId,
    Guid DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
