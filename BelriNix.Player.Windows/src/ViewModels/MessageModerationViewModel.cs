/*
 * Drives the moderation screen for messages sent in online. RefreshAsync pulls pending records
 * from the injected message service, downloads and caches their images, and rebuilds the Pending
 * collection. The publish, reject and delete commands each act on one row and then update that
 * collection and the image cache. Status texts are computed from the service's
 * LastConnectionState, the optional license check and the busy flag, so every state change is
 * followed by Raise calls that make the bound view read them again. Refreshes come from the
 * commands, LoadAsync or a scheduler marshalled onto the WPF dispatcher, and _refreshing keeps
 * them from overlapping.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class MessageModerationViewModel : ObservableObject
{
    private readonly INetlifyMessageService _service;
    private readonly IAdminInteractionService _ui;
    private readonly Guid _installationId;
    private readonly string _formUrl;
    private readonly Func<LicenseStatus>? _licenseStatusProvider;
    private readonly TimeSpan _pollingInterval;
    private string _statusText = "";
    private bool _isBusy;
    /// <summary>
    /// Position and SizePercent are the values the user edits; they replace the matching fields of
    /// _presentation only when a message is published.
    /// </summary>
    private string _position = MessagePresentationSettings.CenterPosition;
    private int _sizePercent = 100;
    /// <summary>
    /// Base presentation for publishing until ApplyPresentationSettings replaces it.
    /// </summary>
    private MessagePresentationSettings _presentation = new(
        MessagePresentationSettings.CenterPosition, 0.15d, 0.35d, 70d,
        MessagePresentationSettings.CenterPosition, 0.30d, 0.20d, 40,
        100, 12, "Elegante", "Fade", "Fade", "#06183B", "#FFFFFF", "#EF2E3A", 88, 18, 24);
    private DateTimeOffset? _lastUpdatedAtUtc;
    /// <summary>
    /// Reentrancy guard for RefreshAsync: a call made while another is awaiting the service returns
    /// at once instead of rebuilding Pending a second time.
    /// </summary>
    private bool _refreshing;

    public string InstallationIdText => _installationId.ToString();
    public ObservableCollection<MessageRowViewModel> Pending { get; } = [];
    public ObservableCollection<string> ScreenPositions { get; } =
    [
        "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito",
        "Centro superior", "Centro inferior", "Centro da tela"
    ];
    public bool IsAuthorized => _service.IsAuthorized;
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public bool IsBusy
    {
        get => _isBusy;
        // ConnectionStatusText reads IsBusy, so a real change here also notifies that property;
        // when Set reports no change, nothing is raised.
        private set { if (Set(ref _isBusy, value)) Raise(nameof(ConnectionStatusText)); }
    }

    public string ConnectionStatusText
    {
        get
        {
            // The order of checks sets the priority: a disabled service beats the license check,
            // the license beats authorization, and busy beats the last connection state. For
            // example, an authorized, busy instance whose last state was Offline shows
            // "Conectando".
            var state = _service.LastConnectionState;
            if (state == NetlifyMessagesConnectionState.Disabled)
                return "Serviço desativado";
            if (_licenseStatusProvider is not null && _licenseStatusProvider() == LicenseStatus.InstallationNotRegistered)
                return "Instalação não cadastrada";
            if (!IsAuthorized)
                return "Não autorizado";
            if (IsBusy)
                return "Conectando";
            // Any state not listed here, including InstallationNotRegistered and Error, falls
            // through to "Conectando".
            return state switch
            {
                NetlifyMessagesConnectionState.Connected => "Conectado",
                NetlifyMessagesConnectionState.Offline => "Sem conexão",
                NetlifyMessagesConnectionState.Rejected => "Não autorizado",
                _ => "Conectando"
            };
        }
    }

    public string LastUpdatedAtText => _lastUpdatedAtUtc.HasValue
        ? _lastUpdatedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        : "-";

    /// <summary>
    /// The next poll is estimated as the last successful refresh plus the polling interval. With
    /// the 20 second default and a refresh at 14:00:50 local time, it shows 14:01, because the
    /// format drops the seconds.
    /// </summary>
    public string NextUpdateAtText => _lastUpdatedAtUtc.HasValue
        ? _lastUpdatedAtUtc.Value.Add(_pollingInterval).ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        : "-";

    /// <summary>
    /// Counts every row in Pending, including published rows kept after the server stopped
    /// returning them.
    /// </summary>
    public string PendingCountText => Pending.Count.ToString();

    // URL do formulário público embute o InstallationId desta instalação.
    public string FormUrl => _formUrl;
    public string Position
    {
        get => _position;
        set => Set(ref _position, value);
    }

    public int SizePercent
    {
        get => _sizePercent;
        // The stored value is clamped to the limits on SpecialScreenMessage, so the plus and minus
        // 10 commands stop at those limits.
        set => Set(ref _sizePercent, Math.Clamp(value, SpecialScreenMessage.MinMessageSizePercent, SpecialScreenMessage.MaxMessageSizePercent));
    }

    public void ApplyPresentationSettings(MessagePresentationSettings settings)
    {
        // The validated copy becomes the publishing base. Position and SizePercent are then copied
        // so the editors show the same values, and the SizePercent setter clamps again.
        _presentation = settings.Validate();
        Position = settings.PositionMode;
        SizePercent = settings.MessageSizePercent;
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand RetryCommand { get; }
    public AsyncRelayCommand PublishCommand { get; }
    public AsyncRelayCommand RejectCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand IncreaseSizeCommand { get; }
    public RelayCommand DecreaseSizeCommand { get; }
    public RelayCommand RestoreSizeCommand { get; }
    public RelayCommand OpenQrCommand { get; }
    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand CopyInstallationIdCommand { get; }

    /// <summary>Disparado ao final de cada ciclo de refresh para a janela atualizar os textos de status/hora da sugestão.</summary>
    public Action? OnConnectionStateChanged { get; set; }

    public MessageModerationViewModel(
        INetlifyMessageService service,
        IAdminInteractionService ui,
        Guid installationId = default,
        Func<LicenseStatus>? licenseStatusProvider = null,
        TimeSpan? pollingInterval = null)
    {
        _service = service;
        _ui = ui;
        _installationId = installationId;
        // Without an installation id the form URL stays empty, which makes the QR and copy-link
        // commands do nothing.
        _formUrl = installationId != default ? MessageQrCodeUrlBuilder.Build(installationId) : "";
        _licenseStatusProvider = licenseStatusProvider;
        // The interval only feeds NextUpdateAtText. The actual polling is driven by whoever calls
        // RefreshFromSchedulerAsync.
        _pollingInterval = pollingInterval ?? TimeSpan.FromSeconds(20);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
        RetryCommand = new AsyncRelayCommand(_ => RefreshAsync());
        // The row commands cast their parameter directly, so the view must pass the
        // MessageRowViewModel as the command parameter.
        PublishCommand = new AsyncRelayCommand(p => PublishAsync((MessageRowViewModel)p!));
        RejectCommand = new AsyncRelayCommand(p => RejectAsync((MessageRowViewModel)p!));
        DeleteCommand = new AsyncRelayCommand(p => DeleteAsync((MessageRowViewModel)p!));
        // Each step goes through the clamping setter, so repeated presses settle at the minimum or
        // maximum.
        IncreaseSizeCommand = new RelayCommand(_ => SizePercent += 10);
        DecreaseSizeCommand = new RelayCommand(_ => SizePercent -= 10);
        RestoreSizeCommand = new RelayCommand(_ => SizePercent = 100);
        OpenQrCommand = new RelayCommand(_ => { if (!string.IsNullOrEmpty(_formUrl)) _ui.ShowQrCodePreview(_formUrl, 220); });
        CopyLinkCommand = new RelayCommand(_ => CopyFormLink());
        CopyInstallationIdCommand = new RelayCommand(_ => CopyInstallationId());
    }

    /// <summary>
    /// The authorization and status properties are raised first so the view reflects them before
    /// any network call. The unauthorized branch picks its text by comparing ConnectionStatusText
    /// with a literal, so the two strings must be changed together.
    /// </summary>
    public async Task LoadAsync()
    {
        Raise(nameof(IsAuthorized));
        Raise(nameof(ConnectionStatusText));
        if (IsAuthorized)
            await RefreshAsync();
        else
            StatusText = ConnectionStatusText == "Instalação não cadastrada"
                ? "Esta instalação ainda não foi cadastrada no painel NORROVIO-AI."
                : "Esta instalação ainda não possui acesso às mensagens online.";
    }

    /// <summary>
    /// Entry point for a background scheduler. When there is no application or the dispatcher is
    /// shutting down, it returns a completed task and does not refresh. Otherwise RefreshAsync runs
    /// on the UI thread, and Unwrap makes the returned task finish when the refresh finishes, not
    /// when it is merely queued.
    /// </summary>
    public Task RefreshFromSchedulerAsync(CancellationToken cancellationToken = default)
    {
        // Despacha o refresh na thread de UI.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return Task.CompletedTask;
        return dispatcher.InvokeAsync(async () => await RefreshAsync()).Task.Unwrap();
    }

    private async Task RefreshAsync()
    {
        // This early return and the _refreshing one come before the try, so the finally block does
        // not run and OnConnectionStateChanged is not invoked.
        if (!IsAuthorized)
        {
            StatusText = "Esta instalação ainda não possui acesso às mensagens online.";
            Raise(nameof(ConnectionStatusText));
            return;
        }
        if (_refreshing) return;
        _refreshing = true;
        IsBusy = true;
        Raise(nameof(ConnectionStatusText));
        try
        {
            // The result is judged by LastConnectionState after the call, not by the records. Each
            // failure state returns early and leaves the previous Pending list and timestamp
            // untouched, while the finally still clears the busy state.
            var records = await _service.GetPendingAsync();

            // Falha técnica nunca é exibida como "Nenhuma mensagem pendente": informe a causa real.
            if (_service.LastConnectionState == NetlifyMessagesConnectionState.Offline)
            {
                StatusText = "Não foi possível conectar ao serviço de mensagens.";
                return;
            }
            if (_service.LastConnectionState == NetlifyMessagesConnectionState.Rejected)
            {
                StatusText = "O servidor recusou o InstallationId desta instalação (" + InstallationIdText +
                             "). Envie esse ID à NORROVIO-AI para liberar o acesso às mensagens.";
                return;
            }
            if (_service.LastConnectionState == NetlifyMessagesConnectionState.InstallationNotRegistered)
            {
                StatusText = "Esta instalação ainda não foi cadastrada no painel NORROVIO-AI.";
                return;
            }
            if (_service.LastConnectionState == NetlifyMessagesConnectionState.Error)
            {
                StatusText = "O serviço de mensagens retornou um erro.";
                return;
            }

            // Reconciliação: a imagem em cache só é apagada quando a linha deixa a lista. Linhas já publicadas
            // permanecem na lista mesmo que o servidor não as retorne mais como pendentes.
            var previousCachedIds = Pending.Where(row => row.PhotoPath is not null)
                .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            // Published rows are captured before Clear so they can be put back if the server no
            // longer lists them.
            var retained = Pending.Where(row => row.HasBeenPublished).ToArray();
            Pending.Clear();
            // CreatedAtUtc is compared as an ordinal string. That gives oldest first only when the
            // values share a fixed-width sortable format such as ISO 8601.
            foreach (var record in records.OrderBy(x => x.CreatedAtUtc, StringComparer.Ordinal))
            {
                string? photoPath = null;
                System.Windows.Media.Imaging.BitmapImage? thumbnail = null;
                if (record.Image?.HasImage == true)
                {
                    // Images are fetched one at a time, awaiting each record. A null result leaves
                    // the row without a photo or thumbnail.
                    var fetched = await _service.GetImageAsync(record.Id);
                    if (fetched is not null)
                    {
                        // Save returns the path stored on the row, and the thumbnail is then
                        // loaded from that file.
                        photoPath = MessageImageCache.Save(record.Id, fetched.Value.Content, fetched.Value.ContentType);
                        thumbnail = MessageImageCache.LoadThumbnail(photoPath);
                    }
                }
                Pending.Add(new MessageRowViewModel(record, thumbnail, photoPath));
            }

            // A retained published row is added back only when the server did not return the same
            // Id. Otherwise the freshly built row takes its place. Retained rows end up after the
            // server rows.
            foreach (var row in retained.Where(row => !Pending.Any(current => current.Id == row.Id)))
                Pending.Add(row);

            // Cached images whose Id is gone from the rebuilt list are deleted. For example,
            // cached {a, b} and new rows {b, c} delete only a.
            var activeIds = Pending.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var removedId in previousCachedIds.Where(id => !activeIds.Contains(id)))
                MessageImageCache.Delete(removedId);

            // Set only after a fully successful refresh, so the shown times refer to the last good
            // fetch.
            _lastUpdatedAtUtc = DateTimeOffset.UtcNow;
            StatusText = Pending.Count == 0
                ? "Nenhuma mensagem pendente."
                : $"{Pending.Count} mensagem(ns) pendente(s).";
            Raise(nameof(PendingCountText));
            Raise(nameof(LastUpdatedAtText));
            Raise(nameof(NextUpdateAtText));
        }
        finally
        {
            // Runs even when the service throws: it resets the guard and busy flag and notifies
            // the window after every refresh that got past the guard.
            _refreshing = false;
            IsBusy = false;
            Raise(nameof(ConnectionStatusText));
            Raise(nameof(IsAuthorized));
            OnConnectionStateChanged?.Invoke();
        }
    }

    private async Task PublishAsync(MessageRowViewModel row)
    {
        // Approval and MarkDisplayedAsync are sent only the first time. Later publications of a
        // retained row just show it again on the screen.
        var firstPublication = !row.HasBeenPublished;
        if (firstPublication && !await _service.ApproveAsync(row.Id))
        {
            _ui.ShowMessage("Não foi possível publicar a mensagem. Tente novamente.", true);
            return;
        }
        try
        {
            // Merges the user's current position and size into the stored presentation and
            // validates the result. The with-expression leaves _presentation itself unchanged.
            var settings = (_presentation with { PositionMode = Position, MessageSizePercent = SizePercent }).Validate();
            // O telão exibe a mensagem via ScreenMessage legado derivado de DisplayMessage.
            var displayMessage = new DisplayMessage(
                Id: Guid.NewGuid(),
                MessageText: row.Message,
                Style: settings.Style,
                Position: settings.PositionMode,
                DurationSeconds: settings.DurationSeconds,
                Status: DisplayMessageStatus.Active,
                Source: DisplayMessageSource.Online,
                CreatedAtUtc: DateTimeOffset.UtcNow,
                null,
                PhotoPath: row.PhotoPath,
                PhotoPosition: settings.PhotoPositionMode,
                PhotoSizePercent: settings.PhotoSizePercent,
                MessageSizePercent: settings.MessageSizePercent,
                Presentation: settings);
            // The screen receives the legacy form converted from the DisplayMessage, which gets a
            // new Guid on each publication.
            await _ui.ShowSpecialMessageAsync(displayMessage.ToLegacyScreenMessage());
            if (firstPublication)
                await _service.MarkDisplayedAsync(row.Id);
            // Set only after the screen call and marking succeed. This flag is what keeps the row
            // in the list across later refreshes.
            row.HasBeenPublished = true;
            StatusText = "Mensagem publicada no telão. Ela permanecerá na lista até ser apagada.";
        }
        catch
        {
            StatusText = "Não foi possível publicar a mensagem no telão.";
            // The status text is set first, then the original exception is rethrown to the command
            // that invoked this method.
            throw;
        }
        finally { Raise(nameof(PendingCountText)); }
    }

    private async Task RejectAsync(MessageRowViewModel row)
    {
        // Declining the confirmation returns without contacting the service.
        if (!_ui.ConfirmDestructiveAction("Desaprovar mensagem",
                "Desaprovar esta mensagem e removê-la da fila pendente?"))
            return;
        // The row and its cached image are removed only when the service reports success. On
        // failure the list is left as is and an error dialog is shown.
        if (await _service.RejectAsync(row.Id))
        {
            Pending.Remove(row);
            MessageImageCache.Delete(row.Id);
            StatusText = "Mensagem desaprovada.";
            Raise(nameof(PendingCountText));
        }
        else
            _ui.ShowMessage("Não foi possível desaprovar a mensagem. Tente novamente.", true);
    }

    private async Task DeleteAsync(MessageRowViewModel row)
    {
        if (!_ui.ConfirmDestructiveAction("Apagar mensagem",
                "Apagar esta mensagem definitivamente da fila?"))
            return;
        // Same flow as RejectAsync, using the service's delete call instead.
        if (await _service.DeleteAsync(row.Id))
        {
            Pending.Remove(row);
            MessageImageCache.Delete(row.Id);
            StatusText = "Mensagem apagada.";
            Raise(nameof(PendingCountText));
        }
        else
            _ui.ShowMessage("Não foi possível apagar a mensagem. Tente novamente.", true);
    }

    private void CopyFormLink()
    {
        // Does nothing when there is no installation id, as with the QR command.
        if (string.IsNullOrEmpty(_formUrl)) return;
        try
        {
            System.Windows.Clipboard.SetText(_formUrl);
            StatusText = "Link do formulário copiado.";
        }
        catch { /* Clipboard pode estar bloqueado por outro processo; ignorar sem interromper a tela. */ }
    }

    private void CopyInstallationId()
    {
        try
        {
            System.Windows.Clipboard.SetText(InstallationIdText);
            StatusText = "InstallationId copiado.";
        }
        catch { /* Clipboard pode estar bloqueado por outro processo; ignorar sem interromper a tela. */ }
    }
}
