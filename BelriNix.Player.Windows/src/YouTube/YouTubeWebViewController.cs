/*
 * Drives a local HTML YouTube player page hosted in a WebView2, which is served from a local asset
 * folder under a virtual https host. Commands are posted as JSON and each gets its own completion
 * source in _pending, keyed by RequestId, until the page replies or the wait times out. Page
 * events pass through EventReceived, and the "ready" event releases the current _ready wait. The
 * last content, volume and layout are remembered so ReloadAsync can replay them after a page
 * reload or re-creation. Navigation, popups, downloads and permissions are restricted, and browser
 * or renderer failures raise RecoveryRequired; YouTubeRecoveryGate limits how often recovery can
 * start.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Player.Windows.YouTube
{
    /// <summary>
    /// InitializeAsync must complete before any command is sent; otherwise
    /// SendCommandWithResponseAsync throws InvalidOperationException because CoreWebView2 is still
    /// null.
    /// </summary>
    public sealed class YouTubeWebViewController : IYouTubeController, IAsyncDisposable
    {
        /// <summary>
        /// The asset folder is served under this host name, and OnWebMessageReceived accepts
        /// messages only from this origin.
        /// </summary>
        private const string VirtualHost = "app.belrinix.local";
        /// <summary>
        /// Each entry exists only while its SendCommandWithResponseAsync call is awaiting; the
        /// finally block removes it whatever the outcome.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<YouTubeEvent>> _pending = new();
        private readonly WebView2 _webView;
        private readonly string _assetDirectory;
        private readonly bool _enableDevTools;
        /// <summary>
        /// Serializes InitializeAsync so concurrent callers cannot both create the core and
        /// navigate; a caller that waited behind a successful init sees _initialized and returns.
        /// </summary>
        private readonly SemaphoreSlim _initializationGate = new(1, 1);
        /// <summary>
        /// A fresh source is made before each navigation or reload, so a "ready" from an earlier
        /// page load cannot satisfy the new wait.
        /// </summary>
        private TaskCompletionSource<bool> _ready = CreateCompletionSource<bool>();
        /// <summary>
        /// The "video", "playlist" or "playlistItem" kind of the last successful load; ReloadAsync
        /// uses it to choose which load to replay.
        /// </summary>
        private string? _lastContentType;
        private string? _lastContentId;
        private string? _lastPlaylistItemPlaylistId;
        private string? _lastPlaylistItemVideoId;
        private int? _lastPlaylistItemIndex;
        private int? _lastVolume;
        /// <summary>
        /// Replayed by ReloadAsync even if SetLayoutAsync was never called; _lastCropFocus then
        /// keeps the enum's default value.
        /// </summary>
        private ScreenFillMode _lastFillMode = ScreenFillMode.UniformToFill;
        private CropFocus _lastCropFocus;
        private bool _initialized;
        private bool _disposed;

        public YouTubeWebViewController(WebView2 webView, string assetDirectory, bool enableDevTools)
        {
            ArgumentNullException.ThrowIfNull(webView);
            ArgumentNullException.ThrowIfNull(assetDirectory);
            _webView = webView;
            // Resolving to a full path makes both the existence check and the folder mapping
            // independent of the current directory.
            _assetDirectory = Path.GetFullPath(assetDirectory);
            _enableDevTools = enableDevTools;
        }

        public event EventHandler<YouTubeEventArgs>? EventReceived;
        public event EventHandler? RecoveryRequired;

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // ConfigureAwait(true) keeps continuations on the captured context, normally the UI
            // thread, where WebView2 members must be used.
            await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                // If an earlier attempt threw, _initialized is still false, so the next call runs
                // the whole sequence again.
                if (_initialized) return;
                if (!Directory.Exists(_assetDirectory))
                {
                    throw new DirectoryNotFoundException("Os recursos locais do player não foram encontrados.");
                }
                var environment = await SharedWebView2Environment.GetAsync().ConfigureAwait(true);
                await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                // Settings and handlers are applied before the first navigation, so the page's
                // first messages and navigations already pass through them.
                ConfigureSecurity(_webView.CoreWebView2);
                // DenyCors serves the files to pages on this host but refuses cross-origin
                // requests for them from other origins.
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    VirtualHost,
                    _assetDirectory,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // The source is replaced before Source is set, so the wait below can only be
                // completed by this page load's "ready" event.
                _ready = CreateCompletionSource<bool>();
                _webView.Source = new Uri($"https://{VirtualHost}/index.html");
                // Waits at most 20 seconds for the page's "ready" event, then throws
                // TimeoutException; the finally still releases the gate and _initialized stays
                // false.
                await _ready.Task.WaitAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(true);
                await SendCommandAsync(YouTubeCommand.Create("initialize"), cancellationToken).ConfigureAwait(true);
                _initialized = true;
            }
            finally
            {
                _initializationGate.Release();
            }
        }

        public async Task LoadVideoAsync(string videoId, CancellationToken cancellationToken)
        {
            // Remembered state changes only after the command succeeds, so a failed load leaves
            // the previous content as the one that will be replayed.
            if (!YouTubeIdValidator.IsValidVideoId(videoId))
            {
                throw new ArgumentException("ID de vídeo inválido.", nameof(videoId));
            }
            await SendCommandAsync(YouTubeCommand.Create("loadVideo", new { videoId }), cancellationToken).ConfigureAwait(true);
            _lastContentType = "video";
            _lastContentId = videoId;
            // Only one kind of content is remembered at a time, so the playlist-item fields are
            // cleared.
            ClearLastPlaylistItem();
        }

        public async Task LoadPlaylistAsync(string playlistId, CancellationToken cancellationToken)
        {
            if (!YouTubeIdValidator.IsLoadablePlaylistId(playlistId))
            {
                // Validation is delegated to IsLoadablePlaylistId, which is stricter than the
                // IsValidPlaylistId check used by LoadPlaylistItemAsync.
                throw new ArgumentException("Essa playlist não pode ser carregada sem um vídeo específico.", nameof(playlistId));
            }
            await SendCommandAsync(YouTubeCommand.Create("loadPlaylist", new { playlistId }), cancellationToken).ConfigureAwait(true);
            _lastContentType = "playlist";
            _lastContentId = playlistId;
            ClearLastPlaylistItem();
        }

        public async Task LoadPlaylistItemAsync(string playlistId, string videoId, int? zeroBasedIndex, CancellationToken cancellationToken)
        {
            if (!YouTubeIdValidator.IsValidPlaylistId(playlistId) ||
                !YouTubeIdValidator.IsValidVideoId(videoId))
            {
                throw new ArgumentException("Item de playlist inválido.");
            }
            // A null index is allowed and sent as-is, because the pattern is false for null; only
            // negative values are rejected.
            if (zeroBasedIndex is < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(zeroBasedIndex));
            }
            await SendCommandAsync(
                YouTubeCommand.Create(
                    "loadPlaylistItem",
                    new { playlistId, videoId, index = zeroBasedIndex }),
                cancellationToken).ConfigureAwait(true);
            _lastContentType = "playlistItem";
            // For this kind, replay reads the three playlist-item fields instead of
            // _lastContentId.
            _lastContentId = null;
            _lastPlaylistItemPlaylistId = playlistId;
            _lastPlaylistItemVideoId = videoId;
            _lastPlaylistItemIndex = zeroBasedIndex;
        }

        public Task PlayAsync(CancellationToken cancellationToken)
            => SendCommandAsync(YouTubeCommand.Create("play"), cancellationToken);

        public Task PauseAsync(CancellationToken cancellationToken)
            => SendCommandAsync(YouTubeCommand.Create("pause"), cancellationToken);

        public async Task SetVolumeAsync(int volume, CancellationToken cancellationToken)
        {
            // Accepts 0 through 100 inclusive; 101 or -1 throws before anything is sent.
            if (volume is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(volume));
            await SendCommandAsync(YouTubeCommand.Create("setVolume", new { volume }), cancellationToken).ConfigureAwait(true);
            _lastVolume = volume;
        }

        public async Task SetLayoutAsync(ScreenFillMode fillMode, CropFocus focus, CancellationToken cancellationToken)
        {
            // Both enums are sent as their member names through ToString.
            await SendCommandAsync(
                YouTubeCommand.Create("setLayout", new { mode = fillMode.ToString(), focus = focus.ToString() }),
                cancellationToken).ConfigureAwait(true);
            _lastFillMode = fillMode;
            _lastCropFocus = focus;
        }

        public async Task<string> GetStateAsync(CancellationToken cancellationToken)
        {
            var response = await SendCommandWithResponseAsync(YouTubeCommand.Create("getState"), cancellationToken).ConfigureAwait(true);
            // A missing "state" property or a JSON null value yields "unknown".
            return response.Payload.TryGetProperty("state", out var state) ? state.GetString() ?? "unknown" : "unknown";
        }

        public async Task<double> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            var response = await SendCommandWithResponseAsync(YouTubeCommand.Create("getCurrentTime"), cancellationToken).ConfigureAwait(true);
            // A missing or non-numeric "currentTime" is reported as 0 seconds rather than as an
            // error.
            return response.Payload.TryGetProperty("currentTime", out var time) && time.TryGetDouble(out var seconds)
                ? seconds
                : 0;
        }

        public Task SeekAsync(double seconds, CancellationToken cancellationToken)
        {
            // NaN needs its own check because NaN < 0 is false; zero is a valid position.
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }
            return SendCommandAsync(YouTubeCommand.Create("seek", new { seconds }), cancellationToken);
        }

        public Task NextVideoAsync(CancellationToken cancellationToken)
            => SendCommandAsync(YouTubeCommand.Create("nextVideo"), cancellationToken);

        public async Task ReloadAsync(CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // With no core, the full initialization runs again; otherwise the existing page is
            // reloaded in place, without taking the gate.
            if (_webView.CoreWebView2 is null)
            {
                _initialized = false;
                await InitializeAsync(cancellationToken).ConfigureAwait(true);
            }
            else
            {
                _ready = CreateCompletionSource<bool>();
                _webView.CoreWebView2.Reload();
                await _ready.Task.WaitAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(true);
                await SendCommandAsync(YouTubeCommand.Create("initialize"), cancellationToken).ConfigureAwait(true);
            }
            // Replay order is content, then volume, then layout, then play. For example, after
            // LoadPlaylistItemAsync with index 2 and SetVolumeAsync(30), a reload sends
            // initialize, then loadPlaylistItem with index 2, then setVolume 30, then setLayout,
            // then play.
            if (_lastContentType == "video" && _lastContentId is not null)
            {
                await SendCommandAsync(YouTubeCommand.Create("loadVideo", new { videoId = _lastContentId }), cancellationToken).ConfigureAwait(true);
            }
            else if (_lastContentType == "playlist" && _lastContentId is not null)
            {
                await SendCommandAsync(YouTubeCommand.Create("loadPlaylist", new { playlistId = _lastContentId }), cancellationToken).ConfigureAwait(true);
            }
            else if (_lastContentType == "playlistItem" &&
                     _lastPlaylistItemPlaylistId is not null &&
                     _lastPlaylistItemVideoId is not null)
            {
                await SendCommandAsync(
                    YouTubeCommand.Create(
                        "loadPlaylistItem",
                        new
                        {
                            playlistId = _lastPlaylistItemPlaylistId,
                            videoId = _lastPlaylistItemVideoId,
                            index = _lastPlaylistItemIndex,
                        }),
                    cancellationToken).ConfigureAwait(true);
            }
            if (_lastVolume is not null)
            {
                await SendCommandAsync(YouTubeCommand.Create("setVolume", new { volume = _lastVolume.Value }), cancellationToken).ConfigureAwait(true);
            }
            // Layout is always replayed; before any SetLayoutAsync it uses UniformToFill and the
            // default CropFocus.
            await SendCommandAsync(
                YouTubeCommand.Create("setLayout", new { mode = _lastFillMode.ToString(), focus = _lastCropFocus.ToString() }),
                cancellationToken).ConfigureAwait(true);
            // Play is sent even when nothing was ever loaded.
            await SendCommandAsync(YouTubeCommand.Create("play"), cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// The response payload is discarded, but error replies, timeouts and cancellation still
        /// surface as exceptions.
        /// </summary>
        private async Task SendCommandAsync(YouTubeCommand command, CancellationToken cancellationToken)
            => await SendCommandWithResponseAsync(command, cancellationToken).ConfigureAwait(true);

        private async Task<YouTubeEvent> SendCommandWithResponseAsync(YouTubeCommand command, CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_webView.CoreWebView2 is null)
            {
                throw new InvalidOperationException("O WebView2 ainda não foi inicializado.");
            }
            // RunContinuationsAsynchronously stops the awaiting caller's continuation from running
            // inline inside OnWebMessageReceived when the reply completes the task.
            var completion = CreateCompletionSource<YouTubeEvent>();
            // A RequestId that is already waiting is rejected instead of overwriting the other
            // caller's completion source.
            if (!_pending.TryAdd(command.RequestId, completion))
            {
                throw new InvalidOperationException("Identificador de solicitação duplicado.");
            }
            try
            {
                // Cancellation is checked inside the try block, so the entry just registered is
                // still removed.
                cancellationToken.ThrowIfCancellationRequested();
                var json = YouTubeMessageProtocol.SerializeCommand(command);
                _webView.CoreWebView2.PostWebMessageAsJson(json);
                // After 10 seconds this throws TimeoutException; a later reply with that RequestId
                // finds no entry and is ignored.
                return await completion.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                _pending.TryRemove(command.RequestId, out _);
            }
        }

        private void ConfigureSecurity(CoreWebView2 core)
        {
            // Turns off host objects, context menus, browser shortcut keys, the status bar, zoom
            // and developer tools for the hosted page.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // Each handler is removed before it is added, so repeated calls on the same core leave
            // exactly one subscription per handler.
            core.NavigationStarting -= OnNavigationStarting;
            core.FrameNavigationStarting -= OnFrameNavigationStarting;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.DownloadStarting -= OnDownloadStarting;
            core.PermissionRequested -= OnPermissionRequested;
            core.WebMessageReceived -= OnWebMessageReceived;
            core.ProcessFailed -= OnProcessFailed;
            core.NavigationStarting += OnNavigationStarting;
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.DownloadStarting += OnDownloadStarting;
            core.PermissionRequested += OnPermissionRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += OnProcessFailed;
        }

        private static void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Top-level navigations are allowed or cancelled by YouTubeNavigationPolicy.
            if (!YouTubeNavigationPolicy.IsAllowedTopLevelNavigation(args.Uri))
            {
                args.Cancel = true;
            }
        }

        private static void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                (!uri.Host.Equals("www.youtube.com", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Host.Equals("www.youtube-nocookie.com", StringComparison.OrdinalIgnoreCase)))
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Marking the request handled without supplying a NewWindow stops any popup from opening.
        /// </summary>
        private static void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
            => args.Handled = true;

        private static void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args)
            => args.Cancel = true;

        /// <summary>
        /// Every permission request is denied.
        /// </summary>
        private static void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs args)
            => args.State = CoreWebView2PermissionState.Deny;

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out var source) ||
                source.GetLeftPart(UriPartial.Authority) != $"https://{VirtualHost}".TrimEnd('/'))
            {
                Trace.TraceWarning("WEBVIEW_MESSAGE_ORIGIN_REJECTED");
                return;
            }
            if (!YouTubeMessageProtocol.TryParseIncoming(args.WebMessageAsJson, out var message, out var error) || message is null)
            {
                Trace.TraceWarning($"WEBVIEW_MESSAGE_REJECTED: {error}");
                return;
            }
            // Events carry no pending request; TrySetResult makes a repeated "ready" harmless, and
            // "ready" is also passed on to EventReceived.
            if (message.Type == "event")
            {
                if (message.Name == "ready") _ready.TrySetResult(true);
                EventReceived?.Invoke(this, new YouTubeEventArgs(message));
                return;
            }
            // Replies are matched by RequestId, and unknown or late ids are silently dropped; an
            // "error" reply faults the waiting command, and its message includes the reply's name.
            if (_pending.TryGetValue(message.RequestId, out var completion))
            {
                if (message.Type == "error")
                {
                    completion.TrySetException(new InvalidOperationException($"Falha no comando do player: {message.Name}."));
                }
                else
                {
                    completion.TrySetResult(message);
                }
            }
        }

        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
        {
            // Browser exit, renderer exit and an unresponsive renderer lead to recovery; every
            // other failure kind is only logged.
            if (!RequiresFullRecovery(args.ProcessFailedKind))
            {
                Trace.TraceWarning($"WEBVIEW_AUXILIARY_PROCESS_EXITED: {args.ProcessFailedKind}");
                return;
            }
            Trace.TraceError($"WEBVIEW_PROCESS_FAILED: {args.ProcessFailedKind}");
            // The controller does not reload itself here; recovery is left to RecoveryRequired
            // subscribers.
            RecoveryRequired?.Invoke(this, EventArgs.Empty);
        }

        internal static bool RequiresFullRecovery(CoreWebView2ProcessFailedKind kind)
            => kind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;

        /// <summary>
        /// Every completion source in this class is created here, so all completions resume their
        /// awaiters asynchronously.
        /// </summary>
        private static TaskCompletionSource<T> CreateCompletionSource<T>()
            => new(TaskCreationOptions.RunContinuationsAsynchronously);

        private void ClearLastPlaylistItem()
        {
            _lastPlaylistItemPlaylistId = null;
            _lastPlaylistItemVideoId = null;
            _lastPlaylistItemIndex = null;
        }

        /// <summary>
        /// Repeated calls do nothing. Pending commands are cancelled, so their callers get a
        /// cancellation exception. The WebView2 passed to the constructor is not disposed.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            foreach (var pending in _pending.Values)
            {
                pending.TrySetCanceled();
            }
            _pending.Clear();
            _initializationGate.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Lets at most one recovery run at a time, and a new one may start only after cooldown has
    /// passed since the last start. For example, with a 30-second cooldown, an entry at t=0 that
    /// exits at t=5 blocks a TryEnter at t=20, while a TryEnter at t=30 succeeds because 30 is not
    /// less than 30.
    /// </summary>
    internal sealed class YouTubeRecoveryGate(TimeSpan cooldown)
    {
        private readonly object _sync = new();
        /// <summary>
        /// MinValue makes the first TryEnter pass the cooldown check.
        /// </summary>
        private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;
        private bool _active;

        public bool TryEnter(DateTimeOffset now)
        {
            lock (_sync)
            {
                // The cooldown is measured from the last successful entry, not from Exit.
                if (_active || now - _lastAttempt < cooldown) return false;
                _active = true;
                _lastAttempt = now;
                return true;
            }
        }

        /// <summary>
        /// Exit clears only the active flag and leaves _lastAttempt unchanged, so the cooldown
        /// still applies.
        /// </summary>
        public void Exit()
        {
            lock (_sync)
            {
                _active = false;
            }
        }
    }
}
