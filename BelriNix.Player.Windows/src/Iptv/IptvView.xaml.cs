/*
 * Lets an operator browse live channels from an Xtream server, check one in a muted preview in the
 * panel, and hand the same player over to the public screen through the admin view model. On load
 * it reads saved preferences and the first stored connection, shows any cached catalog, and
 * downloads a fresh one when the cache is missing or older than 15 minutes. The raw list
 * (_allChannels) is filtered by catalog mode and quality on a background thread into _channels.
 * RefreshChannels then applies category, search and list mode to build the visible cards. The
 * _switching and _screenTransition flags keep a channel switch and a screen move from overlapping,
 * and _catalogVersion discards stale filtering results. Remote panel requests go through the same
 * playback and screen paths and the same guards.
 */
using System.Diagnostics;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.ViewModels;
using System.Net.Http;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelriNix.Player.Windows.Iptv;

public partial class IptvView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// One HttpClient is shared by every instance of the view, and the Xtream client on the next
    /// line is built over it.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly XtreamClient _client = new(HttpClient);
    private readonly XtreamCredentialStore _store = new();
    private readonly XtreamCatalogStore _catalogStore = new();
    private readonly LiveTvPreferencesStore _preferencesStore = new();
    private readonly IptvChannelPlayer _player;
    private readonly BelriNix.Player.Windows.ViewModels.AdminViewModel _viewModel;
    /// <summary>
    /// Debounce for the search box: each keystroke restarts this 220 ms timer, so RefreshChannels
    /// runs once, after typing pauses.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// While a channel plays, each 3 s tick asks the player to check its health. Failures come back
    /// through the player's Failed event, which drives automatic recovery.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _healthTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Cancelled only in DisposeAsync. Loads, playback and preference saves all use or link to this
    /// token, so pending work stops when the view goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Each catalog download and each channel switch cancels the source held here before storing
    /// its own. That way only the newest one keeps running.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _playCancellation;
    /// <summary>
    /// _allChannels is the raw list from the server or cache, and _channels is that list after
    /// catalog mode and quality filtering. The cards on screen are built from _channels by
    /// RefreshChannels.
    /// </summary>
    private IReadOnlyList<XtreamChannel> _allChannels = Array.Empty<XtreamChannel>();
    private IReadOnlyList<XtreamChannel> _channels = Array.Empty<XtreamChannel>();
    private IReadOnlyList<XtreamCategory> _categories = Array.Empty<XtreamCategory>();
    private XtreamConnection? _connection;
    /// <summary>
    /// The connection whose account was already checked with GetAccountInfoAsync. While it equals
    /// _connection, channel switches skip that request. It is reset to null whenever the connection
    /// changes.
    /// </summary>
    private XtreamConnection? _streamConnection;
    private XtreamChannel? _currentChannel;
    /// <summary>
    /// Defaults used until saved preferences load: no favourites or recents, "Futebol" catalog mode
    /// and "Equilibrado" quality.
    /// </summary>
    private LiveTvPreferences _preferences = new(null, null, "Futebol", "Equilibrado");
    private HashSet<string> _favoriteIds = new(StringComparer.Ordinal);
    private List<string> _recentIds = [];
    private bool _disposed;
    private bool _catalogInitialized;
    /// <summary>
    /// _switching is set while PlayChannelAsync runs, and _screenTransition while output moves
    /// between preview and public screen. Most entry points return early when either is set.
    /// </summary>
    private bool _switching;
    private bool _screenTransition;
    /// <summary>
    /// Set while code fills combo boxes, so the selection handlers skip those programmatic changes
    /// instead of starting another catalog pass.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// Bumped by each ApplyCatalogAsync and by a connection change. A filtering result is kept only
    /// if this still holds the number it started with. unchecked lets it wrap instead of throwing.
    /// </summary>
    private long _catalogVersion;

    public IptvView(BelriNix.Player.Windows.ViewModels.AdminViewModel viewModel)
    {
        _viewModel = viewModel;
        _player = new IptvChannelPlayer(Dispatcher);
        InitializeComponent();
        // The timer stops itself before refreshing, so one pause in typing gives exactly one
        // refresh.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); RefreshChannels(); };
        _healthTimer.Tick += (_, _) => _player.CheckHealth();
        // Player failures lead to automatic reconnection, and screen-state changes in the view
        // model refresh the buttons. Both subscriptions are removed in DisposeAsync.
        _player.Failed += OnSignalFailed;
        _viewModel.PropertyChanged += OnScreenStateChanged;
        // Catalog loading waits for Loaded because it reads and writes named controls.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// InitializeCatalogAsync catches every exception inside its body, so nothing escapes this
    /// async void handler.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await InitializeCatalogAsync();
    }

    /// <summary>
    /// First-time initialization: load preferences, connection, cached catalog, and fetch from the server.
    /// </summary>
    public async Task InitializeCatalogAsync()
    {
        // Runs once per instance. The flag is set before the first await, so a later Loaded event
        // or an outside call returns at once, even while the first run is still awaiting.
        if (_catalogInitialized || _disposed)
        {
            return;
        }

        _catalogInitialized = true;
        try
        {
            _preferences = await _preferencesStore.LoadAsync(_lifetime.Token);
            _favoriteIds = _preferences.Favorites.ToHashSet(StringComparer.Ordinal);
            // Duplicates are dropped, keeping first occurrences, and the list is capped at 20, the
            // same cap PlayChannelAsync keeps.
            _recentIds = _preferences.Recent.Distinct(StringComparer.Ordinal).Take(20).ToList();

            // Restoring the combos would otherwise trigger the Quality and CatalogMode handlers,
            // each running ApplyCatalogAsync. The catalog is applied once, below, instead.
            _updatingFilters = true;
            try
            {
                SelectComboValue(QualityBox, _preferences.Quality);
                SelectComboValue(CatalogModeBox, _preferences.CatalogMode);
            }
            finally
            {
                _updatingFilters = false;
            }

            await ReloadConnectionAsync();
            if (_connection is null)
            {
                return;
            }

            // A cache with channels is shown first. Example: saved 10 minutes ago, it is shown and
            // the method returns without any network call. Saved 40 minutes ago, it is shown and
            // LoadChannelsAsync then refreshes it while the cached channels stay listed.
            var stored = await _catalogStore.LoadAsync(_connection, _lifetime.Token);
            if (stored is not null && stored.Channels.Count > 0)
            {
                _categories = stored.Categories;
                _allChannels = stored.Channels;
                await ApplyCatalogAsync(_lifetime.Token);
                CatalogText.Text = $"Lista salva • atualizada em {stored.SavedAtUtc.ToLocalTime():dd/MM HH:mm}";
                if (DateTimeOffset.UtcNow - stored.SavedAtUtc < TimeSpan.FromMinutes(15))
                {
                    return;
                }
            }

            await LoadChannelsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than cancellation leaves a message pointing to the manual refresh;
            // only the exception's type name is traced.
            CatalogText.Text = "Não foi possível abrir a lista salva. Use Atualizar lista.";
            Trace.TraceWarning("IPTV_CATALOG_INIT: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Takes the first stored connection, or null when none exists. When it differs from the
    /// current one, the running download is cancelled and the version is bumped so in-flight
    /// filtering is discarded. All lists and the validated stream connection are cleared before the
    /// empty list is shown. Status text and buttons are updated either way.
    /// </summary>
    public async Task ReloadConnectionAsync()
    {
        var connections = await _store.LoadAsync();
        var connection = connections.FirstOrDefault();
        // The view may be disposed during the await above, so this is checked again before any
        // control is touched.
        if (_disposed)
        {
            return;
        }

        var changed = connection != _connection;
        if (changed)
        {
            _loadCancellation?.Cancel();
            _catalogVersion = unchecked(_catalogVersion + 1);
            _streamConnection = null;
            _allChannels = Array.Empty<XtreamChannel>();
            _channels = Array.Empty<XtreamChannel>();
            _categories = Array.Empty<XtreamCategory>();
            _connection = connection;
            RefreshChannels();
        }

        CatalogText.Text = _connection is null
            ? "Cadastre o servidor em Configurações → Futebol TV."
            : "Servidor configurado.";
        UpdateControls();
    }

    /// <summary>
    /// Returns false, doing nothing, while disposed or during a switch or screen move.
    /// "refresh-catalog" reruns the download with reportFailure set, so errors reach the caller.
    /// "reconnect-tv" replays the current channel as a recovery and returns whether a channel is
    /// active afterwards. Any other kind, and reconnect with no current channel, throw
    /// InvalidOperationException.
    /// </summary>
    public async Task<bool> ApplyRemoteActionAsync(string kind, CancellationToken token = default)
    {
        if (_disposed || _switching || _screenTransition)
        {
            return false;
        }

        token.ThrowIfCancellationRequested();
        if (kind == "refresh-catalog")
        {
            await ReloadConnectionAsync();
            if (_connection is null)
            {
                throw new InvalidOperationException("Football server not configured.");
            }

            await LoadChannelsAsync(token, reportFailure: true);
            token.ThrowIfCancellationRequested();
            return true;
        }

        if (kind == "reconnect-tv" && _currentChannel is not null)
        {
            await PlayChannelAsync(_currentChannel, recovering: true, token, reportFailure: true);
            token.ThrowIfCancellationRequested();
            return _player.HasActiveChannel;
        }

        throw new InvalidOperationException("No active channel to reconnect.");
    }

    /// <summary>
    /// Builds what a remote panel sees: at most the first 500 entries of _channels, with category
    /// names. These are filtered by mode and quality but not by search. The result also carries a
    /// token created from that list and the current channel's id and name. ToDictionary needs
    /// category ids to be unique.
    /// </summary>
    public (string Token, IReadOnlyList<RemoteIptvChannel> Channels, string? SelectedId, string? SelectedName) GetRemoteCatalog()
    {
        var categories = _categories.ToDictionary(item => item.CategoryId, item => item.CategoryName);
        var remote = _channels.Take(500)
            .Select(item => new RemoteIptvChannel(
                item.StreamId,
                item.Name,
                categories.GetValueOrDefault(item.CategoryId, "Sem categoria")))
            .ToArray();

        return (RemoteChannelCatalogToken.Create(remote), remote, _currentChannel?.StreamId, _currentChannel?.Name);
    }

    /// <summary>
    /// The caller's token must match the token of the current remote list, ignoring case. If the
    /// list changed since the panel read it, the request is refused, so a channel id is never
    /// resolved against a different list.
    /// </summary>
    public async Task<bool> ApplyRemoteChannelAsync(string channelId, string expectedToken, CancellationToken token)
    {
        if (_disposed || _switching || _screenTransition)
        {
            return false;
        }

        var (currentToken, _, _, _) = GetRemoteCatalog();
        if (!string.Equals(currentToken, expectedToken, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Lookup is by stream id in the filtered _channels only. A channel hidden by the current
        // mode or quality is refused.
        var channel = _channels.FirstOrDefault(item => item.StreamId == channelId);
        if (channel is null)
        {
            return false;
        }

        await PlayChannelAsync(channel, recovering: false, token, reportFailure: true);
        if (!_player.HasActiveChannel)
        {
            return false;
        }

        // After a successful play: if IPTV already owns the screen, the switch is done. If another
        // source owns it, the result is false and the channel stays in the preview. If the screen
        // is free, the player is handed over below.
        if (_viewModel.ActiveScreenSource == ScreenSource.Iptv)
        {
            return true;
        }

        if (_viewModel.ActiveScreenSource is not null)
        {
            return false;
        }

        // The preview lets go of the player before the screen takes it, and gets it back if the
        // view model refuses.
        _player.DetachPreview();
        token.ThrowIfCancellationRequested();
        if (!await _viewModel.StartIptvOnScreenAsync(_player.MediaPlayer!, _player.SetMutedAsync))
        {
            _player.AttachPreview();
            return false;
        }

        // After the hand-over the video output is restarted, the same step Screen_Click takes
        // after moving the player.
        await _player.RestartVideoOutputAsync(token);
        return true;
    }

    /// <summary>
    /// Manual refresh. LoadChannelsAsync without reportFailure turns its errors into status text,
    /// so this catch mostly covers ReloadConnectionAsync.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ReloadConnectionAsync();
            await LoadChannelsAsync();
        }
        catch (Exception exception)
        {
            CatalogText.Text = "Não foi possível atualizar a lista.";
            Trace.TraceWarning("IPTV_CATALOG_REFRESH: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Starts the categories request, then awaits channels. As soon as channels arrive, the catalog
    /// is applied with the categories already held, so the list fills early. It is applied again
    /// once fresh categories arrive, then written to the disk cache. With reportFailure false,
    /// errors become status text; with true, they are rethrown to the remote caller.
    /// </summary>
    private async Task LoadChannelsAsync(CancellationToken externalToken = default, bool reportFailure = false)
    {
        // The connection is captured once, so the cache is saved under the server the data came
        // from even if _connection changes during the awaits.
        var connection = _connection;
        if (connection is null || _disposed)
        {
            return;
        }

        _loadCancellation?.Cancel();
        // Linked to the view's lifetime and the caller's token, and disposed by using when the
        // method exits.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, externalToken);
        _loadCancellation = cancellation;
        var token = cancellation.Token;

        ConnectButton.IsEnabled = false;
        CatalogText.Text = "Atualizando lista… os canais salvos continuam disponíveis.";

        try
        {
            // LoadCategoriesSafelyAsync catches every exception and returns an empty list, so a
            // categories failure never costs the channels. Cancellation is checked again after
            // awaiting it.
            var categoriesTask = LoadCategoriesSafelyAsync(connection, token);
            var channels = await _client.GetLiveStreamsAsync(connection, token);
            token.ThrowIfCancellationRequested();

            _allChannels = channels;
            await ApplyCatalogAsync(token);
            CatalogText.Text = $"{_channels.Count} opções disponíveis • finalizando categorias…";

            _categories = await categoriesTask;
            token.ThrowIfCancellationRequested();
            await ApplyCatalogAsync(token);

            try
            {
                // Only IOException from the cache write is tolerated, and the fresh list still
                // counts as updated. Other exceptions from the save reach the general handler
                // below.
                await _catalogStore.SaveAsync(connection, _categories, channels, token);
            }
            catch (IOException)
            {
                Trace.TraceWarning("IPTV_CATALOG_CACHE_WRITE_FAILED");
            }

            token.ThrowIfCancellationRequested();
            CatalogText.Text = $"Lista atualizada às {DateTime.Now:HH:mm} • {_channels.Count} opções";
        }
        catch (OperationCanceledException)
        {
            if (reportFailure)
            {
                throw;
            }
        }
        catch (XtreamAuthenticationException)
        {
            if (reportFailure)
            {
                throw;
            }

            CatalogText.Text = "Acesso recusado. Confira os dados em Configurações.";
        }
        catch (Exception exception)
        {
            // If channels are already listed, from the cache or the first stage above, the text
            // says the saved list is in use. Otherwise it reports the server unavailable.
            CatalogText.Text = _channels.Count > 0
                ? "Atualização indisponível • usando lista salva."
                : "Servidor indisponível. Tente Atualizar lista.";
            Trace.TraceWarning("IPTV_CATALOG_LOAD: {0}", exception.GetType().Name);
            if (reportFailure)
            {
                throw;
            }
        }
        finally
        {
            // Only the newest download clears the slot and re-enables the button. An older
            // download that finishes after being superseded leaves the newer one's state alone.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                ConnectButton.IsEnabled = true;
            }
        }
    }

    private async Task<IReadOnlyList<XtreamCategory>> LoadCategoriesSafelyAsync(XtreamConnection connection, CancellationToken token)
    {
        try
        {
            return await _client.GetLiveCategoriesAsync(connection, token);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_CATEGORIES: {0}", exception.GetType().Name);
            return Array.Empty<XtreamCategory>();
        }
    }

    /// <summary>
    /// Reads the combos and snapshots the lists on the UI thread, filters on the thread pool, and
    /// applies the result back on the UI thread only if it is still the newest. Example: call A
    /// takes version 5, then call B takes 6. When A finishes, 5 differs from 6 and A's result is
    /// dropped. The result then refreshes the cards and saves preferences.
    /// </summary>
    private async Task ApplyCatalogAsync(CancellationToken token)
    {
        var selectedQuality = (QualityBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Equilibrado";
        var version = unchecked(_catalogVersion + 1);
        _catalogVersion = version;
        var catalogMode = (CatalogModeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Futebol";
        var categories = _categories;
        var channels = _allChannels;
        var result = await Task.Run(() =>
        {
            // "Futebol" mode hands everything to FootballChannelFilter.Apply. Any other mode
            // filters only by quality and keeps the categories that still have at least one
            // channel.
            if (catalogMode == "Futebol")
            {
                return FootballChannelFilter.Apply(categories, channels, selectedQuality);
            }

            var filteredChannels = FootballChannelFilter.SelectQuality(channels, selectedQuality);
            var used = filteredChannels.Select(channel => channel.CategoryId).ToHashSet(StringComparer.Ordinal);
            return ((IReadOnlyList<XtreamCategory>)categories.Where(category => used.Contains(category.CategoryId)).ToList(), filteredChannels);
        }, token);
        token.ThrowIfCancellationRequested();

        // Discard stale results: if the version changed since the task started,
        // a newer request is already in flight or queued.
        if (_disposed || version != _catalogVersion)
        {
            return;
        }

        var previousCategoryId = (CategoryBox.SelectedItem as XtreamCategory)?.CategoryId;
        _channels = result.Item2;
        _updatingFilters = true;
        try
        {
            // The leading entry with an empty id stands for all channels; RefreshChannels treats
            // an empty id as no category filter. The previous category stays selected if it still
            // exists.
            var filtered = new[] { new XtreamCategory("", "Todos os canais") }.Concat(result.Item1).ToList();
            CategoryBox.ItemsSource = filtered;
            CategoryBox.SelectedItem = filtered.FirstOrDefault(c => c.CategoryId == previousCategoryId) ?? filtered[0];
        }
        finally
        {
            _updatingFilters = false;
        }

        RefreshChannels();
        await SavePreferencesAsync();
    }

    private void RefreshChannels()
    {
        // Controls can still be null when a handler fires while the XAML is loading, so refreshing
        // waits until they exist.
        if (ChannelsList is null || SearchBox is null || _disposed)
        {
            return;
        }

        var selectedId = (ChannelsList.SelectedItem as LiveTvChannelCard)?.StreamId;
        var query = SearchBox.Text.Trim();
        var categoryId = (CategoryBox.SelectedItem as XtreamCategory)?.CategoryId;
        var listMode = (ListModeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todos";

        // Applies view-only filters over _channels: category, case-insensitive name search, and
        // list mode. "Favoritos" keeps favourites and "Recentes" keeps recent channels.
        var filtered = _channels
            .Where(c =>
                (string.IsNullOrEmpty(categoryId) || c.CategoryId == categoryId) &&
                (query.Length == 0 || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
                (listMode != "Favoritos" || _favoriteIds.Contains(c.StreamId)) &&
                (listMode != "Recentes" || _recentIds.Contains(c.StreamId)))
            .ToList();

        if (listMode == "Recentes")
        {
            // Recents are ordered by their position in _recentIds. Example: recents [B, A, C] and
            // filtered [A, B] give [B, A], since IndexOf returns 0 for B and 1 for A.
            filtered = filtered.OrderBy(c => _recentIds.IndexOf(c.StreamId)).ToList();
        }

        var categories = _categories.ToDictionary(item => item.CategoryId, item => item.CategoryName);
        var cards = filtered
            .Select(channel => new LiveTvChannelCard(
                channel,
                categories.GetValueOrDefault(channel.CategoryId, "Sem categoria"),
                DescribeQuality(channel),
                _favoriteIds.Contains(channel.StreamId)))
            .ToList();

        ChannelsList.ItemsSource = cards;
        // Keeps the previously selected stream if it is still visible, otherwise selects the first
        // card, or nothing when the list is empty.
        ChannelsList.SelectedItem = cards.FirstOrDefault(c => c.StreamId == selectedId) ?? cards.FirstOrDefault();
        ChannelCountText.Text = $"{filtered.Count} canais • {_favoriteIds.Count} favoritos";
        VisibleCountText.Text = filtered.Count.ToString();
        FavoriteCountText.Text = _favoriteIds.Count.ToString();
        EmptyListText.Visibility = filtered.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateControls();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void Category_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFilters)
        {
            return;
        }

        RefreshChannels();
    }

    /// <summary>
    /// Rebuilds the whole filtered catalog. Cancellation only comes from disposal; other errors are
    /// traced so the async void handler never throws.
    /// </summary>
    private async void CatalogMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelsList is null || _disposed || _updatingFilters)
        {
            return;
        }

        try
        {
            await ApplyCatalogAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_CATALOG_MODE: {0}", exception.GetType().Name);
        }
    }

    private void ListMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelsList is not null && !_disposed)
        {
            RefreshChannels();
        }
    }

    /// <summary>
    /// Same pattern as the catalog mode handler: a quality change reruns the background filter,
    /// which also saves the new quality.
    /// </summary>
    private async void Quality_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelsList is null || _disposed || _updatingFilters)
        {
            return;
        }

        try
        {
            await ApplyCatalogAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_QUALITY_FILTER: {0}", exception.GetType().Name);
        }
    }

    private void Channel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateControls();
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (ChannelsList.SelectedItem is not LiveTvChannelCard selected)
        {
            return;
        }

        var channel = selected.Channel;
        // Toggles the favourite: Add returns false when the id is already a favourite, so it is
        // removed instead.
        if (!_favoriteIds.Add(channel.StreamId))
        {
            _favoriteIds.Remove(channel.StreamId);
        }

        try
        {
            await SavePreferencesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_FAVORITE_SAVE: {0}", exception.GetType().Name);
        }

        // Refreshes even when the save failed, so the star and counts show the in-memory set.
        RefreshChannels();
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        await PlaySelectedChannelAsync();
    }

    private async void ChannelsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await PlaySelectedChannelAsync();
    }

    /// <summary>
    /// Ignored during a screen move. During a running switch, PlayChannelAsync itself drops
    /// non-recovering calls.
    /// </summary>
    private Task PlaySelectedChannelAsync()
    {
        if (ChannelsList.SelectedItem is not LiveTvChannelCard selected || _screenTransition)
        {
            return Task.CompletedTask;
        }

        return PlayChannelAsync(selected.Channel, recovering: false);
    }

    /// <summary>
    /// Non-recovering calls are dropped while a switch runs; recovering calls proceed and cancel
    /// the earlier attempt's token. Order: stop the old stream (normal switches only), check the
    /// account once per connection, build the playback URI, initialize the player, and ready the
    /// preview before playing. Then play, update the overlay, start health checks, and record the
    /// channel as recent.
    /// </summary>
    private async Task PlayChannelAsync(XtreamChannel channel, bool recovering, CancellationToken externalToken = default, bool reportFailure = false)
    {
        if (_disposed || (_switching && !recovering))
        {
            return;
        }

        _switching = true;
        _healthTimer.Stop();
        _playCancellation?.Cancel();
        _playCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, externalToken);
        var token = _playCancellation.Token;
        var cancellation = _playCancellation;
        UpdateControls();
        SetPlayerState(
            "Abrindo canal", 
            "Validando conta e sinal. O áudio continuará desligado até a prévia estar pronta.", 
            true);

        try
        {
            var connection = _connection ?? throw new InvalidOperationException("No active IPTV connection.");
            if (!recovering)
            {
                // A recovery replays over the current player without stopping it first; a normal
                // switch stops the old stream.
                await _player.StopAsync(token);
            }

            if (_streamConnection != connection)
            {
                await _client.GetAccountInfoAsync(connection, token);
                _streamConnection = connection;
            }

            // "SD" quality requests an mp4 stream; every other quality requests m3u8.
            var preferredExtension = (QualityBox.SelectedItem as ComboBoxItem)?.Content?.ToString() == "SD" ? "mp4" : "m3u8";
            StatusText.Text = $"Preparando {channel.Name} • escolhendo formato";
            var selectedSource = _client.CreatePlaybackUri(connection, channel.StreamId, preferredExtension);

            // Set before opening, so Reconnect and the Failed event have a target; the catch
            // clears it on failure.
            _currentChannel = channel;
            // The preview surface gets the player before it starts, so LibVLC never opens a
            // window of its own for the first channel.
            await _player.InitializeAsync(token);
            if (_viewModel.ActiveScreenSource != ScreenSource.Iptv)
            {
                EnsurePreviewSurfaceReady();
            }

            await _player.PlayAsync(selectedSource, token);
            StatusText.Text = $"Preparando {channel.Name} • áudio desligado";

            // Once the channel is active, the preview surface is readied again, unless the player
            // now feeds the public screen.
            if (_player.HasActiveChannel && _viewModel.ActiveScreenSource != ScreenSource.Iptv)
            {
                EnsurePreviewSurfaceReady();
            }

            SetPlayerState(
                _player.HasActiveChannel ? $"{channel.Name} na prévia" : "Canal indisponível",
                _player.HasActiveChannel
                    ? "Confira o vídeo com segurança. O público não ouve enquanto estiver na prévia."
                    : "O provedor não respondeu para o player. Selecione outro canal para testar novamente.",
                !_player.HasActiveChannel);
            FavoriteButton.IsEnabled = ChannelsList.SelectedItem is LiveTvChannelCard;
            if (_player.HasActiveChannel)
            {
                _healthTimer.Start();
                // The channel heads the "Recentes" list, which keeps 20; the save is not awaited,
                // so a disk fault never stops the channel.
                _recentIds.Remove(channel.StreamId);
                _recentIds.Insert(0, channel.StreamId);
                _recentIds = _recentIds.Take(20).ToList();
                _ = SavePreferencesAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The failure path stops the player with the lifetime token, because the play token
            // may already be cancelled. It then clears the current channel and picks the message
            // by exception type.
            FavoriteButton.IsEnabled = false;
            await _player.StopAsync(_lifetime.Token);
            _currentChannel = null;
            Trace.TraceWarning("IPTV_PLAY_FAILED: {0}", exception.GetType().Name);
            switch (exception)
            {
                case XtreamAuthenticationException:
                    SetPlayerState("Acesso recusado", "A revenda não aceitou esta conta. Confira os dados em Configurações.", true);
                    StatusText.Text = "Acesso IPTV recusado ou expirado.";
                    break;
                case HttpRequestException or IOException:
                    SetPlayerState("Sinal indisponível", "Este canal não respondeu agora. A prévia continua valendo até o botão de parar.", true);
                    StatusText.Text = "Canal indisponível ou servidor sem essa stream.";
                    break;
                default:
                    SetPlayerState("Falha ao abrir canal", "Confira o vídeo aqui antes de exibir novamente.", true);
                    StatusText.Text = "Falha ao abrir o canal.";
                    break;
            }

            // A remote request gets the failure itself, so the panel sees it as failed.
            if (reportFailure)
            {
                throw;
            }
        }
        finally
        {
            // Only the attempt that still owns the slot clears it. The switching flag and buttons
            // are reset in every case.
            if (ReferenceEquals(_playCancellation, cancellation))
            {
                _playCancellation = null;
            }
            _switching = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Throws if the player has no video view. The view is placed in the host only when the host is
    /// empty. Layout is forced so the surface is measured and arranged before the player attaches.
    /// The preview is attached only while IPTV is not on the public screen.
    /// </summary>
    private void EnsurePreviewSurfaceReady()
    {
        if (_player.VideoView is null)
        {
            throw new InvalidOperationException("A superfície da prévia não foi inicializada.");
        }

        VideoHost.Child ??= _player.VideoView;
        VideoHost.UpdateLayout();
        _player.VideoView.UpdateLayout();

        if (_viewModel.ActiveScreenSource != ScreenSource.Iptv)
        {
            _player.AttachPreview();
        }
    }

    /// <summary>
    /// Automatic recovery is skipped during a switch or screen move, or when no channel is current.
    /// </summary>
    private async void OnSignalFailed(object? sender, EventArgs e)
    {
        if (_disposed || _switching || _screenTransition || _currentChannel is null)
        {
            return;
        }

        await PlayChannelAsync(_currentChannel, recovering: true);
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_currentChannel is not null && !_screenTransition)
        {
            await PlayChannelAsync(_currentChannel, recovering: true);
        }
    }

    /// <summary>
    /// Refused while IPTV is on the public screen; that output must first be ended through
    /// Screen_Click. Any pending channel switch is cancelled before stopping.
    /// </summary>
    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.ActiveScreenSource == ScreenSource.Iptv || _screenTransition)
        {
            return;
        }

        _screenTransition = true;
        _playCancellation?.Cancel();
        _healthTimer.Stop();
        UpdateControls();
        try
        {
            await _player.StopAsync();
            _currentChannel = null;
            NowPlayingText.Text = "Nenhum canal em reprodução";
            StatusText.Text = "Prévia parada.";
            SetPlayerState("Selecione um canal", "Abra a prévia para conferir o sinal antes de colocar no telão.", true);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_STOP_FAILED: {0}", exception.GetType().Name);
        }
        finally
        {
            _screenTransition = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Toggles the public output. If IPTV is on screen, it ends and the player returns to the
    /// preview. If YouTube holds the screen, the request is refused with a message. Otherwise an
    /// active channel is handed to the screen. The early returns inside try still pass through
    /// finally, which clears the flag and restarts health checks when a channel is active.
    /// </summary>
    private async void Screen_Click(object sender, RoutedEventArgs e)
    {
        if (_screenTransition || _switching)
        {
            return;
        }

        _screenTransition = true;
        _healthTimer.Stop();
        UpdateControls();
        try
        {
            if (_viewModel.ActiveScreenSource == ScreenSource.Iptv)
            {
                await _viewModel.StopIptvOnScreenAsync();
                _player.AttachPreview();
                await _player.RestartVideoOutputAsync(_lifetime.Token);
                StatusText.Text = "Canal na prévia • áudio desligado.";
                return;
            }

            if (_viewModel.ActiveScreenSource == ScreenSource.YouTube)
            {
                StatusText.Text = "O YouTube está no telão. Encerre essa saída antes de usar Futebol TV.";
                return;
            }

            if (_player.MediaPlayer is not null && _player.HasActiveChannel)
            {
                _player.DetachPreview();
                var arranged = await _viewModel.StartIptvOnScreenAsync(_player.MediaPlayer, _player.SetMutedAsync);
                if (arranged)
                {
                    await _player.RestartVideoOutputAsync(_lifetime.Token);
                    StatusText.Text = "Futebol TV no telão • novas trocas alteram o canal do público.";
                }
                else
                {
                    _player.AttachPreview();
                }
            }
        }
        catch (Exception exception)
        {
            // On any failure the preview gets the player back, unless the screen still holds it.
            if (_viewModel.ActiveScreenSource != ScreenSource.Iptv)
            {
                _player.AttachPreview();
            }
            StatusText.Text = "Saída alterada, mas o sinal precisa ser reconectado.";
            Trace.TraceWarning("IPTV_SCREEN_TRANSITION: {0}", exception.GetType().Name);
        }
        finally
        {
            _screenTransition = false;
            if (_player.HasActiveChannel)
            {
                _healthTimer.Start();
            }
            UpdateControls();
        }
    }

    private void OnScreenStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two screen-related properties affect the buttons and labels.
        if (e.PropertyName is nameof(BelriNix.Player.Windows.ViewModels.AdminViewModel.ActiveScreenSource)
            or nameof(BelriNix.Player.Windows.ViewModels.AdminViewModel.IsScreenRunning))
        {
            UpdateControls();
        }
    }

    /// <summary>
    /// Derives every button and label from the current state and is called after most state
    /// changes. Play stays enabled during a switch, because PlayChannelAsync drops the extra call
    /// itself. Stop works only in preview mode, while switching or playing.
    /// </summary>
    private void UpdateControls()
    {
        if (PlayButton is null || _disposed)
        {
            return;
        }

        var isIptvOnScreen = _viewModel.ActiveScreenSource == ScreenSource.Iptv;
        PlayButton.Content = isIptvOnScreen ? "Trocar canal no telão" : "Abrir prévia no painel";
        PlayButton.IsEnabled = _connection is not null && ChannelsList.SelectedItem is LiveTvChannelCard && !_screenTransition;
        ScreenButton.Content = isIptvOnScreen ? "Encerrar telão" : "Colocar no telão";
        ScreenButton.IsEnabled = !_screenTransition && !_switching && (isIptvOnScreen || _player.HasActiveChannel);
        StopButton.IsEnabled = !isIptvOnScreen && !_screenTransition && (_switching || _player.HasActiveChannel);
        ReconnectButton.IsEnabled = _currentChannel is not null && !_screenTransition && !_switching;
        OutputText.Text = isIptvOnScreen ? "NO TELÃO • áudio ligado" : "PRÉVIA NO PAINEL • sem áudio";
        OutputBadgeText.Text = isIptvOnScreen ? "● NO AR" : "TELÃO PARADO";
        OutputBadge.Background = isIptvOnScreen
            ? new SolidColorBrush(Color.FromRgb(230, 247, 238))
            : (Brush)FindResource("InfoSurfaceBrush");
        SelectedChannelText.Text = (ChannelsList.SelectedItem as LiveTvChannelCard)?.Name ?? "Selecione um canal na lista";
        if (ChannelsList.SelectedItem is LiveTvChannelCard selected)
        {
            var channel = selected.Channel;
            var category = _categories.FirstOrDefault(item => item.CategoryId == channel.CategoryId)?.CategoryName ?? "Sem categoria";
            SignalDetailText.Text = $"{category} • {(string.IsNullOrWhiteSpace(channel.ContainerExtension) ? "formato automático" : channel.ContainerExtension.ToUpperInvariant())}";
            FavoriteButton.Content = _favoriteIds.Contains(channel.StreamId) ? "★ Favorito" : "☆ Favoritar";
            FavoriteButton.IsEnabled = true;
        }
        else
        {
            SignalDetailText.Text = "Selecione um canal para ver categoria, formato e preferência.";
            FavoriteButton.Content = "☆ Favoritar";
            FavoriteButton.IsEnabled = false;
        }

        SelectionHint.Text = isIptvOnScreen
            ? "A próxima troca será exibida para o público."
            : "Selecionar na lista não altera a reprodução.";
        // While IPTV is on screen, each update forces the overlay to the on-screen message,
        // replacing any preview state text.
        if (isIptvOnScreen)
        {
            SetPlayerState("Futebol TV no telão", "O vídeo está na saída pública. Use os controles abaixo para trocar ou reconectar.", true);
        }
    }

    private void SetPlayerState(string title, string detail, bool visible)
    {
        PlayerStateTitle.Text = title;
        PlayerStateDetail.Text = detail;
        PlayerStateOverlay.Visibility = visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ChannelColumn is null)
        {
            return;
        }

        // The channel column is 330 px wide below a 1050 px window width, and 420 px otherwise; a
        // width of 1000 gives 330.
        ChannelColumn.Width = new GridLength(e.NewSize.Width < 1050 ? 330 : 420);
    }

    /// <summary>
    /// Matches substrings of the upper-cased name from the highest tier down. The order matters,
    /// because "FHD" and "UHD" both contain "HD". Example: "JOGO FHD" gives FHD, "CANAL HD" gives
    /// HD. Without any marker, the container extension upper-cased is used, or "AUTO".
    /// </summary>
    private static string DescribeQuality(XtreamChannel channel)
    {
        var text = channel.Name.ToUpperInvariant();
        if (text.Contains("4K") || text.Contains("UHD") || text.Contains("2160"))
        {
            return "4K";
        }

        if (text.Contains("FHD") || text.Contains("1080"))
        {
            return "FHD";
        }

        if (text.Contains("HD") || text.Contains("720"))
        {
            return "HD";
        }

        if (text.Contains("SD") || text.Contains("480"))
        {
            return "SD";
        }

        return string.IsNullOrWhiteSpace(channel.ContainerExtension) ? "AUTO" : channel.ContainerExtension.ToUpperInvariant();
    }

    private static void SelectComboValue(ComboBox combo, string value)
    {
        // Falls back to the first item when no content matches, so the combo must hold at least
        // one item.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), value, StringComparison.Ordinal)) ?? combo.Items[0];
    }

    private Task SavePreferencesAsync()
    {
        var catalogMode = (CatalogModeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Futebol";
        var quality = (QualityBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Equilibrado";
        // Favourites are sorted ordinally, so the saved order is stable. Recents keep their
        // newest-first order, and the mode and quality come from the combos as they stand now.
        _preferences = new LiveTvPreferences(_favoriteIds.OrderBy(value => value, StringComparer.Ordinal).ToArray(), _recentIds.ToArray(), catalogMode, quality);
        return _preferencesStore.SaveAsync(_preferences, _lifetime.Token);
    }

    /// <summary>
    /// Runs once. Cancelling the lifetime also reaches the linked load and play sources. Timers
    /// stop and event handlers are removed before the player is disposed, and the lifetime source
    /// is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        _loadCancellation?.Cancel();
        _playCancellation?.Cancel();
        _searchTimer.Stop();
        _healthTimer.Stop();
        _viewModel.PropertyChanged -= OnScreenStateChanged;
        _player.Failed -= OnSignalFailed;
        await _player.DisposeAsync();
        _lifetime.Dispose();
    }
}
