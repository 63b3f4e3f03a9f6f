/*
 * Edits the overlays shown on the screen output: the logo's look and motion, the QR code for
 * audience messages, the broadcast template image with its video area, and the content and look of
 * special messages. LoadAsync reads the general settings from LocalMvpService into editor
 * properties, mostly Portuguese labels and 0–100 percents. The Build* methods turn these back into
 * validated settings records, mapping labels to enum values or keys and percents to fractions.
 * Each method that writes the general settings takes one shared semaphore, re-reads the settings,
 * replaces only the sections it owns, saves, and then publishes to the screen when the screen is
 * running or an apply was requested. Preview properties scale the same values onto a 960×540
 * preview canvas, while message display, drafts and history go through the interaction service.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.Templates;
using BelriNix.Infrastructure;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class PersonalizationViewModel : ObservableObject
{
    /// <summary>
    /// Reads, saves and publishes the general settings, and supplies the message list for the
    /// history.
    /// </summary>
    private readonly LocalMvpService _service;
    /// <summary>
    /// Handles everything the user sees outside this view model: pickers, message boxes, the
    /// clipboard-free external open, the screen state, and showing or saving special messages.
    /// </summary>
    private readonly IAdminInteractionService _ui;
    /// <summary>
    /// May be null, so every use goes through HasInstallationId, which checks for null before
    /// reading the installation id.
    /// </summary>
    private readonly LicenseViewModel _license;
    /// <summary>
    /// A one-slot gate shared by every settings save. Each save reads the general settings, swaps
    /// its own section and writes the whole record back, so without the gate two overlapping saves
    /// could each write back a copy that lacks the other's change.
    /// </summary>
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    /// <summary>
    /// Editor state kept as the display labels the combo boxes bind to. These labels are only
    /// turned into enum values or stored keys when a settings record is built.
    /// </summary>
    private string _variant = "white", _position = "Superior direito", _movement = "Sem movimento", _movementSpeed = "Normal", _movementDirection = "Automática", _effect = "Sem efeito", _visibilityMode = "Sempre", _message = "", _preview = "", _messagePosition = "Centro da tela", _photoPosition = "Centro da tela", _messageClient = "Sem cliente", _qrPosition = "Inferior direito", _qrCaption = "Escaneie o QR Code e envie sua mensagem para o telão.", _qrBackgroundColor = "#06183B", _qrForegroundColor = "#FFFFFF", _messageStyle = "Elegante", _messageEntrance = "Fade", _messageExit = "Fade", _messageBackgroundColor = "#06183B", _messageTextColor = "#FFFFFF", _messageAccentColor = "#EF2E3A", _photoPath, _broadcastTemplatePath;
    /// <summary>
    /// The persisted path is the template image last written to the settings. The pending path is a
    /// copy made by the picker that has not been saved yet, kept so it can be deleted if it is
    /// replaced or dropped before saving.
    /// </summary>
    private string? _persistedBroadcastTemplatePath, _pendingBroadcastTemplatePath;
    private double _size = 18, _opacity = 80, _positionX = 85, _positionY = 12, _qrPositionX = 72, _qrPositionY = 58, _messagePositionX = 30, _messagePositionY = 20, _photoPositionX = 70, _photoPositionY = 50, _messageWidthPercent = 70;
    private int _effectIntervalSeconds = 4, _displayDurationSeconds = 10, _repeatIntervalSeconds = 60, _duration = 10, _qrOpacityPercent = 100, _qrMargin = 24, _qrCornerRadius = 18, _messageBackgroundOpacity = 88, _messageCornerRadius = 28, _messagePadding = 28;
    /// <summary>
    /// _loading is true only while LoadAsync runs. The LogoEnabled and BroadcastTemplateEnabled
    /// setters check it so that filling the editor does not start a save.
    /// </summary>
    private bool _qrEnabled, _qrShowCaption, _broadcastTemplateEnabled, _logoEnabled, _loading;
    private int _qrSize = QrCodeSettings.DefaultSize, _photoSizePercent = 40, _messageSizePercent = 100;
    /// <summary>
    /// Held as one immutable record and replaced with `with` on every edit, so the four percent
    /// properties below always read a consistent set of values.
    /// </summary>
    private TemplateVideoViewportSettings _templateVideoViewport = TemplateVideoViewportSettings.Default;

    /// <summary>
    /// Both license and messages may be null. Members that use them check for null, through
    /// HasInstallationId or the Messages?. calls.
    /// </summary>
    public PersonalizationViewModel(LocalMvpService service, IAdminInteractionService ui, LicenseViewModel? license, MessageModerationViewModel? messages)
    {
        _service = service; _ui = ui; _license = license!; Messages = messages!;
        // Photo size moves in steps of 5 and message size in steps of 10. The property setters
        // clamp each step to the limits in SpecialScreenMessage, so repeated clicks stop at the
        // bounds.
        IncreasePhotoSizeCommand = new RelayCommand(_ => PhotoSizePercent += 5);
        DecreasePhotoSizeCommand = new RelayCommand(_ => PhotoSizePercent -= 5);
        RestorePhotoSizeCommand = new RelayCommand(_ => PhotoSizePercent = 40);
        IncreaseMessageSizeCommand = new RelayCommand(_ => MessageSizePercent += 10);
        DecreaseMessageSizeCommand = new RelayCommand(_ => MessageSizePercent -= 10);
        RestoreMessageSizeCommand = new RelayCommand(_ => MessageSizePercent = 100);
        // Save and Apply share SaveAsync. Only the flag differs, and it decides whether the saved
        // composition is also published to the screen.
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(false));
        ApplyCommand = new AsyncRelayCommand(_ => SaveAsync(true));
        PreviewMessageCommand = new RelayCommand(_ => PreviewMessage());
        ShowMessageCommand = new AsyncRelayCommand(_ => ShowAsync());
        SaveDraftCommand = new AsyncRelayCommand(_ => SaveDraftAsync());
        ClearMessageCommand = new RelayCommand(_ => ClearMessage());
        RestoreCommand = new RelayCommand(_ => RestoreLogoDefaults());
        PickPhotoCommand = new RelayCommand(_ => PickPhoto());
        // Clearing the photo path raises HasPhoto and MessageError, so the text becomes required
        // again.
        RemovePhotoCommand = new RelayCommand(_ => PhotoPath = null);
        RefreshMessageHistoryCommand = new AsyncRelayCommand(_ => LoadMessageHistoryAsync());
        ReuseMessageCommand = new RelayCommand(p => ReuseMessage(p as MessageHistoryRowViewModel));
        ArchiveMessageCommand = new AsyncRelayCommand(p => ArchiveMessageAsync(p as MessageHistoryRowViewModel));
        // The QR size commands save right away, unlike the photo and message size commands, which
        // only change the editor.
        IncreaseQrSizeCommand = new AsyncRelayCommand(_ => ChangeQrSizeAsync(QrCodeSettings.SizeStep));
        DecreaseQrSizeCommand = new AsyncRelayCommand(_ => ChangeQrSizeAsync(-QrCodeSettings.SizeStep));
        RestoreQrSizeCommand = new AsyncRelayCommand(_ => SetQrSizeAsync(QrCodeSettings.DefaultSize));
        PreviewQrCommand = new RelayCommand(_ => PreviewQr());
        CopyQrLinkCommand = new RelayCommand(_ => CopyQrLink());
        // Without an installation id QrCodeUrl is empty, so the form is opened only once the
        // license reports an id.
        OpenQrFormCommand = new RelayCommand(_ => { if (HasInstallationId) _ui.OpenExternal(QrCodeUrl); });
        SaveBroadcastTemplateCommand = new AsyncRelayCommand(_ => SaveBroadcastTemplateAsync());
        SaveQrSettingsCommand = new AsyncRelayCommand(_ => SaveQrSettingsAsync());
        SaveMessageAppearanceCommand = new AsyncRelayCommand(_ => SaveMessageAppearanceAsync());
        PickBroadcastTemplateCommand = new RelayCommand(_ => PickBroadcastTemplate());
        RemoveBroadcastTemplateCommand = new AsyncRelayCommand(_ => RemoveBroadcastTemplateAsync());
    }

    public MessageModerationViewModel Messages { get; }
    /// <summary>
    /// The option lists are copied from the settings types. The label switches near the end of the
    /// class must accept the same strings, or unknown labels fall back to their defaults.
    /// </summary>
    public ObservableCollection<string> Variants { get; } = new(LogoPresentationSettings.LogoIds);
    public ObservableCollection<string> Positions { get; } = new(Domain.PreviewPosition.Names);
    public ObservableCollection<string> Movements { get; } = new(LogoPresentationSettings.Movements);
    public ObservableCollection<string> Effects { get; } = new(LogoPresentationSettings.Effects);
    public ObservableCollection<string> MovementSpeeds { get; } = new(LogoPresentationSettings.Speeds);
    public ObservableCollection<string> MovementDirections { get; } = new(LogoPresentationSettings.MovementDirections);
    public ObservableCollection<string> VisibilityModes { get; } = new(LogoPresentationSettings.VisibilityModes);
    /// <summary>
    /// These eight labels are the ones PositionValue and QrPositionValue map. Any other text is
    /// saved as the default corner.
    /// </summary>
    public ObservableCollection<string> ScreenPositions { get; } = new(
    [
        "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito",
        "Centro superior", "Centro inferior", "Centro da tela", "Posição personalizada"
    ]);
    public IReadOnlyList<string> MessageStyles => MessagePresentationSettings.Styles;
    public IReadOnlyList<string> MessageAnimations => MessagePresentationSettings.Animations;
    public ObservableCollection<MessageHistoryRowViewModel> MessageHistory { get; } = [];

    public bool LogoEnabled
    {
        get => _logoEnabled;
        set
        {
            // Turning the logo on or off saves at once. SaveLogoVisibilityAsync runs without being
            // awaited, so the setter returns right away, and no save starts while LoadAsync is
            // filling the editor.
            if (Set(ref _logoEnabled, value) && !_loading)
                _ = SaveLogoVisibilityAsync();
        }
    }

    public string Variant { get => _variant; set => Set(ref _variant, value); }
    public string Position
    {
        get => _position;
        set
        {
            // IsCustomPosition depends only on this label, so it is raised here and the X/Y inputs
            // can show or hide.
            if (Set(ref _position, value))
                Raise(nameof(IsCustomPosition));
        }
    }
    public bool IsCustomPosition => Position == "Posição personalizada";

    public double PositionXPercent
    {
        get => _positionX;
        set
        {
            // Values outside 0–100 are clamped before they are stored, so a typed 150 is kept as
            // 100 and then raises the margin change.
            if (Set(ref _positionX, Math.Clamp(value, 0, 100)))
                Raise(nameof(PreviewLogoMargin));
        }
    }

    public double PositionYPercent
    {
        get => _positionY;
        set
        {
            if (Set(ref _positionY, Math.Clamp(value, 0, 100)))
                Raise(nameof(PreviewLogoMargin));
        }
    }

    /// <summary>
    /// Places the logo preview on the 960×540 canvas. With Size 18 the preview is 180 wide, so X
    /// 85% gives (960−180)×0.85 = 663 and Y 12% gives (540−180)×0.12 = 43.2. Presets use a fixed 35
    /// margin and let the view's alignment place the logo.
    /// </summary>
    public Thickness PreviewLogoMargin => IsCustomPosition
        ? new Thickness(Math.Max(0, (960 - PreviewWidth) * PositionXPercent / 100), Math.Max(0, (540 - PreviewWidth) * PositionYPercent / 100), 0, 0)
        : new Thickness(35);

    public double Size
    {
        get => _size;
        set
        {
            // Size is a percent kept within 5–40. It drives PreviewWidth, which is Size×10, and
            // therefore the custom margin too, so both are raised.
            if (Set(ref _size, Math.Clamp(value, 5, 40)))
            {
                Raise(nameof(PreviewWidth));
                Raise(nameof(PreviewLogoMargin));
            }
        }
    }
    public double Opacity
    {
        get => _opacity;
        set
        {
            // Opacity stays within 10–100 so the logo never becomes fully invisible. The preview
            // uses it as a 0.1–1 fraction.
            if (Set(ref _opacity, Math.Clamp(value, 10, 100)))
                Raise(nameof(PreviewOpacity));
        }
    }
    public double PreviewWidth => Size * 10;
    public double PreviewOpacity => Opacity / 100;
    public string Movement { get => _movement; set => Set(ref _movement, value); }
    public string MovementSpeed { get => _movementSpeed; set => Set(ref _movementSpeed, value); }
    public string MovementDirection { get => _movementDirection; set => Set(ref _movementDirection, value); }
    public string Effect { get => _effect; set => Set(ref _effect, value); }
    /// <summary>
    /// Clamped to 2–120 seconds. The 2–86,400 limits below allow from two seconds up to one day.
    /// </summary>
    public int EffectIntervalSeconds { get => _effectIntervalSeconds; set => Set(ref _effectIntervalSeconds, Math.Clamp(value, 2, 120)); }
    public string VisibilityMode
    {
        get => _visibilityMode;
        set
        {
            if (Set(ref _visibilityMode, value))
                Raise(nameof(IsTimedVisibility));
        }
    }
    /// <summary>
    /// Only this label makes SaveAsync store the display and repeat durations. Every other mode
    /// stores 0 for both.
    /// </summary>
    public bool IsTimedVisibility => VisibilityMode == "Temporizada";
    public int DisplayDurationSeconds { get => _displayDurationSeconds; set => Set(ref _displayDurationSeconds, Math.Clamp(value, 2, 86_400)); }
    public int RepeatIntervalSeconds { get => _repeatIntervalSeconds; set => Set(ref _repeatIntervalSeconds, Math.Clamp(value, 2, 86_400)); }
    public string Message
    {
        get => _message;
        set
        {
            // Text longer than 300 characters is rejected entirely, not cut short, so the old
            // value stays. Compare QrCaption, which truncates.
            if (value.Length <= 300 && Set(ref _message, value))
            {
                Raise(nameof(MessageCount));
                Raise(nameof(MessageError));
                Raise(nameof(PreviewMessageText));
            }
        }
    }
    public string MessageCount => $"{Message.Length}/300";
    /// <summary>
    /// Empty when there is text or a photo. A message with only a photo is accepted, and only
    /// whitespace with no photo gets the prompt.
    /// </summary>
    public string MessageError => string.IsNullOrWhiteSpace(Message) && !HasPhoto ? "Informe a mensagem ou selecione uma foto." : "";
    public string MessagePreview { get => _preview; private set => Set(ref _preview, value); }
    public int Duration { get => _duration; set => Set(ref _duration, Math.Clamp(value, 5, 60)); }
    public string Status { get; private set; } = "Carregando";
    /// <summary>
    /// Blank or whitespace input is stored as "Sem cliente", so Build never receives an empty
    /// client.
    /// </summary>
    public string MessageClient { get => _messageClient; set => Set(ref _messageClient, string.IsNullOrWhiteSpace(value) ? "Sem cliente" : value); }
    public int MessageHistoryCount => MessageHistory.Count;
    public string MessagePosition { get => _messagePosition; set { if (Set(ref _messagePosition, value)) { Raise(nameof(IsCustomMessagePosition)); Raise(nameof(PreviewMessageMargin)); } } }
    public bool IsCustomMessagePosition => MessagePosition == "Posição personalizada";
    public double MessagePositionXPercent { get => _messagePositionX; set { if (Set(ref _messagePositionX, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewMessageMargin)); } }
    public double MessagePositionYPercent { get => _messagePositionY; set { if (Set(ref _messagePositionY, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewMessageMargin)); } }
    public double MessageWidthPercent { get => _messageWidthPercent; set { if (Set(ref _messageWidthPercent, Math.Clamp(value, 20, 95))) { Raise(nameof(PreviewMessageWidth)); Raise(nameof(PreviewMessageMargin)); } } }
    public string MessageStyle { get => _messageStyle; set => Set(ref _messageStyle, value); }
    public string MessageEntranceAnimation { get => _messageEntrance; set => Set(ref _messageEntrance, value); }
    public string MessageExitAnimation { get => _messageExit; set => Set(ref _messageExit, value); }
    public string MessageBackgroundColor { get => _messageBackgroundColor; set => Set(ref _messageBackgroundColor, value); }
    public string MessageTextColor { get => _messageTextColor; set => Set(ref _messageTextColor, value); }
    public string MessageAccentColor { get => _messageAccentColor; set => Set(ref _messageAccentColor, value); }
    public int MessageBackgroundOpacityPercent { get => _messageBackgroundOpacity; set { if (Set(ref _messageBackgroundOpacity, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewMessageOpacity)); } }
    public int MessageCornerRadius { get => _messageCornerRadius; set { if (Set(ref _messageCornerRadius, Math.Clamp(value, 0, 80))) Raise(nameof(PreviewMessageCornerRadius)); } }
    public int MessagePadding { get => _messagePadding; set { if (Set(ref _messagePadding, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewMessagePadding)); } }
    public double PreviewMessageWidth => 960 * MessageWidthPercent / 100;
    /// <summary>
    /// Custom message placement on the canvas. Width 70% gives 960×0.7 = 672, X 30% gives
    /// (960−672)×0.3 = 86.4, and Y 20% gives (540−90)×0.2 = 90, with 90 used as the reserved box
    /// height.
    /// </summary>
    public Thickness PreviewMessageMargin => IsCustomMessagePosition ? new Thickness(Math.Max(0, (960 - PreviewMessageWidth) * MessagePositionXPercent / 100), Math.Max(0, (540 - 90) * MessagePositionYPercent / 100), 0, 0) : new Thickness(28);
    public string PreviewMessageText => string.IsNullOrWhiteSpace(Message) ? "Sua mensagem aparecerá aqui" : Message;
    /// <summary>
    /// The preview never drops below 0.2 opacity, so at 10% the box is still drawn at 0.2 and stays
    /// visible while it is edited.
    /// </summary>
    public double PreviewMessageOpacity => Math.Max(.2, MessageBackgroundOpacityPercent / 100.0);
    public CornerRadius PreviewMessageCornerRadius => new(MessageCornerRadius);
    /// <summary>
    /// The preview uses half the padding, capped at 24. A padding of 28 shows as 14, and 60 shows
    /// as 24.
    /// </summary>
    public Thickness PreviewMessagePadding => new(Math.Min(24, MessagePadding / 2.0));
    /// <summary>
    /// A base of 19 scaled by the size percent, so 150% gives 28.5.
    /// </summary>
    public double PreviewMessageFontSize => 19 * MessageSizePercent / 100.0;
    /// <summary>
    /// Only PickPhoto, ClearMessage, ReuseMessage and the remove command set the path. It changes
    /// whether the message text is required, so MessageError is raised too.
    /// </summary>
    public string? PhotoPath { get => _photoPath; private set { if (Set(ref _photoPath, value)) { Raise(nameof(HasPhoto)); Raise(nameof(MessageError)); } } }
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoPath);
    public string PhotoPosition { get => _photoPosition; set { if (Set(ref _photoPosition, value)) Raise(nameof(IsCustomPhotoPosition)); } }
    public bool IsCustomPhotoPosition => PhotoPosition == "Posição personalizada";
    public double PhotoPositionXPercent { get => _photoPositionX; set => Set(ref _photoPositionX, Math.Clamp(value, 0, 100)); }
    public double PhotoPositionYPercent { get => _photoPositionY; set => Set(ref _photoPositionY, Math.Clamp(value, 0, 100)); }
    public int PhotoSizePercent { get => _photoSizePercent; set => Set(ref _photoSizePercent, Math.Clamp(value, SpecialScreenMessage.MinPhotoSizePercent, SpecialScreenMessage.MaxPhotoSizePercent)); }
    public int MessageSizePercent { get => _messageSizePercent; set { if (Set(ref _messageSizePercent, Math.Clamp(value, SpecialScreenMessage.MinMessageSizePercent, SpecialScreenMessage.MaxMessageSizePercent))) Raise(nameof(PreviewMessageFontSize)); } }
    public RelayCommand IncreasePhotoSizeCommand { get; }
    public RelayCommand DecreasePhotoSizeCommand { get; }
    public RelayCommand RestorePhotoSizeCommand { get; }
    public RelayCommand IncreaseMessageSizeCommand { get; }
    public RelayCommand DecreaseMessageSizeCommand { get; }
    public RelayCommand RestoreMessageSizeCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    /// <summary>
    /// Two command properties are declared on this line.
    /// </summary>
    public RelayCommand PreviewMessageCommand { get; }       public AsyncRelayCommand ShowMessageCommand { get; }
    public AsyncRelayCommand SaveDraftCommand { get; }
    public RelayCommand ClearMessageCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand PickPhotoCommand { get; }
    public RelayCommand RemovePhotoCommand { get; }
    public AsyncRelayCommand RefreshMessageHistoryCommand { get; }
    public RelayCommand ReuseMessageCommand { get; }
    public AsyncRelayCommand ArchiveMessageCommand { get; }
    public AsyncRelayCommand IncreaseQrSizeCommand { get; }
    public AsyncRelayCommand DecreaseQrSizeCommand { get; }
    public AsyncRelayCommand RestoreQrSizeCommand { get; }
    public RelayCommand PreviewQrCommand { get; }
    public RelayCommand CopyQrLinkCommand { get; }
    public RelayCommand OpenQrFormCommand { get; }
    /// <summary>
    /// Changing the toggle saves the QR settings at once, and this setter does not check _loading.
    /// LoadAsync therefore writes _qrEnabled directly instead of going through it.
    /// </summary>
    public bool QrCodeEnabled { get => _qrEnabled; set { if (Set(ref _qrEnabled, value)) _ = SaveQrSettingsAsync(); } }
    /// <summary>
    /// Private, and only changed through SetQrSizeAsync, which clamps and saves. The size also
    /// decides the generated preview image, so QrPreviewSource is raised along with the preview
    /// geometry.
    /// </summary>
    public int QrCodeSize { get => _qrSize; private set { if (Set(ref _qrSize, value)) { Raise(nameof(PreviewQrImageSize)); Raise(nameof(PreviewQrBoxSize)); Raise(nameof(PreviewQrMargin)); Raise(nameof(QrPreviewSource)); } } }
    public string QrCodePosition { get => _qrPosition; set { if (Set(ref _qrPosition, value)) { Raise(nameof(IsCustomQrPosition)); Raise(nameof(PreviewQrMargin)); } } }
    public bool IsCustomQrPosition => QrCodePosition == "Posição personalizada";
    public double QrPositionXPercent { get => _qrPositionX; set { if (Set(ref _qrPositionX, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewQrMargin)); } }
    public double QrPositionYPercent { get => _qrPositionY; set { if (Set(ref _qrPositionY, Math.Clamp(value, 0, 100))) Raise(nameof(PreviewQrMargin)); } }
    public int QrOpacityPercent { get => _qrOpacityPercent; set { if (Set(ref _qrOpacityPercent, Math.Clamp(value, 10, 100))) Raise(nameof(PreviewQrOpacity)); } }
    public bool QrShowCaption { get => _qrShowCaption; set => Set(ref _qrShowCaption, value); }
    /// <summary>
    /// Captions over 160 characters are cut to their first 160, so a 200-character paste keeps 160.
    /// </summary>
    public string QrCaption { get => _qrCaption; set => Set(ref _qrCaption, value.Length <= 160 ? value : value[..160]); }
    public int QrMargin { get => _qrMargin; set { if (Set(ref _qrMargin, Math.Clamp(value, 0, 200))) Raise(nameof(PreviewQrMargin)); } }
    public int QrCornerRadius { get => _qrCornerRadius; set { if (Set(ref _qrCornerRadius, Math.Clamp(value, 0, 80))) Raise(nameof(PreviewQrCornerRadius)); } }
    public string QrBackgroundColor { get => _qrBackgroundColor; set => Set(ref _qrBackgroundColor, value); }
    public string QrForegroundColor { get => _qrForegroundColor; set => Set(ref _qrForegroundColor, value); }
    public double PreviewQrOpacity => QrOpacityPercent / 100.0;
    public double PreviewQrImageSize => QrCodeSize / 2.0;
    public double PreviewQrBoxSize => PreviewQrImageSize + 34;
    public CornerRadius PreviewQrCornerRadius => new(QrCornerRadius / 2.0);
    /// <summary>
    /// The custom QR box keeps 30 px clear at the bottom for the caption. At size 240 the image is
    /// 120 and the box 154, so X 72% gives (960−154)×0.72 = 580.32 and Y 58% gives
    /// (540−154−30)×0.58 = 206.48. Presets use half the configured margin, never less than 12, so a
    /// margin of 24 gives 12.
    /// </summary>
    public Thickness PreviewQrMargin => IsCustomQrPosition ? new Thickness(Math.Max(0, (960 - PreviewQrBoxSize) * QrPositionXPercent / 100), Math.Max(0, (540 - PreviewQrBoxSize - 30) * QrPositionYPercent / 100), 0, 0) : new Thickness(Math.Max(12, QrMargin / 2.0));
    public ImageSource? QrPreviewSource
    {
        get
        {
            // Returns null with no installation id or URL. Any failure while creating the image
            // also gives null, so the preview shows nothing instead of throwing during binding.
            if (!HasInstallationId || string.IsNullOrWhiteSpace(QrCodeUrl)) return null;
            try { return QrCodeImageFactory.GetOrCreate(QrCodeUrl, QrCodeSize); }
            catch { return null; }
        }
    }
    public int QrCodeMinSize => QrCodeSettings.MinSize;
    public int QrCodeMaxSize => QrCodeSettings.MaxSize;
    /// <summary>
    /// An empty Guid counts as not yet identified. Every QR action checks this first.
    /// </summary>
    public bool HasInstallationId => _license is not null && _license.Current.InstallationId != Guid.Empty;
    public string QrCodeUrl => HasInstallationId ? MessageQrCodeUrlBuilder.Build(_license.Current.InstallationId) : "";
    public bool BroadcastTemplateEnabled
    {
        get => _broadcastTemplateEnabled;
        set
        {
            // Turning the template on without an image is refused. Raising
            // BroadcastTemplateEnabled while the field is still unchanged makes the bound toggle
            // read false again and spring back.
            if (value && !HasBroadcastTemplate)
            {
                Status = "Selecione uma imagem antes de exibir o template";
                Raise(nameof(Status));
                Raise(nameof(BroadcastTemplateEnabled));
                return;
            }
            // A real change saves the template at once unless LoadAsync is running.
            if (Set(ref _broadcastTemplateEnabled, value) && !_loading)
                _ = SaveBroadcastTemplateAsync();
        }
    }
    public string BroadcastTemplateName => "NORROVIO PLAYER — Institucional";
    public AsyncRelayCommand SaveBroadcastTemplateCommand { get; }
    public AsyncRelayCommand SaveQrSettingsCommand { get; }
    public AsyncRelayCommand SaveMessageAppearanceCommand { get; }
    public RelayCommand PickBroadcastTemplateCommand { get; }
    public AsyncRelayCommand RemoveBroadcastTemplateCommand { get; }
    public string? BroadcastTemplatePath
    {
        get => _broadcastTemplatePath;
        private set { if (Set(ref _broadcastTemplatePath, value)) Raise(nameof(HasBroadcastTemplate)); }
    }
    public bool HasBroadcastTemplate => !string.IsNullOrWhiteSpace(BroadcastTemplatePath);

    public double TemplateViewportXPercent
    {
        get => _templateVideoViewport.ViewportX * 100;
        // X is clamped to [0, 1 − width] so the area never passes the right edge. With width 0.5,
        // entering 70 stores 0.5 and reads back as 50.
        set { _templateVideoViewport = _templateVideoViewport with { ViewportX = Math.Clamp(value / 100, 0, 1 - _templateVideoViewport.ViewportWidth) }; RaiseTemplateViewport(); }
    }

    public double TemplateViewportYPercent
    {
        get => _templateVideoViewport.ViewportY * 100;
        // Same rule as X: Y may not go past 1 − height.
        set { _templateVideoViewport = _templateVideoViewport with { ViewportY = Math.Clamp(value / 100, 0, 1 - _templateVideoViewport.ViewportHeight) }; RaiseTemplateViewport(); }
    }

    public double TemplateViewportWidthPercent
    {
        get => _templateVideoViewport.ViewportWidth * 100;
        // Width is kept between 0.05 and 1 − X. X is at most 1 − width and width is at least 0.05,
        // so X stays at or below 0.95 and this upper bound stays at least 0.05. Math.Clamp needs
        // that, since it throws when min is greater than max. Widening after moving the area right
        // is therefore capped by the current X.
        set { _templateVideoViewport = _templateVideoViewport with { ViewportWidth = Math.Clamp(value / 100, .05, 1 - _templateVideoViewport.ViewportX) }; RaiseTemplateViewport(); }
    }

    public double TemplateViewportHeightPercent
    {
        get => _templateVideoViewport.ViewportHeight * 100;
        set { _templateVideoViewport = _templateVideoViewport with { ViewportHeight = Math.Clamp(value / 100, .05, 1 - _templateVideoViewport.ViewportY) }; RaiseTemplateViewport(); }
    }

    /// <summary>
    /// The one in-memory template video area, which Configurações edits too, so that neither tab's
    /// save writes back an older copy over what the other saved.
    /// </summary>
    internal TemplateVideoViewportSettings TemplateVideoViewport { get => _templateVideoViewport; set { _templateVideoViewport = value; RaiseTemplateViewport(); } }

    /// <summary>
    /// Maps the viewport fractions onto the 960×540 preview canvas. X 0.1 gives a left edge of 96,
    /// and height 0.5 gives 270.
    /// </summary>
    public double PreviewTemplateViewportLeft => 960 * _templateVideoViewport.ViewportX;
    public double PreviewTemplateViewportTop => 540 * _templateVideoViewport.ViewportY;
    public double PreviewTemplateViewportWidth => 960 * _templateVideoViewport.ViewportWidth;
    public double PreviewTemplateViewportHeight => 540 * _templateVideoViewport.ViewportHeight;
    public Thickness PreviewTemplateViewportMargin => new(PreviewTemplateViewportLeft, PreviewTemplateViewportTop, 0, 0);

    public async Task LoadAsync()
    {
        // Set before the first await and cleared in finally, so the auto-saving setters stay quiet
        // for the whole load even when it fails. Exceptions still reach the caller.
        _loading = true;
        try
        {
            var general = await _service.GetGeneralAsync();
            // With no stored logo settings, defaults are built and passed through Validate like
            // stored data. The editor therefore always starts from a validated record.
            var presentation = (general.LogoPresentation ?? new LogoPresentationSettings("complete", LogoPositionMode.TopRight, .85, .12, 18, 80, LogoMovementType.None, "Normal", "Automática", LogoEffectType.None, 4, "Sempre", 0, 0, true)).Validate();
            Variant = presentation.LogoId;
            Position = PositionLabel(presentation.PositionMode);
            PositionXPercent = presentation.PositionX * 100;
            PositionYPercent = presentation.PositionY * 100;
            Size = presentation.SizePercent; Opacity = presentation.OpacityPercent;
            Movement = MovementLabel(presentation.MovementType);
            MovementSpeed = presentation.MovementSpeed;
            MovementDirection = presentation.MovementDirection;
            Effect = EffectLabel(presentation.EffectType);
            EffectIntervalSeconds = presentation.EffectIntervalSeconds;
            // Durations are stored as 0 when visibility is not timed. Zero or negative values are
            // replaced with 10 and 60 so that switching to timed mode shows usable numbers.
            VisibilityMode = presentation.VisibilityMode; DisplayDurationSeconds = presentation.DisplayDurationSeconds > 0 ? presentation.DisplayDurationSeconds : 10; RepeatIntervalSeconds = presentation.RepeatIntervalSeconds > 0 ? presentation.RepeatIntervalSeconds : 60;
            // Written to the field so it can be raised with the others in the batch below.
            _logoEnabled = presentation.IsEnabled;
            var qr = (general.QrCode ?? new QrCodeSettings(false, QrCodeSettings.DefaultSize, "BottomRight", 24, 24, "", .72, .58, 100, true,
                "Escaneie o QR Code e envie sua mensagem para o telão.", "#06183B", "#FFFFFF", 24, 10)).Validate();
            // The QR fields bypass their setters. The QrCodeEnabled and QrCodeSize setters would
            // start a save, or regenerate the preview on each assignment. The batch raise below
            // then refreshes the bindings once.
            _qrEnabled = qr.Enabled;
            _qrSize = qr.Size;
            _qrPosition = QrPositionLabel(qr.Position);
            _qrPositionX = qr.PositionX * 100;
            _qrPositionY = qr.PositionY * 100;
            _qrOpacityPercent = qr.OpacityPercent;
            _qrShowCaption = qr.ShowCaption;
            _qrCaption = qr.Caption;
            _qrBackgroundColor = qr.BackgroundColor;
            _qrForegroundColor = qr.ForegroundColor;
            _qrMargin = qr.Margin;
            _qrCornerRadius = qr.CornerRadius;
            var template = (general.BroadcastTemplate ?? BroadcastTemplateSettings.Default).Validate();
            _broadcastTemplateEnabled = template.Enabled;
            _broadcastTemplatePath = template.ImagePath;
            // The loaded image is the persisted one, and nothing is pending yet. This pair decides
            // which copied files later saves may delete.
            _persistedBroadcastTemplatePath = template.ImagePath;
            _pendingBroadcastTemplatePath = null;
            // Older settings without a separate video area fall back to the viewport and overlap
            // values stored in the template itself.
            _templateVideoViewport = (general.TemplateVideoViewport ?? new TemplateVideoViewportSettings(
                template.ViewportX, template.ViewportY, template.ViewportWidth, template.ViewportHeight,
                template.OverlapLeft, template.OverlapTop, template.OverlapRight, template.OverlapBottom, 4, 12,
                "Automático")).Validate();
            var messagePresentation = (general.MessagePresentation ?? new MessagePresentationSettings(
                "Centro da tela", .15, .35, 70, "Centro da tela", .30, .20, 40, 100, 12, "Elegante", "Fade", "Fade",
                "#06183B", "#FFFFFF", "#EF2E3A", 88, 18, 24)).Validate();
            ApplyMessagePresentationToEditor(messagePresentation);
            // The message list gets the same appearance that the editor shows, so both render
            // messages alike.
            Messages?.ApplyPresentationSettings(messagePresentation);
            // These names are raised by hand because the values above were written to fields.
            foreach (var p in new[] { "LogoEnabled", "QrCodeEnabled", "QrCodeSize", "QrCodePosition", "IsCustomQrPosition", "QrPositionXPercent", "QrPositionYPercent", "QrOpacityPercent", "PreviewQrOpacity", "PreviewQrMargin", "PreviewQrCornerRadius", "QrShowCaption", "QrCaption", "QrBackgroundColor", "QrForegroundColor", "QrMargin", "QrCornerRadius", "QrCodeUrl", "QrPreviewSource", "HasInstallationId", "BroadcastTemplateEnabled", "BroadcastTemplatePath", "HasBroadcastTemplate" })
                Raise(p);
            RaiseTemplateViewport();
            // History is loaded before the message list. LoadMessageHistoryAsync reports its own
            // errors, so a history failure does not stop the message list from loading.
            await LoadMessageHistoryAsync();
            if (Messages is not null)
                await Messages.LoadAsync();
        }
        finally { _loading = false; }
    }

    private void PickPhoto()
    {
        var path = _ui.PickPhoto();
        // A cancelled picker returns null and leaves the current photo unchanged.
        if (path is not null) PhotoPath = path;
    }

    /// <summary>
    /// Steps by QrCodeSettings.SizeStep within the min and max limits, then saves.
    /// </summary>
    private async Task ChangeQrSizeAsync(int delta) => await SetQrSizeAsync(Math.Clamp(QrCodeSize + delta, QrCodeSettings.MinSize, QrCodeSettings.MaxSize));
    private async Task SetQrSizeAsync(int size)
    {
        // Clamped again because the restore command passes a size directly instead of going
        // through ChangeQrSizeAsync.
        QrCodeSize = Math.Clamp(size, QrCodeSettings.MinSize, QrCodeSettings.MaxSize);
        await SaveQrSettingsAsync();
    }

    /// <summary>
    /// Exceptions are not caught here and reach whatever awaits this method. When the toggle setter
    /// starts it, the task is discarded.
    /// </summary>
    private async Task SaveQrSettingsAsync()
    {
        await _settingsGate.WaitAsync();
        try
        {
            // Reads fresh settings under the gate and replaces only the QR section, keeping
            // changes that other tabs saved meanwhile.
            var general = await _service.GetGeneralAsync();
            var qr = BuildQrSettings(general.QrCode);
            await _service.SaveGeneralAsync(general with { QrCode = qr });
            // Publishing happens only while the screen runs. Otherwise the change waits in the
            // saved settings.
            if (_ui.IsScreenRunning)
            {
                var config = await _service.PublishAsync();
                await _ui.ApplyScreenAsync(config);
            }
            Status = QrCodeEnabled ? "QR Code ativado no telão" : "QR Code desativado";
            Raise(nameof(Status));
        }
        finally { _settingsGate.Release(); }
    }

    /// <summary>
    /// Applies to the screen only when it is running, then reports the logo's new state in Status.
    /// </summary>
    private async Task SaveLogoVisibilityAsync()
    {
        try
        {
            // SaveAsync saves the whole composition, not just the toggle, so other unsaved logo
            // edits are written as well.
            await SaveAsync(_ui.IsScreenRunning);
            Status = LogoEnabled ? "Logo exibida no telão" : "Logo ocultada do telão";
            Raise(nameof(Status));
        }
        catch (Exception ex)
        {
            Status = "Não foi possível alterar a logo";
            Raise(nameof(Status));
            _ui.ShowMessage(ex.Message, true);
        }
    }

    private void PreviewQr()
    {
        if (!HasInstallationId)
        {
            _ui.ShowMessage("Aguarde a identificação da instalação para pré-visualizar o QR Code.", true);
            return;
        }
        _ui.ShowQrCodePreview(QrCodeUrl, QrCodeSize);
    }

    private void CopyQrLink()
    {
        if (!HasInstallationId) return;
        // Any clipboard failure is ignored and Status is left unchanged.
        try { System.Windows.Clipboard.SetText(QrCodeUrl); Status = "Link copiado"; Raise(nameof(Status)); } catch { }
    }

    /// <summary>
    /// Builds a fresh message with a new id and the current time on every call, so preview, show
    /// and draft each create a separate record. Runs of whitespace in the text collapse to single
    /// spaces, so "  Hi   there " becomes "Hi there". Validate's ArgumentException is what the
    /// callers show as a field error.
    /// </summary>
    private SpecialScreenMessage Build()
    {
        var presentation = BuildMessagePresentation();
        return new SpecialScreenMessage(Guid.NewGuid(), MessageClient, "", null, SpecialMessageType.FreeMessage,
            "Mensagem livre", string.Join(' ', (Message ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)),
            presentation.Style, presentation.PositionMode, presentation.DurationSeconds,
            presentation.EntranceAnimation, presentation.ExitAnimation, null,
            ShowToastAnimation: false, ScheduledAt: null, RepeatCount: 1, RepeatIntervalMinutes: 0,
            Status: SpecialMessageStatus.Pending, CreatedAt: DateTimeOffset.UtcNow, PhotoPath: PhotoPath,
            PhotoPositionMode: presentation.PhotoPositionMode, PhotoSizePercent: presentation.PhotoSizePercent,
            MessageSizePercent: presentation.MessageSizePercent, Presentation: presentation).Validate();
    }

    private void PreviewMessage()
    {
        // Only validation errors are caught. The preview shows FinalMessage as the message type
        // produces it, which may differ from the typed text.
        try { MessagePreview = Build().FinalMessage; Status = "Visualização pronta"; Raise(nameof(Status)); }
        catch (ArgumentException ex) { _ui.ShowMessage(ex.Message, true); Raise(nameof(MessageError)); }
    }

    private async Task ShowAsync()
    {
        try
        {
            // History is reloaded after a successful show so the new record appears in the list.
            await _ui.ShowSpecialMessageAsync(Build());
            await LoadMessageHistoryAsync();
            Status = "Mensagem exibida e registrada"; Raise(nameof(Status));
        }
        catch (ArgumentException ex) { _ui.ShowMessage(ex.Message, true); Status = "Revise os campos da mensagem"; Raise(nameof(Status)); }
        catch (InvalidOperationException) { Status = "Inicie o telão antes de exibir a mensagem"; Raise(nameof(Status)); }
        catch (Exception ex) { Status = "Não foi possível exibir a mensagem"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
    }

    private async Task SaveDraftAsync()
    {
        // Drafts are built and validated like a shown message, so an invalid draft cannot be
        // saved.
        try { await _ui.SaveMessageDraftAsync(Build()); await LoadMessageHistoryAsync(); Status = "Rascunho salvo no histórico"; Raise(nameof(Status)); }
        catch (ArgumentException ex) { Status = "Revise os campos da mensagem"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
        catch (Exception ex) { Status = "Não foi possível salvar o rascunho"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
    }

    private void ClearMessage()
    {
        // The text goes through its setter so the counter, error and preview text refresh.
        // Clearing the photo makes the error show again.
        Message = "";
        MessagePreview = "";
        PhotoPath = null;
        Status = "Campos limpos"; Raise(nameof(Status));
    }

    private async Task LoadMessageHistoryAsync()
    {
        try
        {
            // The list is cleared only after the fetch succeeds, so a failed load leaves the old
            // rows in place.
            var messages = await _service.GetMessagesAsync();
            MessageHistory.Clear();
            // At most the first 100 messages in the order the service returns are shown.
            foreach (var message in messages.Take(100))
                MessageHistory.Add(new MessageHistoryRowViewModel(message));
            Raise(nameof(MessageHistoryCount));
        }
        catch (Exception ex)
        {
            Status = "Não foi possível carregar o histórico";
            Raise(nameof(Status));
            // Only the exception's type name is logged, not its message.
            Trace.TraceWarning("MESSAGE_HISTORY_LOAD_FAILED: {0}", ex.GetType().Name);
        }
    }

    private void ReuseMessage(MessageHistoryRowViewModel? row)
    {
        if (row is null) return;
        MessageClient = row.Client;
        // The final text is loaded as the new message. The setter drops texts over 300 characters,
        // and in that case the previous text stays.
        Message = row.Message.FinalMessage;
        ApplyMessagePresentationToEditor(row.Message.EffectivePresentation);
        // The photo is reused only if the file still exists on disk, so a moved or deleted photo
        // is dropped instead of failing later.
        PhotoPath = row.Message.HasPhoto && File.Exists(row.Message.PhotoPath) ? row.Message.PhotoPath : null;
        MessagePreview = row.Message.FinalMessage;
        Status = "Mensagem carregada para nova exibição";
        Raise(nameof(Status));
    }

    private async Task ArchiveMessageAsync(MessageHistoryRowViewModel? row)
    {
        if (row is null) return;
        // Archiving saves a copy of the record with Archived status through the draft path, then
        // reloads the history.
        try { await _ui.SaveMessageDraftAsync(row.Message with { Status = SpecialMessageStatus.Archived }); await LoadMessageHistoryAsync(); Status = "Mensagem arquivada"; Raise(nameof(Status)); }
        catch (Exception ex) { Status = "Não foi possível arquivar a mensagem"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
    }

    private void PickBroadcastTemplate()
    {
        var path = _ui.PickBroadcastTemplate();
        if (path is null) return;
        try
        {
            // Validates the picked image and copies it into app storage, using the returned path
            // from then on. If that throws, the editor and files stay as they were.
            var stored = BroadcastTemplateImageValidator.ValidateAndCopy(path);
            // A copy picked earlier but never saved is deleted first, so picking several times
            // before saving leaves only the latest copy. The persisted image is kept.
            TryDeleteOwnedBroadcastTemplate(_pendingBroadcastTemplatePath);
            _pendingBroadcastTemplatePath = stored;
            BroadcastTemplatePath = stored;
            Status = "Template selecionado"; Raise(nameof(Status));
        }
        catch (Exception ex) { _ui.ShowMessage(ex.Message, true); }
    }

    private async Task RemoveBroadcastTemplateAsync()
    {
        // Captures the enabled flag, the path and the pending copy so all three can be restored if
        // the save fails.
        var previousEnabled = _broadcastTemplateEnabled;
        var previousPath = BroadcastTemplatePath;
        var pendingPath = _pendingBroadcastTemplatePath;
        // The field is cleared directly because the setter would start its own save. The explicit
        // save below does the work.
        _broadcastTemplateEnabled = false; Raise(nameof(BroadcastTemplateEnabled));
        BroadcastTemplatePath = null;
        // SaveBroadcastTemplateAsync returns false only when the settings could not be saved. A
        // failed publish still counts as saved.
        if (!await SaveBroadcastTemplateAsync())
        {
            _broadcastTemplateEnabled = previousEnabled;
            BroadcastTemplatePath = previousPath;
            _pendingBroadcastTemplatePath = pendingPath;
            Raise(nameof(BroadcastTemplateEnabled));
        }
        else if (!string.Equals(pendingPath, _persistedBroadcastTemplatePath, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteOwnedBroadcastTemplate(pendingPath);
        }
    }

    /// <summary>
    /// Returns true once the settings are written, even if publishing to the screen then fails.
    /// Callers use false to roll back their edits.
    /// </summary>
    private async Task<bool> SaveBroadcastTemplateAsync()
    {
        await _settingsGate.WaitAsync();
        try
        {
            var general = await _service.GetGeneralAsync();
            var template = BuildBroadcastTemplate(general.BroadcastTemplate);
            // The video area is saved beside the template because both describe the same layout.
            await _service.SaveGeneralAsync(general with { BroadcastTemplate = template, TemplateVideoViewport = _templateVideoViewport.Validate() });
            // Falls back to the path in the settings when this session has not saved a template
            // yet.
            var oldPath = _persistedBroadcastTemplatePath ?? general.BroadcastTemplate?.ImagePath;
            _persistedBroadcastTemplatePath = BroadcastTemplatePath;
            _pendingBroadcastTemplatePath = null;
            // When the image was replaced or removed, the old stored file is deleted. Case is
            // ignored in the comparison, so the same path in another case keeps its file.
            if (!string.Equals(oldPath, BroadcastTemplatePath, StringComparison.OrdinalIgnoreCase))
                TryDeleteOwnedBroadcastTemplate(oldPath);
            if (_ui.IsScreenRunning)
            {
                try
                {
                    var config = await _service.PublishAsync();
                    await _ui.ApplyScreenAsync(config);
                }
                catch (Exception ex)
                {
                    Status = "Template salvo; o telão será atualizado na próxima sincronização";
                    Raise(nameof(Status));
                    _ui.ShowMessage(ex.Message, true);
                    // The settings are saved at this point, so the caller is told the save
                    // succeeded and only the screen update waits.
                    return true;
                }
            }
            Status = BroadcastTemplateEnabled ? "Template e área do vídeo aplicados no telão" : "Template desativado";
            Raise(nameof(Status));
            return true;
        }
        catch (Exception ex) { Status = "Revise a área do template"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); return false; }
        finally { _settingsGate.Release(); }
    }

    private static void TryDeleteOwnedBroadcastTemplate(string? path)
    {
        // Blank paths are ignored, which lets callers pass an unset pending or persisted path
        // without checking.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var fullPath = Path.GetFullPath(path);
            // Only files inside the broadcast-templates folder under LocalRoot are deleted. The
            // trailing separator stops a sibling folder such as broadcast-templates-old from
            // matching the prefix, and images outside the folder are never removed.
            var root = Path.GetFullPath(Path.Combine(ProductDataPaths.LocalRoot, "broadcast-templates")) + Path.DirectorySeparatorChar;
            if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath))
                File.Delete(fullPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private async Task SaveMessageAppearanceAsync()
    {
        await _settingsGate.WaitAsync();
        try
        {
            // Built before the settings are read, so a validation error fails the save before
            // anything is fetched or written.
            var settings = BuildMessagePresentation();
            var general = await _service.GetGeneralAsync();
            await _service.SaveGeneralAsync(general with { MessagePresentation = settings });
            // The message list gets the new look only after it is saved.
            Messages?.ApplyPresentationSettings(settings);
            if (_ui.IsScreenRunning)
            {
                var config = await _service.PublishAsync();
                await _ui.ApplyScreenAsync(config);
            }
            Status = "Aparência das mensagens salva";
            Raise(nameof(Status));
        }
        catch (Exception ex) { Status = "Revise a aparência da mensagem"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
        finally { _settingsGate.Release(); }
    }

    /// <summary>
    /// Saves every section the editor owns in one write: logo, QR, template, video area and message
    /// appearance. With apply set it also publishes to the screen. All errors are caught here and
    /// reported through Status and a message box.
    /// </summary>
    private async Task SaveAsync(bool apply)
    {
        await _settingsGate.WaitAsync();
        try
        {
            var general = await _service.GetGeneralAsync();
            var mode = PositionValue(Position);
            // The timed durations are stored only in timed mode. Otherwise 0 is stored, which
            // LoadAsync later turns back into 10 and 60.
            var timedVisibility = VisibilityMode == "Temporizada";
            // Percent inputs become fractions here, so 85% is stored as 0.85. Size and opacity
            // stay as percents.
            var presentation = new LogoPresentationSettings(Variant, mode, PositionXPercent / 100, PositionYPercent / 100, Size, Opacity,
                MovementValue(Movement), MovementSpeed, MovementDirection, EffectValue(Effect), EffectIntervalSeconds, VisibilityMode,
                timedVisibility ? DisplayDurationSeconds : 0, timedVisibility ? RepeatIntervalSeconds : 0, LogoEnabled).Validate();
            var message = BuildMessagePresentation();
            var qr = BuildQrSettings(general.QrCode);
            var template = BuildBroadcastTemplate(general.BroadcastTemplate);
            // LogoOpacity and LogoPlacement are also written as a 0–1 opacity and the raw label,
            // next to the full presentation record.
            var updated = general with
            {
                LogoPresentation = presentation,
                LogoOpacity = Opacity / 100,
                LogoPlacement = Position,
                QrCode = qr,
                BroadcastTemplate = template,
                TemplateVideoViewport = _templateVideoViewport.Validate(),
                MessagePresentation = message
            };
            await _service.SaveGeneralAsync(updated);
            Messages?.ApplyPresentationSettings(message);
            // Same file handling as SaveBroadcastTemplateAsync: the saved path becomes the
            // persisted one, and a replaced stored image is deleted.
            var oldTemplatePath = _persistedBroadcastTemplatePath ?? general.BroadcastTemplate?.ImagePath;
            _persistedBroadcastTemplatePath = BroadcastTemplatePath;
            _pendingBroadcastTemplatePath = null;
            if (!string.Equals(oldTemplatePath, BroadcastTemplatePath, StringComparison.OrdinalIgnoreCase))
                TryDeleteOwnedBroadcastTemplate(oldTemplatePath);
            if (apply)
            {
                try
                {
                    var config = await _service.PublishAsync();
                    await _ui.ApplyScreenAsync(config);
                }
                catch (Exception publishEx)
                {
                    Status = "Composição salva; o telão será atualizado na próxima sincronização";
                    Raise(nameof(Status));
                    _ui.ShowMessage(publishEx.Message, true);
                    // The settings are already saved, so a failed publish returns early with its
                    // own status instead of the generic error.
                    return;
                }
            }
            Status = apply ? "Composição aplicada ao telão" : "Composição salva";
            Raise(nameof(Status));
        }
        catch (Exception ex) { Status = "Revise os ajustes da composição"; Raise(nameof(Status)); _ui.ShowMessage(ex.Message, true); }
        finally { _settingsGate.Release(); }
    }

    /// <summary>
    /// Starts from the stored QR settings, or from defaults when there are none, so fields this
    /// editor does not handle keep their stored values.
    /// </summary>
    private QrCodeSettings BuildQrSettings(QrCodeSettings? current)
    {
        var safeCurrent = current ?? new QrCodeSettings(false, QrCodeSettings.DefaultSize, "BottomRight", 24, 24, "", .72, .58, 100, true,
            "Escaneie o QR Code e envie sua mensagem para o telão.", "#06183B", "#FFFFFF", 24, 10);
        // Keeps the stored URL while there is no installation id, so saving before identification
        // does not blank the link.
        var url = string.IsNullOrWhiteSpace(QrCodeUrl) ? safeCurrent.Url : QrCodeUrl;
        return (safeCurrent with
        {
            Enabled = QrCodeEnabled,
            Size = QrCodeSize,
            Position = QrPositionValue(QrCodePosition),
            PositionX = QrPositionXPercent / 100,
            PositionY = QrPositionYPercent / 100,
            OpacityPercent = QrOpacityPercent,
            ShowCaption = QrShowCaption,
            Caption = QrCaption,
            BackgroundColor = QrBackgroundColor,
            ForegroundColor = QrForegroundColor,
            Margin = QrMargin,
            CornerRadius = QrCornerRadius,
            Url = url
        }).Validate();
    }

    private BroadcastTemplateSettings BuildBroadcastTemplate(BroadcastTemplateSettings? current)
    {
        // Copies the validated video area into the template record as well, keeping both stored
        // views of the area the same, and stamps the time of the update.
        var safe = current ?? BroadcastTemplateSettings.Default;
        var viewport = _templateVideoViewport.Validate();
        return (safe with
        {
            Enabled = BroadcastTemplateEnabled,
            ImagePath = BroadcastTemplatePath,
            ViewportX = viewport.ViewportX,
            ViewportY = viewport.ViewportY,
            ViewportWidth = viewport.ViewportWidth,
            ViewportHeight = viewport.ViewportHeight,
            OverlapLeft = viewport.OverlapLeft,
            OverlapTop = viewport.OverlapTop,
            OverlapRight = viewport.OverlapRight,
            OverlapBottom = viewport.OverlapBottom,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        }).Validate();
    }

    /// <summary>
    /// Positions are stored as 0–1 fractions, while width, sizes, opacity, radius and padding stay
    /// in their own units. ApplyMessagePresentationToEditor does the reverse.
    /// </summary>
    private MessagePresentationSettings BuildMessagePresentation() => new MessagePresentationSettings(
        MessagePosition, MessagePositionXPercent / 100, MessagePositionYPercent / 100, MessageWidthPercent,
        PhotoPosition, PhotoPositionXPercent / 100, PhotoPositionYPercent / 100, PhotoSizePercent, MessageSizePercent,
        Duration, MessageStyle, MessageEntranceAnimation, MessageExitAnimation, MessageBackgroundColor,
        MessageTextColor, MessageAccentColor, MessageBackgroundOpacityPercent, MessageCornerRadius, MessagePadding).Validate();

    /// <summary>
    /// Goes through the property setters, so stored values are clamped to editor limits and the
    /// preview properties are raised. A stored X of 0.30 shows as 30.
    /// </summary>
    private void ApplyMessagePresentationToEditor(MessagePresentationSettings value)
    {
        MessagePosition = value.PositionMode;
        MessagePositionXPercent = value.PositionX * 100;
        MessagePositionYPercent = value.PositionY * 100;
        MessageWidthPercent = value.WidthPercent;
        PhotoPosition = value.PhotoPositionMode;
        PhotoPositionXPercent = value.PhotoPositionX * 100;
        PhotoPositionYPercent = value.PhotoPositionY * 100;
        PhotoSizePercent = value.PhotoSizePercent;
        MessageSizePercent = value.MessageSizePercent;
        Duration = value.DurationSeconds;
        MessageStyle = value.Style;
        MessageEntranceAnimation = value.EntranceAnimation;
        MessageExitAnimation = value.ExitAnimation;
        MessageBackgroundColor = value.BackgroundColor;
        MessageTextColor = value.TextColor;
        MessageAccentColor = value.AccentColor;
        MessageBackgroundOpacityPercent = value.BackgroundOpacityPercent;
        MessageCornerRadius = value.CornerRadius;
        MessagePadding = value.Padding;
    }

    private void RaiseTemplateViewport()
    {
        // All nine viewport and preview values come from the one record, so every edit raises them
        // together.
        foreach (var property in new[] { nameof(TemplateViewportXPercent), nameof(TemplateViewportYPercent), nameof(TemplateViewportWidthPercent), nameof(TemplateViewportHeightPercent), nameof(PreviewTemplateViewportLeft), nameof(PreviewTemplateViewportTop), nameof(PreviewTemplateViewportWidth), nameof(PreviewTemplateViewportHeight), nameof(PreviewTemplateViewportMargin) })
            Raise(property);
    }

    /// <summary>
    /// Resets only the logo editor and does not save. LogoEnabled is left as it is, and the
    /// defaults take effect on the next save or apply.
    /// </summary>
    private void RestoreLogoDefaults()
    {
        Variant = "complete";
        Position = "Superior direito";
        PositionXPercent = 85;
        PositionYPercent = 12;
        Size = 18;
        Opacity = 80;
        Movement = "Sem movimento";
        MovementSpeed = "Normal";
        MovementDirection = "Automática";
        Effect = "Sem efeito";
        EffectIntervalSeconds = 4;
        VisibilityMode = "Sempre";
        DisplayDurationSeconds = 10;
        RepeatIntervalSeconds = 60;
    }

    /// <summary>
    /// Unknown labels are saved as TopRight, matching PositionLabel's default, so a value that is
    /// not recognized round-trips to the top-right corner.
    /// </summary>
    private static LogoPositionMode PositionValue(string value) => value switch
    {
        "Superior esquerdo" => LogoPositionMode.TopLeft,
        "Superior direito" => LogoPositionMode.TopRight,
        "Inferior esquerdo" => LogoPositionMode.BottomLeft,
        "Inferior direito" => LogoPositionMode.BottomRight,
        "Centro superior" => LogoPositionMode.TopCenter,
        "Centro inferior" => LogoPositionMode.BottomCenter,
        "Centro da tela" => LogoPositionMode.Center,
        "Posição personalizada" => LogoPositionMode.Custom,
        _ => LogoPositionMode.TopRight
    };

    private static string PositionLabel(LogoPositionMode value) => value switch
    {
        LogoPositionMode.TopLeft => "Superior esquerdo",
        LogoPositionMode.BottomLeft => "Inferior esquerdo",
        LogoPositionMode.BottomRight => "Inferior direito",
        LogoPositionMode.TopCenter => "Centro superior",
        LogoPositionMode.BottomCenter => "Centro inferior",
        LogoPositionMode.Center => "Centro da tela",
        LogoPositionMode.Custom => "Posição personalizada",
        _ => "Superior direito"
    };

    /// <summary>
    /// "Inferior direito" has no case of its own and reaches BottomRight through the default, as
    /// does any unknown label.
    /// </summary>
    private static string QrPositionValue(string value) => value switch
    {
        "Superior esquerdo" => "TopLeft",
        "Superior direito" => "TopRight",
        "Inferior esquerdo" => "BottomLeft",
        "Centro superior" => "TopCenter",
        "Centro inferior" => "BottomCenter",
        "Centro da tela" => "Center",
        "Posição personalizada" => "Custom",
        _ => "BottomRight"
    };

    /// <summary>
    /// Accepts both the stored English keys and the Portuguese labels, so settings holding either
    /// form load. Anything else shows as the bottom-right corner.
    /// </summary>
    private static string QrPositionLabel(string value) => value switch
    {
        "TopLeft" or "Superior esquerdo" => "Superior esquerdo",
        "TopRight" or "Superior direito" => "Superior direito",
        "BottomLeft" or "Inferior esquerdo" => "Inferior esquerdo",
        "TopCenter" or "Centro superior" => "Centro superior",
        "BottomCenter" or "Centro inferior" => "Centro inferior",
        "Center" or "Centro da tela" => "Centro da tela",
        "Custom" or "Posição personalizada" => "Posição personalizada",
        _ => "Inferior direito"
    };

    /// <summary>
    /// Labels are matched exactly. Any other text, including "Sem movimento", saves as no movement.
    /// </summary>
    private static LogoMovementType MovementValue(string value) => value switch
    {
        "Entrada suave" => LogoMovementType.SoftEntry,
        "Deslizar horizontal" => LogoMovementType.HorizontalSlide,
        "Deslizar vertical" => LogoMovementType.VerticalSlide,
        "Flutuar" => LogoMovementType.Floating,
        "Atravessar a tela" => LogoMovementType.CrossScreen,
        "Quicar" => LogoMovementType.Bounce,
        "Aparecer e desaparecer" => LogoMovementType.AppearDisappear,
        "Pulsar" => LogoMovementType.Pulse,
        _ => LogoMovementType.None
    };

    /// <summary>
    /// The reverse of MovementValue. Types without a case show as "Sem movimento", which saves back
    /// as None.
    /// </summary>
    private static string MovementLabel(LogoMovementType value) => value switch
    {
        LogoMovementType.SoftEntry => "Entrada suave",
        LogoMovementType.HorizontalSlide => "Deslizar horizontal",
        LogoMovementType.VerticalSlide => "Deslizar vertical",
        LogoMovementType.Floating => "Flutuar",
        LogoMovementType.CrossScreen => "Atravessar a tela",
        LogoMovementType.Bounce => "Quicar",
        LogoMovementType.AppearDisappear => "Aparecer e desaparecer",
        LogoMovementType.Pulse => "Pulsar",
        _ => "Sem movimento"
    };

    /// <summary>
    /// Exact label matching. Unknown text, including "Sem efeito", saves as no effect.
    /// </summary>
    private static LogoEffectType EffectValue(string value) => value switch
    {
        "Piscar suave" => LogoEffectType.SoftBlink,
        "Pulso de opacidade" => LogoEffectType.OpacityPulse,
        "Pulso de escala" => LogoEffectType.ScalePulse,
        "Brilho suave" => LogoEffectType.SoftGlow,
        "Rotação suave" => LogoEffectType.SoftRotation,
        "Aparecer" => LogoEffectType.Appear,
        "Desaparecer" => LogoEffectType.Disappear,
        "Balançar" => LogoEffectType.Shake,
        _ => LogoEffectType.None
    };

    /// <summary>
    /// The reverse of EffectValue, with "Sem efeito" for every type that has no case.
    /// </summary>
    private static string EffectLabel(LogoEffectType value) => value switch
    {
        LogoEffectType.SoftBlink => "Piscar suave",
        LogoEffectType.OpacityPulse => "Pulso de opacidade",
        LogoEffectType.ScalePulse => "Pulso de escala",
        LogoEffectType.SoftGlow => "Brilho suave",
        LogoEffectType.SoftRotation => "Rotação suave",
        LogoEffectType.Appear => "Aparecer",
        LogoEffectType.Disappear => "Desaparecer",
        LogoEffectType.Shake => "Balançar",
        _ => "Sem efeito"
    };
}
