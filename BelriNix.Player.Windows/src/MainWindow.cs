using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Domain.Entities;
using BelriNix.Infrastructure;
using BelriNix.Infrastructure.Media;
using BelriNix.Infrastructure.Persistence;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.SponsorPlayback;
using BelriNix.Player.Windows.Telemetry;
using BelriNix.Player.Windows.Templates;
using BelriNix.Player.Windows.YouTube;
using LibVLCSharp.WPF;
using Microsoft.Web.WebView2.Wpf;

namespace BelriNix.Player.Windows;

/// <summary>
/// The screen: a borderless window on the TV or LED output showing one source (YouTube in
/// WebView2, the sponsor loop or live TV) inside the configured output area, with the brand,
/// template and message overlays above it. Every member runs on the UI dispatcher.
/// </summary>
public sealed class MainWindow : Window
{
    private static readonly string MediaRoot = new MediaLibraryPaths().Root;
    private static readonly string PlayerAssets = Path.Combine(AppContext.BaseDirectory, "Assets", "youtube-player");
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    private readonly ScreenSource _source;
    private readonly Guid _sessionId;
    private readonly SponsorLoopPlan _plan;
    /// <summary>Stores every play in the database, so the reports count it.</summary>
    private readonly LocalTelemetrySink _telemetry = new(null, new SqliteLocalMvpRepository(new LocalDatabase(ProductDataPaths.DatabasePath)));
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _sponsorGate = new(1, 1);
    private readonly SemaphoreSlim _templateGate = new(1, 1);
    private readonly DisplaySynchronizationPolicy _drift = new();
    private readonly YouTubeRecoveryGate _recoveryGate = new(TimeSpan.FromSeconds(30));
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Grid _output = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
    private readonly Grid _content = new();
    private readonly TextBlock _recovery = new() { Text = "Recuperando a exibição…", Foreground = Brushes.White, FontSize = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private PublishedPlayerConfiguration _configuration;
    private BrandOverlayWindow? _brand;
    private BroadcastTemplateOverlayWindow? _templates;
    private WebView2? _webView;
    private YouTubeWebViewController? _youTube;
    private VideoView? _iptvView;
    private Func<bool, Task>? _setIptvMuted;
    private SponsorVideoPlayer? _sponsorPlayer;
    private bool _sponsorAudio;
    private CancellationTokenSource? _sponsorTurn;
    private Task? _sponsorLoop;
    private LocalSponsorItem? _currentSponsor;
    private LocalTemplateItem? _currentTemplate;
    private string? _failedVideoTemplate;
    private PartnerLogo? _partnerLogo;
    private DateTimeOffset _nextLogoAt;
    private bool _logoTestActive, _messageActive, _youTubeReady, _operatorDrives, _released, _shown;
    private Guid? _lastPartnerLogoId;
    private long _lastSequence;
    private int _volume;
    private string _youTubeStatus = "loading";
    private string? _youTubeTitle;
    private List<string> _upcoming = [];

    public MainWindow(PublishedPlayerConfiguration configuration, ScreenSource source, Guid playbackSessionId)
    {
        _configuration = configuration;
        _source = source;
        _sessionId = playbackSessionId;
        // The LED loop owes its first template block at once; the other sources wait one interval.
        _plan = new SponsorLoopPlan(configuration, source == ScreenSource.Sponsors ? DateTimeOffset.MinValue : DateTimeOffset.Now);
        // The LED panel starts silent; YouTube and live TV start with sound.
        IsMuted = source == ScreenSource.Sponsors;
        Title = "NORROVIO PLAYER — Telão";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.Black;
        Cursor = Cursors.None;
        _output.Children.Add(_content);
        _output.Children.Add(_recovery);
        Content = new Grid { Children = { _output } };
        Active = this;
        _clock.Tick += OnClockTick;
        // Show raises SourceInitialized before it returns, so the screen counts as running at once.
        SourceInitialized += (_, _) => _shown = true;
        Loaded += OnLoaded;
        SizeChanged += (_, _) => ApplyOutputPlacement();
        PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) AdministrationRequested?.Invoke(this, EventArgs.Empty); };
        Closing += (_, _) => _ = ReleaseSafelyAsync();
    }

    /// <summary>The open screen, for the recovery after an unhandled UI error.</summary>
    public static MainWindow? Active { get; private set; }

    /// <summary>The operator pressed Esc on the screen to go back to the administration.</summary>
    public event EventHandler? AdministrationRequested;
    /// <summary>The screen took YouTube playback over from the operator's preview.</summary>
    public event EventHandler? ScreenPlaybackAuthorityRequested;
    /// <summary>The screen wants the operator's mini-player to move on to its next video.</summary>
    public event EventHandler? NextVideoRequested;

    public bool IsMuted { get; private set; }
    public string? CurrentYouTubeVideoId { get; private set; }
    public string? CurrentYouTubePlaylistId { get; private set; }
    public int? CurrentYouTubePlaylistIndex { get; private set; }
    public Guid? CurrentSponsorId => _currentSponsor?.Id;

    /// <summary>
    /// Shown and not yet released. Plain fields, so the remote support and message threads can
    /// read it through AdminInteractionService.IsScreenRunning; WPF's IsLoaded throws off the UI thread.
    /// </summary>
    public new bool IsLoaded => _shown && !_released;

    private LocalGeneralSettings General => _configuration.General;

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        try
        {
            ApplyOutputPlacement();
            _brand = new BrandOverlayWindow(this, BrandSettings());
            _brand.ShowOverlay();
            _clock.Start();
            if (_source == ScreenSource.Sponsors) _sponsorLoop = RunSponsorLoopAsync(_lifetime.Token);
            else if (_source == ScreenSource.YouTube) await StartYouTubeAsync(_lifetime.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceError("SCREEN_START_FAILED: {0}", exception);
        }
    }

    // ----- Placement -----

    /// <summary>
    /// Moves the window onto the monitor's physical pixels, which WPF units miss under DPI scaling.
    /// </summary>
    public void PositionOnPhysicalMonitor(System.Drawing.Rectangle bounds)
    {
        var handle = new WindowInteropHelper(this).EnsureHandle();
        if (!SetWindowPos(handle, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SwpNoZOrder | SwpNoActivate))
            Trace.TraceWarning("SCREEN_POSITION_FAILED: {0}", Marshal.GetLastWin32Error());
        ApplyOutputPlacement();
    }

    /// <summary>The output area in screen coordinates (WPF units); the overlays cover exactly this.</summary>
    public Rect GetOutputWindowBounds()
    {
        var region = OutputRegion();
        return new Rect((double.IsNaN(Left) ? 0 : Left) + region.Left, (double.IsNaN(Top) ? 0 : Top) + region.Top, region.Width, region.Height);
    }

    /// <summary>
    /// The output area inside the window: the LED profile for the sponsor loop, the display profile
    /// for the other sources (pixels and offsets turned into WPF units), else the whole window.
    /// </summary>
    private Rect OutputRegion()
    {
        var window = new Rect(0, 0, ActualWidth > 0 ? ActualWidth : double.IsNaN(Width) ? 0 : Width, ActualHeight > 0 ? ActualHeight : double.IsNaN(Height) ? 0 : Height);
        (int Width, int Height, int X, int Y)? profile = _source == ScreenSource.Sponsors
            ? General.LedOutput is { } led ? (led.PixelWidth, led.PixelHeight, led.OffsetX, led.OffsetY) : null
            : General.DisplayOutput is { } display ? (display.PixelWidth, display.PixelHeight, display.OffsetX, display.OffsetY) : null;
        if (profile is not { } pixels || PresentationSource.FromVisual(this) is null) return window;
        var dpi = VisualTreeHelper.GetDpi(this);
        var region = new Rect(pixels.X / dpi.DpiScaleX, pixels.Y / dpi.DpiScaleY, pixels.Width / dpi.DpiScaleX, pixels.Height / dpi.DpiScaleY);
        region.Intersect(window);
        return region.IsEmpty || region.Width < 1 || region.Height < 1 ? window : region;
    }

    private void ApplyOutputPlacement()
    {
        var region = OutputRegion();
        _output.Margin = new Thickness(region.Left, region.Top, 0, 0);
        _output.Width = region.Width;
        _output.Height = region.Height;
        _brand?.RefreshOutputBounds();
        _templates?.RefreshOutputBounds();
    }

    // ----- Configuration and state -----

    /// <summary>
    /// Takes saved settings over at once, moving the window when its source's monitor changed;
    /// ConfiguredScreen chooses it, as it does for a new window.
    /// </summary>
    public async Task ApplyConfigurationAsync(PublishedPlayerConfiguration configuration, bool updateYouTubeContent)
    {
        var moved = ConfiguredMonitor(configuration, _source) != ConfiguredMonitor(_configuration, _source);
        _configuration = configuration;
        _plan.Configuration = configuration;
        if (configuration.General.PartnerLogos is not { Enabled: true } && !_logoTestActive) _partnerLogo = null;
        _brand?.UpdateSettings(BrandSettings());
        _templates?.UpdateWindowSettings(configuration.General.TemplateWindow ?? TemplateWindowSettings.Default);
        if (moved && ConfiguredScreen(configuration, _source) is { } target)
        {
            WindowState = WindowState.Normal;
            (Left, Top, Width, Height) = (target.Bounds.Left, target.Bounds.Top, target.Bounds.Width, target.Bounds.Height);
            PositionOnPhysicalMonitor(target.Bounds);
        }
        ApplyOutputPlacement();
        if (_source != ScreenSource.YouTube || !_youTubeReady) return;
        await ApplyYouTubeLayoutAsync(_lifetime.Token);
        if (updateYouTubeContent) await LoadYouTubeContentAsync(configuration.YouTube, _lifetime.Token);
    }

    /// <summary>The sponsor loop's monitor is the LED output's; the other sources use the general one.</summary>
    private static string? ConfiguredMonitor(PublishedPlayerConfiguration configuration, ScreenSource source)
        => source == ScreenSource.Sponsors ? configuration.General.LedOutput?.MonitorDeviceName : configuration.General.MonitorDeviceName;

    /// <summary>The attached screen of the source's monitor, else the primary screen (which can be null).</summary>
    internal static System.Windows.Forms.Screen? ConfiguredScreen(PublishedPlayerConfiguration configuration, ScreenSource source)
    {
        var device = ConfiguredMonitor(configuration, source);
        return System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == device) ?? System.Windows.Forms.Screen.PrimaryScreen;
    }

    /// <summary>Portal content arrived: the screen takes the new sponsors, templates and logos.</summary>
    public Task ApplyRemoteContentAsync(PublishedPlayerConfiguration configuration, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return ApplyConfigurationAsync(configuration, false);
    }

    public void SetUpcomingVideos(IReadOnlyList<string> videoIds) => _upcoming = videoIds.Where(YouTubeIdValidator.IsValidVideoId).ToList();

    /// <summary>The screen no longer follows the operator's preview.</summary>
    public void YieldPreviewPlaybackAuthority() => _operatorDrives = false;

    /// <summary>The preview drives the screen again, if the claim belongs to this screen's session.</summary>
    public void ClaimOperatorPlaybackAuthority(Guid sessionId) => _operatorDrives = sessionId == _sessionId;

    private void TakeScreenAuthority()
    {
        _operatorDrives = false;
        ScreenPlaybackAuthorityRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetMutedAsync(bool muted, CancellationToken token)
    {
        // The remote set-muted command arrives on a worker thread.
        if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(() => SetMutedAsync(muted, token)).Task.Unwrap(); return; }
        if (_source == ScreenSource.YouTube && _youTubeReady) await _youTube!.SetVolumeAsync(muted ? 0 : _volume, token);
        else if (_source == ScreenSource.Iptv && _setIptvMuted is { } setMuted) await setMuted(muted).WaitAsync(token);
        // The sponsor loop builds its next player with the new audio setting.
        IsMuted = muted;
    }

    /// <summary>Only YouTube has a volume; while muted the new volume waits for the unmute.</summary>
    public async Task<bool> SetVolumeAsync(int volume, CancellationToken token)
    {
        if (_source != ScreenSource.YouTube || !_youTubeReady || volume is < 0 or > 100) return false;
        _volume = volume;
        if (!IsMuted) await _youTube!.SetVolumeAsync(volume, token);
        return true;
    }

    public RemoteSceneSnapshot GetRemoteSceneSnapshot()
    {
        var region = OutputRegion();
        var dpi = PresentationSource.FromVisual(this) is null ? new DpiScale(1, 1) : VisualTreeHelper.GetDpi(this);
        int width = (int)(region.Width * dpi.DpiScaleX), height = (int)(region.Height * dpi.DpiScaleY);
        var layers = new List<RemoteSceneLayer>();
        if (_currentTemplate is { } template) layers.Add(new("template", template.Id.ToString("D"), template.Name, template.ClientName, "viewport", true));
        if (_partnerLogo is { } logo) layers.Add(new("logo", logo.Id.ToString("D"), logo.Name, logo.ClientName, General.PartnerLogos?.Position ?? "", true));
        if (_messageActive) layers.Add(new("message", "special-message", "Mensagem especial", "", "overlay", true));
        var sponsor = _currentSponsor;
        var now = DateTimeOffset.UtcNow;
        return _source switch
        {
            ScreenSource.Sponsors => new(1, now, "Sponsors", sponsor is null ? "waiting" : "playing", sponsor?.Id.ToString("D") ?? "", sponsor?.Name ?? "", sponsor?.Company ?? "", "local", "", width, height, layers),
            ScreenSource.Iptv => new(1, now, "Iptv", _iptvView?.MediaPlayer is null ? "stopped" : "playing", "", "Futebol TV", "", "iptv", "", width, height, layers),
            _ => new(1, now, "YouTube", _youTubeStatus, CurrentYouTubeVideoId ?? CurrentYouTubePlaylistId ?? "", _youTubeTitle ?? _configuration.YouTube.PublicUrl, "", "youtube", "", width, height, layers)
        };
    }

    public async Task<double> GetCurrentYouTubePositionAsync(CancellationToken token)
        => _source == ScreenSource.YouTube && _youTubeReady ? await _youTube!.GetCurrentTimeAsync(token) : 0;

    public async Task<RemotePlaybackObservation> GetRemotePlaybackObservationAsync(CancellationToken token)
    {
        if (_source != ScreenSource.YouTube || !_youTubeReady) return new(GetRemoteSceneSnapshot().PlaybackStatus, null, null);
        try
        {
            return new(await _youTube!.GetStateAsync(token), await _youTube.GetCurrentTimeAsync(token), IsMuted ? 0 : _volume);
        }
        catch (Exception exception) when (exception is TimeoutException or InvalidOperationException)
        {
            // A player page that does not answer is reported with the last state it sent.
            return new(_youTubeStatus, null, IsMuted ? 0 : _volume);
        }
    }

    // ----- YouTube -----

    private async Task StartYouTubeAsync(CancellationToken token)
    {
        var settings = PlayerConfiguration(_configuration.YouTube);
        if (_youTube is null)
        {
            _webView = new WebView2();
            _content.Children.Insert(0, _webView);
            _youTube = new YouTubeWebViewController(_webView, PlayerAssets, settings.EnableDevTools);
            _youTube.EventReceived += OnYouTubeEvent;
            _youTube.RecoveryRequired += (_, _) => _ = RecoverAsync();
        }
        await _youTube.InitializeAsync(token);
        _youTubeReady = true;
        await ApplyYouTubeLayoutAsync(token);
        await LoadYouTubeContentAsync(_configuration.YouTube, token);
    }

    /// <summary>The screen's player settings; the media library is the sponsor root.</summary>
    private YouTubePlayerConfiguration PlayerConfiguration(LocalYouTubeSettings youTube)
        => new(youTube.ContentType, youTube.ContentId, youTube.Volume, General.DefaultIntervalSeconds, EnableDevTools: false, SponsorRootPath: MediaRoot);

    /// <summary>
    /// Loads the configured video or playlist unless it is already on screen, and applies its volume
    /// and autoplay. Content that YouTubePlayerConfiguration refuses is not sent to the page.
    /// </summary>
    private async Task LoadYouTubeContentAsync(LocalYouTubeSettings youTube, CancellationToken token)
    {
        var settings = PlayerConfiguration(youTube);
        if (!settings.IsValid())
        {
            Trace.TraceWarning("SCREEN_YOUTUBE_CONTENT_INVALID: {0}", youTube.ContentType);
            return;
        }
        _volume = settings.Volume;
        await _youTube!.SetVolumeAsync(IsMuted ? 0 : _volume, token);
        var playlistId = youTube.ContentType == "playlist" ? youTube.ContentId : null;
        var videoId = playlistId is null ? youTube.ContentId : youTube.CurrentVideoId;
        if (videoId is not null && videoId == CurrentYouTubeVideoId && playlistId == CurrentYouTubePlaylistId) return;
        // The link's index counts from 1; the player counts from 0.
        int? index = youTube.CurrentPlaylistIndex > 0 ? youTube.CurrentPlaylistIndex - 1 : null;
        if (playlistId is not null && YouTubeIdValidator.IsValidVideoId(videoId)) await _youTube.LoadPlaylistItemAsync(playlistId, videoId!, index, token);
        else if (playlistId is not null) await _youTube.LoadPlaylistAsync(playlistId, token);
        else await _youTube.LoadVideoAsync(youTube.ContentId, token);
        (CurrentYouTubeVideoId, CurrentYouTubePlaylistId, CurrentYouTubePlaylistIndex) = (videoId, playlistId, youTube.CurrentPlaylistIndex);
        _drift.ResetObservation();
        if (youTube.AutoPlay) await _youTube.PlayAsync(token);
    }

    /// <summary>The monitor profile's YouTube layout, in the names the player page accepts.</summary>
    private Task ApplyYouTubeLayoutAsync(CancellationToken token)
    {
        var layout = General.MonitorProfiles?.GetValueOrDefault(General.MonitorDeviceName)?.EffectiveLayouts.GetValueOrDefault(DisplayContentType.YouTube)
                     ?? MonitorDisplayProfile.Defaults[DisplayContentType.YouTube];
        return _youTube!.SetLayoutAsync(LayoutMode(layout.FillMode), layout.Focus, token);
    }

    /// <summary>A fill mode of the settings screens in the names the players accept.</summary>
    private static ScreenFillMode LayoutMode(ScreenFillMode mode) => mode switch
    {
        ScreenFillMode.Fill or ScreenFillMode.FillScreen or ScreenFillMode.FitCover => ScreenFillMode.UniformToFill,
        ScreenFillMode.FitWithoutCropping => ScreenFillMode.Uniform,
        ScreenFillMode.OriginalSize => ScreenFillMode.Original,
        var other => other
    };

    private async void OnYouTubeEvent(object? sender, YouTubeEventArgs args)
    {
        var message = args.Message;
        try
        {
            switch (message.Name)
            {
                case "playing" or "paused" or "buffering":
                    _youTubeStatus = message.Name;
                    break;
                case "stateChanged" when message.Payload.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String:
                    _youTubeStatus = state.GetString()!;
                    break;
                case "videoChanged":
                    if (message.Payload.TryGetProperty("videoId", out var id) && id.ValueKind == JsonValueKind.String && YouTubeIdValidator.IsValidVideoId(id.GetString()))
                        CurrentYouTubeVideoId = id.GetString();
                    if (message.Payload.TryGetProperty("index", out var index) && index.TryGetInt32(out var position))
                        CurrentYouTubePlaylistIndex = position;
                    if (message.Payload.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                        _youTubeTitle = title.GetString();
                    break;
                case "ended" or "error":
                    if (message.Name == "error") Trace.TraceWarning("SCREEN_YOUTUBE_PLAYER_ERROR");
                    _youTubeStatus = "ended";
                    await OnVideoEndedAsync(message.Name == "error", _lifetime.Token);
                    break;
            }
        }
        catch (Exception exception)
        {
            if (exception is not OperationCanceledException) Trace.TraceWarning("SCREEN_YOUTUBE_EVENT_FAILED: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// While the preview drives, the mini-player is asked for the next video. Otherwise the screen
    /// goes on by itself: a playlist continues in the page, a single video gives way to the next
    /// upcoming one, or starts over when repeat is on; a video that failed is not started over.
    /// </summary>
    private async Task OnVideoEndedAsync(bool failed, CancellationToken token)
    {
        if (_operatorDrives)
        {
            NextVideoRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (CurrentYouTubePlaylistId is not null || await PlayNextUpcomingAsync(token) || failed || !_configuration.YouTube.Repeat) return;
        await _youTube!.SeekAsync(0, token);
        await _youTube.PlayAsync(token);
    }

    private async Task<bool> PlayNextUpcomingAsync(CancellationToken token)
    {
        var next = _upcoming.FirstOrDefault(id => id != CurrentYouTubeVideoId);
        if (next is null) return false;
        _upcoming.RemoveRange(0, _upcoming.IndexOf(next) + 1);
        await _youTube!.LoadVideoAsync(next, token);
        (CurrentYouTubeVideoId, CurrentYouTubePlaylistId, CurrentYouTubePlaylistIndex) = (next, null, null);
        _drift.ResetObservation();
        return true;
    }

    /// <summary>
    /// Mirrors the operator's mini-player: only while the preview drives, only states of this
    /// session, and only a state newer than the last applied. The video, play or pause, and a
    /// lasting position drift (DisplaySynchronizationPolicy) follow the preview.
    /// </summary>
    public async Task ApplySharedPlaybackStateAsync(SharedPlaybackState state, CancellationToken token)
    {
        if (_source != ScreenSource.YouTube || !_youTubeReady || !_operatorDrives
            || state.SynchronizationAuthority != PlaybackAuthority.Operator
            || state.SynchronizationSessionId != _sessionId || state.SynchronizationSequence <= _lastSequence) return;
        _lastSequence = state.SynchronizationSequence;
        _youTubeTitle = state.CurrentTitle;
        if (state.CurrentVideoId is { } videoId && videoId != CurrentYouTubeVideoId)
        {
            int? index = state.CurrentPlaylistIndex > 0 ? state.CurrentPlaylistIndex - 1 : null;
            if (state.CurrentPlaylistId is { } playlistId) await _youTube!.LoadPlaylistItemAsync(playlistId, videoId, index, token);
            else await _youTube!.LoadVideoAsync(videoId, token);
            (CurrentYouTubeVideoId, CurrentYouTubePlaylistId, CurrentYouTubePlaylistIndex) = (videoId, state.CurrentPlaylistId, state.CurrentPlaylistIndex);
            _drift.ResetObservation();
        }
        if (state.IsPlaying != (_youTubeStatus == "playing"))
        {
            if (state.IsPlaying) await _youTube!.PlayAsync(token);
            else await _youTube!.PauseAsync(token);
        }
        var position = await _youTube!.GetCurrentTimeAsync(token);
        if (_drift.ShouldCorrect(state.CurrentPosition, position, DateTimeOffset.UtcNow)) await _youTube.SeekAsync(state.CurrentPosition, token);
    }

    public async Task RemotePlayAsync(CancellationToken token)
    {
        if (!_youTubeReady) return;
        TakeScreenAuthority();
        await _youTube!.PlayAsync(token);
    }

    public async Task RemotePauseAsync(CancellationToken token)
    {
        if (!_youTubeReady) return;
        TakeScreenAuthority();
        await _youTube!.PauseAsync(token);
    }

    /// <summary>
    /// The next playlist item, or the next upcoming video, which the mini-player then follows;
    /// false when there is nothing to move to.
    /// </summary>
    public async Task<bool> RemoteNextAsync(CancellationToken token)
    {
        if (_source != ScreenSource.YouTube || !_youTubeReady) return false;
        TakeScreenAuthority();
        if (CurrentYouTubePlaylistId is not null)
        {
            await _youTube!.NextVideoAsync(token);
            return true;
        }
        if (!await PlayNextUpcomingAsync(token)) return false;
        NextVideoRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    // ----- Live TV -----

    /// <summary>Adds the video surface live TV draws into, in place of the YouTube page.</summary>
    public void EnsureIptvVideoSurfaceReady()
    {
        if (_iptvView is null)
        {
            _iptvView = new VideoView();
            _content.Children.Add(_iptvView);
        }
        _iptvView.Visibility = Visibility.Visible;
        UpdateLayout();
    }

    /// <summary>
    /// Puts the preview's media player on the screen surface with the screen's sound; true when the
    /// surface is live and holds the player.
    /// </summary>
    public async Task<bool> ShowIptvOnScreenAsync(LibVLCSharp.Shared.MediaPlayer mediaPlayer, Func<bool, Task> setMuted, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        EnsureIptvVideoSurfaceReady();
        _setIptvMuted = setMuted;
        _iptvView!.MediaPlayer = mediaPlayer;
        await setMuted(IsMuted).WaitAsync(token);
        // Layout and loading of the new surface run first; LibVLC draws once it is loaded in a window.
        await Dispatcher.Yield(DispatcherPriority.Background);
        return _iptvView.IsLoaded && PresentationSource.FromVisual(_iptvView) is not null && ReferenceEquals(_iptvView.MediaPlayer, mediaPlayer);
    }

    /// <summary>Releases the media player back to the preview, silent again.</summary>
    public async Task HideIptvFromScreenAsync(CancellationToken token = default)
    {
        if (_iptvView is not null)
        {
            _iptvView.MediaPlayer = null;
            _iptvView.Visibility = Visibility.Collapsed;
        }
        var setMuted = _setIptvMuted;
        _setIptvMuted = null;
        if (setMuted is not null) await setMuted(true).WaitAsync(token);
    }

    // ----- Sponsors -----

    /// <summary>The sponsor whose turn is next in the loop; taking it moves the loop past it.</summary>
    public LocalSponsorItem? TakeNextSponsor() => _plan.TakeNextSponsor(DateTime.Now)?.Item;

    /// <summary>
    /// The LED panel loop: each eligible sponsor in turn, then the gap SponsorScheduleFactory sets
    /// after it, holding the templates due (after 30 s of normal transmission under unified playback).
    /// </summary>
    private async Task RunSponsorLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (_plan.TakeNextSponsor(DateTime.Now) is not { } turn)
                {
                    // No sponsor is eligible at this hour: look again shortly.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    continue;
                }
                await PlaySponsorAsync(turn.Item, turn.Video, false, token);
                var gapStart = DateTimeOffset.UtcNow;
                if (General.UnifiedPlayback is { Enabled: true })
                    await Task.Delay(TimeSpan.FromSeconds(UnifiedPlaybackSettings.NormalTransmissionBeforeTemplatesSeconds), token);
                if (_plan.TakeTemplatesDue(DateTimeOffset.Now) is { Count: > 0 } due)
                    await ShowTemplatesAsync(due, _plan.TemplateDuration, false, token);
                var rest = (turn.Video.Interval ?? TimeSpan.Zero) - (DateTimeOffset.UtcNow - gapStart);
                if (rest > TimeSpan.Zero) await Task.Delay(rest, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                Trace.TraceError("SCREEN_SPONSOR_LOOP_FAILED: {0}", exception.GetType().Name);
                try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// Plays one sponsor now, in place of the one on screen; a test is recorded as a manual test.
    /// </summary>
    public async Task TestSponsorAsync(LocalSponsorItem sponsor, CancellationToken token = default)
    {
        var video = new SponsorVideo(sponsor.Id, sponsor.Name, sponsor.LocalPath, TimeSpan.FromSeconds(sponsor.DurationSeconds), sponsor.Sha256);
        _sponsorTurn?.Cancel();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        // YouTube waits under the sponsor and live TV goes silent; both come back after it.
        var resume = _youTubeReady && _youTubeStatus == "playing";
        var liveTv = IsMuted ? null : _setIptvMuted;
        // The screen takes playback over, or the mini-player's next state would resume YouTube under the sponsor.
        if (resume) { TakeScreenAuthority(); await _youTube!.PauseAsync(linked.Token); }
        if (liveTv is not null) await liveTv(true);
        try
        {
            await PlaySponsorAsync(sponsor, video, true, linked.Token);
        }
        finally
        {
            if (resume && !_released) await _youTube!.PlayAsync(CancellationToken.None);
            if (liveTv is not null && liveTv == _setIptvMuted && !IsMuted) await liveTv(false);
        }
    }

    /// <summary>
    /// One sponsor through SponsorVideoPlayer, with the logo above it and its play recorded. A
    /// sponsor of the loop cut short by a test is recorded as interrupted and the loop goes on.
    /// </summary>
    private async Task PlaySponsorAsync(LocalSponsorItem item, SponsorVideo video, bool manualTest, CancellationToken token)
    {
        await _sponsorGate.WaitAsync(token);
        using var turn = CancellationTokenSource.CreateLinkedTokenSource(token);
        _sponsorTurn = turn;
        var started = DateTimeOffset.Now;
        try
        {
            var player = await EnsureSponsorPlayerAsync(turn.Token);
            // The LED profile shapes the sponsor loop's output; a test on another source plays as it is.
            player.Output = _source == ScreenSource.Sponsors && General.LedOutput is { } led ? led with { FillMode = LayoutMode(led.FillMode) } : null;
            _currentSponsor = item;
            _brand?.SetPlaybackState(true, item.Name);
            if (!manualTest) await RecordAsync(() => _telemetry.SponsorStartedAsync(item.Id, started, CancellationToken.None));
            try
            {
                await player.ShowAsync(video, turn.Token);
                _brand?.BringAboveSponsor();
                await player.WaitForCompletionAsync(turn.Token);
                await player.HideAsync(CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                await player.StopAsync(CancellationToken.None);
                if (!manualTest) await RecordAsync(() => _telemetry.SponsorInterruptedAsync(item.Id, DateTimeOffset.Now, "SPONSOR_REPLACED", CancellationToken.None));
                if (manualTest || token.IsCancellationRequested) throw;
                return;
            }
            catch (Exception exception)
            {
                if (!manualTest) await RecordAsync(() => _telemetry.SponsorFailedAsync(item.Id, DateTimeOffset.Now, exception.GetType().Name, CancellationToken.None));
                throw;
            }
            if (manualTest) await RecordAsync(() => _telemetry.RecordManualTestAsync(item.Id, item.MediaAssetId, started, DateTimeOffset.Now, CancellationToken.None));
            else await RecordAsync(() => _telemetry.SponsorCompletedAsync(item.Id, DateTimeOffset.Now, CancellationToken.None));
        }
        finally
        {
            _sponsorTurn = null;
            _currentSponsor = null;
            if (!_released) _brand?.SetPlaybackState(false, null);
            _sponsorGate.Release();
        }
    }

    /// <summary>
    /// The sponsor player, rebuilt when the screen's mute changed, since its audio is fixed when it
    /// is made. Files must sit in the media library and within the import size limit.
    /// </summary>
    private async Task<SponsorVideoPlayer> EnsureSponsorPlayerAsync(CancellationToken token)
    {
        if (_sponsorPlayer is not null && _sponsorAudio == !IsMuted) return _sponsorPlayer;
        if (_sponsorPlayer is not null) await _sponsorPlayer.DisposeAsync();
        _sponsorAudio = !IsMuted;
        var settings = PlayerConfiguration(_configuration.YouTube);
        var options = new SponsorPlaybackOptions(settings.SponsorRootPath, settings.MaximumSponsorFileSizeBytes, TimeSpan.FromSeconds(General.DefaultDurationSeconds));
        _sponsorPlayer = new SponsorVideoPlayer(this, options, new SponsorVideoValidator(), _sponsorAudio);
        await _sponsorPlayer.InitializeAsync(token);
        return _sponsorPlayer;
    }

    // ----- Templates, logos and messages -----

    /// <summary>Shows one template now for its own display time, recorded as a manual test.</summary>
    public Task TestTemplateAsync(LocalTemplateItem template)
    {
        if (!File.Exists(template.ImagePath)) throw new FileNotFoundException("O arquivo do template não foi encontrado.", template.ImagePath);
        return ShowTemplatesAsync([template], TimeSpan.FromSeconds(template.DisplaySeconds), true, _lifetime.Token);
    }

    /// <summary>
    /// Shows the templates one after another, the video drawn into each one's viewport meanwhile,
    /// and records each but a video template whose presentation failed; missing files are skipped.
    /// </summary>
    private async Task ShowTemplatesAsync(IReadOnlyList<LocalTemplateItem> items, TimeSpan duration, bool manualTest, CancellationToken token)
    {
        await _templateGate.WaitAsync(token);
        var shown = false;
        try
        {
            var playable = items.Where(item => File.Exists(item.ImagePath)).ToArray();
            if (playable.Length == 0 || _released) return;
            if (_templates is null)
            {
                _templates = new BroadcastTemplateOverlayWindow(this, General.TemplateWindow);
                // The logo stays above the template each time the template reclaims the top.
                _templates.AfterTopmostReasserted = () => _brand?.BringAboveSponsor();
                _templates.VideoTemplatePresentationFailed = path => _failedVideoTemplate = path;
            }
            await _templates.PreloadAsync(playable.Select(item => item.ImagePath), ViewportFor(playable[0]), token);
            foreach (var item in playable)
            {
                var viewport = ViewportFor(item);
                var started = DateTimeOffset.Now;
                _currentTemplate = item;
                _failedVideoTemplate = null;
                FitVideoInto(viewport);
                if (shown) _templates.SwapTemplate(item.ImagePath, viewport);
                else _templates.ShowTemplate(item.ImagePath, viewport);
                shown = true;
                await Task.Delay(duration, token);
                if (_failedVideoTemplate != Path.GetFullPath(item.ImagePath))
                    await RecordAsync(() => _telemetry.RecordTemplatePlaybackAsync(item.Id, started, DateTimeOffset.Now, manualTest));
            }
        }
        finally
        {
            _currentTemplate = null;
            if (shown && !_released)
            {
                _templates!.HideTemplate();
                FitVideoInto(null);
            }
            _templateGate.Release();
        }
    }

    private async Task ShowTemplatesSafelyAsync(IReadOnlyList<LocalTemplateItem> due)
    {
        try { await ShowTemplatesAsync(due, _plan.TemplateDuration, false, _lifetime.Token); }
        catch (Exception exception)
        {
            if (exception is not OperationCanceledException) Trace.TraceWarning("SCREEN_TEMPLATE_FAILED: {0}", exception.GetType().Name);
        }
    }

    /// <summary>The global video area during templates, with the template's own viewport and overlaps.</summary>
    private TemplateVideoViewportSettings ViewportFor(LocalTemplateItem item) => (General.TemplateVideoViewport ?? TemplateVideoViewportSettings.Default) with
    {
        ViewportX = item.ViewportX, ViewportY = item.ViewportY, ViewportWidth = item.ViewportWidth, ViewportHeight = item.ViewportHeight,
        OverlapLeft = item.OverlapLeft, OverlapTop = item.OverlapTop, OverlapRight = item.OverlapRight, OverlapBottom = item.OverlapBottom
    };

    /// <summary>
    /// Draws the video into the template's viewport, widened by its overlaps; the viewport is a
    /// fraction of the template window, itself a fraction of the output. Null gives the whole output back.
    /// </summary>
    private void FitVideoInto(TemplateVideoViewportSettings? viewport)
    {
        if (viewport is null)
        {
            _content.Margin = new Thickness(0);
            return;
        }
        var window = General.TemplateWindow ?? TemplateWindowSettings.Default;
        double width = _output.Width, height = _output.Height;
        var left = window.ViewportX + Math.Max(0, viewport.ViewportX - viewport.OverlapLeft) * window.ViewportWidth;
        var top = window.ViewportY + Math.Max(0, viewport.ViewportY - viewport.OverlapTop) * window.ViewportHeight;
        var right = window.ViewportX + Math.Min(1, viewport.ViewportX + viewport.ViewportWidth + viewport.OverlapRight) * window.ViewportWidth;
        var bottom = window.ViewportY + Math.Min(1, viewport.ViewportY + viewport.ViewportHeight + viewport.OverlapBottom) * window.ViewportHeight;
        _content.Margin = new Thickness(left * width, top * height, (1 - right) * width, (1 - bottom) * height);
    }

    /// <summary>
    /// The general settings as the logo overlay draws them; a partner logo on screen replaces the
    /// brand logo, in the rotation's position and opacity, on a layout that has a logo.
    /// </summary>
    private LocalGeneralSettings BrandSettings()
    {
        if (_partnerLogo is not { } logo) return General;
        var rotation = General.PartnerLogos ?? new PartnerLogoRotationSettings();
        var hasLogo = ScreenTemplateCatalog.All.Any(layout => layout.Name == General.TemplateName && layout.Elements.Any(element => element.Type == TemplateElementType.Logo));
        return General with
        {
            LogoPath = logo.ImagePath,
            TemplateName = hasLogo ? General.TemplateName : "Logo superior direito",
            LogoPresentation = (General.LogoPresentation ?? new LogoPresentationSettings()) with
            {
                IsEnabled = true,
                OpacityPercent = rotation.OpacityPercent,
                PositionMode = rotation.Position switch
                {
                    "Superior esquerdo" => LogoPositionMode.TopLeft,
                    "Inferior esquerdo" => LogoPositionMode.BottomLeft,
                    "Inferior direito" => LogoPositionMode.BottomRight,
                    _ => LogoPositionMode.TopRight
                }
            }
        };
    }

    /// <summary>Shows one partner logo now for its duration; false when it is unknown or its file is gone.</summary>
    public async Task<bool> TestPartnerLogoAsync(Guid logoId, CancellationToken token)
    {
        var logo = General.PartnerLogos?.Items.FirstOrDefault(item => item.Id == logoId);
        if (logo is null || !File.Exists(logo.ImagePath) || _brand is null) return false;
        var previous = _partnerLogo;
        _logoTestActive = true;
        _partnerLogo = logo;
        _brand.UpdateSettings(BrandSettings());
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(logo.DurationSeconds), token);
        }
        finally
        {
            _logoTestActive = false;
            _partnerLogo = previous;
            if (!_released) _brand?.UpdateSettings(BrandSettings());
        }
        return true;
    }

    /// <summary>
    /// Each second: the templates due on YouTube and live TV (the LED loop places its own), and the
    /// partner logo rotation: each logo stays its own duration, then the brand logo returns for the
    /// rotation's interval before the next one.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs args)
    {
        var now = DateTimeOffset.Now;
        if (_source != ScreenSource.Sponsors && _templateGate.CurrentCount > 0 && _plan.TakeTemplatesDue(now) is { Count: > 0 } due)
            _ = ShowTemplatesSafelyAsync(due);
        var rotation = General.PartnerLogos;
        if (_logoTestActive || rotation is not { Enabled: true } || now < _nextLogoAt) return;
        if (_partnerLogo is { } shown)
        {
            (_lastPartnerLogoId, _partnerLogo) = (shown.Id, null);
            _brand?.UpdateSettings(BrandSettings());
            _nextLogoAt = now.AddSeconds(rotation.IntervalSeconds);
            return;
        }
        var logos = rotation.Items.Where(logo => logo.IsActive && File.Exists(logo.ImagePath)).ToArray();
        if (logos.Length == 0) return;
        _partnerLogo = logos[(Array.FindIndex(logos, logo => logo.Id == _lastPartnerLogoId) + 1) % logos.Length];
        _brand?.UpdateSettings(BrandSettings());
        _nextLogoAt = now.AddSeconds(_partnerLogo.DurationSeconds);
    }

    /// <summary>Shows the message over the screen for its duration, with the QR code hidden meanwhile.</summary>
    public async Task ShowSpecialMessageAsync(SpecialScreenMessage message)
    {
        // Approved portal messages arrive on the message coordinator's worker thread.
        if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(() => ShowSpecialMessageAsync(message)).Task.Unwrap(); return; }
        var logo = General.LogoPath is { Length: > 0 } path && File.Exists(path)
            ? path
            : Path.Combine(AppContext.BaseDirectory, "Assets", "branding", "norrovio-player-logo.png");
        var overlay = new SpecialMessageOverlayWindow(this, message, logo);
        _messageActive = true;
        _brand?.SetMessageOverlayActive(true);
        try
        {
            await overlay.DisplayAsync(message.DurationSeconds, _lifetime.Token);
        }
        finally
        {
            _messageActive = false;
            if (!_released) _brand?.SetMessageOverlayActive(false);
        }
    }

    // ----- Recovery and closing -----

    /// <summary>After an unhandled UI error: reloads YouTube or restarts the sponsor loop, at most once each 30 s.</summary>
    public void ShowRecovery() => _ = RecoverAsync();

    private async Task RecoverAsync()
    {
        if (_released || !_recoveryGate.TryEnter(DateTimeOffset.UtcNow)) return;
        _recovery.Visibility = Visibility.Visible;
        try
        {
            if (_source == ScreenSource.YouTube && _youTubeReady) await _youTube!.ReloadAsync(_lifetime.Token);
            else if (_source == ScreenSource.YouTube) await StartYouTubeAsync(_lifetime.Token);
            if (_source == ScreenSource.Sponsors && _sponsorLoop is not { IsCompleted: false }) _sponsorLoop = RunSponsorLoopAsync(_lifetime.Token);
            _brand?.ShowOverlay();
        }
        catch (Exception exception)
        {
            Trace.TraceError("SCREEN_RECOVERY_FAILED: {0}", exception.GetType().Name);
        }
        finally
        {
            _recoveryGate.Exit();
            _recovery.Visibility = Visibility.Collapsed;
        }
    }

    public async Task CloseAsync()
    {
        await ReleaseAsync();
        Close();
    }

    private async Task ReleaseSafelyAsync()
    {
        try { await ReleaseAsync(); }
        catch (Exception exception) { Trace.TraceWarning("SCREEN_RELEASE_FAILED: {0}", exception.GetType().Name); }
    }

    /// <summary>
    /// Stops everything the screen runs: loops and timers first, the overlays, then the players
    /// once no sponsor is mid-play.
    /// </summary>
    private async Task ReleaseAsync()
    {
        if (_released) return;
        _released = true;
        _lifetime.Cancel();
        _clock.Stop();
        _sponsorTurn?.Cancel();
        _templates?.CloseSafely();
        _brand?.CloseSafely();
        if (_iptvView is not null) _iptvView.MediaPlayer = null;
        if (Active == this) Active = null;
        if (_sponsorLoop is not null) await _sponsorLoop;
        await _sponsorGate.WaitAsync();
        if (_sponsorPlayer is not null) await _sponsorPlayer.DisposeAsync();
        if (_youTube is not null) await _youTube.DisposeAsync();
        _webView?.Dispose();
        await _telemetry.DisposeAsync();
    }

    private static async Task RecordAsync(Func<Task> write)
    {
        try { await write(); }
        catch (Exception exception) { Trace.TraceWarning("SCREEN_PLAYBACK_RECORD_FAILED: {0}", exception.GetType().Name); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
