/*
 * Runs the operator's administration panel. It loads YouTube, general, monitor and LED settings
 * from LocalMvpService into bindable properties, and it edits sponsors, templates and media
 * clients. Each edit is written back through the service and then republished to the screen
 * through IAdminInteractionService. Most mutating commands share one order: save, then
 * RefreshRunningConfigurationAsync, then reload the affected collection so the rows match storage.
 * Guard flags keep the resolution presets, placement presets and offsets from re-triggering each
 * other. InitializeAsync must run first, because it fills the monitors, output sizes and
 * collections that everything else reads.
 */
using System.Collections.ObjectModel; using System.Reflection; using System.Windows.Media.Imaging; using System.Windows.Threading;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.Templates;

namespace BelriNix.Player.Windows.ViewModels;

/// <summary>
/// Setters that have side effects run them only inside an if on Set's result. That keeps each
/// cascade to one pass per real change.
/// </summary>
public sealed class AdminViewModel : ObservableObject
{
    private readonly LocalMvpService _service;
    private readonly IAdminInteractionService _ui;
    private readonly ILicensePolicyService _licensePolicy;
    private string _status = "Carregando..."; private string _youtubeUrl = "";
    private string _selectedTemplate = "Tela limpa"; private string _logoPlacement = "Superior direito";
    private string _previewState = "Telão parado"; private string _previewContent = "Nenhum conteúdo em exibição"; private string _previewUpdated = "-";
    private string _newMediaClientName = ""; private string _mediaClientEditName = ""; private string? _selectedMediaClient;
    /// <summary>
    /// These defaults only show until InitializeAsync loads stored values. Most setters clamp, so a
    /// stored value outside a setter's range is pulled in: a stored volume of 150 shows as 100.
    /// </summary>
    private string _logoPath = ""; private int _volume = 50; private int _defaultDuration = 20; private int _defaultInterval = 180; private int _templateDuration = 7; private int _unifiedVideoInterval = 110; private int _templatesBetweenVideos = 1; private bool _autoPlay = true; private bool _repeat = true; private bool _showLogoDuringSponsors; private bool _unifiedPlaybackEnabled; private bool _isScreenMuted; private double _progress; private double _logoOpacity = 1d; private double _safeAreaPercent = 5d; private ScreenFillMode _youtubeFillMode = ScreenFillMode.Fill; private CropFocus _cropFocus = CropFocus.Center;
    private SponsorItemViewModel? _selected;
    /// <summary>
    /// Ticks once a second on the WPF dispatcher and polls the preview snapshot. InitializeAsync
    /// starts it.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// The template video area is the one Personalização holds, not a copy loaded at start, so
    /// "Salvar configurações" never undoes what Personalização saved, nor the reverse.
    /// </summary>
    private TemplateVideoViewportSettings _templateVideoViewport { get => Personalization.TemplateVideoViewport; set => Personalization.TemplateVideoViewport = value; }
    /// <summary>
    /// Held as fractions of the screen from 0 to 1. The percent properties convert to and from
    /// whole percents.
    /// </summary>
    private TemplateWindowSettings _templateWindow = TemplateWindowSettings.Default;
    /// <summary>
    /// Pixel size used to turn the shared template area's fractions into pixel fields.
    /// UpdateTemplateViewportReferenceResolution copies it from the LED output and keeps it at
    /// least 1, so the pixel setters never divide by zero.
    /// </summary>
    private int _templateViewportReferenceWidth = 1920;
    private int _templateViewportReferenceHeight = 1080;
    /// <summary>
    /// _applyingLedResolutionOption is set while a resolution option writes both LED dimensions. It
    /// stops the width and height setters from re-matching the option or moving the area between
    /// the two writes.
    /// </summary>
    private int _ledPixelWidth = 1920; private int _ledPixelHeight = 1080; private int _ledOffsetX; private int _ledOffsetY; private int _ledRotationDegrees; private ScreenFillMode _ledFillMode = ScreenFillMode.Fill; private CropFocus _ledCropFocus = CropFocus.Center; private bool _ledMirrorHorizontal; private bool _ledMirrorVertical; private string _ledBackgroundColor = "#000000"; private bool _applyingLedResolutionOption;
    private DisplayResolutionOption? _selectedLedResolution;
    /// <summary>
    /// The two placement flags are set while offsets are written from a preset or a stored profile.
    /// They stop the offset setters from re-identifying the preset from half-written coordinates.
    /// </summary>
    private int _displayPixelWidth = 1920; private int _displayPixelHeight = 1080; private int _displayOffsetX; private int _displayOffsetY; private bool _applyingDisplayPlacement; private bool _applyingLedPlacement; private string _selectedDisplayPlacement = "Superior esquerdo"; private string _selectedLedPlacement = "Superior esquerdo";
    private bool _applyingDisplayResolutionOption;
    private DisplayResolutionOption? _selectedDisplayResolution;
    private TemplateItemViewModel? _selectedTemplateItem;
    private string _selectedMonitor = "primary"; private string _selectedLedMonitor = "primary";
    private BitmapImage? _previewFrame;
    private SharedPlaybackState? _sharedPlayback;
    /// <summary>
    /// Last video id read from the mini-player. Seeing the same id again on a later report is not
    /// treated as a new operator choice.
    /// </summary>
    private string? _lastObservedMiniPlayerVideoId;
    /// <summary>
    /// Video id whose thumbnail is currently in PreviewFrame. The thumbnail is rebuilt only when
    /// the reported id differs from this.
    /// </summary>
    private string? _previewFrameVideoId;
    internal LocalMvpService LocalService => _service;
    /// <summary>
    /// Falls back to RemoteLicensePolicyService when no policy is passed. With no LicenseViewModel,
    /// IsDisplayAuthorized is false, yet the start methods skip their license check because it
    /// needs License.
    /// </summary>
    public AdminViewModel(LocalMvpService service, IAdminInteractionService ui, LicenseViewModel? license = null, ILicensePolicyService? licensePolicy = null, MessageModerationViewModel? messages = null)
    {
        _service=service;_ui=ui;_licensePolicy=licensePolicy??new RemoteLicensePolicyService();License=license;Personalization=new(service,ui,license,messages);PartnerLogos=new(service,ui);
        // Client media counts include logo counts, so they are re-raised whenever the logo view
        // model reports a change in its visible totals.
        PartnerLogos.PropertyChanged+=(_,args)=>{if(args.PropertyName is nameof(PartnerLogosViewModel.VisibleLogoCount)or nameof(PartnerLogosViewModel.VisibleActiveLogoCount))RaiseMediaCenter();};
        // An area changed or loaded in Personalização refreshes the pixel fields and the black
        // removal fields shown here.
        Personalization.PropertyChanged+=(_,args)=>{if(args.PropertyName==nameof(PersonalizationViewModel.TemplateViewportXPercent)){UpdateTemplateViewportReferenceResolution();Raise(nameof(TemplateBlackRemovalThreshold));Raise(nameof(TemplateBlackRemovalFeather));Raise(nameof(TemplateVideoPerformanceMode));}};
        // Playback control exists only when the service exposes playback monitoring. The delegates
        // take a fresh array of each collection on every call, because the reload methods replace
        // the rows.
        if(_service.PlaybackMonitoring is { } monitoring)PlaybackControl=new(monitoring,ui,()=>Sponsors.ToArray(),()=>TemplateItems.ToArray());
        // Commands that take a parameter expect the row's view model and return at once for
        // anything else. For the move commands, -1 moves a row up and +1 moves it down.
        AddCommand=new(_=>AddAsync()); SaveSponsorCommand=new(p=>SaveSponsorAsync(p)); DeleteCommand=new(p=>DeleteAsync(p)); MoveUpCommand=new(p=>MoveAsync(p,-1)); MoveDownCommand=new(p=>MoveAsync(p,1)); TestCommand=new(p=>TestAsync(p));
        // Calls CancelChanges on the row and sets the status text; no service call is made.
        CancelSponsorCommand=new(p=>{if(p is SponsorItemViewModel item){item.CancelChanges();Status="Alterações do patrocinador canceladas";}});
        DuplicateSponsorCommand=new(p=>DuplicateSponsorAsync(p)); ActivateAllSponsorsCommand=new(_=>SetAllSponsorsActiveAsync(true)); DeactivateAllSponsorsCommand=new(_=>SetAllSponsorsActiveAsync(false));
        AddTemplateCommand=new(_=>AddTemplateAsync()); SaveTemplateCommand=new(p=>SaveTemplateItemAsync(p)); DeleteTemplateCommand=new(p=>DeleteTemplateItemAsync(p));
        ActivateAllTemplatesCommand=new(_=>SetAllTemplatesActiveAsync(true)); DeactivateAllTemplatesCommand=new(_=>SetAllTemplatesActiveAsync(false));
        MoveTemplateUpCommand=new(p=>MoveTemplateAsync(p,-1)); MoveTemplateDownCommand=new(p=>MoveTemplateAsync(p,1)); DuplicateTemplateCommand=new(p=>DuplicateTemplateItemAsync(p));
        CancelTemplateCommand=new(p=>{if(p is TemplateItemViewModel item){item.CancelChanges();Status="Alterações do template canceladas";}});
        PickTemplateImageCommand=new(p=>PickTemplateImageAsync(p)); TestTemplateCommand=new(p=>TestTemplateItemAsync(p));
        SaveYouTubeCommand=new(_=>SaveYouTubeAsync()); StartScreenCommand=new(_=>StartAsync()); StopScreenCommand=new(_=>StopAsync()); TestNextCommand=new(_=>TestNextAsync()); ApplyCommand=new(_=>ApplyAsync()); SaveSettingsCommand=new(_=>SaveSettingsAsync()); AddLogoCommand=new(_=>AddLogoAsync());
        OpenYouTubeCommand=new(_=>ui.OpenExternal("https://www.youtube.com/"));
        RefreshPreviewCommand=new(_=>RefreshPreview());
        ExpandPreviewCommand=new(_=>ui.ShowExpandedPreview(ui.GetPreviewSnapshot()));
        // Steps go through the clamped properties, so duration stops at 3 and 120 seconds and
        // interval at 30 and 3600. Decreasing an interval of 30 leaves it at 30.
        IncreaseDefaultDurationCommand=new(_=>DefaultDuration+=1);
        DecreaseDefaultDurationCommand=new(_=>DefaultDuration-=1);
        IncreaseDefaultIntervalCommand=new(_=>DefaultInterval+=30);
        DecreaseDefaultIntervalCommand=new(_=>DefaultInterval-=30);
        // Re-reads settings and sponsors from the service through ReloadSettingsAsync.
        CancelChangesCommand=new(_=>ReloadSettingsAsync());
        // Changes only the two fields in memory; SaveSettingsAsync must run to store them.
        RestoreDefaultsCommand=new(_=>{DefaultDuration=20;DefaultInterval=180;Status="Padrões de tempo dos vídeos restaurados; salve para confirmar";});
        RestoreTemplateWindowCommand=new(_=>{
            LoadTemplateWindow(TemplateWindowSettings.Default);
            Status="Janela global dos templates restaurada para tela inteira; salve para confirmar";
        });
        ClearWebViewCacheCommand=new(_=>RequestWebView2CacheReset());
        OpenAboutCommand=new(_=>ui.ShowAbout());
        UseDetectedLedResolutionCommand=new(_=>UseDetectedLedResolution());
        ToggleScreenMuteCommand=new(_=>ToggleScreenMuteAsync());
        AddMediaClientCommand=new(_=>AddMediaClientAsync());
        RenameMediaClientCommand=new(_=>RenameMediaClientAsync());
        DeleteMediaClientCommand=new(_=>DeleteMediaClientAsync());
        // Starting is left to InitializeAsync, so no preview polling happens before settings are
        // loaded.
        _previewTimer=new(){Interval=TimeSpan.FromSeconds(1)};_previewTimer.Tick+=(_,_)=>RefreshPreview();
    }

    public ObservableCollection<SponsorItemViewModel> Sponsors { get; }=[];
    public ObservableCollection<TemplateItemViewModel> TemplateItems { get; }=[];
    public ObservableCollection<string> MediaClients { get; }=[];
    public string NewMediaClientName { get => _newMediaClientName; set => Set(ref _newMediaClientName, value); }
    public string MediaClientEditName { get => _mediaClientEditName; set => Set(ref _mediaClientEditName, value); }
    /// <summary>
    /// The new name goes to logos and to message moderation. Null reaches logos as is, but messages
    /// get the default client label. Every client count is re-raised afterwards.
    /// </summary>
    public string? SelectedMediaClient { get => _selectedMediaClient; set { if (Set(ref _selectedMediaClient, value)) { MediaClientEditName = value ?? ""; PartnerLogos.CurrentClient = value; Personalization.MessageClient = value ?? "Sem cliente"; RaiseMediaCenter(); } } }
    /// <summary>
    /// Matching trims, maps blank companies to the default client label and ignores case. A sponsor
    /// whose company is " alfa " is listed under client "Alfa". With no client selected the list is
    /// empty.
    /// </summary>
    public IEnumerable<SponsorItemViewModel> ClientSponsors => string.IsNullOrWhiteSpace(SelectedMediaClient) ? [] : Sponsors.Where(x => string.Equals(ClientName(x.Company), SelectedMediaClient, StringComparison.OrdinalIgnoreCase));
    public IEnumerable<TemplateItemViewModel> ClientTemplates => string.IsNullOrWhiteSpace(SelectedMediaClient) ? [] : TemplateItems.Where(x => string.Equals(ClientName(x.ClientName), SelectedMediaClient, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// These counts are computed on each read, so they stay correct only if RaiseMediaCenter runs
    /// after changes.
    /// </summary>
    public int TemplateCount => TemplateItems.Count;
    public int ClientSponsorCount => ClientSponsors.Count();
    public int ClientTemplateCount => ClientTemplates.Count();
    public int ClientLogoCount => PartnerLogos.VisibleLogoCount;
    public int ClientMediaCount => ClientSponsorCount + ClientTemplateCount + ClientLogoCount;
    /// <summary>
    /// Adds active sponsors, active templates and active visible logos: 2, 1 and 3 give 6.
    /// </summary>
    public int ClientActiveMediaCount => ClientSponsors.Count(x=>x.IsActive) + ClientTemplates.Count(x=>x.IsActive) + PartnerLogos.VisibleActiveLogoCount;
    public bool HasSelectedMediaClient => !string.IsNullOrWhiteSpace(SelectedMediaClient);
    public TemplateItemViewModel? SelectedTemplateItem { get => _selectedTemplateItem; set => Set(ref _selectedTemplateItem, value); }
    public PlaybackControlViewModel? PlaybackControl { get; }
    public PersonalizationViewModel Personalization { get; }
    public PartnerLogosViewModel PartnerLogos { get; }
    public MessageModerationViewModel? Messages => Personalization.Messages;
    public LicenseViewModel? License { get; }
    public ObservableCollection<string> Monitors { get; }=[];
    public ObservableCollection<DisplayResolutionOption> LedResolutionOptions { get; }=[];
    public ObservableCollection<DisplayResolutionOption> DisplayResolutionOptions { get; }=[];
    public IReadOnlyList<ScreenFillMode> FillModes { get; }=Enum.GetValues<ScreenFillMode>();
    public IReadOnlyList<CropFocus> CropFocusOptions { get; }=Enum.GetValues<CropFocus>();
    public IReadOnlyList<int> LedRotationOptions { get; } = [0, 90, 180, 270];
    public IReadOnlyList<string> OutputPlacementOptions { get; } = OutputPlacementCalculator.Options;
    /// <summary>
    /// A new monitor first adopts its detected resolution. The current placement preset is then
    /// re-applied, so the offsets fit the new monitor's size.
    /// </summary>
    public string SelectedMonitor { get => _selectedMonitor; set { if (Set(ref _selectedMonitor, value)) { RefreshDisplayResolutionOptions(true); ApplyDisplayPlacement(_selectedDisplayPlacement); Raise(nameof(DetectedDisplayResolutionText)); RaiseDisplayMonitorGeometry(); } } }
    /// <summary>
    /// Same cascade for the LED output, plus the template reference size, which follows the LED
    /// dimensions.
    /// </summary>
    public string SelectedLedMonitor { get => _selectedLedMonitor; set { if (Set(ref _selectedLedMonitor, value)) { RefreshLedResolutionOptions(true); ApplyLedPlacement(_selectedLedPlacement); UpdateTemplateViewportReferenceResolution(); Raise(nameof(DetectedLedResolutionText)); RaiseLedMonitorGeometry(); } } }
    /// <summary>
    /// Null or the custom entry leaves the typed pixel values alone. A preset writes both
    /// dimensions under the option flag, so neither setter re-matches the selection or moves the
    /// area in between. The placement is then applied once for the final size.
    /// </summary>
    public DisplayResolutionOption? SelectedLedResolution { get => _selectedLedResolution; set { if (!Set(ref _selectedLedResolution, value) || value is null || value.IsCustom) return; _applyingLedResolutionOption=true; try{LedPixelWidth=value.Width;LedPixelHeight=value.Height;} finally{_applyingLedResolutionOption=false;} ApplyLedPlacement(_selectedLedPlacement); } }
    public DisplayResolutionOption? SelectedDisplayResolution { get => _selectedDisplayResolution; set { if (!Set(ref _selectedDisplayResolution, value) || value is null || value.IsCustom) return; _applyingDisplayResolutionOption=true; try{DisplayPixelWidth=value.Width;DisplayPixelHeight=value.Height;} finally{_applyingDisplayResolutionOption=false;} ApplyDisplayPlacement(_selectedDisplayPlacement); } }
    /// <summary>
    /// Clamped to 64–32768. A manual edit re-matches the resolution list and re-applies the
    /// placement preset. While a preset or placement is being applied, the caller finishes those
    /// steps instead.
    /// </summary>
    public int DisplayPixelWidth { get => _displayPixelWidth; set { if (Set(ref _displayPixelWidth, Math.Clamp(value,64,32768))) { if(!_applyingDisplayResolutionOption)SyncSelectedDisplayResolution(); if(!_applyingDisplayPlacement&&!_applyingDisplayResolutionOption)ApplyDisplayPlacement(_selectedDisplayPlacement); RaiseDisplayMonitorGeometry(); } } }
    public int DisplayPixelHeight { get => _displayPixelHeight; set { if (Set(ref _displayPixelHeight, Math.Clamp(value,64,32768))) { if(!_applyingDisplayResolutionOption)SyncSelectedDisplayResolution(); if(!_applyingDisplayPlacement&&!_applyingDisplayResolutionOption)ApplyDisplayPlacement(_selectedDisplayPlacement); RaiseDisplayMonitorGeometry(); } } }
    /// <summary>
    /// Clamped to 0–32768. A manual edit re-identifies which placement preset, if any, the new
    /// position matches. That step is skipped while a preset is being applied.
    /// </summary>
    public int DisplayOffsetX { get => _displayOffsetX; set { if (Set(ref _displayOffsetX, Math.Clamp(value,0,32768)) && !_applyingDisplayPlacement) SyncDisplayPlacement(); Raise(nameof(DisplayPlacementSummary)); } }
    public int DisplayOffsetY { get => _displayOffsetY; set { if (Set(ref _displayOffsetY, Math.Clamp(value,0,32768)) && !_applyingDisplayPlacement) SyncDisplayPlacement(); Raise(nameof(DisplayPlacementSummary)); } }
    /// <summary>
    /// Picking a preset moves the offsets through ApplyDisplayPlacement, which does nothing for the
    /// custom entry.
    /// </summary>
    public string SelectedDisplayPlacement { get => _selectedDisplayPlacement; set { if (Set(ref _selectedDisplayPlacement, value)) ApplyDisplayPlacement(value); } }
    /// <summary>
    /// SelectedScreen falls back to the primary screen, so the output's own width is used only when
    /// no screen exists at all.
    /// </summary>
    public int DisplayMonitorPixelWidth => SelectedScreen(SelectedMonitor)?.Bounds.Width ?? DisplayPixelWidth;
    public int DisplayMonitorPixelHeight => SelectedScreen(SelectedMonitor)?.Bounds.Height ?? DisplayPixelHeight;
    public string DisplayPlacementSummary => $"{DisplayPixelWidth} × {DisplayPixelHeight} px em X={DisplayOffsetX}, Y={DisplayOffsetY}";
    public string DisplayResolutionSummary => $"{DisplayPixelWidth} × {DisplayPixelHeight} px";
    public string DetectedDisplayResolutionText
    {
        get
        {
            // Looks the monitor up by device name, falling back to the primary screen. The text is
            // only a suggestion and changes no field.
            var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == SelectedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
            return screen is null ? "Saída não detectada" : $"Sugestão automática: {screen.Bounds.Width} × {screen.Bounds.Height} px";
        }
    }
    public int LedPixelWidth { get => _ledPixelWidth; set { if (Set(ref _ledPixelWidth, Math.Clamp(value,64,32768))) { RaiseLedOutputSummary(); if(!_applyingLedResolutionOption)SyncSelectedLedResolution(); if(!_applyingLedPlacement&&!_applyingLedResolutionOption)ApplyLedPlacement(_selectedLedPlacement); RaiseLedMonitorGeometry(); } } }
    public int LedPixelHeight { get => _ledPixelHeight; set { if (Set(ref _ledPixelHeight, Math.Clamp(value,64,32768))) { RaiseLedOutputSummary(); if(!_applyingLedResolutionOption)SyncSelectedLedResolution(); if(!_applyingLedPlacement&&!_applyingLedResolutionOption)ApplyLedPlacement(_selectedLedPlacement); RaiseLedMonitorGeometry(); } } }
    public int LedOffsetX { get => _ledOffsetX; set { if (Set(ref _ledOffsetX, Math.Clamp(value,0,32768)) && !_applyingLedPlacement) SyncLedPlacement(); Raise(nameof(LedPlacementSummary)); } }
    public int LedOffsetY { get => _ledOffsetY; set { if (Set(ref _ledOffsetY, Math.Clamp(value,0,32768)) && !_applyingLedPlacement) SyncLedPlacement(); Raise(nameof(LedPlacementSummary)); } }
    public string SelectedLedPlacement { get => _selectedLedPlacement; set { if (Set(ref _selectedLedPlacement, value)) ApplyLedPlacement(value); } }
    public int LedMonitorPixelWidth => SelectedScreen(SelectedLedMonitor)?.Bounds.Width ?? LedPixelWidth;
    public int LedMonitorPixelHeight => SelectedScreen(SelectedLedMonitor)?.Bounds.Height ?? LedPixelHeight;
    public string LedPlacementSummary => $"{LedPixelWidth} × {LedPixelHeight} px em X={LedOffsetX}, Y={LedOffsetY}";
    /// <summary>
    /// Only the four right angles are kept; any other value, such as 45, becomes 0.
    /// </summary>
    public int LedRotationDegrees { get => _ledRotationDegrees; set { var normalized = value is 0 or 90 or 180 or 270 ? value : 0; if (Set(ref _ledRotationDegrees, normalized)) RaiseLedOutputSummary(); } }
    public ScreenFillMode LedFillMode { get => _ledFillMode; set => Set(ref _ledFillMode, value); }
    public CropFocus LedCropFocus { get => _ledCropFocus; set => Set(ref _ledCropFocus, value); }
    public bool LedMirrorHorizontal { get => _ledMirrorHorizontal; set => Set(ref _ledMirrorHorizontal, value); }
    public bool LedMirrorVertical { get => _ledMirrorVertical; set => Set(ref _ledMirrorVertical, value); }
    public string LedBackgroundColor { get => _ledBackgroundColor; set => Set(ref _ledBackgroundColor, value); }
    public string LedResolutionSummary => $"{LedPixelWidth} × {LedPixelHeight} px";
    /// <summary>
    /// Divides by the greatest common divisor: 1920 × 1080 share 120, giving 16:9; 1280 × 1024
    /// share 256, giving 5:4.
    /// </summary>
    public string LedAspectRatioText { get { var divisor = GreatestCommonDivisor(LedPixelWidth, LedPixelHeight); return $"{LedPixelWidth / divisor}:{LedPixelHeight / divisor}"; } }
    public string LedOrientationText => LedPixelWidth == LedPixelHeight ? "Quadrado" : LedPixelWidth > LedPixelHeight ? "Horizontal" : "Vertical";
    public string DetectedLedResolutionText
    {
        get
        {
            var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==SelectedLedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
            return screen is null ? "Saída não detectada" : $"Sugestão detectada: {screen.Bounds.Width} × {screen.Bounds.Height} px";
        }
    }
    public SponsorItemViewModel? SelectedSponsor { get => _selected; set => Set(ref _selected, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string YouTubeUrl { get => _youtubeUrl; set => Set(ref _youtubeUrl, value); }
    /// <summary>
    /// Clamped to 0–100; the clamped value is what gets saved with the YouTube settings.
    /// </summary>
    public int Volume { get => _volume; set => Set(ref _volume, Math.Clamp(value,0,100)); }
    public bool AutoPlay { get => _autoPlay; set => Set(ref _autoPlay, value); }
    public bool Repeat { get => _repeat; set => Set(ref _repeat, value); }
    public ScreenFillMode YouTubeFillMode { get => _youtubeFillMode; set => Set(ref _youtubeFillMode, value); }
    public CropFocus SelectedCropFocus { get => _cropFocus; set => Set(ref _cropFocus, value); }
    /// <summary>
    /// Clamped to 0–20 percent and stored per monitor profile by SaveSettingsAsync.
    /// </summary>
    public double SafeAreaPercent { get => _safeAreaPercent; set => Set(ref _safeAreaPercent, Math.Clamp(value, 0d, 20d)); }
    public int DefaultDuration { get => _defaultDuration; set => Set(ref _defaultDuration, Math.Clamp(value,3,120)); }
    public int DefaultInterval { get => _defaultInterval; set => Set(ref _defaultInterval, Math.Clamp(value,30,3600)); }
    public int TemplateDuration { get => _templateDuration; set => Set(ref _templateDuration, Math.Clamp(value,3,300)); }
    /// <summary>
    /// Zero is allowed here, unlike the display durations. The backing field is declared just
    /// below.
    /// </summary>
    public int TemplateInterval { get => _templateInterval; set => Set(ref _templateInterval, Math.Clamp(value,0,3600)); }
    private int _templateInterval;
    /// <summary>
    /// X is limited to 0–95%, and the width shrinks so X plus width stays within the screen. At
    /// width 100%, setting X to 30 leaves width at 70%, so width and summary are raised too.
    /// </summary>
    public int TemplateWindowXPercent { get => Percent(_templateWindow.ViewportX); set { var x=Ratio(value,0,95); _templateWindow=_templateWindow with{ViewportX=x,ViewportWidth=Math.Min(_templateWindow.ViewportWidth,1-x)};Raise(nameof(TemplateWindowXPercent));Raise(nameof(TemplateWindowWidthPercent));Raise(nameof(TemplateWindowSummary));} }
    public int TemplateWindowYPercent { get => Percent(_templateWindow.ViewportY); set { var y=Ratio(value,0,95); _templateWindow=_templateWindow with{ViewportY=y,ViewportHeight=Math.Min(_templateWindow.ViewportHeight,1-y)};Raise(nameof(TemplateWindowYPercent));Raise(nameof(TemplateWindowHeightPercent));Raise(nameof(TemplateWindowSummary));} }
    /// <summary>
    /// Limited to 5–100%, then to the room right of X: with X at 30%, a request of 90 stores 70%.
    /// </summary>
    public int TemplateWindowWidthPercent { get => Percent(_templateWindow.ViewportWidth); set { _templateWindow=_templateWindow with{ViewportWidth=Math.Min(Ratio(value,5,100),1-_templateWindow.ViewportX)};Raise(nameof(TemplateWindowWidthPercent));Raise(nameof(TemplateWindowSummary));} }
    public int TemplateWindowHeightPercent { get => Percent(_templateWindow.ViewportHeight); set { _templateWindow=_templateWindow with{ViewportHeight=Math.Min(Ratio(value,5,100),1-_templateWindow.ViewportY)};Raise(nameof(TemplateWindowHeightPercent));Raise(nameof(TemplateWindowSummary));} }
    public string TemplateWindowSummary => $"X={TemplateWindowXPercent}% • Y={TemplateWindowYPercent}% • {TemplateWindowWidthPercent}% × {TemplateWindowHeightPercent}%";
    /// <summary>
    /// Rounds to whole percents, so 0.333 shows as 33.
    /// </summary>
    private static int Percent(double value) => (int)Math.Round(value*100d);
    private static double Ratio(int value,int minimum,int maximum) => Math.Clamp(value,minimum,maximum)/100d;
    /// <summary>
    /// Validates before storing and raises all four percent fields and the summary. Load, reload
    /// and restore all use it.
    /// </summary>
    internal void LoadTemplateWindow(TemplateWindowSettings window)
    {
        _templateWindow=window.Validate();Raise(nameof(TemplateWindowXPercent));Raise(nameof(TemplateWindowYPercent));Raise(nameof(TemplateWindowWidthPercent));Raise(nameof(TemplateWindowHeightPercent));Raise(nameof(TemplateWindowSummary));
    }
    /// <summary>
    /// Clamped to 0–32. The write replaces the record held by Personalization, so both views see it
    /// at once.
    /// </summary>
    public int TemplateBlackRemovalThreshold
    {
        get => _templateVideoViewport.BlackRemovalThreshold;
        set
        {
            _templateVideoViewport=_templateVideoViewport with { BlackRemovalThreshold=Math.Clamp(value,0,32) };
            Raise(nameof(TemplateBlackRemovalThreshold));
        }
    }
    public int TemplateBlackRemovalFeather
    {
        get => _templateVideoViewport.BlackRemovalFeather;
        set
        {
            _templateVideoViewport=_templateVideoViewport with { BlackRemovalFeather=Math.Clamp(value,0,64) };
            Raise(nameof(TemplateBlackRemovalFeather));
        }
    }
    public IReadOnlyList<string> TemplateVideoPerformanceModes => TemplateVideoViewportSettings.PerformanceModes;
    /// <summary>
    /// Values not listed in PerformanceModes are ignored without raising.
    /// </summary>
    public string TemplateVideoPerformanceMode
    {
        get => _templateVideoViewport.PerformanceMode;
        set
        {
            if(!TemplateVideoViewportSettings.PerformanceModes.Contains(value))return;
            _templateVideoViewport=_templateVideoViewport with{PerformanceMode=value};
            Raise(nameof(TemplateVideoPerformanceMode));
        }
    }
    public string TemplateViewportResolutionText => $"Tela selecionada: {_templateViewportReferenceWidth} × {_templateViewportReferenceHeight} px";
    /// <summary>
    /// The area shown is the reference size minus the standard left column and footer, never below
    /// 1 pixel in either direction.
    /// </summary>
    public string AutomaticTemplateVideoAreaText =>
        $"Fallback seguro: X = 390 px, Y = 0 px, " +
        $"área = {Math.Max(1,_templateViewportReferenceWidth-BroadcastTemplateStandard.LeftColumnPixels)} × " +
        $"{Math.Max(1,_templateViewportReferenceHeight-BroadcastTemplateStandard.FooterPixels)} px. " +
        $"Rodapé reservado = 241 px.";
    /// <summary>
    /// Includes the left overlap: stored X minus OverlapLeft, floored at 0, times the reference
    /// width. With X 0.2, overlap 0.01 and width 1920 this is 0.19 × 1920 = 364.8, shown as 365.
    /// Writing 365 stores 365/1920 + 0.01 ≈ 0.2001. The setter does not clamp; Validate runs at
    /// save.
    /// </summary>
    public int TemplateViewportXPixels
    {
        get => (int)Math.Round(Math.Max(0,_templateVideoViewport.ViewportX-_templateVideoViewport.OverlapLeft)*_templateViewportReferenceWidth);
        set
        {
            _templateVideoViewport=_templateVideoViewport with
            {
                ViewportX=value/(double)_templateViewportReferenceWidth+_templateVideoViewport.OverlapLeft
            };
            Raise(nameof(TemplateViewportXPixels));
        }
    }
    /// <summary>
    /// Same conversion as the X field, using the top overlap and the reference height.
    /// </summary>
    public int TemplateViewportYPixels
    {
        get => (int)Math.Round(Math.Max(0,_templateVideoViewport.ViewportY-_templateVideoViewport.OverlapTop)*_templateViewportReferenceHeight);
        set
        {
            _templateVideoViewport=_templateVideoViewport with
            {
                ViewportY=value/(double)_templateViewportReferenceHeight+_templateVideoViewport.OverlapTop
            };
            Raise(nameof(TemplateViewportYPixels));
        }
    }
    /// <summary>
    /// Spans from the overlapped left edge to the overlapped right edge, each held inside 0–1. With
    /// X 0.2, width 0.7, overlaps 0.01 left and 0.02 right, at 1920 px: min(1, 0.92) − 0.19 = 0.73,
    /// or 1402 px. Writing 1402 stores 1402/1920 − 0.03 ≈ 0.7002.
    /// </summary>
    public int TemplateViewportWidthPixels
    {
        get => (int)Math.Round((Math.Min(1,_templateVideoViewport.ViewportX+_templateVideoViewport.ViewportWidth+_templateVideoViewport.OverlapRight)-Math.Max(0,_templateVideoViewport.ViewportX-_templateVideoViewport.OverlapLeft))*_templateViewportReferenceWidth);
        set
        {
            _templateVideoViewport=_templateVideoViewport with
            {
                ViewportWidth=value/(double)_templateViewportReferenceWidth-_templateVideoViewport.OverlapLeft-_templateVideoViewport.OverlapRight
            };
            Raise(nameof(TemplateViewportWidthPixels));
        }
    }
    /// <summary>
    /// Same span logic vertically, with the top and bottom overlaps and the reference height.
    /// </summary>
    public int TemplateViewportHeightPixels
    {
        get => (int)Math.Round((Math.Min(1,_templateVideoViewport.ViewportY+_templateVideoViewport.ViewportHeight+_templateVideoViewport.OverlapBottom)-Math.Max(0,_templateVideoViewport.ViewportY-_templateVideoViewport.OverlapTop))*_templateViewportReferenceHeight);
        set
        {
            _templateVideoViewport=_templateVideoViewport with
            {
                ViewportHeight=value/(double)_templateViewportReferenceHeight-_templateVideoViewport.OverlapTop-_templateVideoViewport.OverlapBottom
            };
            Raise(nameof(TemplateViewportHeightPixels));
        }
    }
    public bool UnifiedPlaybackEnabled { get => _unifiedPlaybackEnabled; set => Set(ref _unifiedPlaybackEnabled, value); }
    /// <summary>
    /// The video interval is clamped to 60–3600 seconds, and templates between videos to 0–10.
    /// </summary>
    public int UnifiedVideoInterval { get => _unifiedVideoInterval; set => Set(ref _unifiedVideoInterval, Math.Clamp(value, 60, 3600)); }
    public int TemplatesBetweenVideos { get => _templatesBetweenVideos; set => Set(ref _templatesBetweenVideos, Math.Clamp(value, 0, 10)); }
    public double ImportProgress { get => _progress; set => Set(ref _progress, value); }
    public ObservableCollection<string> Templates { get; } = new(ScreenTemplateCatalog.All.Select(x=>x.Name));
    public ObservableCollection<string> LogoPlacements { get; } = ["Superior esquerdo","Superior direito","Inferior esquerdo","Inferior direito"];
    /// <summary>
    /// Changing the template re-raises the two preview flags that depend on its elements.
    /// </summary>
    public string SelectedTemplate { get => _selectedTemplate; set { if(Set(ref _selectedTemplate,value)){ Raise(nameof(ShowLogoInPreview)); Raise(nameof(ShowBottomBarInPreview)); } } }
    /// <summary>
    /// True only when the named catalog template has a logo element; an unknown name gives false.
    /// </summary>
    public bool ShowLogoInPreview => ScreenTemplateCatalog.All.FirstOrDefault(x=>x.Name==SelectedTemplate) is { } t && t.Elements.Any(x=>x.Type==TemplateElementType.Logo);
    public bool ShowBottomBarInPreview => ScreenTemplateCatalog.All.FirstOrDefault(x=>x.Name==SelectedTemplate) is { } t && t.Elements.Any(x=>x.Type==TemplateElementType.BottomBar);
    public string LogoPath { get => _logoPath; set => Set(ref _logoPath,value); }
    public double LogoOpacity { get => _logoOpacity; set => Set(ref _logoOpacity,Math.Clamp(value,.1,1)); }
    public string LogoPlacement { get => _logoPlacement; set => Set(ref _logoPlacement,value); }
    public bool ShowLogoDuringSponsors { get => _showLogoDuringSponsors; set => Set(ref _showLogoDuringSponsors,value); }
    public string PreviewState { get => _previewState; set => Set(ref _previewState,value); }
    public string PreviewContent { get => _previewContent; set => Set(ref _previewContent,value); }
    public string PreviewUpdated { get => _previewUpdated; set => Set(ref _previewUpdated,value); }
    public BitmapImage? PreviewFrame { get => _previewFrame; private set => Set(ref _previewFrame,value); }
    public SharedPlaybackState? SharedPlayback { get => _sharedPlayback; private set => Set(ref _sharedPlayback,value); }
    /// <summary>
    /// Eligibility is judged against the local clock on every read. Order follows the stored
    /// SortOrder rather than the collection order.
    /// </summary>
    public IEnumerable<SponsorItemViewModel> ActiveSponsors => Sponsors.Where(x=>SponsorScheduleFactory.IsEligible(x.ToModel(),DateTime.Now)).OrderBy(x=>x.ToModel().SortOrder);
    public int ActiveCount => ActiveSponsors.Count();
    /// <summary>
    /// Multiplies the eligible count by the default duration: 4 sponsors at 20 s give 80 s, shown
    /// as 01:20.
    /// </summary>
    public int LoopCycleDurationSeconds => ActiveCount * DefaultDuration;
    public string LoopCycleSummary => ActiveCount == 0
        ? "Nenhum conteúdo elegível"
        : $"{ActiveCount} conteúdos • {TimeSpan.FromSeconds(LoopCycleDurationSeconds):mm\\:ss} por ciclo";
    /// <summary>
    /// Read live from the interaction service, so start and stop code raises these names itself
    /// afterwards.
    /// </summary>
    public bool IsScreenRunning => _ui.IsScreenRunning;
    public bool IsScreenStopped => !_ui.IsScreenRunning;
    /// <summary>
    /// False whenever no license view model exists.
    /// </summary>
    public bool IsDisplayAuthorized => License is not null && _licensePolicy.CanStartDisplay(License.Current);
    /// <summary>
    /// Set privately from the screen's reported state after each mute attempt.
    /// </summary>
    public bool IsScreenMuted { get => _isScreenMuted; private set { if (Set(ref _isScreenMuted, value)) Raise(nameof(ScreenMuteText)); } }
    public string ScreenMuteText => IsScreenMuted ? "Ativar áudio" : "Mutar áudio";
    public AsyncRelayCommand AddCommand { get; }
    public AsyncRelayCommand SaveSponsorCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public AsyncRelayCommand MoveUpCommand { get; }
    public AsyncRelayCommand MoveDownCommand { get; }
    public AsyncRelayCommand TestCommand { get; }
    public AsyncRelayCommand SaveYouTubeCommand { get; }
    public AsyncRelayCommand StartScreenCommand { get; }
    public AsyncRelayCommand StopScreenCommand { get; }
    public AsyncRelayCommand TestNextCommand { get; }
    public RelayCommand CancelSponsorCommand { get; }
    public AsyncRelayCommand DuplicateSponsorCommand { get; }
    public AsyncRelayCommand ActivateAllSponsorsCommand { get; }
    public AsyncRelayCommand DeactivateAllSponsorsCommand { get; }
    public AsyncRelayCommand AddTemplateCommand { get; }
    public AsyncRelayCommand SaveTemplateCommand { get; }
    public AsyncRelayCommand DeleteTemplateCommand { get; }
    public AsyncRelayCommand ActivateAllTemplatesCommand { get; }
    public AsyncRelayCommand DeactivateAllTemplatesCommand { get; }
    public AsyncRelayCommand MoveTemplateUpCommand { get; }
    public AsyncRelayCommand MoveTemplateDownCommand { get; }
    public AsyncRelayCommand DuplicateTemplateCommand { get; }
    public RelayCommand CancelTemplateCommand { get; }
    public AsyncRelayCommand PickTemplateImageCommand { get; }
    public AsyncRelayCommand TestTemplateCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand AddLogoCommand { get; }
    public RelayCommand OpenYouTubeCommand { get; }
    public RelayCommand RefreshPreviewCommand { get; }
    public RelayCommand ExpandPreviewCommand { get; }
    public RelayCommand IncreaseDefaultDurationCommand { get; }
    public RelayCommand DecreaseDefaultDurationCommand { get; }
    public RelayCommand IncreaseDefaultIntervalCommand { get; }
    public RelayCommand DecreaseDefaultIntervalCommand { get; }
    public AsyncRelayCommand CancelChangesCommand { get; }
    public RelayCommand RestoreDefaultsCommand { get; }
    public RelayCommand RestoreTemplateWindowCommand { get; }
    public RelayCommand ClearWebViewCacheCommand { get; }
    public RelayCommand OpenAboutCommand { get; }
    public RelayCommand UseDetectedLedResolutionCommand { get; }
    public AsyncRelayCommand ToggleScreenMuteCommand { get; }
    public AsyncRelayCommand AddMediaClientCommand { get; }
    public AsyncRelayCommand RenameMediaClientCommand { get; }
    public AsyncRelayCommand DeleteMediaClientCommand { get; }
    /// <summary>
    /// Uses the entry assembly's version, or a fallback text when either the assembly or its
    /// version is absent.
    /// </summary>
    public string ApplicationVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "indisponível";
    /// <summary>
    /// Refuses while the screen runs, then asks for yes/no confirmation. On yes it requests the
    /// cleanup, marks the stop as intentional on App when App is the running application, and shuts
    /// down. As the message says, the app must be reopened to finish.
    /// </summary>
    private void RequestWebView2CacheReset()
    {
        if(IsScreenRunning)
        {
            _ui.ShowMessage("Pare o telão antes de limpar o cache do YouTube.",true);
            return;
        }
        const string warning =
            "Isso limpará somente cache temporário do YouTube, telemetria técnica, imagens temporárias de mensagens e resíduos de operações interrompidas.\n\n" +
            "Licença, configurações, lista Futebol TV, vídeos, patrocinadores, templates, programação e relatórios NÃO serão apagados. " +
            "O sistema será fechado; abra-o novamente para concluir.\n\nDeseja continuar?";
        if(System.Windows.MessageBox.Show(warning,"Limpeza segura do sistema",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Warning)!=System.Windows.MessageBoxResult.Yes)return;
        Player.Windows.YouTube.WebView2CacheMaintenance.RequestSafeSystemCleanup();
        Status="Limpeza segura agendada";
        _ui.ShowMessage("Limpeza segura agendada. O sistema será fechado agora; abra-o novamente para concluir.",false);
        if(System.Windows.Application.Current is App app)app.RequestIntentionalStop();
        System.Windows.Application.Current.Shutdown();
    }
    /// <summary>
    /// Loads YouTube and general settings, then fills the monitor list before choosing monitors,
    /// because the choice checks against that list. Choosing a monitor adopts its detected
    /// resolution; LoadDisplayOutput and LoadLedOutput then replace that with the stored values.
    /// </summary>
    public async Task InitializeAsync()
    {
        var youtube=await _service.GetYouTubeAsync();
        var general=await _service.GetGeneralAsync();
        YouTubeUrl=youtube.PublicUrl;Volume=youtube.Volume;AutoPlay=youtube.AutoPlay;Repeat=youtube.Repeat;
        IsScreenMuted=_ui.IsScreenMuted;
        DefaultDuration=general.DefaultDurationSeconds;DefaultInterval=general.DefaultIntervalSeconds;TemplateDuration=general.TemplateDisplaySeconds;TemplateInterval=general.TemplateIntervalSeconds;
        UnifiedPlaybackEnabled=general.UnifiedPlayback?.Enabled??false;UnifiedVideoInterval=general.UnifiedPlayback?.VideoIntervalSeconds??110;TemplatesBetweenVideos=general.UnifiedPlayback?.TemplatesBetweenVideos??10;
        Monitors.Clear();foreach(var s in System.Windows.Forms.Screen.AllScreens)Monitors.Add(s.DeviceName);
        var primary=System.Windows.Forms.Screen.PrimaryScreen?.DeviceName??"primary";
        // A stored monitor that is no longer present falls back to the primary screen. The LED
        // output falls back to the TV/web monitor.
        SelectedMonitor=Monitors.Contains(general.MonitorDeviceName)?general.MonitorDeviceName:primary;
        var led=general.LedOutput?.MonitorDeviceName;
        SelectedLedMonitor=!string.IsNullOrWhiteSpace(led)&&Monitors.Contains(led)?led:SelectedMonitor;
        // Without a stored logo path, the bundled logo under the application's Assets folder is
        // used.
        SelectedTemplate=general.TemplateName;LogoPath=general.LogoPath??System.IO.Path.Combine(AppContext.BaseDirectory,"Assets","branding","norrovio-player-logo.png");LogoOpacity=general.LogoOpacity;LogoPlacement=general.LogoPlacement;ShowLogoDuringSponsors=general.ShowLogoDuringSponsors;
        LoadDisplayProfile(general);
        LoadDisplayOutput(general);
        LoadLedOutput(general);
        _previewTimer.Start();
        RefreshPreview();
        // Templates take the LED size as their reference, so they load only after LoadLedOutput.
        await ReloadAsync();await ReloadTemplatesAsync();
        // Older settings without a global viewport take it from the lowest-ordered template. When
        // there are no templates, the default is used. Templates must be loaded first, which is
        // why this follows ReloadTemplatesAsync. Personalization.LoadAsync below reloads the same
        // shared area, and its fallback for older settings is the one that stays.
        LoadTemplateVideoViewport(general.TemplateVideoViewport??LegacyTemplateVideoViewport());
        LoadTemplateWindow(general.TemplateWindow??TemplateWindowSettings.Default);
        if(License is not null)await License.LoadAsync();
        await Personalization.LoadAsync();
        await PartnerLogos.LoadAsync();
        // Runs after sponsors, templates and logos are loaded, because it merges client names from
        // all three.
        LoadMediaClients(general);
        if(PlaybackControl is not null)await PlaybackControl.LoadAsync();
        Status="Tudo funcionando";
    }
    /// <summary>
    /// Merges stored client names with every name used by a sponsor, template or logo. Blanks
    /// become the default label, case-insensitive duplicates keep their first spelling, and the
    /// result is sorted. Stored ["Alfa"], a sponsor "alfa" and a template with no client give Alfa
    /// and the default label.
    /// </summary>
    private void LoadMediaClients(LocalGeneralSettings general){
        var clients=(general.MediaClients??[])
            .Concat(Sponsors.Select(x=>ClientName(x.Company)))
            .Concat(TemplateItems.Select(x=>ClientName(x.ClientName)))
            .Concat(PartnerLogos.Logos.Select(x=>ClientName(x.ClientName)))
            .Where(x=>!string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x=>x)
            .ToArray();
        MediaClients.Clear();
        foreach(var client in clients)MediaClients.Add(client);
        // Prefers the default client label as the first selection; otherwise the first name, or
        // null for an empty list.
        SelectedMediaClient=MediaClients.FirstOrDefault(x=>string.Equals(x,"Sem cliente",StringComparison.OrdinalIgnoreCase))??MediaClients.FirstOrDefault();
    }
    /// <summary>
    /// The name is trimmed and must be 2 to 120 characters. A name already present in any case is
    /// not added again but is still selected. Settings are re-read before saving, so other stored
    /// fields are kept.
    /// </summary>
    private async Task AddMediaClientAsync()
    {
        var name=NewMediaClientName.Trim();
        if(name is not {Length:>=2}or{Length:>120}){_ui.ShowMessage("Informe um nome de cliente entre 2 e 120 caracteres.",true);return;}
        if(!MediaClients.Contains(name,StringComparer.OrdinalIgnoreCase))MediaClients.Add(name);
        var general=await _service.GetGeneralAsync();
        await _service.SaveGeneralAsync(general with{MediaClients=[.. MediaClients.OrderBy(x=>x)]});
        NewMediaClientName="";
        // First cannot fail here: the name, or a case variant of it, is in the list at this point.
        SelectedMediaClient=MediaClients.First(x=>string.Equals(x,name,StringComparison.OrdinalIgnoreCase));
        Status="Cliente "+name+" adicionado";
    }
    /// <summary>
    /// The default client cannot be renamed, and the new name may not clash with another client,
    /// though a change of case alone is allowed. Each sponsor and template of the old client is
    /// saved one by one, logos are renamed by PartnerLogos, and a running screen is republished.
    /// </summary>
    private async Task RenameMediaClientAsync()
    {
        var oldName=SelectedMediaClient;
        var newName=MediaClientEditName.Trim();
        if(string.IsNullOrWhiteSpace(oldName))return;
        if(string.Equals(oldName,"Sem cliente",StringComparison.OrdinalIgnoreCase)){_ui.ShowMessage("O cadastro padrão 'Sem cliente' não pode ser renomeado.",true);return;}
        if(newName is not {Length:>=2}or{Length:>120}){_ui.ShowMessage("Informe um nome de cliente entre 2 e 120 caracteres.",true);return;}
        if(!string.Equals(oldName,newName,StringComparison.OrdinalIgnoreCase)&&MediaClients.Contains(newName,StringComparer.OrdinalIgnoreCase)){_ui.ShowMessage("Já existe um cliente com esse nome.",true);return;}
        foreach(var sponsor in Sponsors.Where(x=>string.Equals(ClientName(x.Company),oldName,StringComparison.OrdinalIgnoreCase)).ToArray()){sponsor.Company=newName;await _service.SaveSponsorAsync(sponsor.ToModel());sponsor.AcceptChanges();}
        foreach(var template in TemplateItems.Where(x=>string.Equals(ClientName(x.ClientName),oldName,StringComparison.OrdinalIgnoreCase)).ToArray()){template.ClientName=newName;await _service.SaveTemplateAsync(template.ToModel());template.AcceptChanges();}
        await PartnerLogos.RenameClientAsync(oldName,newName);
        // The old name came from this list, so an exact-case IndexOf finds it, and replacing in
        // place keeps its position until the next sort.
        var index=MediaClients.IndexOf(oldName);if(index>=0)MediaClients[index]=newName;
        var general=await _service.GetGeneralAsync();
        await _service.SaveGeneralAsync(general with{MediaClients=[.. MediaClients.OrderBy(x=>x)]});
        await RefreshRunningConfigurationAsync();
        // Setting the selection last re-raises every client count for the renamed client.
        SelectedMediaClient=newName;
        Status="Cliente renomeado para "+newName;
    }
    /// <summary>
    /// Refused for the default client and for any client that still owns sponsors, templates or
    /// logos. ClientMediaCount is computed for the selection, which is the client being deleted.
    /// </summary>
    private async Task DeleteMediaClientAsync()
    {
        var name=SelectedMediaClient;
        if(string.IsNullOrWhiteSpace(name))return;
        if(string.Equals(name,"Sem cliente",StringComparison.OrdinalIgnoreCase)){_ui.ShowMessage("O cadastro padrão 'Sem cliente' não pode ser removido.",true);return;}
        if(ClientMediaCount>0){_ui.ShowMessage("Este cliente ainda possui vídeos, templates ou logomarcas. Transfira ou exclua essas mídias antes de remover o cadastro.",true);return;}
        if(!_ui.ConfirmDestructiveAction("Excluir cliente","Excluir o cadastro do cliente \""+name+"\"?"))return;
        MediaClients.Remove(name);
        var general=await _service.GetGeneralAsync();
        await _service.SaveGeneralAsync(general with{MediaClients=[.. MediaClients.OrderBy(x=>x)]});
        // Falls back to the first remaining client, or null when none are left.
        SelectedMediaClient=MediaClients.FirstOrDefault();
        Status="Cliente "+name+" removido";
    }
    /// <summary>
    /// Client views are computed on read, so every dependent name is raised after any change to
    /// sponsors, templates, logos or the selection.
    /// </summary>
    private void RaiseMediaCenter()
    {
        Raise(nameof(ClientSponsors));Raise(nameof(ClientTemplates));Raise(nameof(TemplateCount));Raise(nameof(ClientSponsorCount));Raise(nameof(ClientTemplateCount));Raise(nameof(ClientLogoCount));Raise(nameof(ClientMediaCount));Raise(nameof(ClientActiveMediaCount));Raise(nameof(HasSelectedMediaClient));
    }
    /// <summary>
    /// Blank or whitespace names map to the default client label; others are trimmed, so " Alfa "
    /// and "Alfa" match.
    /// </summary>
    private static string ClientName(string? value)=>string.IsNullOrWhiteSpace(value)?"Sem cliente":value.Trim();
    /// <summary>
    /// Works only on a running screen; otherwise the flag is reset to unmuted. It requests the
    /// opposite of the screen's current state, then reads the result back. A mismatch is treated as
    /// a failure, and after any attempt the flag shows the screen's reported state.
    /// </summary>
    private async Task ToggleScreenMuteAsync()
    {
        if(!_ui.IsScreenRunning)
        {
            IsScreenMuted=false;
            Status="Inicie o telão antes de alterar o áudio";
            _ui.ShowMessage("Inicie o telão antes de mutar ou ativar o áudio.",false);
            return;
        }
        var requested=!_ui.IsScreenMuted;
        try
        {
            await _ui.SetScreenMutedAsync(requested);
            IsScreenMuted=_ui.IsScreenMuted;
            if(IsScreenMuted!=requested)
                throw new InvalidOperationException("O telão não confirmou a alteração de áudio.");
            Status=IsScreenMuted?"Áudio do telão mutado":"Áudio do telão ativado";
        }
        catch(Exception ex)
        {
            IsScreenMuted=_ui.IsScreenMuted;
            Status="Não foi possível alterar o áudio do telão";
            System.Diagnostics.Trace.TraceError("SCREEN_MUTE_FAILED: {0}",ex.GetType().Name);
            _ui.ShowMessage("Não foi possível alterar o áudio agora. Confira se o telão está ativo e tente novamente.",true);
        }
    }
    /// <summary>
    /// Parses the typed URL with the current volume, autoplay and repeat, then stores it. Errors
    /// are shown in a message box and not thrown to the caller.
    /// </summary>
    private async Task SaveYouTubeAsync(){try{var settings=YouTubePublicLinkParser.Parse(YouTubeUrl,Volume,AutoPlay,Repeat);await _service.SaveYouTubeAsync(settings);Status="YouTube salvo";}catch(Exception ex){_ui.ShowMessage(ex.Message,true);}}
    /// <summary>
    /// Stores a URL chosen in the embedded browser, with autoplay forced on, without publishing it.
    /// An ArgumentException from the parser is dropped with no status change; other failures only
    /// set the status and trace the exception type.
    /// </summary>
    public async Task HandleYouTubeBrowserNavigationAsync(string url)
    {
        try
        {
            var settings=YouTubePublicLinkParser.Parse(url,Volume,autoplay:true,Repeat);
            YouTubeUrl=settings.PublicUrl;AutoPlay=true;
            await _service.SaveYouTubeAsync(settings);
            Status=settings.ContentType=="playlist"?"Playlist detectada":"Vídeo detectado";
            // While the screen runs, this status replaces the detected-content text.
            if(_ui.IsScreenRunning)Status="Sincronizando seleção no telão";
        }
        catch(ArgumentException){return;}
        catch(Exception ex){Status="Não foi possível sincronizar o YouTube";System.Diagnostics.Trace.TraceError("YOUTUBE_BROWSER_SYNC_FAILED: {0}",ex.GetType().Name);}
    }
    /// <summary>
    /// Saves the URL first, so it stays stored even when false is returned. Returns false when the
    /// screen is stopped or shows another source. Otherwise it publishes, claims operator authority
    /// and applies the content.
    /// </summary>
    public async Task<bool> SendYouTubeBrowserUrlAsync(string url)
    {
        try
        {
            var settings=YouTubePublicLinkParser.Parse(url,Volume,autoplay:true,Repeat);
            YouTubeUrl=settings.PublicUrl;AutoPlay=true;
            await _service.SaveYouTubeAsync(settings);
            if(!_ui.IsScreenRunning)
            {
                Status="Conteúdo salvo; inicie o telão";
                _ui.ShowMessage("O telão ainda não está em execução. Inicie o telão para exibir este vídeo.",false);
                return false;
            }
            // A running screen with no active source passes this check, like one already showing
            // YouTube.
            if(_ui.ActiveScreenSource is not null and not ScreenSource.YouTube)
            {
                Status="Pare a fonte atual antes de enviar o YouTube";_ui.ShowMessage("O telão está exibindo outra fonte. Pare-a antes de enviar um vídeo do YouTube.",true);return false;
            }
            var configuration=await _service.PublishAsync();
            _ui.ClaimYouTubeOperatorAuthority();
            await _ui.ApplyYouTubeContentAsync(configuration);
            RefreshPreview();
            Status="Conteúdo enviado ao telão";
            return true;
        }
        catch(Exception ex)
        {
            Status="Não foi possível enviar o vídeo ao telão";
            System.Diagnostics.Trace.TraceError("YOUTUBE_SEND_TO_SCREEN_FAILED: {0}",ex.GetType().Name);
            _ui.ShowMessage("Não foi possível enviar o vídeo ao telão. Confira se o telão está ativo no YouTube e tente novamente.",true);
            return false;
        }
    }

    public ScreenSource? ActiveScreenSource => _ui.ActiveScreenSource;
    /// <summary>
    /// Any other value, including null, reads as stopped.
    /// </summary>
    public string ActiveScreenSourceText => ActiveScreenSource switch { ScreenSource.YouTube=>"NO AR: YouTube", ScreenSource.Iptv=>"NO AR: Futebol TV", ScreenSource.Sponsors=>"NO AR: Patrocínios", _=>"TELÃO PARADO" };
    /// <summary>
    /// Publishes first, so an empty sponsor list stops the start with a hint. Running and source
    /// properties are raised afterwards because they are read live.
    /// </summary>
    public async Task StartSponsorsOnScreenAsync()
    {
        if(License is not null && !_licensePolicy.CanStartDisplay(License.Current)){_ui.ShowMessage("A licença não permite iniciar uma nova exibição.",true);return;}
        var conf = await _service.PublishAsync();
        if(conf.Sponsors.Count==0){_ui.ShowMessage("Adicione e ative vídeos ou imagens em Patrocínios → Vídeos.",false);return;}
        await _ui.StartSponsorsScreenAsync(conf);Raise(nameof(IsScreenRunning));Raise(nameof(IsScreenStopped));Raise(nameof(ActiveScreenSource));Raise(nameof(ActiveScreenSourceText));RefreshPreview();
    }

    /// <summary>
    /// The token is checked at entry and passed to save and publish. A stopped screen is started
    /// through StartAsync, which saves URL and settings again, and success means YouTube is then on
    /// air. Another source on air returns false and is left alone.
    /// </summary>
    public async Task<bool> ApplyRemoteYouTubeContentAsync(string url,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var settings=YouTubePublicLinkParser.Parse(url,Volume,autoplay:true,Repeat);
        YouTubeUrl=settings.PublicUrl;AutoPlay=true;
        await _service.SaveYouTubeAsync(settings,token);
        if(!_ui.IsScreenRunning)
        {
            await StartYouTubeOnScreenAsync();
            return _ui.IsScreenRunning&&_ui.ActiveScreenSource==ScreenSource.YouTube;
        }
        if(_ui.ActiveScreenSource!=ScreenSource.YouTube)return false;
        var configuration=await _service.PublishAsync(token);
        _ui.ClaimYouTubeOperatorAuthority();
        await _ui.ApplyYouTubeContentAsync(configuration);RefreshPreview();Status="YouTube selecionado pelo painel remoto";
        return true;
    }
    public void NotifyYouTubeOperatorIntent()
    {
        _ui.ClaimYouTubeOperatorAuthority();
    }
    public IAdminInteractionService Interaction => _ui;
    public void SetUpcomingYouTubeVideos(IReadOnlyList<string> videoIds)=>_ui.SetUpcomingYouTubeVideos(videoIds);
    /// <summary>
    /// Pass the interaction service's screen state through unchanged.
    /// </summary>
    public string? CurrentYouTubeVideoIdOnScreen=>_ui.CurrentYouTubeVideoIdOnScreen;public string? CurrentYouTubePlaylistIdOnScreen=>_ui.CurrentYouTubePlaylistIdOnScreen;public int? CurrentYouTubePlaylistIndexOnScreen=>_ui.CurrentYouTubePlaylistIndexOnScreen;public Task<double> GetCurrentYouTubePositionOnScreenAsync(CancellationToken token=default)=>_ui.GetCurrentYouTubePositionOnScreenAsync(token);
    public bool CanStartScreenFor(ScreenSource source) => _ui.CanStartScreenFor(source);
    /// <summary>
    /// Checks the license, then whether the screen can take IPTV. The caller's media player and
    /// mute callback go to the interaction service. Screen properties are raised whether or not the
    /// start succeeded.
    /// </summary>
    public async Task<bool> StartIptvOnScreenAsync(LibVLCSharp.Shared.MediaPlayer mediaPlayer, Func<bool,Task> setMuted)
    {
        if(License is not null && !_licensePolicy.CanStartDisplay(License.Current)){_ui.ShowMessage("Contate o desenvolvedor. Sua licença está paralisada.",true);return false;}
        if(!_ui.CanStartScreenFor(ScreenSource.Iptv)){_ui.ShowMessage("O YouTube já está no telão. Encerre-o antes de iniciar o Futebol TV.",true);return false;}
        var configuration=await _service.PublishAsync();
        var started=await _ui.StartIptvScreenAsync(configuration,mediaPlayer,setMuted);
        Raise(nameof(IsScreenRunning));Raise(nameof(IsScreenStopped));Raise(nameof(ActiveScreenSource));Raise(nameof(ActiveScreenSourceText));
        if(started){Status="Futebol TV ativo no telão";RefreshPreview();}
        return started;
    }
    /// <summary>
    /// Hides the IPTV layer before stopping the screen, then raises the live screen properties.
    /// </summary>
    public async Task StopIptvOnScreenAsync()
    {
        await _ui.HideIptvFromScreenAsync();
        await _ui.StopScreenAsync();
        Raise(nameof(IsScreenRunning));Raise(nameof(IsScreenStopped));Raise(nameof(ActiveScreenSource));Raise(nameof(ActiveScreenSourceText));RefreshPreview();Status="Telão parado";
    }

    public async Task StopActiveScreenAsync()
    {
        await _ui.StopScreenAsync();
        Raise(nameof(IsScreenRunning));Raise(nameof(IsScreenStopped));Raise(nameof(ActiveScreenSource));Raise(nameof(ActiveScreenSourceText));RefreshPreview();Status="Telão parado";
    }
    /// <summary>
    /// Delegates to StartAsync, which also saves YouTube and general settings before publishing.
    /// </summary>
    public Task StartYouTubeOnScreenAsync() => StartAsync();
    /// <summary>
    /// Turns a mini-player report into SharedPlaybackState and refreshes the preview text and
    /// thumbnail. The state is pushed to the display while the operator holds authority and the
    /// screen shows YouTube or nothing. URLs the parser rejects with ArgumentException are ignored.
    /// </summary>
    public async Task UpdateMiniPlayerStateAsync(string url,string? title,double position,double duration,string? playbackStatus,CancellationToken token=default)
    {
        token.ThrowIfCancellationRequested();
        YouTubeNavigationState state;
        try{state=YouTubePublicLinkParser.ParseNavigation(url,position,playbackStatus);}catch(ArgumentException){return;}

        // Avoid treating the stale URL still present inside an old mini-player
        // frame as fresh operator intent. A different video is recognized only
        // when the parser extracts one.
        var newVideoInteraction=state.VideoId is not null
            && state.VideoId!=_lastObservedMiniPlayerVideoId
            && state.VideoId!=_ui.CurrentYouTubeVideoIdOnScreen;
        // The id is remembered even when it matched the screen, so a later report of the same id
        // is not taken as new.
        if(state.VideoId is not null)_lastObservedMiniPlayerVideoId=state.VideoId;
        if(newVideoInteraction&&_ui.PlaybackAuthority!=PlaybackAuthority.Operator)
            _ui.ClaimYouTubeOperatorAuthority();

        // Session id and sequence come from a claim only while authority is Operator; otherwise
        // the claim result type's default is used.
        var session=_ui.PlaybackAuthority==PlaybackAuthority.Operator
            ? _ui.ClaimYouTubeOperatorAuthority() : default;
        // Position is floored at 0, and a non-finite duration (NaN or infinity) becomes 0. The
        // sponsor and special-message flags come from the current preview state text.
        SharedPlayback=new SharedPlaybackState(url,state.VideoId,state.PlaylistId,state.PlaylistIndex,
            title,Math.Max(0,position),double.IsFinite(duration)?Math.Max(0,duration):0,
            playbackStatus,true,Volume,_ui.IsScreenRunning,PreviewState=="Patrocinador",
            null,PreviewState=="Mensagem especial",DateTimeOffset.UtcNow,
            session.SessionId,session.Sequence,_ui.PlaybackAuthority);
        PreviewContent=title ?? state.VideoId ?? state.PlaylistId ?? "YouTube";
        PreviewUpdated=DateTime.Now.ToString("HH:mm:ss");
        // The thumbnail is rebuilt only when the video id changes. A report without an id clears
        // it.
        if(state.VideoId!=_previewFrameVideoId)
        {
            _previewFrameVideoId=state.VideoId;
            if(state.VideoId is not null && System.Windows.Application.Current is not null)
            {
                try
                {
                    var frame=new BitmapImage();
                    frame.BeginInit();
                    // Built from the public YouTube thumbnail address for the video id; any
                    // failure while building leaves no frame.
                    frame.UriSource=new("https://img.youtube.com/vi/"+state.VideoId+"/hqdefault.jpg");
                    frame.CacheOption=BitmapCacheOption.Default;
                    frame.EndInit();
                    PreviewFrame=frame;
                }
                catch{PreviewFrame=null;}
            }
            else PreviewFrame=null;
        }
        // Pushes only when the operator holds authority and the screen shows YouTube or nothing.
        if(_ui.PlaybackAuthority==PlaybackAuthority.Operator&&_ui.ActiveScreenSource is null or ScreenSource.YouTube)
            await _ui.SynchronizeDisplayAsync(SharedPlayback,token);
    }
    /// <summary>
    /// Forwards to the concrete AdminInteractionService only; other implementations get just the
    /// local reload. Each list reloads only when none of its rows has unsaved edits, since a reload
    /// replaces every row view model.
    /// </summary>
    public async Task ApplyRemoteContentAsync(PublishedPlayerConfiguration configuration,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if(_ui is AdminInteractionService service)await service.ApplyRemoteContentAsync(configuration,token);
        if(!Sponsors.Any(x=>x.HasChanges))await ReloadAsync();
        if(!TemplateItems.Any(x=>x.HasChanges))await ReloadTemplatesAsync();
        Status="Conteúdos do portal sincronizados";
    }
    /// <summary>
    /// Does nothing while the screen is stopped. Otherwise it publishes what is stored, so callers
    /// must save before calling it.
    /// </summary>
    private async Task RefreshRunningConfigurationAsync()
    {
        if(!_ui.IsScreenRunning) return;
        var conf = await _service.PublishAsync(); await _ui.ApplyScreenAsync(conf); RefreshPreview();
    }
    /// <summary>
    /// Refuses when another tab's screen blocks YouTube. The license is checked only when no screen
    /// runs, and the policy's reason is shown when it has one. Both saves show their own errors and
    /// return normally, so the catch here covers publishing and starting.
    /// </summary>
    private async Task StartAsync()
    {
        if(!_ui.CanStartScreenFor(ScreenSource.YouTube)){_ui.ShowMessage("Já existe um telão ativo em outra aba. Pare-o antes de iniciar pelo YouTube.",true);return;}
        if(!_ui.IsScreenRunning && License is not null && !_licensePolicy.CanStartDisplay(License.Current)){
            var r=_licensePolicy.GetCurrentRestrictions(License.Current);
            _ui.ShowMessage(r.Reason??"Licença bloqueada: não é possível iniciar um novo telão.",true);
            return;
        }
        try{
            await SaveYouTubeAsync();
            await SaveSettingsAsync();
            var conf=await _service.PublishAsync();
            await _ui.StartScreenAsync(conf);
            _ui.ClaimYouTubeOperatorAuthority();
            Status="Telão iniciado";
            Raise(nameof(IsScreenRunning));Raise(nameof(IsScreenStopped));Raise(nameof(ActiveScreenSource));Raise(nameof(ActiveScreenSourceText));RefreshPreview();
        }
        catch(Exception ex) { _ui.ShowMessage(ex.Message,true); }
    }
    private async Task StopAsync()
    {
        // The status changes only if the screen really reports stopped.
        await _ui.StopScreenAsync(); Raise(nameof(IsScreenRunning)); Raise(nameof(IsScreenStopped)); Raise(nameof(ActiveScreenSource)); Raise(nameof(ActiveScreenSourceText)); RefreshPreview(); Status=_ui.IsScreenRunning?Status:"Telão parado";
    }
    /// <summary>
    /// Re-reads stored settings and replaces only the fields edited here. Both output regions are
    /// checked before saving: a 1920-wide area at X = 100 on a 1920-wide monitor reaches 2020 and
    /// is rejected. Any exception becomes a message, and nothing after it runs.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try{
            var previous=await _service.GetGeneralAsync();
            var monitor = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==SelectedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
            var mainWindow=System.Windows.Application.Current?.MainWindow;
            // Uses the main window's horizontal DPI scale, or 1 when no main window exists yet.
            double dpiScale=mainWindow is null?1:System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow).DpiScaleX;
            // Copies the stored dictionary so the previous settings object is not changed while
            // the new one is built.
            var profiles = previous.MonitorProfiles is null ? new() : new Dictionary<string,MonitorDisplayProfile>(previous.MonitorProfiles);
            var ledOutput=new LedOutputProfile(LedPixelWidth,LedPixelHeight,LedFillMode,LedCropFocus,LedRotationDegrees,LedMirrorHorizontal,LedMirrorVertical,LedBackgroundColor){MonitorDeviceName=SelectedLedMonitor,OffsetX=LedOffsetX,OffsetY=LedOffsetY}.Validate();
            var displayOutput=new DisplayOutputProfile(DisplayPixelWidth,DisplayPixelHeight,DisplayOffsetX,DisplayOffsetY).Validate();
            ValidateOutputRegion("TV ao vivo e Reprodutor Web",SelectedScreen(SelectedMonitor),displayOutput.PixelWidth,displayOutput.PixelHeight,displayOutput.OffsetX,displayOutput.OffsetY);
            ValidateOutputRegion("Painel LED",SelectedScreen(SelectedLedMonitor),ledOutput.PixelWidth,ledOutput.PixelHeight,ledOutput.OffsetX,ledOutput.OffsetY);
            if(monitor is not null)
            {
                var metrics=new ScreenMetrics(monitor.DeviceName,monitor.Bounds.Width,monitor.Bounds.Height,dpiScale);
                var sharedLayout=new ContentLayout(YouTubeFillMode,SelectedCropFocus);
                // Every content type gets the same fill mode and crop focus chosen for YouTube.
                var layouts=Enum.GetValues<DisplayContentType>().ToDictionary(kind=>kind,_=>sharedLayout);
                // An existing profile keeps its other fields. In both branches, the logo placement
                // comes from the previously stored settings.
                profiles[monitor.DeviceName] = profiles.TryGetValue(monitor.DeviceName,out var current)
                    ? current with { Metrics=metrics, SafeAreaPercent=SafeAreaPercent, Layouts=layouts, LogoPlacement=previous.LogoPlacement }
                    : new MonitorDisplayProfile(metrics,SafeAreaPercent,layouts,previous.LogoPlacement);
                profiles[monitor.DeviceName].Validate();
            }
            // Validated copies are saved, while the in-memory records stay as edited.
            var templateViewport=_templateVideoViewport.Validate();
            var templateWindow=_templateWindow.Validate();
            var general=previous with{DefaultDurationSeconds=DefaultDuration,DefaultIntervalSeconds=DefaultInterval,TemplateDisplaySeconds=TemplateDuration,TemplateIntervalSeconds=TemplateInterval,TemplateVideoViewport=templateViewport,TemplateWindow=templateWindow,MonitorDeviceName=SelectedMonitor,TemplateName=SelectedTemplate,LogoPath=LogoPath,ShowLogoDuringSponsors=ShowLogoDuringSponsors,MonitorProfiles=profiles,UnifiedPlayback=new UnifiedPlaybackSettings(UnifiedPlaybackEnabled,UnifiedVideoInterval,TemplatesBetweenVideos),LedOutput=ledOutput,DisplayOutput=displayOutput};
            // Throws for invalid interval combinations; the catch below shows the message and
            // nothing is saved.
            general.ValidatePlaybackIntervals();
            await _service.SaveGeneralAsync(general);
            if(_ui.IsScreenRunning){var conf=await _service.PublishAsync();await _ui.ApplyScreenAsync(conf);}
            // Re-raises the template pixel fields against the LED size that was just saved.
            UpdateTemplateViewportReferenceResolution();
            Status=$"Saída TV/Web aplicada • {SelectedMonitor} • {DisplayPlacementSummary} • Painel LED: {SelectedLedMonitor} • {LedPlacementSummary}";
        }catch(Exception ex){_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// Leaves safe area, fill and crop unchanged when the selected monitor has no stored profile.
    /// Otherwise it reads the YouTube layout.
    /// </summary>
    private void LoadDisplayProfile(LocalGeneralSettings general)
    {
        if(general.MonitorProfiles is null || !general.MonitorProfiles.TryGetValue(SelectedMonitor,out var profile)) return;
        SafeAreaPercent=profile.SafeAreaPercent;
        YouTubeFillMode=profile.EffectiveLayouts[DisplayContentType.YouTube].FillMode;
        SelectedCropFocus=profile.EffectiveLayouts[DisplayContentType.YouTube].Focus;
    }
    /// <summary>
    /// With no stored output, the whole selected screen is used, or 1920 × 1080 at 0,0 when no
    /// screen exists. Writing under the placement flag keeps the stored offsets. The options are
    /// then rebuilt without adopting the detected size, and the preset name is recognized from the
    /// loaded geometry.
    /// </summary>
    private void LoadDisplayOutput(LocalGeneralSettings general)
    {
        var screen = SelectedScreen(SelectedMonitor);
        var output = general.DisplayOutput ?? new DisplayOutputProfile(screen?.Bounds.Width ?? 1920, screen?.Bounds.Height ?? 1080, 0, 0);
        _applyingDisplayPlacement=true;
        try{DisplayPixelWidth=output.PixelWidth;DisplayPixelHeight=output.PixelHeight;DisplayOffsetX=output.OffsetX;DisplayOffsetY=output.OffsetY;}
        finally{_applyingDisplayPlacement=false;}
        RefreshDisplayResolutionOptions(false);
        SyncDisplayPlacement();RaiseDisplayMonitorGeometry();
    }
    /// <summary>
    /// Same steps as LoadDisplayOutput for the LED area, plus fill, focus, rotation, mirroring and
    /// background color.
    /// </summary>
    private void LoadLedOutput(LocalGeneralSettings general)
    {
        var screen=SelectedScreen(SelectedLedMonitor);
        var led = general.LedOutput ?? new LedOutputProfile(screen?.Bounds.Width ?? 1920, screen?.Bounds.Height ?? 1080, ScreenFillMode.Fill, CropFocus.Center, 0, false, false);
        _applyingLedPlacement=true;
        try{LedPixelWidth=led.PixelWidth;LedPixelHeight=led.PixelHeight;LedOffsetX=led.OffsetX;LedOffsetY=led.OffsetY;}
        finally{_applyingLedPlacement=false;}
        LedFillMode=led.FillMode;
        LedCropFocus=led.Focus;
        LedRotationDegrees=led.RotationDegrees;
        LedMirrorHorizontal=led.MirrorHorizontal;
        LedMirrorVertical=led.MirrorVertical;
        LedBackgroundColor=led.BackgroundColor;
        RefreshLedResolutionOptions(false);
        SyncLedPlacement();
        RaiseLedMonitorGeometry();
    }

    /// <summary>
    /// Uses the selected LED monitor or the primary screen. The setters clamp the size and re-apply
    /// placement, and nothing is stored until settings are saved.
    /// </summary>
    private void UseDetectedLedResolution()
    {
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==SelectedLedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
        if (screen is null) { _ui.ShowMessage("Nenhuma saída física foi detectada.", true); return; }
        LedPixelWidth = screen.Bounds.Width;
        LedPixelHeight = screen.Bounds.Height;
        SyncSelectedLedResolution();
        Status = $"Resolução detectada aplicada como sugestão: {LedResolutionSummary}. Salve para confirmar.";
    }
    /// <summary>
    /// Rebuilds the list from the catalog for the screen's detected size; with no screen, the
    /// current size stands in. With applyDetected, the size is written under the option flag, so
    /// the setters neither re-match nor move the area; callers apply placement afterwards.
    /// </summary>
    private void RefreshLedResolutionOptions(bool applyDetected)
    {
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==SelectedLedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
        var detectedWidth = screen?.Bounds.Width ?? LedPixelWidth;
        var detectedHeight = screen?.Bounds.Height ?? LedPixelHeight;
        LedResolutionOptions.Clear();
        foreach (var option in DisplayResolutionCatalog.GetOptions(screen?.DeviceName, detectedWidth, detectedHeight)) LedResolutionOptions.Add(option);
        if (applyDetected && screen is not null)
        {
            _applyingLedResolutionOption=true;
            try{LedPixelWidth=detectedWidth;LedPixelHeight=detectedHeight;}
            finally{_applyingLedResolutionOption=false;}
        }
        SyncSelectedLedResolution();Raise(nameof(DetectedLedResolutionText));
    }
    /// <summary>
    /// Picks the first non-custom option with the exact size, else the custom entry, else null. It
    /// writes the backing field directly, because the setter would rewrite the pixel sizes.
    /// </summary>
    private void SyncSelectedLedResolution()
    {
        var match=LedResolutionOptions.FirstOrDefault(x=>!x.IsCustom && x.Width==LedPixelWidth && x.Height==LedPixelHeight)
            ?? LedResolutionOptions.FirstOrDefault(x=>x.IsCustom);
        if(!ReferenceEquals(_selectedLedResolution,match)){_selectedLedResolution=match;Raise(nameof(SelectedLedResolution));}
    }
    /// <summary>
    /// Display counterpart of RefreshLedResolutionOptions, using the TV/web monitor and dimensions.
    /// </summary>
    private void RefreshDisplayResolutionOptions(bool applyDetected)
    {
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==SelectedMonitor) ?? System.Windows.Forms.Screen.PrimaryScreen;
        var detectedWidth = screen?.Bounds.Width ?? DisplayPixelWidth;
        var detectedHeight = screen?.Bounds.Height ?? DisplayPixelHeight;
        DisplayResolutionOptions.Clear();
        foreach (var option in DisplayResolutionCatalog.GetOptions(screen?.DeviceName, detectedWidth, detectedHeight)) DisplayResolutionOptions.Add(option);
        if (applyDetected && screen is not null)
        {
            _applyingDisplayResolutionOption=true;
            try{DisplayPixelWidth=detectedWidth;DisplayPixelHeight=detectedHeight;}
            finally{_applyingDisplayResolutionOption=false;}
        }
        SyncSelectedDisplayResolution();Raise(nameof(DetectedDisplayResolutionText));Raise(nameof(DisplayResolutionSummary));
    }
    /// <summary>
    /// Same matching as the LED version, and also raises the resolution summary.
    /// </summary>
    private void SyncSelectedDisplayResolution()
    {
        var match=DisplayResolutionOptions.FirstOrDefault(x=>!x.IsCustom && x.Width==DisplayPixelWidth && x.Height==DisplayPixelHeight)
            ?? DisplayResolutionOptions.FirstOrDefault(x=>x.IsCustom);
        if(!ReferenceEquals(_selectedDisplayResolution,match)){_selectedDisplayResolution=match;Raise(nameof(SelectedDisplayResolution));}
        Raise(nameof(DisplayResolutionSummary));
    }

    /// <summary>
    /// An unknown device name falls back to the primary screen; the result is null only when no
    /// screen exists.
    /// </summary>
    private static System.Windows.Forms.Screen? SelectedScreen(string deviceName)
        => System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x=>x.DeviceName==deviceName)
           ?? System.Windows.Forms.Screen.PrimaryScreen;

    /// <summary>
    /// Checks only the right and bottom edges against the monitor size. The offset setters already
    /// keep offsets at 0 or more.
    /// </summary>
    private static void ValidateOutputRegion(string name,System.Windows.Forms.Screen? screen,int width,int height,int x,int y)
    {
        if(screen is null)
            throw new InvalidOperationException($"Nenhum monitor foi encontrado para a saída {name}.");
        if(x+width>screen.Bounds.Width||y+height>screen.Bounds.Height)
            throw new InvalidOperationException($"A área de {name} ({width}×{height} em X={x}, Y={y}) ultrapassa o monitor {screen.Bounds.Width}×{screen.Bounds.Height}. Ajuste o tamanho ou a posição.");
    }
    /// <summary>
    /// A blank or custom placement leaves the offsets alone. Otherwise OutputPlacementCalculator
    /// supplies offsets for the monitor and output sizes, written under the flag so the offset
    /// setters do not re-identify the preset.
    /// </summary>
    private void ApplyDisplayPlacement(string? placement)
    {
        if(string.IsNullOrWhiteSpace(placement)||placement=="Personalizado")return;
        var (x,y)=OutputPlacementCalculator.Calculate(placement,DisplayMonitorPixelWidth,DisplayMonitorPixelHeight,DisplayPixelWidth,DisplayPixelHeight);
        _applyingDisplayPlacement=true;
        try{DisplayOffsetX=x;DisplayOffsetY=y;}
        finally{_applyingDisplayPlacement=false;}
        Raise(nameof(DisplayPlacementSummary));RaiseDisplayMonitorGeometry();
    }
    /// <summary>
    /// LED counterpart of ApplyDisplayPlacement.
    /// </summary>
    private void ApplyLedPlacement(string? placement)
    {
        if(string.IsNullOrWhiteSpace(placement)||placement=="Personalizado")return;
        var (x,y)=OutputPlacementCalculator.Calculate(placement,LedMonitorPixelWidth,LedMonitorPixelHeight,LedPixelWidth,LedPixelHeight);
        _applyingLedPlacement=true;
        try{LedOffsetX=x;LedOffsetY=y;}
        finally{_applyingLedPlacement=false;}
        Raise(nameof(LedPlacementSummary));RaiseLedMonitorGeometry();
    }
    /// <summary>
    /// Asks the calculator which preset the current geometry matches. The result goes into the
    /// backing field, because the setter would move the offsets.
    /// </summary>
    private void SyncDisplayPlacement()
    {
        var recognized=OutputPlacementCalculator.Identify(DisplayMonitorPixelWidth,DisplayMonitorPixelHeight,DisplayPixelWidth,DisplayPixelHeight,DisplayOffsetX,DisplayOffsetY);
        if(_selectedDisplayPlacement!=recognized){_selectedDisplayPlacement=recognized;Raise(nameof(SelectedDisplayPlacement));}
    }
    private void SyncLedPlacement()
    {
        var recognized=OutputPlacementCalculator.Identify(LedMonitorPixelWidth,LedMonitorPixelHeight,LedPixelWidth,LedPixelHeight,LedOffsetX,LedOffsetY);
        if(_selectedLedPlacement!=recognized){_selectedLedPlacement=recognized;Raise(nameof(SelectedLedPlacement));}
    }
    private void RaiseDisplayMonitorGeometry()
    {
        Raise(nameof(DisplayMonitorPixelWidth));Raise(nameof(DisplayMonitorPixelHeight));Raise(nameof(DisplayPlacementSummary));
    }
    private void RaiseLedMonitorGeometry()
    {
        Raise(nameof(LedMonitorPixelWidth));Raise(nameof(LedMonitorPixelHeight));Raise(nameof(LedPlacementSummary));
    }
    /// <summary>
    /// Size changes also update the template reference size, so the template pixel fields follow
    /// the LED output.
    /// </summary>
    private void RaiseLedOutputSummary()
    {
        Raise(nameof(LedResolutionSummary));
        Raise(nameof(LedAspectRatioText));
        Raise(nameof(LedOrientationText));
        UpdateTemplateViewportReferenceResolution();
    }
    /// <summary>
    /// Euclid's algorithm on absolute values: 1920 and 1080 pass through remainders 840, 240, 120
    /// and 0, giving 120. The result is at least 1, so the aspect text never divides by zero.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        left=Math.Abs(left);right=Math.Abs(right);
        while(right!=0){var remainder=left%right;left=right;right=remainder;}
        return Math.Max(1,left);
    }
    /// <summary>
    /// Publishes and applies directly, without checking whether the screen is running.
    /// </summary>
    private async Task ApplyAsync()
    {
        try{await SaveYouTubeAsync();await SaveSettingsAsync();var conf=await _service.PublishAsync();await _ui.ApplyScreenAsync(conf);Status="Configuração aplicada no telão";}
        catch(Exception ex){_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// Returns if the picker is cancelled. The stored logo's local path is saved at once through
    /// SaveSettingsAsync.
    /// </summary>
    private async Task AddLogoAsync(){var path=_ui.PickLogo();if(path is null)return;try{var item=await _service.AddLogoAsync(path);LogoPath=item.LocalPath;await SaveSettingsAsync();Status="Logomarca adicionada";}catch(Exception ex){_ui.ShowMessage(ex.Message,true);}}
    /// <summary>
    /// Shows the sponsor name when the snapshot has one, otherwise the content name.
    /// </summary>
    private void RefreshPreview()
    {
        var snapshot=_ui.GetPreviewSnapshot();
        PreviewState=snapshot.State;
        PreviewContent=snapshot.SponsorName??snapshot.ContentName;
        PreviewUpdated=snapshot.UpdatedAt.ToString("HH:mm:ss");
    }
    /// <summary>
    /// Takes the area of the template with the lowest SortOrder, overlaps included; with no
    /// templates the default is used.
    /// </summary>
    private TemplateVideoViewportSettings LegacyTemplateVideoViewport()
    {
        var first=TemplateItems.OrderBy(x=>x.ToModel().SortOrder).FirstOrDefault()?.ToModel();
        return first is null
            ? TemplateVideoViewportSettings.Default
            : new(first.ViewportX,first.ViewportY,first.ViewportWidth,first.ViewportHeight,
                first.OverlapLeft,first.OverlapTop,first.OverlapRight,first.OverlapBottom);
    }
    /// <summary>
    /// Validates, stores in the shared record and raises every field derived from the area.
    /// </summary>
    private void LoadTemplateVideoViewport(TemplateVideoViewportSettings settings)
    {
        _templateVideoViewport=settings.Validate();
        UpdateTemplateViewportReferenceResolution();
        Raise(nameof(TemplateViewportXPixels));
        Raise(nameof(TemplateViewportYPixels));
        Raise(nameof(TemplateViewportWidthPixels));
        Raise(nameof(TemplateViewportHeightPixels));
        Raise(nameof(TemplateBlackRemovalThreshold));
        Raise(nameof(TemplateBlackRemovalFeather));
        Raise(nameof(TemplateVideoPerformanceMode));
    }
    /// <summary>
    /// Copies the LED size, at least 1 in each direction, and raises every text and pixel field
    /// computed from it.
    /// </summary>
    private void UpdateTemplateViewportReferenceResolution()
    {
        _templateViewportReferenceWidth=Math.Max(1,LedPixelWidth);
        _templateViewportReferenceHeight=Math.Max(1,LedPixelHeight);
        Raise(nameof(TemplateViewportResolutionText));
        Raise(nameof(AutomaticTemplateVideoAreaText));
        Raise(nameof(TemplateViewportXPixels));
        Raise(nameof(TemplateViewportYPixels));
        Raise(nameof(TemplateViewportWidthPixels));
        Raise(nameof(TemplateViewportHeightPixels));
    }
    /// <summary>
    /// Restores the edited fields from storage much like InitializeAsync. A missing stored area
    /// goes straight to the default, and of the collections only sponsors are reloaded.
    /// </summary>
    private async Task ReloadSettingsAsync(){var youtube=await _service.GetYouTubeAsync();var general=await _service.GetGeneralAsync();YouTubeUrl=youtube.PublicUrl;Volume=youtube.Volume;AutoPlay=youtube.AutoPlay;Repeat=youtube.Repeat;DefaultDuration=general.DefaultDurationSeconds;DefaultInterval=general.DefaultIntervalSeconds;TemplateDuration=general.TemplateDisplaySeconds;TemplateInterval=general.TemplateIntervalSeconds;UnifiedPlaybackEnabled=general.UnifiedPlayback?.Enabled??false;UnifiedVideoInterval=general.UnifiedPlayback?.VideoIntervalSeconds??110;TemplatesBetweenVideos=general.UnifiedPlayback?.TemplatesBetweenVideos??10;SelectedTemplate=general.TemplateName;LogoPath=general.LogoPath??System.IO.Path.Combine(AppContext.BaseDirectory,"Assets","branding","norrovio-player-logo.png");LogoOpacity=general.LogoOpacity;LogoPlacement=general.LogoPlacement;ShowLogoDuringSponsors=general.ShowLogoDuringSponsors;
        LoadDisplayProfile(general);
        LoadDisplayOutput(general);
        LoadLedOutput(general);
        LoadTemplateVideoViewport(general.TemplateVideoViewport??TemplateVideoViewportSettings.Default);
        LoadTemplateWindow(general.TemplateWindow??TemplateWindowSettings.Default);
        Status="Alterações canceladas";
        await ReloadAsync();
    }

    /// <summary>
    /// Returns false for an unknown id. When the sponsor is already in the requested state it
    /// returns true without saving or republishing.
    /// </summary>
    public async Task<bool> ApplyRemoteSponsorActivationAsync(Guid sponsorId,bool active,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var item=Sponsors.FirstOrDefault(value=>value.Id==sponsorId);
        if(item is null)return false;
        if(item.IsActive==active)return true;
        item.IsActive=active;
        await _service.SaveSponsorAsync(item.ToModel(),token);
        item.AcceptChanges();
        await RefreshRunningConfigurationAsync();
        await ReloadAsync();
        Status=active?"Patrocinador ativado pelo painel remoto":"Patrocinador pausado pelo painel remoto";
        return true;
    }

    /// <summary>
    /// Rejects unknown ids and positions outside 0 to count − 1. The sponsor moves within the list
    /// ordered by SortOrder, and every sponsor is saved with its new index. With A, B, C, D, moving
    /// D to 1 stores A=0, D=1, B=2, C=3.
    /// </summary>
    public async Task<bool> ApplyRemoteSponsorScheduleAsync(
        Guid sponsorId,
        int durationSeconds,
        int intervalSeconds,
        int sortOrder,
        DateOnly? contractStart,
        DateOnly? contractEnd,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var ordered=Sponsors.OrderBy(value=>value.ToModel().SortOrder).ToList();
        var item=ordered.FirstOrDefault(value=>value.Id==sponsorId);
        if(item is null||sortOrder<0||sortOrder>=ordered.Count)return false;
        item.DurationSeconds=durationSeconds;
        item.IntervalSeconds=intervalSeconds;
        item.ContractStart=contractStart;
        item.ContractEnd=contractEnd;
        ordered.Remove(item);
        ordered.Insert(sortOrder,item);
        for(var index=0;index<ordered.Count;index++)
            await _service.SaveSponsorAsync(ordered[index].ToModel() with{SortOrder=index},token);
        await RefreshRunningConfigurationAsync();
        await ReloadAsync();
        Status="Programação do patrocinador atualizada pelo painel remoto";
        return true;
    }
    /// <summary>
    /// Replaces every sponsor row with a fresh view model, discarding unsaved edits, then raises
    /// the cycle and client properties.
    /// </summary>
    private async Task ReloadAsync(){Sponsors.Clear();foreach(var item in await _service.GetSponsorsAsync())Sponsors.Add(new SponsorItemViewModel(item));Raise(nameof(ActiveSponsors));Raise(nameof(ActiveCount));Raise(nameof(LoopCycleDurationSeconds));Raise(nameof(LoopCycleSummary));RaiseMediaCenter();}
    /// <summary>
    /// Needs a selected client and assigns the video to it, with the default duration and interval.
    /// Reported progress is scaled by 100, so 0.25 shows as 25. Errors go to both the status text
    /// and a message box.
    /// </summary>
    private async Task AddAsync(){if(!HasSelectedMediaClient){_ui.ShowMessage("Selecione ou cadastre um cliente antes de adicionar a mídia.",true);return;}var path=_ui.PickSponsorVideo();if(path is null)return;try{Status="Importando e preparando vídeo...";ImportProgress=0;var progress=new Progress<double>(x=>ImportProgress=x*100d);await _service.AddSponsorAsync(path,System.IO.Path.GetFileNameWithoutExtension(path),DefaultDuration,DefaultInterval,progress,company:SelectedMediaClient);await RefreshRunningConfigurationAsync();await ReloadAsync();Status="Vídeo adicionado ao cliente "+SelectedMediaClient;}catch(Exception ex){Status=ex.Message;_ui.ShowMessage(ex.Message,true);}}
    /// <summary>
    /// After the save the row's edits are accepted, then the screen is republished and the list
    /// reloaded.
    /// </summary>
    private async Task SaveSponsorAsync(object? value){if(value is not SponsorItemViewModel item)return;try{await _service.SaveSponsorAsync(item.ToModel());item.AcceptChanges();await RefreshRunningConfigurationAsync();await ReloadAsync();Status="Alterações salvas e agendamento atualizado";_ui.ShowMessage("Patrocinador salvo com sucesso.",false);}catch(Exception ex){_ui.ShowMessage(ex.Message,true);}}
    /// <summary>
    /// Duplication is done by the service; the list is then reloaded to show the copy.
    /// </summary>
    private async Task DuplicateSponsorAsync(object? value){if(value is not SponsorItemViewModel item)return;try{await _service.DuplicateSponsorAsync(item.ToModel());await RefreshRunningConfigurationAsync();await ReloadAsync();Status="Configuração duplicada";}catch(Exception ex){_ui.ShowMessage(ex.Message,true);}}
    /// <summary>
    /// Asks for confirmation before deleting; the item's name is still used in the status text
    /// after the reload.
    /// </summary>
    private async Task DeleteAsync(object? value)
    {
        if(value is not SponsorItemViewModel item) return;
        if(!_ui.ConfirmDestructiveAction("Excluir conteúdo","Excluir \""+item.Name+"\" da biblioteca?\n\nO conteúdo sairá da programação e esta ação não poderá ser desfeita.")) return;
        try{
            await _service.DeleteSponsorAsync(item.Id);
            await RefreshRunningConfigurationAsync();
            await ReloadAsync();
            Status="Conteúdo \""+item.Name+"\" excluído e programação atualizada";
        }
        catch(Exception ex){Status="Não foi possível excluir o conteúdo";_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// Reordering is done by the service; this only republishes and reloads afterwards.
    /// </summary>
    private async Task MoveAsync(object? value,int direction){if(value is not SponsorItemViewModel item)return;await _service.ReorderAsync(item.Id,direction);await RefreshRunningConfigurationAsync();await ReloadAsync();}
    /// <summary>
    /// Sends the row's current model, unsaved edits included, to the screen's test path.
    /// </summary>
    private Task TestAsync(object? value){return value is SponsorItemViewModel item?_ui.TestSponsorAsync(item.ToModel()):Task.CompletedTask;}
    /// <summary>
    /// Tests the first active sponsor of the selected client, in collection order; with none,
    /// nothing happens.
    /// </summary>
    private Task TestNextAsync(){var item=ClientSponsors.FirstOrDefault(x=>x.IsActive);return item is null?Task.CompletedTask:_ui.TestSponsorAsync(item.ToModel());}
    /// <summary>
    /// Affects only the selected client's sponsors whose state differs. Each is saved in turn, then
    /// the screen is republished and the list reloaded once.
    /// </summary>
    private async Task SetAllSponsorsActiveAsync(bool active)
    {
        foreach(var item in ClientSponsors.Where(x=>x.IsActive != active).ToArray())
        {
            item.IsActive=active;
            await _service.SaveSponsorAsync(item.ToModel());
            item.AcceptChanges();
        }
        await RefreshRunningConfigurationAsync();
        await ReloadAsync();
        Status=active?"Todos os patrocinadores ativados":"Todos os patrocinadores desativados";
    }
    /// <summary>
    /// Reads the LED size once, so every row converts its area with the same reference.
    /// </summary>
    private async Task ReloadTemplatesAsync()
    {
        var referenceWidth=LedPixelWidth;
        var referenceHeight=LedPixelHeight;
        TemplateItems.Clear();
        foreach(var item in await _service.GetTemplatesAsync())
            TemplateItems.Add(new TemplateItemViewModel(item,referenceWidth,referenceHeight));
        RaiseMediaCenter();
    }
    /// <summary>
    /// Validates and copies the picked file before anything else. The new item gets SortOrder equal
    /// to the current count, the default timing, the standard area and the selected client. A
    /// failure before the save deletes the copy; after the save the copy is kept because the stored
    /// item points to it.
    /// </summary>
    private async Task AddTemplateAsync()
    {
        if(!HasSelectedMediaClient){_ui.ShowMessage("Selecione ou cadastre um cliente antes de adicionar a mídia.",true);return;}
        var path=_ui.PickBroadcastTemplate();
        if(path is null)return;
        string? validated=null;
        var persisted=false;

        try
        {
            validated=BroadcastTemplateImageValidator.ValidateAndCopy(path);
            var templates=await _service.GetTemplatesAsync();
            var extension=Path.GetExtension(path).ToLowerInvariant();
            // Decides only the status wording.
            var isVideo=extension is ".mp4" or ".mov" or ".webm";
            var item=new LocalTemplateItem(
                Guid.NewGuid(),Path.GetFileNameWithoutExtension(path),validated,
                DefaultDuration,DefaultInterval,true,templates.Count,BroadcastTemplateStandard.ViewportX,BroadcastTemplateStandard.ViewportY,BroadcastTemplateStandard.ViewportWidth,BroadcastTemplateStandard.ViewportHeight,BroadcastTemplateStandard.OverlapLeft,BroadcastTemplateStandard.OverlapTop,BroadcastTemplateStandard.OverlapRight,BroadcastTemplateStandard.OverlapBottom,SelectedMediaClient);
            await _service.SaveTemplateAsync(item);
            persisted=true;
            await RefreshRunningConfigurationAsync();
            await ReloadTemplatesAsync();
            Status="Template "+(isVideo?"em vídeo":"em imagem")+" adicionado ao cliente "+SelectedMediaClient;
        }
        catch(Exception ex)
        {
            if(!persisted&&validated is not null)
                try{File.Delete(validated);}catch(IOException){}catch(UnauthorizedAccessException){}
            Status=ex.Message;
            _ui.ShowMessage(ex.Message,true);
        }
    }
    /// <summary>
    /// Runs synchronously and returns a completed task. The new copy is set on the row only, so the
    /// template must be saved to store it.
    /// </summary>
    private Task PickTemplateImageAsync(object? value)
    {
        if(value is not TemplateItemViewModel item)return Task.CompletedTask;
        var path=_ui.PickBroadcastTemplate();
        if(path is null)return Task.CompletedTask;
        string? validated=null;

        try
        {
            validated=BroadcastTemplateImageValidator.ValidateAndCopy(path);
            item.ImagePath=validated;
        }
        catch(Exception ex)
        {
            // The previous catalog path remains unchanged if the new image is rejected.
            if(validated is not null)
                try{File.Delete(validated);}catch(IOException){}catch(UnauthorizedAccessException){}
            _ui.ShowMessage(ex.Message,true);
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// After the save the row's edits are accepted, then the screen is republished and templates
    /// reloaded.
    /// </summary>
    private async Task SaveTemplateItemAsync(object? value)
    {
        if(value is not TemplateItemViewModel item)return;
        try
        {
            await _service.SaveTemplateAsync(item.ToModel());
            item.AcceptChanges();
            await RefreshRunningConfigurationAsync();
            await ReloadTemplatesAsync();
            Status="Template salvo";_ui.ShowMessage("Template salvo com sucesso.",false);
        }
        catch(Exception ex){_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// The copy gets a new id, a suffixed name and SortOrder equal to the current count, keeping
    /// the source's client and area.
    /// </summary>
    private async Task DuplicateTemplateItemAsync(object? value)
    {
        if(value is not TemplateItemViewModel item)return;
        try
        {
            var templates=await _service.GetTemplatesAsync();
            var copy=item.ToModel() with{Id=Guid.NewGuid(),Name=item.ToModel().Name+" (cópia)",SortOrder=templates.Count};
            await _service.SaveTemplateAsync(copy);
            await RefreshRunningConfigurationAsync();
            await ReloadTemplatesAsync();
            Status="Template duplicado";
        }catch(Exception ex){_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// Asks for confirmation, then deletes through the service and republishes.
    /// </summary>
    private async Task DeleteTemplateItemAsync(object? value)
    {
        if(value is not TemplateItemViewModel item)return;
        if(!_ui.ConfirmDestructiveAction("Excluir template","Excluir \""+item.Name+"\"?\n\nEle será removido da biblioteca e da programação."))return;
        try
        {
            await _service.DeleteTemplateAsync(item.Id);
            await RefreshRunningConfigurationAsync();
            await ReloadTemplatesAsync();
            Status="Template removido e programação atualizada";
        }
        catch(Exception ex){Status="Não foi possível excluir o template";_ui.ShowMessage(ex.Message,true);}
    }
    /// <summary>
    /// Only the sign of direction counts, so every step moves one place within the selected
    /// client's templates ordered by SortOrder. An item outside that list gives index −1, which the
    /// next method ignores.
    /// </summary>
    private async Task MoveTemplateAsync(object? value,int direction)
    {
        if(value is not TemplateItemViewModel item)return;
        var visible=ClientTemplates.OrderBy(x=>x.ToModel().SortOrder).ToList();
        var currentIndex=visible.IndexOf(item);
        var targetIndex=currentIndex+Math.Sign(direction);
        await MoveTemplateToPositionAsync(item,targetIndex);
    }
    /// <summary>
    /// Targets past either end are clamped. Nothing is saved when the item is missing or already in
    /// place.
    /// </summary>
    public async Task MoveTemplateToPositionAsync(TemplateItemViewModel item,int targetIndex)
    {
        var visible=ClientTemplates.OrderBy(x=>x.ToModel().SortOrder).ToList();
        var currentIndex=visible.IndexOf(item);
        targetIndex=Math.Clamp(targetIndex,0,visible.Count-1);
        if(currentIndex<0||currentIndex==targetIndex)return;

        // Reassign the client's existing sort values to the re-arranged
        // items so templates of other clients keep their positions.
        visible.RemoveAt(currentIndex);
        visible.Insert(targetIndex,item);
        // Client templates at orders 2, 5 and 7, with the last moved to index 1, are saved as 2,
        // 5, 7 in their new sequence. The moved one takes 5, the former 5 takes 7, and other
        // clients' 3, 4 and 6 stay.
        var originalOrders=ClientTemplates.OrderBy(x=>x.ToModel().SortOrder).Select(x=>x.ToModel().SortOrder).ToArray();
        for(var index=0;index<visible.Count;index++)
        {
            await _service.SaveTemplateAsync(visible[index].ToModel() with{SortOrder=originalOrders[index]});
        }
        await RefreshRunningConfigurationAsync();await ReloadTemplatesAsync();Status=$"{item.Name} movido para a posição {targetIndex+1}";
    }
    private Task TestTemplateItemAsync(object? value)=>value is TemplateItemViewModel item?_ui.TestTemplateAsync(item.ToModel()):Task.CompletedTask;
    /// <summary>
    /// Affects only the selected client's templates whose state differs. Each is saved in turn,
    /// then the screen is republished and the list reloaded once.
    /// </summary>
    private async Task SetAllTemplatesActiveAsync(bool active)
    {
        foreach(var item in ClientTemplates.Where(x=>x.IsActive!=active).ToArray())
        {
            item.IsActive=active;
            await _service.SaveTemplateAsync(item.ToModel());
            item.AcceptChanges();
        }
        await RefreshRunningConfigurationAsync();
        await ReloadTemplatesAsync();
        Status=active?"Templates de "+SelectedMediaClient+" ativados":"Templates de "+SelectedMediaClient+" desativados";
    }
}
