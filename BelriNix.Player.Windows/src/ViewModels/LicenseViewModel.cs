/*
 * Backs the license screen by reading the installation identity and stored license state and
 * turning them into display strings for binding. LoadAsync must run before the identity-dependent
 * commands do anything: until then, registration and export return silently and the texts keep
 * their "-" defaults. Registration and manual verification both finish by calling LoadAsync, so
 * the screen always shows what the repository holds rather than the state returned to it. The
 * Netlify indicators combine the license status with the state of the message channel, and
 * RefreshMessagesStatus can update them without a full reload.
 */
using System.Windows;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;

namespace BelriNix.Player.Windows.ViewModels;

/// <summary>
/// ViewModel da tela de licença.
/// </summary>
public sealed class LicenseViewModel : ObservableObject
{
    private readonly IInstallationIdentityService _identity;
    private readonly ILicenseStateRepository _licenseRepository;
    private readonly IAdminInteractionService _ui;
    private readonly IDeviceRegistrationService _registration;
    private readonly bool _netlifyLicenseEnabled;
    private readonly MessagesConfig _messagesConfig;
    private readonly INetlifyMessageService? _netlifyMessages;

    public LicenseViewModel(
        IInstallationIdentityService identity,
        ILicenseStateRepository licenseRepository,
        IAdminInteractionService ui,
        IDeviceRegistrationService? registration = null,
        bool netlifyLicenseEnabled = false,
        MessagesConfig? messagesConfig = null,
        INetlifyMessageService? netlifyMessages = null)
    {
        _identity = identity;
        _licenseRepository = licenseRepository;
        _ui = ui;
        // A null registration service is replaced, so _registration is never null and
        // IsRegistrationAvailable can read IsEnabled directly.
        _registration = registration ?? new DisabledDeviceRegistrationService();
        _netlifyLicenseEnabled = netlifyLicenseEnabled;
        // Without a supplied configuration, a fixed MessagesConfig is used instead.
        _messagesConfig = messagesConfig ?? new MessagesConfig(false, 15, 10);
        _netlifyMessages = netlifyMessages;

        CopyInstallationIdCommand = new RelayCommand(_ => CopyToClipboard(InstallationIdText));
        CopyDeviceIdCommand = new RelayCommand(_ => CopyToClipboard(DeviceIdText));
        ExportIdentityCommand = new RelayCommand(_ => ExportIdentity());
        OpenDiagnosticsCommand = new RelayCommand(_ => _ui.ShowMessage(
            $"InstallationId: {InstallationIdText}\nDeviceId: {DeviceIdText}\nVersão: {ApplicationVersion}"));
        PreviewNextWarningCommand = new RelayCommand(_ =>
        {
            // Cycles through the six preview labels: from index 5 the next press wraps to 0
            // ("Nenhum"), which also makes HasPreviewWarning false.
            _previewIndex = (_previewIndex + 1) % PreviewStates.Length;
            Raise(nameof(PreviewWarningState));
            Raise(nameof(HasPreviewWarning));
        });
        RegisterActivationCodeCommand = new AsyncRelayCommand(_ => RegisterAsync());
        VerifyLicenseNowCommand = new AsyncRelayCommand(_ => VerifyNowAsync());
    }

    /// <summary>Força uma nova validação oficial do servidor (painel NORROVIO-AI).</summary>
    public Func<Task<LicenseState>>? VerifyNow { get; set; }

    public AsyncRelayCommand VerifyLicenseNowCommand { get; }

    private async Task VerifyNowAsync()
    {
        if (VerifyNow is null)
        {
            _ui.ShowMessage("Licença remota desativada nesta instalação.", isError: true);
            return;
        }

        // The returned state is discarded; the screen is refreshed by reloading from the
        // repository afterwards.
        await VerifyNow();
        await LoadAsync();
    }

    private string _activationCode = "";

    /// <summary>Código fornecido pelo desenvolvedor.</summary>
    public string ActivationCode
    {
        get => _activationCode;
        set { _activationCode = value; Raise(nameof(ActivationCode)); }
    }

    /// <summary>Mostra o campo de ativação apenas quando ele é operacional.</summary>
    public bool IsRegistrationAvailable => _registration.IsEnabled;

    private async Task RegisterAsync()
    {
        // Returns without any message when LoadAsync has not yet supplied an identity or the code
        // is blank.
        if (_identityValue is null || string.IsNullOrWhiteSpace(ActivationCode))
        {
            return;
        }

        if (!await _registration.RegisterAsync(_identityValue, ActivationCode))
        {
            _ui.ShowMessage("Código de ativação inválido, expirado ou já utilizado.", isError: true);
            return;
        }

        // The code is cleared only after the service accepts it, so a rejected code stays in the
        // field for correction.
        ActivationCode = "";
        // Vincular o dispositivo não libera nada por si só: a licença continua
        // bloqueada até o painel NORROVIO-AI confirmar o status.
        if (VerifyNow is null)
        {
            await LoadAsync();
            _ui.ShowMessage("Dispositivo vinculado, mas a validação oficial da licença está indisponível.", isError: true);
            return;
        }

        // Verification runs before LoadAsync, so the reload picks up whatever the verification
        // left in the repository.
        var verified = await VerifyNow();
        await LoadAsync();
        // These four statuses are the same set that DescribeNetlifyServices treats as an active
        // license.
        var liberated = verified.Status is LicenseStatus.Active
            or LicenseStatus.WarningPreventive
            or LicenseStatus.ScheduledSuspensionWarning
            or LicenseStatus.AdministrativeLicense;
        _ui.ShowMessage(liberated
                ? "Dispositivo ativado e licença confirmada pelo painel NORROVIO-AI."
                : "Dispositivo vinculado, mas o painel ainda não liberou a licença.",
            isError: !liberated);
    }

    /// <summary>Versão do aplicativo para diagnóstico de suporte.</summary>
    public string ApplicationVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "indisponível";

    public string InstallationIdText { get; private set; } = "-";
    public string DeviceIdText { get; private set; } = "-";
    public string StatusText { get; private set; } = "Licença não configurada";
    public string ValidUntilText { get; private set; } = "-";
    public string WarningStartsAtText { get; private set; } = "-";
    public string ScheduledSuspensionAtText { get; private set; } = "-";
    public string DaysRemainingText { get; private set; } = "-";
    public string OfflineGraceUntilText { get; private set; } = "-";
    public string LastValidatedAtText { get; private set; } = "-";
    public string NextValidationAtText { get; private set; } = "-";
    public string ReasonText { get; private set; } = "-";
    /// <summary>Serviços Netlify efetivamente ativos.</summary>
    public string OnlineServicesText { get; private set; } = "Serviços Netlify indisponíveis";
    /// <summary>Estado das mensagens instantâneas com o servidor Netlify.</summary>
    public string MessagesStatusText { get; private set; } = "Desativadas por configuração";
    public string ConnectionStateText { get; private set; } = "-";

    private static readonly string[] PreviewStates =
    [
        "Nenhum",
        "Aviso preventivo",
        "Aviso de suspensão programada",
        "Período de tolerância",
        "Licença suspensa",
        "Falha de validação"
    ];

    private int _previewIndex;
    private InstallationIdentity? _identityValue;
    /// <summary>
    /// Placeholder with empty identifiers so Current, HasReason and the service texts have a state
    /// to read before LoadAsync runs.
    /// </summary>
    private LicenseState _license = LicenseState.NotConfiguredFor(Guid.Empty, Guid.Empty, DateTimeOffset.UtcNow);

    public string PreviewWarningState => PreviewStates[_previewIndex];
    public bool HasPreviewWarning => _previewIndex != 0;
    public bool HasReason => !string.IsNullOrWhiteSpace(_license.SuspensionReason);

    public RelayCommand CopyInstallationIdCommand { get; }
    public RelayCommand CopyDeviceIdCommand { get; }
    public RelayCommand ExportIdentityCommand { get; }
    public RelayCommand OpenDiagnosticsCommand { get; }
    public RelayCommand PreviewNextWarningCommand { get; }
    public AsyncRelayCommand RegisterActivationCodeCommand { get; }

    public LicenseState Current => _license;

    public async Task LoadAsync()
    {
        var identity = await _identity.GetOrCreateAsync();
        _identityValue = identity;
        var license = await _licenseRepository.GetAsync();
        // A missing stored license becomes a NotConfigured state tied to this installation's
        // identifiers.
        _license = license ?? LicenseState.NotConfiguredFor(_identityValue.InstallationId, _identityValue.DeviceId, DateTimeOffset.UtcNow);
        InstallationIdText = _identityValue.InstallationId.ToString();
        DeviceIdText = _identityValue.DeviceId.ToString();
        StatusText = DescribeStatusMessage(_license);
        ValidUntilText = Format(_license.ValidUntilUtc);
        WarningStartsAtText = Format(_license.WarningStartsAtUtc);
        ScheduledSuspensionAtText = Format(_license.ScheduledSuspensionAtUtc);
        // TimeSpan.Days truncates toward zero: 2 days 23 hours left shows "2", and a date already
        // in the past gives a negative value that is clamped to "0".
        DaysRemainingText = _license.ScheduledSuspensionAtUtc is { } suspension
            ? Math.Max(0, (suspension - DateTimeOffset.UtcNow).Days).ToString()
            : "-";
        OfflineGraceUntilText = Format(_license.OfflineGraceUntilUtc);
        LastValidatedAtText = Format(_license.LastValidatedAtUtc);
        NextValidationAtText = Format(_license.NextValidationAtUtc);
        ReasonText = _license.SuspensionReason ?? "-";
        ConnectionStateText = _license.FailureReason ?? "Conexão normal.";
        // MessagesStatusText must be assigned before DescribeNetlifyServices, which reads it to
        // decide whether messages count as connected.
        MessagesStatusText = DescribeMessagesStatus();
        OnlineServicesText = DescribeNetlifyServices();

        // Notifica a alteração de todas as propriedades.
        Raise(string.Empty);
    }

    /// <summary>
    /// Converts to local time before formatting; for example, a UTC value becomes "05/03/2025
    /// 14:30", and null becomes "-".
    /// </summary>
    private static string Format(DateTimeOffset? value) => value?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "-";

    /// <summary>
    /// Arms are tried in order, so blocked and NotConfigured statuses win first, and a failure
    /// reason is then checked before the normal status text. For example, a WarningPreventive
    /// license whose FailureReason mentions "internet" shows the offline-but-active message, not
    /// the warning.
    /// </summary>
    private static string DescribeStatusMessage(LicenseState license) => license.Status switch
    {
        LicenseStatus.Disabled or LicenseStatus.Expired or LicenseStatus.Suspended
            => "Contate o desenvolvedor. Sua licença está paralisada.",
        LicenseStatus.NotConfigured
            => "Esta instalação ainda não foi cadastrada.\nCopie o InstallationId e cadastre-o no painel NORROVIO-AI.",
        _ when !string.IsNullOrWhiteSpace(license.FailureReason) &&
               license.FailureReason.Contains("internet", StringComparison.OrdinalIgnoreCase) ||
               license.FailureReason?.Contains("confirmar", StringComparison.OrdinalIgnoreCase) == true
            => "Licença ativa (sem conexão com o servidor no momento).",
        _ when !string.IsNullOrWhiteSpace(license.FailureReason) && IsInvalidResponseReason(license.FailureReason)
            => "Não foi possível confirmar a licença: resposta do servidor inválida.",
        _ => license.Status switch
        {
            LicenseStatus.Active or LicenseStatus.AdministrativeLicense => "Licença ativa.",
            LicenseStatus.WarningPreventive or LicenseStatus.ScheduledSuspensionWarning
                => "Aviso: " + (license.SuspensionReason ?? "verifique a licença."),
            _ => "Licença bloqueada.\nMotivo: " + (license.SuspensionReason ?? "não informado.")
        }
    };

    /// <summary>
    /// Case-insensitive substring tests on fragments, so one fragment such as "inválid" covers
    /// several word endings.
    /// </summary>
    private static bool IsInvalidResponseReason(string reason) =>
        reason.Contains("inválid", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("desconhecid", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("formato", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("assinatura", StringComparison.OrdinalIgnoreCase) ||
        reason.Contains("pertence a outra", StringComparison.OrdinalIgnoreCase);

    /// <summary>Estado real do canal de mensagens instantâneas com o servidor Netlify.</summary>
    private string DescribeMessagesStatus()
    {
        // The configuration check comes first, so a disabled channel reports as disabled even when
        // a message service is present.
        if (!_messagesConfig.Enabled)
        {
            return "Desativadas por configuração";
        }
        if (_netlifyMessages is null || !_netlifyMessages.IsAuthorized)
        {
            return "Não autenticadas";
        }

        // States with no arm here fall through to "Conectando".
        return _netlifyMessages.LastConnectionState switch
        {
            NetlifyMessagesConnectionState.Connected => "Conectadas",
            NetlifyMessagesConnectionState.Unauthorized => "Não autorizadas",
            NetlifyMessagesConnectionState.InstallationNotRegistered => "Instalação não cadastrada",
            NetlifyMessagesConnectionState.LicenseBlocked => "Licença bloqueada",
            NetlifyMessagesConnectionState.LicenseValidationUnavailable => "Sem conexão",
            NetlifyMessagesConnectionState.Unavailable => "Erro do serviço",
            _ => "Conectando"
        };
    }

    /// <summary>Atualiza, ao vivo, os dois indicadores (licença e mensagens) da tela.</summary>
    public void RefreshMessagesStatus()
    {
        // Same order as in LoadAsync: the services text depends on the freshly computed messages
        // text.
        MessagesStatusText = DescribeMessagesStatus();
        OnlineServicesText = DescribeNetlifyServices();
        Raise(nameof(MessagesStatusText));
        Raise(nameof(OnlineServicesText));
    }

    /// <summary>Serviços Netlify efetivamente ativos e verificados.</summary>
    private string DescribeNetlifyServices()
    {
        // The is-pattern with or is a single pattern, so the license counts as active only when
        // the Netlify license is enabled and the status is one of these four.
        bool licenseActive = _netlifyLicenseEnabled
            && _license.Status is LicenseStatus.Active
                or LicenseStatus.WarningPreventive
                or LicenseStatus.ScheduledSuspensionWarning
                or LicenseStatus.AdministrativeLicense;
        // Detects the connected state by comparing with the exact text produced by
        // DescribeMessagesStatus, so the two strings must stay identical.
        bool messagesConnected = MessagesStatusText == "Conectadas";
        // With both active the combined text is shown; otherwise the license indicator takes
        // precedence over the messages one.
        return licenseActive && messagesConnected
            ? "Serviços Netlify ativos"
            : licenseActive
                ? "Licença Netlify ativa"
                : messagesConnected
                    ? "Mensagens Netlify conectadas"
                    : "Serviços Netlify indisponíveis";
    }

    private void CopyToClipboard(string text)
    {
        try
        {
            // Any exception from the clipboard is discarded, so the copy commands never surface an
            // error.
            Clipboard.SetText(text);
        }
        catch
        {
        }
    }

    private void ExportIdentity()
    {
        if (_identityValue is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar identificação",
            FileName = "installation-identity.json",
            DefaultExt = ".json",
            Filter = "JSON|*.json"
        };
        // ShowDialog returns bool?, so both cancel (false) and null end the export without
        // writing.
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true)
        {
            return;
        }

        // Only these four identity fields are written, as indented JSON named after the
        // properties.
        var portable = new
        {
            _identityValue.InstallationId,
            _identityValue.DeviceId,
            _identityValue.DeviceName,
            _identityValue.CreatedAtUtc
        };
        File.WriteAllText(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(portable, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        _ui.ShowMessage("Identificação exportada.");
    }
}
