/*
 * Hosts a WebView2 browser limited to the addresses IsAllowed accepts, with navigation buttons,
 * playback buttons and screen buttons bound to AdminViewModel commands. On load it creates the
 * browser from the shared environment, adds handlers for navigation, new windows, downloads and
 * source changes, and starts a one-second timer. Each tick runs StateScript in the page, parses
 * its JSON, passes changed "up next" ids on, and reports url, title, position, duration and status
 * to the view model. After a navigation to the video the screen already shows, the first playing
 * tick seeks the page to the screen's position and skips that report. StopForLicensePause sets
 * _stopped, which the load, tick and advance paths check before touching the disposed browser.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BelriNix.Player.Windows.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BelriNix.Player.Windows.YouTube;

/// <summary>
/// The web player tab: the operator browses YouTube in WebView2, picks a video and sends it to the
/// screen. Once a second the page's player is read, so the screen follows the mini-player and the
/// mini-player joins the screen's position when it opens the video on screen.
/// </summary>
public sealed class YouTubeBrowserView : UserControl
{
    /// <summary>
    /// The trailing slash matters: Navigate appends "results?search_query=" directly to this value
    /// to build a search address.
    /// </summary>
    private const string HomeUrl = "https://www.youtube.com/";
    /// <summary>The page's video state and the ids of the "up next" videos beside it.</summary>
    private const string StateScript = """
        (() => {
          const v = document.querySelector('video');
          const ids = [...document.querySelectorAll('ytd-watch-next-secondary-results-renderer a[href*="watch?v="]')]
            .map(a => new URL(a.href).searchParams.get('v')).filter(Boolean);
          return { url: location.href, title: document.title.replace(/ - YouTube$/, ''),
            position: v ? v.currentTime : 0, duration: v && isFinite(v.duration) ? v.duration : 0,
            status: !v ? 'paused' : v.ended ? 'ended' : v.paused ? 'paused' : 'playing',
            upcoming: [...new Set(ids)].slice(0, 20) };
        })()
        """;
    private readonly AdminViewModel _viewModel;
    private readonly WebView2 _webView = new();
    private readonly TextBox _address = new() { MinWidth = 240, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Last non-empty list of "up next" ids sent to the view model; an empty read never replaces
    /// it, so a page briefly without the side panel keeps the previous list.
    /// </summary>
    private IReadOnlyList<string> _upcoming = [];
    /// <summary>
    /// Set on each source change and cleared on the first tick that sees the video playing, so
    /// alignment is tried at most once per navigation.
    /// </summary>
    private string? _alignVideoId;
    /// <summary>
    /// _reading stops ticks from overlapping while a script call is awaited; _stopped is set only
    /// by StopForLicensePause and never cleared.
    /// </summary>
    private bool _reading, _stopped;

    public YouTubeBrowserView(AdminViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        var navigation = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The buttons dock left in this order; the address box is added after them.
        foreach (var button in new[]
                 {
                     MakeButton("Voltar", () => { if (_webView.CoreWebView2?.CanGoBack == true) _webView.CoreWebView2.GoBack(); }),
                     MakeButton("Início", () => Navigate(HomeUrl)),
                     MakeButton("Abrir", () => Navigate(_address.Text))
                 })
        {
            DockPanel.SetDock(button, Dock.Left);
            navigation.Children.Add(button);
        }
        // Added last, so the DockPanel's last-child fill gives the address box the rest of the
        // row.
        navigation.Children.Add(_address);
        // Enter does the same as the "Abrir" button.
        _address.KeyDown += (_, args) => { if (args.Key == Key.Enter) Navigate(_address.Text); };
        var controls = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        controls.Children.Add(MakeButton("Reproduzir", () => _ = SetPlayingAsync(true)));
        controls.Children.Add(MakeButton("Pausar", () => _ = SetPlayingAsync(false)));
        controls.Children.Add(MakeButton("Enviar ao telão", () => _ = SendToScreenAsync()));
        // These buttons take no click action, so the commands alone decide what they do and
        // whether they are enabled.
        controls.Children.Add(MakeButton("Iniciar telão", null, viewModel.StartScreenCommand));
        controls.Children.Add(MakeButton("Parar telão", null, viewModel.StopScreenCommand));
        controls.Children.Add(MakeButton("Mudo / áudio do telão", null, viewModel.ToggleScreenMuteCommand));
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        // The path is resolved against the DataContext set in the constructor.
        status.SetBinding(TextBlock.TextProperty, nameof(AdminViewModel.Status));
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(navigation, Dock.Top);
        DockPanel.SetDock(controls, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(navigation);
        root.Children.Add(controls);
        root.Children.Add(status);
        // Added last, so the browser fills whatever space the docked panels leave.
        root.Children.Add(_webView);
        Content = root;
        _timer.Tick += OnTick;
        Loaded += OnLoaded;
        // Only the timer stops; when the control loads again, OnLoaded restarts it and skips setup
        // because the core already exists.
        Unloaded += (_, _) => _timer.Stop();
    }

    private static Button MakeButton(string text, Action? click, ICommand? command = null)
    {
        var button = new Button { Content = text, Command = command, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        try
        {
            // After a licence pause the WebView2 is disposed, so a later load must not set it up
            // again.
            if (_stopped) return;
            if (_webView.CoreWebView2 is null)
            {
                await _webView.EnsureCoreWebView2Async(await SharedWebView2Environment.GetAsync());
                var core = _webView.CoreWebView2!;
                core.Settings.AreDevToolsEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += (_, request) =>
                {
                    // Links meant for a new window open here, under the same rule.
                    request.Handled = true;
                    // Marking the request handled keeps WebView2 from opening a separate popup
                    // window.
                    if (IsAllowed(request.Uri)) core.Navigate(request.Uri);
                };
                // Every download the page starts is cancelled.
                core.DownloadStarting += (_, download) => download.Cancel = true;
                core.SourceChanged += OnSourceChanged;
                // Opens the view model's YouTube address when IsAllowed accepts it, otherwise the
                // home page.
                core.Navigate(IsAllowed(_viewModel.YouTubeUrl) ? _viewModel.YouTubeUrl : HomeUrl);
            }
            _timer.Start();
        }
        catch (Exception exception)
        {
            // Only the exception's type name is traced.
            Trace.TraceError("YOUTUBE_BROWSER_START_FAILED: {0}", exception.GetType().Name);
            _viewModel.Status = "Não foi possível abrir o navegador do YouTube.";
        }
    }

    /// <summary>
    /// YouTube pages (and the app's own origin, per YouTubeNavigationPolicy); anything else is refused.
    /// </summary>
    private static bool IsAllowed(string? url)
        => YouTubeNavigationPolicy.IsAllowedTopLevelNavigation(url)
           || Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
              && (uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
                  || uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)
                  || uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase));

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Cancelling here blocks any top-level navigation IsAllowed refuses, including those
        // started by the page itself.
        if (!IsAllowed(args.Uri))
        {
            args.Cancel = true;
            return;
        }
        // A click of the operator is a choice: the screen follows the preview from now on.
        if (args.IsUserInitiated) _viewModel.NotifyYouTubeOperatorIntent();
    }

    private async void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs args)
    {
        try
        {
            // Nothing to do while the browser has no source.
            if (_webView.CoreWebView2?.Source is not { } url) return;
            _address.Text = url;
            // The video now open joins the screen's position once it plays, if the screen shows it.
            _alignVideoId = YouTubeIdValidator.TryExtractVideoId(url, out var videoId) ? videoId : null;
            // Exceptions are caught here because an async void handler would otherwise raise them
            // on the dispatcher.
            await _viewModel.HandleYouTubeBrowserNavigationAsync(url);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("YOUTUBE_BROWSER_NAVIGATION_FAILED: {0}", exception.GetType().Name);
        }
    }

    /// <summary>A link or, for any other text, a YouTube search.</summary>
    private void Navigate(string text)
    {
        // Does nothing before the browser exists or for blank input.
        if (_webView.CoreWebView2 is not { } core || string.IsNullOrWhiteSpace(text)) return;
        _viewModel.NotifyYouTubeOperatorIntent();
        core.Navigate(IsAllowed(text.Trim()) ? text.Trim() : HomeUrl + "results?search_query=" + Uri.EscapeDataString(text.Trim()));
    }

    private async void OnTick(object? sender, EventArgs args)
    {
        if (_reading || _stopped || _webView.CoreWebView2 is not { } core) return;
        _reading = true;
        try
        {
            // While the screen runs it carries the sound; the preview stays silent.
            core.IsMuted = _viewModel.IsScreenRunning;
            // ExecuteScriptAsync returns the script's result JSON-encoded, so the returned object
            // parses directly.
            using var state = JsonDocument.Parse(await core.ExecuteScriptAsync(StateScript));
            var root = state.RootElement;
            var status = root.GetProperty("status").GetString() ?? "paused";
            // Only ids that pass IsValidVideoId are kept.
            var upcoming = root.GetProperty("upcoming").EnumerateArray().Select(item => item.GetString()).Where(YouTubeIdValidator.IsValidVideoId).Select(item => item!).ToArray();
            // The list goes to the view model only when it changes: the same ids in the same order
            // send nothing, a new order or a new id sends the whole list.
            if (upcoming.Length > 0 && !upcoming.SequenceEqual(_upcoming))
            {
                _upcoming = upcoming;
                _viewModel.SetUpcomingYouTubeVideos(upcoming);
            }
            if (_alignVideoId is { } alignId && status == "playing")
            {
                // Cleared before the comparison, so a video the screen does not show is not
                // checked again.
                _alignVideoId = null;
                if (alignId == _viewModel.CurrentYouTubeVideoIdOnScreen)
                {
                    var position = await _viewModel.GetCurrentYouTubePositionOnScreenAsync();
                    // Invariant formatting keeps a dot as decimal separator, so 83.5 stays "83.5"
                    // rather than "83,5" under a Portuguese culture and the script stays valid.
                    await core.ExecuteScriptAsync(FormattableString.Invariant($"(() => {{ const v = document.querySelector('video'); if (v) v.currentTime = {position}; }})()"));
                    // The position read above predates the jump; sent now, it would seek the screen back.
                    return;
                }
            }
            // A missing url is sent as an empty string; the title may be null.
            await _viewModel.UpdateMiniPlayerStateAsync(root.GetProperty("url").GetString() ?? "", root.GetProperty("title").GetString(),
                root.GetProperty("position").GetDouble(), root.GetProperty("duration").GetDouble(), status);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("YOUTUBE_BROWSER_STATE_FAILED: {0}", exception.GetType().Name);
        }
        finally
        {
            // Reset in finally so a failed read does not block every later tick.
            _reading = false;
        }
    }

    private async Task SetPlayingAsync(bool play)
    {
        if (_webView.CoreWebView2 is not { } core) return;
        _viewModel.NotifyYouTubeOperatorIntent();
        // The optional chaining makes this a no-op on pages without a video element.
        await core.ExecuteScriptAsync(play ? "document.querySelector('video')?.play()" : "document.querySelector('video')?.pause()");
    }

    private async Task SendToScreenAsync()
    {
        // Does nothing while the browser has no source.
        if (_webView.CoreWebView2?.Source is { } url) await _viewModel.SendYouTubeBrowserUrlAsync(url);
    }

    /// <summary>
    /// The screen asked for the next video: the first "up next" video other than the one open is
    /// opened here and sent to the screen.
    /// </summary>
    public async Task AdvanceToNextVideoAsync()
    {
        if (_stopped || _webView.CoreWebView2 is not { } core) return;
        // On a page with no extractable video id, current is null and the first "up next" id is
        // taken.
        var current = YouTubeIdValidator.TryExtractVideoId(core.Source, out var videoId) ? videoId : null;
        // With _upcoming [A, B]: open A gives B, open C gives A; an empty list returns without
        // navigating.
        if (_upcoming.FirstOrDefault(id => id != current) is not { } next) return;
        var url = "https://www.youtube.com/watch?v=" + next;
        // This navigation raises SourceChanged later, which sets _alignVideoId for the new video.
        core.Navigate(url);
        await _viewModel.SendYouTubeBrowserUrlAsync(url);
    }

    /// <summary>The licence paused the player: the page stops and the browser is released.</summary>
    public void StopForLicensePause()
    {
        // The flag and the timer stop come before disposal, so later ticks and loads return early
        // instead of using the disposed browser.
        _stopped = true;
        _timer.Stop();
        _webView.Dispose();
    }
}
