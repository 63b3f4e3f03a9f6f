/*
 * Runs the separate display window for the admin app and keeps its state in one place: which
 * content source owns the display (YouTube, the IPTV feed or the sponsor loop), the preview
 * snapshot shown to the operator, and which side holds YouTube playback authority. Start methods
 * check that no other source is active, record the source, then create or reuse the display window
 * through EnsureScreenWindowCreated, and clear the source again if anything throws. Stopping can
 * come from StopScreenAsync, from the window's own administration request, or from the window
 * being closed directly. Each of these paths unsubscribes the window events, clears the window and
 * source, and resets the preview to the stopped state. Most remote and query members forward to
 * the window only while it is loaded and otherwise return a stopped or neutral result. The rest
 * are modal dialogs and file pickers owned by the main window.
 */
namespace BelriNix.Player.Windows.Services;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Telemetry;

public sealed class AdminInteractionService : IAdminInteractionService
{
    private readonly ILocalSettingsRepository _settings;
    private readonly LocalTelemetrySink _telemetry;
    /// <summary>
    /// Optional store; when it is null, special messages still display but no status is saved, and
    /// drafts are dropped.
    /// </summary>
    private readonly ISpecialMessageRepository? _messages;
    private MainWindow? _screen;
    /// <summary>
    /// Set before the window is created, so a failed start must set it back to null; otherwise
    /// CanStartScreenFor would keep blocking every other source.
    /// </summary>
    private ScreenSource? _activeSource;
    private ScreenMirrorWindow? _mirror;
    /// <summary>
    /// Kept so that a display window created later can be seeded with the queue that was set while
    /// no window existed.
    /// </summary>
    private IReadOnlyList<string> _upcomingYouTubeVideos = [];
    /// <summary>
    /// The stopped preview, built with the same values that StopScreenAsync and OnScreenClosed use
    /// when they reset it.
    /// </summary>
    private ScreenPreviewSnapshot _preview = new("Telão parado", "Nenhum conteúdo em exibição", null, DateTimeOffset.Now, false, true);
    /// <summary>
    /// Owns the playback session ids and the current authority; a new session starts each time a
    /// display window is created.
    /// </summary>
    private readonly PlaybackSynchronizationSession _playbackSynchronization = new();
    public AdminInteractionService(ILocalSettingsRepository settings, LocalTelemetrySink telemetry, ISpecialMessageRepository? messages = null) { _settings = settings; _telemetry=telemetry; _messages=messages; }
    /// <summary>
    /// A closed window can still be referenced until cleanup runs, so IsLoaded rather than a null
    /// check decides whether the display is running.
    /// </summary>
    public bool IsScreenRunning => _screen is { IsLoaded: true };
    public bool IsScreenMuted => _screen?.IsMuted ?? false;
    public ScreenSource? ActiveScreenSource => IsScreenRunning ? _activeSource : null;
    /// <summary>
    /// Each query checks IsLoaded on its own, so a closed window never answers. The remote snapshot
    /// falls back to a version-1 "stopped" record with zero counts and an empty list, and the
    /// position falls back to 0 seconds.
    /// </summary>
    public string? CurrentYouTubeVideoIdOnScreen => _screen is { IsLoaded: true } ? _screen.CurrentYouTubeVideoId : null; public string? CurrentYouTubePlaylistIdOnScreen => _screen is { IsLoaded: true } ? _screen.CurrentYouTubePlaylistId : null; public int? CurrentYouTubePlaylistIndexOnScreen => _screen is { IsLoaded: true } ? _screen.CurrentYouTubePlaylistIndex : null; public Guid? CurrentSponsorIdOnScreen => _screen is { IsLoaded: true } ? _screen.CurrentSponsorId : null; public RemoteSceneSnapshot GetRemoteSceneSnapshot() => _screen is { IsLoaded: true } ? _screen.GetRemoteSceneSnapshot() : new(1,DateTimeOffset.UtcNow,"stopped","stopped",null,null,null,null,null,0,0,[]); public Task<double> GetCurrentYouTubePositionOnScreenAsync(CancellationToken token=default) => _screen is { IsLoaded: true } ? _screen.GetCurrentYouTubePositionAsync(token) : Task.FromResult(0d); public Task<RemotePlaybackObservation> GetRemotePlaybackObservationAsync(CancellationToken token = default) => _screen is { IsLoaded: true } ? _screen.GetRemotePlaybackObservationAsync(token) : Task.FromResult(new RemotePlaybackObservation("stopped", null, null));
    public bool LicensePaused { get; private set; }
    private Window? _licenseNotice;
    /// <summary>
    /// Pausing stops the display and covers the area it used with a borderless black notice window;
    /// unpausing only closes that notice and does not restart anything.
    /// </summary>
    public async Task SetLicensePausedAsync(bool paused)
    {
        LicensePaused = paused;
        if (!paused)
        {
            _licenseNotice?.Close();
            _licenseNotice = null;
            return;
        }
        // The bounds are read before StopScreenAsync clears _screen; when no display was running,
        // the value is null and no notice is shown.
        var bounds = _screen is { IsLoaded: true }
            ? (Rect?)new Rect(_screen.Left, _screen.Top, _screen.ActualWidth, _screen.ActualHeight)
            : null;
        await StopScreenAsync();
        if (bounds is { } area && _licenseNotice is null)
        {
            _licenseNotice = new Window
            {
                Title = "Licença paralisada",
                Left = area.Left,
                Top = area.Top,
                Width = area.Width,
                Height = area.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Brushes.Black,
                Content = new TextBlock
                {
                    Text = "Contate o desenvolvedor.\nSua licença está paralisada.",
                    FontSize = 36,
                    Foreground = Brushes.White,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(40)
                }
            };
            // Clearing the field when the notice is closed lets a later pause create a new one,
            // because the creation check requires the field to be null.
            _licenseNotice.Closed += (_, _) => _licenseNotice = null;
            _licenseNotice.Show();
        }
    }
    /// <summary>
    /// The start is allowed only when the license is not paused and the display is idle or already
    /// owned by the same source. For example, with IPTV active, a YouTube start returns false while
    /// an IPTV start returns true.
    /// </summary>
    public bool CanStartScreenFor(ScreenSource source) => !LicensePaused && (ActiveScreenSource is null || ActiveScreenSource == source);
    private static string DescribeSource(ScreenSource source) => source switch
    {
        ScreenSource.Iptv => "Futebol TV",
        ScreenSource.Sponsors => "Patrocínios",
        _ => "YouTube"
    };

    public Task ApplyRemoteContentAsync(PublishedPlayerConfiguration configuration, CancellationToken token) => _screen is { IsLoaded: true } ? _screen.ApplyRemoteContentAsync(configuration, token) : Task.CompletedTask;

    public Task StartSponsorsScreenAsync(PublishedPlayerConfiguration configuration)
    {
        // A refused start returns a completed task after the warning, so callers cannot tell it
        // from a successful start.
        if (!CanStartScreenFor(ScreenSource.Sponsors)) { ShowMessage("Encerre o modo atual antes de iniciar os patrocínios.", true); return Task.CompletedTask; }
        // A second start while sponsors are already running is a no-op, so the loop is not
        // restarted.
        if (_activeSource == ScreenSource.Sponsors && IsScreenRunning) return Task.CompletedTask;
        _activeSource = ScreenSource.Sponsors;
        try
        {
            EnsureScreenWindowCreated(configuration, ScreenSource.Sponsors);
            // "Next" plays the loop's next sponsor now; the provider reads whichever screen is open.
            SetNextSponsorProvider = () => _screen?.TakeNextSponsor()!;
            _preview = new("Ao vivo", "Patrocínios em looping", null, DateTimeOffset.Now, true, true);
        }
        catch { _activeSource = null; throw; }
        return Task.CompletedTask;
    }

    public void ShowAbout() => new AboutWindow { Owner = Application.Current.MainWindow }.ShowDialog();

    public Task<byte[]?> CaptureDisplayPreviewAsync(CancellationToken token = default)
    {
        // Only cancellation before the capture is checked; the capture itself runs synchronously
        // on the calling thread.
        token.ThrowIfCancellationRequested();
        // Renders the live window to a 1280×720 PNG, or returns null when no display is loaded.
        return Task.FromResult(_screen is { IsLoaded:true } ? ScreenMirrorWindow.CapturePng(_screen, 1280, 720) : null);
    }
    public Task SynchronizeDisplayAsync(SharedPlaybackState state, CancellationToken token = default) => _screen is { IsLoaded:true } ? _screen.ApplySharedPlaybackStateAsync(state, token) : Task.CompletedTask;
    public PlaybackAuthority PlaybackAuthority => _playbackSynchronization.Authority;
    /// <summary>
    /// Authority is yielded both in the shared session state and in the window's preview player, so
    /// the two stay in agreement.
    /// </summary>
    public void YieldYouTubeToScreen() { _playbackSynchronization.YieldToScreen(); _screen?.YieldPreviewPlaybackAuthority(); }
    public PlaybackSequenceStamp ClaimYouTubeOperatorAuthority()
    {
        // The stamp's SessionId is passed to the window so it can match operator commands to the
        // current playback session.
        var stamp = _playbackSynchronization.CreateOperatorStamp();
        _screen?.ClaimOperatorPlaybackAuthority(stamp.SessionId);
        return stamp;
    }
    public async Task ShowSpecialMessageAsync(SpecialScreenMessage message)
    {
        // Validation runs before the running check, so invalid messages throw even when no display
        // is open.
        message.Validate();
        if (_screen is not { IsLoaded: true })
        {
            ShowMessage("Inicie o telão antes de exibir a mensagem.", true);
            throw new InvalidOperationException("O telão não está em execução.");
        }
        // The Displaying record is saved before the try block, so if that save throws, no Failed
        // record is written and the preview is left unchanged.
        var displaying = message with { Status = SpecialMessageStatus.Displaying, DisplayedAt = DateTimeOffset.UtcNow };
        if (_messages is not null) await _messages.SaveMessageAsync(displaying);
        var previousPreview = _preview;
        try
        {
            // The preview shows the message text only while it is on screen; the finally block
            // restores the previous preview with a fresh timestamp.
            _preview = new("Mensagem especial", message.FinalMessage, null, DateTimeOffset.Now, true, true);

            await _screen.ShowSpecialMessageAsync(message);
            if (_messages is not null) await _messages.SaveMessageAsync(displaying with { Status = SpecialMessageStatus.Completed, CompletedAt = DateTimeOffset.UtcNow });
        }
        catch (Exception exception)
        {
            // Only the exception type name is stored as the failure reason; the exception is then
            // rethrown to the caller after the warning dialog.
            if (_messages is not null) await _messages.SaveMessageAsync(displaying with { Status = SpecialMessageStatus.Failed, FailureReason = exception.GetType().Name });
            ShowMessage("Não foi possível exibir a mensagem.", true);
            throw;
        }
        finally { _preview = previousPreview with { UpdatedAt = DateTimeOffset.Now }; }
    }
    /// <summary>
    /// With no repository, the draft is dropped and a completed task is returned.
    /// </summary>
    public Task SaveMessageDraftAsync(SpecialScreenMessage message) => _messages?.SaveMessageAsync(message) ?? Task.CompletedTask;

    public string? PickSponsorVideo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Adicionar vídeo de patrocinador",
            Filter = "Vídeos compatíveis|*.mp4;*.mov;*.avi;*.mkv;*.webm|MP4|*.mp4|MOV|*.mov|AVI|*.avi|MKV|*.mkv|WebM|*.webm",
            Multiselect = false
        };
        // Each picker returns null when the dialog is cancelled; ShowDialog returns a nullable
        // bool, so the result is compared with true.
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
    public string? PickLogo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Adicionar logomarca",
            Filter = "Imagens compatíveis|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff|PNG|*.png|JPEG|*.jpg;*.jpeg|WebP|*.webp|BMP|*.bmp|GIF|*.gif|TIFF|*.tif;*.tiff",
            Multiselect = false
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
    public string? PickPhoto() { var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Selecionar foto", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.webp", Multiselect = false }; return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null; }
    public string? PickBroadcastTemplate() { var dialog = new Microsoft.Win32.OpenFileDialog { Title="Selecionar template de transmissão", Filter="Templates PNG, JPG, MP4, MOV ou WebM|*.png;*.jpg;*.jpeg;*.mp4;*.mov;*.webm|Imagens|*.png;*.jpg;*.jpeg|Vídeos|*.mp4;*.mov;*.webm", Multiselect=false }; return dialog.ShowDialog(Application.Current.MainWindow)==true?dialog.FileName:null; }
    public bool SaveCsv(string suggestedName, string content)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title="Exportar histórico de exibições", FileName=suggestedName, DefaultExt=".csv", Filter="Arquivo CSV|*.csv" };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return false;
        // The encoding is created without a byte order mark, so the explicit U+FEFF prefix gives
        // exactly one mark at the start of the file.
        File.WriteAllText(dialog.FileName, "\uFEFF" + content, new System.Text.UTF8Encoding(false));
        return true;
    }
    public bool SavePdf(string suggestedName, byte[] content)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title="Exportar relatório de exibições em PDF", FileName=suggestedName, DefaultExt=".pdf", Filter="Documento PDF|*.pdf" };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return false;
        System.IO.File.WriteAllBytes(dialog.FileName, content); return true;
    }
    public void ShowMessage(string message, bool isError = false)
        => MessageBox.Show(Application.Current.MainWindow, message, "NORROVIO PLAYER", MessageBoxButton.OK, isError ? MessageBoxImage.Warning : MessageBoxImage.Information);
    public bool ConfirmDestructiveAction(string title,string message)=>MessageBox.Show(Application.Current.MainWindow,message,title,MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes;

    /// <summary>
    /// Reuses a loaded window by showing and activating it without applying the new configuration;
    /// StartScreenAsync applies the configuration first for that reason. Otherwise it builds a new
    /// window for a new playback session.
    /// </summary>
    private void EnsureScreenWindowCreated(PublishedPlayerConfiguration configuration, ScreenSource source)
    {
        // A defensive check: this throws even when a caller skipped CanStartScreenFor, and the
        // caller's catch then clears _activeSource.
        if (LicensePaused) throw new InvalidOperationException("Contate o desenvolvedor. Sua licença está paralisada.");
        if (_screen is { IsLoaded:true })
        {
            _screen.Show();
            _screen.Activate();
            return;
        }
        var playbackSessionId = _playbackSynchronization.StartNewSession();
        _screen = new MainWindow(configuration, source, playbackSessionId);
        // These four subscriptions are removed in both StopScreenAsync and OnScreenClosed, so
        // adding a subscription here means removing it in both places too.
        _screen.AdministrationRequested += OnAdministrationRequested;
        _screen.ScreenPlaybackAuthorityRequested += OnScreenPlaybackAuthorityRequested;
        _screen.NextVideoRequested += OnNextVideoRequested; _screen.Closed += OnScreenClosed;
        var targetScreen = MainWindow.ConfiguredScreen(configuration, source);
        if (targetScreen is not null)
        {
            // Size and position are set while the window is in the normal state and before Show.
            // The physical-monitor placement is repeated after Show, once the window exists.
            _screen.WindowState = WindowState.Normal;
            _screen.Left = targetScreen.Bounds.Left;
            _screen.Top = targetScreen.Bounds.Top;
            _screen.Width = targetScreen.Bounds.Width;
            _screen.Height = targetScreen.Bounds.Height;
        }
        _screen.Show();
        if (targetScreen is not null) _screen.PositionOnPhysicalMonitor(targetScreen.Bounds);
        if (source==ScreenSource.Iptv) _screen.EnsureIptvVideoSurfaceReady();
        // Replays a queue that was stored while no window existed.
        if (_upcomingYouTubeVideos.Count > 0) _screen.SetUpcomingVideos(_upcomingYouTubeVideos);
        // Keeps the admin window visible after the display window opens.
        Application.Current.MainWindow?.Show();
    }

    private void OnScreenClosed(object? sender, EventArgs args)
    {
        // Ignores Closed events from a window that is no longer the current one, and from the case
        // where state was already cleared.
        if (sender != _screen || _screen is null) return;
        _screen.AdministrationRequested -= OnAdministrationRequested;
        _screen.ScreenPlaybackAuthorityRequested -= OnScreenPlaybackAuthorityRequested;
        _screen.NextVideoRequested -= OnNextVideoRequested; _screen.Closed -= OnScreenClosed;
        _screen = null;
        _activeSource = null;
        _preview = new("Telão parado", "Nenhum conteúdo em exibição", null, DateTimeOffset.Now, false, true);
        // Telemetry writes are fire-and-forget here and elsewhere; their failures do not reach the
        // caller.
        _ = _telemetry.WriteAsync("preview_paused", new{reason="screen_closed"});
    }

    private void OnScreenPlaybackAuthorityRequested(object? sender, EventArgs args) =>
        _playbackSynchronization.YieldToScreen();

    public void SetUpcomingYouTubeVideos(IReadOnlyList<string> videoIds) { _upcomingYouTubeVideos = videoIds; _screen?.SetUpcomingVideos(videoIds); }
    public Task WriteDiagnosticAsync(string eventName, object details) => _telemetry.WriteAsync(eventName, details);

    public Func<Task>? RequestMiniPlayerAdvanceAsync { get; set; }

    /// <summary>
    /// The delegate is copied to a local first, so a later change to the property does not affect
    /// this request. It runs on the thread pool, and any exception is traced by type name only so
    /// none goes unobserved.
    /// </summary>
    private void OnNextVideoRequested(object? sender, EventArgs args)
    {
        var request = RequestMiniPlayerAdvanceAsync;
        if (request is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await request();
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("MINIPLAYER_ADVANCE_REQUEST_FAILED: {0}", exception.GetType().Name);
            }
        });
    }

    public async Task StartScreenAsync(PublishedPlayerConfiguration configuration)
    {
        // CanStartScreenFor returned false; the message assumes another source is active and names
        // it.
        if (!CanStartScreenFor(ScreenSource.YouTube)) { ShowMessage("Pare o telão da aba " + DescribeSource(_activeSource!.Value) + " antes de iniciar pelo YouTube.", true); return; }
        _activeSource = ScreenSource.YouTube;
        try
        {
            // A reused window does not take the new configuration in EnsureScreenWindowCreated, so
            // it is applied here first; the false argument leaves the YouTube content unchanged.
            if (_screen is { IsLoaded: true }) await _screen.ApplyConfigurationAsync(configuration, false);
            EnsureScreenWindowCreated(configuration, ScreenSource.YouTube);
            _preview = new("Ao vivo", configuration.YouTube.PublicUrl, null, DateTimeOffset.Now, true, true);
            _ = _telemetry.WriteAsync("preview_started", new{mode="state_composition",audio=true});
            _ = _telemetry.WriteAsync("preview_state_changed", new{kind=_preview.State});
        }
        catch
        {
            _activeSource = null;
            throw;
        }
    }

    public Task ApplyScreenAsync(PublishedPlayerConfiguration configuration) => ApplyScreenCoreAsync(configuration, false);

    public async Task SetScreenMutedAsync(bool muted, CancellationToken token = default)
    {
        // When no display is running, the request is ignored and the preview's mute flag is not
        // changed.
        if (_screen is not { IsLoaded: true }) return;
        await _screen.SetMutedAsync(muted, token);
        _preview = _preview with { IsMuted = muted, UpdatedAt = DateTimeOffset.Now };
        _ = _telemetry.WriteAsync("screen_audio_changed", new{muted});
    }

    public Task ApplyYouTubeContentAsync(PublishedPlayerConfiguration configuration) => ApplyScreenCoreAsync(configuration, true);

    /// <summary>
    /// Does nothing when no display is loaded. Otherwise it applies the configuration and rebuilds
    /// the live preview, labelled as the IPTV feed when that source is active and as the YouTube
    /// public URL in all other cases.
    /// </summary>
    private async Task ApplyScreenCoreAsync(PublishedPlayerConfiguration configuration, bool updateYouTubeContent)
    {
        if (_screen is { IsLoaded: true })
        {
            await _screen.ApplyConfigurationAsync(configuration, updateYouTubeContent);
            var content = _activeSource == ScreenSource.Iptv ? "Futebol TV" : configuration.YouTube.PublicUrl;
            _preview = new("Ao vivo", content, null, DateTimeOffset.Now, true, true);
            _ = _telemetry.WriteAsync("preview_updated", new{content_preview=content,kind=_activeSource?.ToString(),monitor_changed=true});
        }
    }

    public async Task StopScreenAsync()
    {
        // Checks for null, not IsLoaded, so a window that exists but has not finished loading is
        // still shut down.
        if (_screen is null) return;
        // The Closed handler is removed before CloseAsync, so OnScreenClosed does not run a second
        // cleanup for this window.
        _screen.AdministrationRequested -= OnAdministrationRequested;
        _screen.ScreenPlaybackAuthorityRequested -= OnScreenPlaybackAuthorityRequested;
        _screen.NextVideoRequested -= OnNextVideoRequested; _screen.Closed -= OnScreenClosed;
        // A local copy keeps the window reference stable across the awaits, even if other code
        // changes _screen in the meantime.
        var screen = _screen;
        // For IPTV, the feed is detached from the display before the window closes.
        if (_activeSource == ScreenSource.Iptv) await screen.HideIptvFromScreenAsync();
        await screen.CloseAsync();
        _screen = null;
        _activeSource = null;
        _preview = new("Telão parado", "Nenhum conteúdo em exibição", null, DateTimeOffset.Now, false, true);
        _ = _telemetry.WriteAsync("preview_paused", new{reason="screen_stopped"});
        _ = _telemetry.WriteAsync("preview_state_changed", new{kind=_preview.State});
        // Brings the admin window back to the front after the display is gone.
        Application.Current.MainWindow?.Show();
        Application.Current.MainWindow?.Activate();
    }

    public async Task<bool> StartIptvScreenAsync(PublishedPlayerConfiguration configuration, LibVLCSharp.Shared.MediaPlayer mediaPlayer, Func<bool,Task> setMuted, CancellationToken token = default)
    {
        // Returns false both when the start is refused here and when the window declines to show
        // the feed, so callers have a single failure signal.
        if (!CanStartScreenFor(ScreenSource.Iptv)) { ShowMessage("Pare o telão da aba " + DescribeSource(_activeSource!.Value) + " antes de iniciar pelo Futebol TV.", true); return false; }
        _activeSource = ScreenSource.Iptv;
        try
        {
            EnsureScreenWindowCreated(configuration, ScreenSource.Iptv);
            // The window is guaranteed to exist here, because EnsureScreenWindowCreated either
            // returned with a window or threw.
            var active = await _screen!.ShowIptvOnScreenAsync(mediaPlayer, setMuted, token);
            // A refused feed clears the source, but the window created by
            // EnsureScreenWindowCreated stays open.
            if (!active) { _activeSource = null; return false; }
            _preview = new("Ao vivo", "Futebol TV", null, DateTimeOffset.Now, true, false);
            _ = _telemetry.WriteAsync("preview_started", new{mode="football_tv"});
            return true;
        }
        catch
        {
            _activeSource = null;
            throw;
        }
    }

    public Task HideIptvFromScreenAsync(CancellationToken token = default) => _screen is { IsLoaded: true } ? _screen.HideIptvFromScreenAsync(token) : Task.CompletedTask;

    public async Task TestSponsorAsync(LocalSponsorItem sponsor)
    {
        // A running display is required; otherwise the operator is warned and the method returns
        // without throwing.
        if (_screen is not { IsLoaded: true }) { ShowMessage("Inicie o telão antes de testar o anúncio.", true); return; }
        var previousPreview = _preview;
        // The preview shows the sponsor only for the length of the test; the finally block puts
        // the previous preview back even if the test throws.
        _preview = new("Ao vivo", sponsor.Name, sponsor.Name, DateTimeOffset.Now, true, true);
        _ = _telemetry.WriteAsync("preview_state_changed", new{kind="sponsor",id=sponsor.Id});
        try
        {
            await _screen.TestSponsorAsync(sponsor);
        }
        finally
        {
            _preview = previousPreview with { UpdatedAt = DateTimeOffset.Now };
            // With no active source, the recovery event reports the YouTube label, because
            // DescribeSource maps the fallback value to YouTube.
            _ = _telemetry.WriteAsync("preview_recovered", new{state=DescribeSource(_activeSource ?? ScreenSource.YouTube)});
        }
    }

    public async Task TestTemplateAsync(LocalTemplateItem template)
    {
        if (_screen is not { IsLoaded: true }) { ShowMessage("Inicie o telão antes de testar o template.", true); return; }
        var previousPreview = _preview;
        // Unlike the sponsor test, the preview is not changed here; only the telemetry marks the
        // template test.
        _ = _telemetry.WriteAsync("preview_state_changed", new{kind="template",id=template.Id});
        try
        {
            await _screen.TestTemplateAsync(template);
        }
        finally
        {
            _preview = previousPreview with { UpdatedAt = DateTimeOffset.Now };
            _ = _telemetry.WriteAsync("preview_recovered", new{state=DescribeSource(_activeSource ?? ScreenSource.YouTube)});
        }
    }

    public Task<bool> TestPartnerLogoAsync(Guid logoId, CancellationToken token = default) =>
        _screen is { IsLoaded:true } ? _screen.TestPartnerLogoAsync(logoId, token) : Task.FromResult(false);

    public async Task<bool> RemotePlayAsync(CancellationToken token = default)
    {
        // Play and pause apply only to the YouTube source; the other sources and a stopped display
        // return false, so the remote can report the command as not handled.
        if (_screen is not { IsLoaded: true } || _activeSource != ScreenSource.YouTube) return false;
        await _screen.RemotePlayAsync(token);
        return true;
    }

    public async Task<bool> RemotePauseAsync(CancellationToken token = default)
    {
        if (_screen is not { IsLoaded: true } || _activeSource != ScreenSource.YouTube) return false;
        await _screen.RemotePauseAsync(token);
        return true;
    }

    public async Task<bool> RemoteNextAsync(CancellationToken token = default)
    {
        if (_screen is not { IsLoaded: true }) return false;
        // Next is handled by source: YouTube uses the window's own result, the sponsor loop plays
        // the provider's next item through the test path, and any other source returns false.
        if (_activeSource == ScreenSource.YouTube) return await _screen.RemoteNextAsync(token);
        if (_activeSource != ScreenSource.Sponsors) return false;
        var next = _nextSponsor?.Invoke();
        if (next is null) return false;
        await _screen.TestSponsorAsync(next, token);
        return true;
    }

    public Task<bool> SetScreenVolumeAsync(int volume, CancellationToken token = default) =>
        _screen is { IsLoaded: true } ? _screen.SetVolumeAsync(volume, token) : Task.FromResult(false);

    private Func<LocalSponsorItem>? _nextSponsor;
    /// <summary>
    /// Write-only, so the provider can only be replaced, never read from outside this class;
    /// StartSponsorsScreenAsync sets it.
    /// </summary>
    public Func<LocalSponsorItem>? SetNextSponsorProvider { set => _nextSponsor = value; }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it with the default handler for its
    /// scheme.
    /// </summary>
    public void OpenExternal(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    /// <summary>
    /// Returns a copy stamped with the current time, so each poll looks fresh even when nothing has
    /// changed.
    /// </summary>
    public ScreenPreviewSnapshot GetPreviewSnapshot() => _preview with { UpdatedAt = DateTimeOffset.Now };
    /// <summary>
    /// When the display is running, this opens a single live mirror and reactivates it on later
    /// calls. Otherwise it shows a modal placeholder built from the passed snapshot.
    /// </summary>
    public void ShowExpandedPreview(ScreenPreviewSnapshot snapshot)
    {
        if (IsScreenRunning)
        {
            if (_mirror is { IsLoaded:true }) { _mirror.Activate(); return; }
            // The mirror receives a lambda, so it always reads the current _screen, which can be
            // null after the display stops.
            _mirror = new ScreenMirrorWindow(() => _screen) { Owner = Application.Current.MainWindow };
            _mirror.Closed += (_,_) => _mirror = null;
            _mirror.Show();
            return;
        }
        var window = new Window { Title = "Prévia do telão", Width = 960, Height = 600, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(6, 24, 59)), Content = new TextBlock { Text = snapshot.State + "\n\n" + snapshot.ContentName + "\n\nInicie o telão para abrir o espelho ao vivo", Foreground = Brushes.White, FontSize = 28, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        window.ShowDialog();
    }
    /// <summary>
    /// Modal preview that shows the QR code from QrCodeImageFactory at the requested pixel size,
    /// with a caption limited to 360 pixels wide.
    /// </summary>
    public void ShowQrCodePreview(string url, int sizePixels)
    {
        var image = new System.Windows.Controls.Image
        {
            Source = QrCodeImageFactory.GetOrCreate(url, sizePixels),
            Width = sizePixels,
            Height = sizePixels
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        panel.Children.Add(image);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Escaneie o QR Code e envie sua mensagem para o telão.",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 360
        });

        var window = new System.Windows.Window
        {
            Title = "Pré-visualização do QR Code",
            Width = 480,
            Height = 420,
            Owner = System.Windows.Application.Current.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 24, 59)),
            Content = panel
        };
        window.ShowDialog();
    }

    /// <summary>
    /// An async void event handler, so every exception is caught and traced by type name; none can
    /// escape to the dispatcher.
    /// </summary>
    private async void OnAdministrationRequested(object? sender, EventArgs e)
    {
        try { await StopScreenAsync(); }
        catch (Exception ex)
        {
            Trace.TraceError("ADMIN_REQUEST_STOP_SCREEN_FAILED: {0}", ex.GetType().Name);
        }
    }
}
