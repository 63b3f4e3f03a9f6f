namespace BelriNix.Application.Models;

/// <summary>Configuração da camada opcional de serviços online.</summary>
/// <param name="Enabled">Chave mestre da integração.</param>
/// <param name="ApiBaseUrl">URL HTTPS de um servidor gerenciado.</param>
/// <param name="LicenseValidationEnabled">Ativa validação periódica de licença.</param>
/// <param name="RemoteControlEnabled">Ativa comandos remotos estritamente alvo.</param>
/// <param name="DeviceStatusSyncEnabled">Envia status e recebe configuração.</param>
/// <param name="MobileAccessEnabled">Expõe API autenticada para pareamento mobile.</param>
/// <param name="MessageQueueEnabled">Ativa retirada segura de mensagens da nuvem.</param>
/// <param name="PollingIntervalSeconds">Intervalo entre consultas online.</param>
/// <param name="RequestTimeoutSeconds">Tempo máximo de cada conexão.</param>
/// <param name="OfflineGraceDays">Período de operação com cache assinado.</param>
public sealed record OnlineServicesOptions(
    bool Enabled = false,
    string ApiBaseUrl = "",
    bool LicenseValidationEnabled = false,
    bool RemoteControlEnabled = false,
    bool DeviceStatusSyncEnabled = false,
    bool MobileAccessEnabled = false,
    bool MessageQueueEnabled = false,
    int PollingIntervalSeconds = 60,
    int RequestTimeoutSeconds = 15,
    int OfflineGraceDays = 7);
