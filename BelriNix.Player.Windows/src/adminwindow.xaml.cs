/*
 * Code-behind for the main admin window: it builds the tab navigation, shows or hides tabs from
 * remote module configuration, follows the license state and hosts the YouTube and IPTV playback
 * views. The public async methods serve remote support commands. Each reads current local state
 * through the view model's LocalService, compares an expected token where one applies, applies the
 * change, republishes and pushes the result to the running screen. OnLoaded initializes the view
 * model and creates the playback views before it completes ReadyForInteraction, which license
 * refresh awaits. License changes run one at a time behind a one-slot semaphore. Closing is
 * cancelled at first, confirmed and cleaned up, then repeated.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.ViewModels;
using BelriNix.Player.Windows.YouTube;
using BelriNix.Player.Windows.Iptv;

namespace BelriNix.Player.Windows;

public partial class AdminWindow
{
    /// <summary>
    /// Shared view model. It is also the DataContext for bindings, and most remote commands
    /// delegate to it.
    /// </summary>
    private readonly AdminViewModel _viewModel;
    /// <summary>
    /// Set just before the second Close call, so OnClosing lets that close through instead of
    /// cancelling it again.
    /// </summary>
    private bool _closingAfterScreenStop;
    /// <summary>
    /// The IPTV view. It is null before CreatePlaybackViews runs and after a license pause disposes
    /// it, so the remote football commands and closing check it for null.
    /// </summary>
    private BelriNix.Player.Windows.Iptv.IptvView? _futebolTvView;
    /// <summary>
    /// Initial count 1, so only one ApplyLicenseStateAsync runs at a time; a refresh and an
    /// emergency block that arrive together run in turn and do not interleave across their awaits.
    /// </summary>
    private readonly SemaphoreSlim _licenseGate = new(1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps callers awaiting ReadyForInteraction from running
    /// inline inside OnLoaded when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// -1 means no configuration has been applied yet. ApplyRemoteModules uses it to spot the first
    /// configuration and to reject older revisions; a first revision of 0 is accepted because 0 is
    /// not less than -1.
    /// </summary>
    private long _moduleRevision = -1;
    /// <summary>
    /// Pointer position in TemplateList coordinates, taken on mouse down and compared on mouse move
    /// to decide whether a drag has begun.
    /// </summary>
    private Point _templateDragStart;
    /// <summary>
    /// Set only when the press lands on a drag handle, and cleared as soon as a drag starts, so one
    /// press starts at most one drag.
    /// </summary>
    private TemplateItemViewModel? _templateDragItem;
    /// <summary>
    /// Ticks every 10 seconds, but only while the Reports tab is selected; selection changes and
    /// the tick handler itself start and stop it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _reportsRefreshTimer = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Last status written by ApplyLicenseStateAsync; null until that method has finished once.
    /// </summary>
    public string? RemoteLicenseStatus { get; private set; }
    /// <summary>
    /// Derived from IsDisplayAuthorized on each read; ApplyLicenseStateAsync treats any value but
    /// "ACTIVE" as paused.
    /// </summary>
    private string CurrentLicenseStatus => _viewModel.IsDisplayAuthorized
        ? "ACTIVE"
        : "BLOCKED";

    /// <summary>
    /// Completes once OnLoaded has initialized the view model and created the playback views.
    /// </summary>
    public Task ReadyForInteraction => _ready.Task;

    public AdminWindow(AdminViewModel viewModel)
    {
        // Must run first, because LoadBrandLogo and OrganizeNavigation use named elements created
        // from the XAML.
        InitializeComponent();
        LoadBrandLogo();
        OrganizeNavigation();
        // Assigns the same instance to the field and to DataContext in one statement.
        DataContext = _viewModel = viewModel;
        // Subscribed after OrganizeNavigation, so its initial selection of WebPlayerTab does not
        // run the handler.
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;
        _reportsRefreshTimer.Tick += ReportsRefreshTimer_Tick;
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void LoadBrandLogo()
    {
        // Resolved against the application's base directory; if the file is missing, the fallback
        // text stays visible.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "branding", "norrovio-player-logo.png");
        if (!File.Exists(logoPath))
            return;

        try
        {
            var logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            // OnLoad decodes the image during EndInit so the file is not held open, and Freeze
            // makes the bitmap immutable before it is assigned.
            logo.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            logo.UriSource = new Uri(logoPath, UriKind.Absolute);
            logo.EndInit();
            logo.Freeze();
            BrandLogo.Source = logo;
            BrandFallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the fallback text stays visible because the
            // Collapsed step was never reached.
            Trace.TraceWarning("BRAND_ASSET_UNAVAILABLE: {0}", ex.GetType().Name);
        }
    }

    private void OrganizeNavigation()
    {
        // This array fixes the tab order whatever the XAML order is. SettingsTab comes last and
        // has no module flag in ApplyRemoteModules.
        var orderedTabs = new TabItem[]
        {
            WebPlayerTab, LiveTvTab, CampaignLoopTab, CampaignsTab, PersonalizacaoTab, MessagesTab, ReportsTab, SettingsTab
        };
        // Cleared before re-adding, because a tab element cannot be in the Items collection twice.
        MainTabs.Items.Clear();
        foreach (var tab in orderedTabs)
            MainTabs.Items.Add(tab);

        // Default titles; ApplyRemoteModules rebuilds these headers with remote labels when an
        // Experience section arrives.
        ConfigureNavigation(WebPlayerTab, null, "\uE714", "Reprodutor web");
        ConfigureNavigation(LiveTvTab, null, "\uE7F4", "TV ao vivo");
        ConfigureNavigation(CampaignLoopTab, null, "\uE8EE", "Painel LED");
        ConfigureNavigation(CampaignsTab, null, "\uE8F1", "Clientes e mídia");
        ConfigureNavigation(PersonalizacaoTab, null, "\uE790", "Personalização");
        ConfigureNavigation(MessagesTab, null, "\uE715", "Mensagens");
        ConfigureNavigation(ReportsTab, null, "\uE9D9", "Relatórios");
        ConfigureNavigation(SettingsTab, null, "\uE713", "Configurações");
        // Default selection; the first remote configuration may move it to a start module, or away
        // from a hidden tab.
        MainTabs.SelectedItem = WebPlayerTab;
    }

    /// <summary>
    /// Builds a fresh icon-and-title header on each call, replacing any earlier one, so repeated
    /// calls for the same tab are fine. Every caller here passes null for section, which clears
    /// Tag.
    /// </summary>
    private static void ConfigureNavigation(TabItem tab, string? section, string icon, string title)
    {
        tab.Tag = section;
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Fixed width 26 keeps the titles lined up whatever the glyph width is.
        var iconText = new TextBlock { Text = icon, Width = 26, FontSize = 16, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var titleText = new TextBlock { Text = title, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Both labels bind to the Foreground of the nearest TabItem ancestor, so the tab's style,
        // including the selected state, colours the icon and the title.
        foreach (var label in new[] { iconText, titleText })
            label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(TabItem), 1) });
        header.Children.Add(iconText);
        header.Children.Add(titleText);
        tab.Header = header;
        // Sets the automation name to the plain title, because the header is a panel and not text.
        System.Windows.Automation.AutomationProperties.SetName(tab, title);
    }

    /// <summary>
    /// Applies remote feature flags. The revision check ignores an older configuration
    /// that arrives after a newer one.
    /// </summary>
    public void ApplyRemoteModules(RemoteModuleConfiguration configuration)
    {
        // A module is enabled unless the dictionary has an explicit false under the enum name.
        // Example: {"Reports": false} hides ReportsTab, while a missing "Messages" key leaves
        // MessagesTab visible.
        static bool Enabled(PlayerModule module, RemoteModuleConfiguration value)
            => !value.Modules.TryGetValue(module.ToString(), out var enabled) || enabled;

        // Only strictly older revisions are skipped. After revision 5, a revision 4 is ignored and
        // a repeated 5 is applied again.
        if (configuration.Revision < _moduleRevision)
            return;

        // Computed before _moduleRevision is overwritten, since it reads the old value.
        var firstConfiguration = _moduleRevision < 0;
        _moduleRevision = configuration.Revision;

        // LiveTvTab follows the FutebolTv module, and SettingsTab is never hidden here, so the
        // fallback at the end always has a tab to select.
        WebPlayerTab.Visibility = Enabled(PlayerModule.Dashboard, configuration) ? Visibility.Visible : Visibility.Collapsed;
        LiveTvTab.Visibility = Enabled(PlayerModule.FutebolTv, configuration) ? Visibility.Visible : Visibility.Collapsed;
        CampaignLoopTab.Visibility = Enabled(PlayerModule.CampaignLoop, configuration) ? Visibility.Visible : Visibility.Collapsed;
        CampaignsTab.Visibility = Enabled(PlayerModule.MediaCenter, configuration) ? Visibility.Visible : Visibility.Collapsed;
        PersonalizacaoTab.Visibility = Enabled(PlayerModule.Personalization, configuration) ? Visibility.Visible : Visibility.Collapsed;
        MessagesTab.Visibility = Enabled(PlayerModule.Messages, configuration) ? Visibility.Visible : Visibility.Collapsed;
        ReportsTab.Visibility = Enabled(PlayerModule.Reports, configuration) ? Visibility.Visible : Visibility.Collapsed;

        // Experience is optional; without it, only tab visibility changes, and the title and
        // labels keep their earlier values.
        var experience = configuration.Experience;
        if (experience is not null)
        {
            // The trimmed unit label sets both the window title and the fallback brand text shown
            // when no logo image loaded.
            Title = experience.UnitLabel.Trim() + " — Central de telas";
            BrandFallback.Text = experience.UnitLabel.Trim();
            // Each header is rebuilt with a remote label when one exists and is not blank,
            // otherwise with the default title.
            ConfigureNavigation(WebPlayerTab, null, "\uE714", Label(PlayerModule.Dashboard, "Reprodutor web"));
            ConfigureNavigation(LiveTvTab, null, "\uE7F4", Label(PlayerModule.FutebolTv, "TV ao vivo"));
            ConfigureNavigation(CampaignLoopTab, null, "\uE8EE", Label(PlayerModule.CampaignLoop, "Painel LED"));
            ConfigureNavigation(CampaignsTab, null, "\uE8F1", Label(PlayerModule.MediaCenter, "Clientes e mídia"));
            ConfigureNavigation(PersonalizacaoTab, null, "\uE790", Label(PlayerModule.Personalization, "Personalização"));
            ConfigureNavigation(MessagesTab, null, "\uE715", Label(PlayerModule.Messages, "Mensagens"));
            ConfigureNavigation(ReportsTab, null, "\uE9D9", Label(PlayerModule.Reports, "Relatórios"));
            // Only the exact value "compact" gives 12; any other value gives 13.
            MainTabs.FontSize = experience.NavigationDensity == "compact" ? 12 : 13;

            // The start tab applies only on the first configuration, so later updates never move
            // the user away from the tab they picked. Parsing is case-sensitive; Iptv maps to
            // CampaignsTab, and Dashboard or an unlisted module falls to WebPlayerTab.
            if (firstConfiguration && Enum.TryParse<PlayerModule>(experience.StartModule, false, out var start))
            {
                var target = start switch
                {
                    PlayerModule.FutebolTv => LiveTvTab,
                    PlayerModule.CampaignLoop => CampaignLoopTab,
                    PlayerModule.MediaCenter => CampaignsTab,
                    PlayerModule.Personalization => PersonalizacaoTab,
                    PlayerModule.Messages => MessagesTab,
                    PlayerModule.Iptv => CampaignsTab,
                    PlayerModule.Reports => ReportsTab,
                    _ => WebPlayerTab
                };
                // A hidden target is ignored and the current selection stays; the check below then
                // corrects it if that tab is hidden.
                if (target.Visibility == Visibility.Visible)
                    MainTabs.SelectedItem = target;
            }
        }

        // If the selected tab is hidden, the first visible tab in Items order is chosen, or
        // SettingsTab if none. Example: WebPlayerTab hidden and LiveTvTab visible selects
        // LiveTvTab.
        if (MainTabs.SelectedItem is TabItem selected && selected.Visibility != Visibility.Visible)
            MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().FirstOrDefault(tab => tab.Visibility == Visibility.Visible) ?? SettingsTab;

        // Local function that captures experience; it is only called inside the non-null block
        // above.
        string Label(PlayerModule module, string fallback) => experience.Labels.TryGetValue(module.ToString(), out var label) && !string.IsNullOrWhiteSpace(label) ? label.Trim() : fallback;
    }

    /// <summary>
    /// Selecting the tab raises SelectionChanged, which stops the reports timer.
    /// </summary>
    private void OpenCampaigns_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = CampaignsTab;

    private async void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, such as list boxes,
        // so only the tab control's own event is handled.
        if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
        if (MainTabs.SelectedItem == ReportsTab)
        {
            // The timer starts whether or not PlaybackControl exists; the tick handler checks for
            // null again.
            _reportsRefreshTimer.Start();
            if (_viewModel.PlaybackControl is not null)
                await _viewModel.PlaybackControl.LoadAsync();
            // Queued at Loaded priority so the scroll runs after layout has taken in the reloaded
            // history.
            await Dispatcher.BeginInvoke(() => ReportsHistoryScroll.ScrollToTop(), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (MainTabs.SelectedItem == MessagesTab)
        {
            _reportsRefreshTimer.Stop();
            // The Messages tab reloads the Personalization data each time it is opened.
            await _viewModel.Personalization.LoadAsync();
        }
        else
        {
            _reportsRefreshTimer.Stop();
        }
    }

    private async void ReportsRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // A tick can still arrive after the tab has changed; the timer then stops itself and skips
        // loading.
        if (MainTabs.SelectedItem != ReportsTab)
        {
            _reportsRefreshTimer.Stop();
            return;
        }

        if (_viewModel.PlaybackControl is not null)
            await _viewModel.PlaybackControl.LoadAsync();
    }

    /// <summary>
    /// Records where the press started. A drag is armed only if the nearest TextBlock is tagged
    /// "TemplateDragHandle"; a press anywhere else clears the item, so moves do not drag.
    /// </summary>
    private void TemplateList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _templateDragStart = e.GetPosition(TemplateList);
        var handle = FindAncestor<TextBlock>(e.OriginalSource as DependencyObject);
        _templateDragItem = Equals((handle as FrameworkElement)?.Tag, "TemplateDragHandle")
            ? (FindAncestor<ListBoxItem>(handle) as FrameworkElement)?.DataContext as TemplateItemViewModel
            : null;
    }

    private void TemplateList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Needs the left button held and an item armed by a press on a handle.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _templateDragItem is null) return;
        var delta = e.GetPosition(TemplateList) - _templateDragStart;
        // A move is treated as a click while both axes stay under the system drag thresholds.
        // Example: with 4-pixel thresholds, a 2 by 1 pixel move starts no drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The item is cleared before DoDragDrop, which runs its own loop until the drop ends, so
        // later moves cannot start a second drag.
        var dragged = _templateDragItem;
        _templateDragItem = null;
        DragDrop.DoDragDrop(TemplateList, dragged, System.Windows.DragDropEffects.Move);
    }

    private void TemplateList_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Only data of type TemplateItemViewModel shows the Move effect; setting Handled keeps the
        // default handling from overriding it.
        e.Effects = e.Data.GetDataPresent(typeof(TemplateItemViewModel))
            ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void TemplateList_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The target is the list item under the pointer. A drop on empty space uses the last
        // index, so with 5 items the move goes to index 4.
        if (e.Data.GetData(typeof(TemplateItemViewModel)) is not TemplateItemViewModel source) return;
        var target = (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as TemplateItemViewModel);
        var targetIndex = target is null ? TemplateList.Items.Count - 1 : TemplateList.Items.IndexOf(target);
        await _viewModel.MoveTemplateToPositionAsync(source, targetIndex);
    }

    /// <summary>The element itself or its nearest ancestor of type T, walking the visual tree (the logical tree for text elements).</summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // Visual parents are used for Visual and Visual3D nodes, and logical parents otherwise,
        // such as a Run inside a TextBlock; it returns null if the root is reached without a
        // match.
        while (current is not null and not T)
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The view model must be initialized before the views are created, since the views take it
        // in their constructors.
        await _viewModel.InitializeAsync();
        CreatePlaybackViews();
        // Signalled only after the views exist, so RefreshRemoteLicenseAsync never applies license
        // state to hosts that are still empty.
        _ready.TrySetResult();
        // Fire-and-forget: the settings boxes fill in later, and this handler does not wait for
        // them.
        _ = LoadXtreamSettingsAsync();
    }

    private void CreatePlaybackViews()
    {
        // If YouTube content is present, the views already exist. A license pause clears both
        // hosts, so the next unpause creates new views.
        if (YouTubeHost.Content is not null)
            return;

        var youTubeView = new YouTubeBrowserView(_viewModel);
        YouTubeHost.Content = youTubeView;
        _futebolTvView = new BelriNix.Player.Windows.Iptv.IptvView(_viewModel);
        FutebolTvHost.Content = _futebolTvView;
        if (_viewModel.Interaction is AdminInteractionService interaction)
        {
            // Points the interaction service's mini-player advance at the new YouTube view, run on
            // the dispatcher; Unwrap turns the nested task into one task. Each call of this method
            // replaces the callback with one for the new view.
            interaction.RequestMiniPlayerAdvanceAsync = () =>
                Dispatcher.InvokeAsync(youTubeView.AdvanceToNextVideoAsync).Task.Unwrap();
        }
    }

    public async Task RefreshRemoteLicenseAsync()
    {
        // Waits for OnLoaded, so a refresh requested early is applied only after the views exist.
        await ReadyForInteraction;
        if (_viewModel.License is not null)
            await _viewModel.License.LoadAsync();
        await ApplyLicenseStateAsync();
    }

    /// <summary>
    /// Does not reload the license; it re-applies the state from the current IsDisplayAuthorized
    /// value.
    /// </summary>
    public Task ApplyEmergencyLicenseBlockAsync() => ApplyLicenseStateAsync();

    private async Task ApplyLicenseStateAsync()
    {
        await _licenseGate.WaitAsync();
        try
        {
            // Paused unless the status is "ACTIVE"; the tabs and the paused panel always show
            // opposite visibility.
            var paused = CurrentLicenseStatus != "ACTIVE";
            MainTabs.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
            LicensePausedPanel.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;

            // The interaction service is told the pause state before the views are torn down or
            // rebuilt.
            if (_viewModel.Interaction is AdminInteractionService interaction)
                await interaction.SetLicensePausedAsync(paused);

            if (paused)
            {
                // The YouTube view is stopped before it is detached. The IPTV view is disposed and
                // its field cleared, so later calls see null and CreatePlaybackViews makes a new
                // one.
                if (YouTubeHost.Content is YouTubeBrowserView youTube)
                    youTube.StopForLicensePause();
                YouTubeHost.Content = null;

                if (_futebolTvView is not null)
                    await _futebolTvView.DisposeAsync();
                _futebolTvView = null;
                FutebolTvHost.Content = null;

                _viewModel.Status = "Contate o desenvolvedor. Sua licença está paralisada.";
            }
            else
            {
                // Unpaused: recreates the views, which does nothing if they already exist.
                CreatePlaybackViews();
            }

            // Recorded only after the state has been applied, so it reflects what the window
            // shows.
            RemoteLicenseStatus = CurrentLicenseStatus;
        }
        finally
        {
            // Released in finally, so an exception does not block every later license update.
            _licenseGate.Release();
        }
    }

    private void ShowAbout_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    private async void StartSponsorLoop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // async void handler: any failure must be caught here, where it is traced by type name
            // and shown to the user.
            await _viewModel.StartSponsorsOnScreenAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("SPONSOR_LOOP_START_FAILED: {0}", exception.GetType().Name);
            MessageBox.Show(this, "Não foi possível iniciar. Verifique os patrocínios ativos.");
        }
    }

    private async void StopSponsorLoop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stops the screen only when the sponsor loop is the active source; any other source
            // keeps running.
            if (_viewModel.ActiveScreenSource == ScreenSource.Sponsors)
                await _viewModel.StopActiveScreenAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("SPONSOR_LOOP_STOP_FAILED: {0}", exception);
            MessageBox.Show(this, "Não foi possível parar o telão. Tente novamente.", "NORROVIO PLAYER", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoteSupport_Click(object sender, RoutedEventArgs e)
    {
        // Opens the dialog only when the current application is App and its RemoteSupport is not
        // null.
        if (System.Windows.Application.Current is App { RemoteSupport: { } support })
            new RemoteSupportWindow(support) { Owner = this }.ShowDialog();
    }

    public Task ApplyRemoteContentAsync(PublishedPlayerConfiguration configuration, CancellationToken token)
        => _viewModel.ApplyRemoteContentAsync(configuration, token);

    public async Task<RemoteOperationalSnapshot> GetRemoteOperationalSnapshotAsync(CancellationToken token)
    {
        var interaction = _viewModel.Interaction as AdminInteractionService;
        var currentSponsorId = interaction?.CurrentSponsorIdOnScreen;
        // Deleted sponsors are removed before anything else, so the inventory and library tokens
        // cover the same undeleted set that ApplyRemoteLibraryContentAsync rebuilds when it checks
        // them.
        var rawSponsors = (await _viewModel.LocalService.GetSponsorsAsync(token))
            .Where(item => !item.IsDeleted)
            .ToArray();
        // Sorted by SortOrder, then by name ignoring case in the current culture, and capped at
        // 200. IsCurrent marks the item whose Id equals the on-screen sponsor id; the token still
        // covers every undeleted sponsor, not only these 200.
        var sponsors = rawSponsors
            .Where(item => !item.IsDeleted)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(200)
            .Select(item => new RemoteSponsorInventoryItem(
                item.Id, item.Name, item.Company, item.IsActive, item.Status,
                item.DurationSeconds, item.IntervalSeconds, item.SortOrder,
                item.OriginalFormat, item.ContractStart, item.ContractEnd,
                item.ContractActive, currentSponsorId is { } onScreenId && item.Id == onScreenId))
            .ToArray();
        // Built from the undeleted sponsors; remote sponsor commands send it back as
        // ExpectedInventoryToken.
        var inventoryToken = RemoteInventoryToken.Create(rawSponsors);
        // Found only if the on-screen sponsor is among the 200 items kept.
        var current = sponsors.FirstOrDefault(item => item.IsCurrent);
        // Without the interaction service, the status is "unknown" with no position or volume.
        var observation = interaction is null
            ? new RemotePlaybackObservation("unknown", null, null)
            : await interaction.GetRemotePlaybackObservationAsync(token);
        // The enum name of the active source, or "stopped" when there is none.
        var screenSource = _viewModel.ActiveScreenSource?.ToString() ?? "stopped";
        var futebol = _futebolTvView?.GetRemoteCatalog();
        // Precedence: the current sponsor's Id as a hyphenated GUID, then the YouTube video id
        // when the source is "YouTube", then the IPTV selection when it is "Iptv", else null. The
        // title below uses the same order.
        var contentId = current?.Id.ToString("D")
            ?? (screenSource == "YouTube"
                ? _viewModel.CurrentYouTubeVideoIdOnScreen
                : screenSource == "Iptv" ? futebol?.SelectedId : null);
        var contentTitle = current?.Name
            ?? (screenSource == "YouTube"
                ? _viewModel.SharedPlayback?.CurrentTitle
                : screenSource == "Iptv" ? futebol?.SelectedName : null);
        // Templates are sorted by SortOrder only and capped at 200; the status comes from whether
        // the image file exists at the moment the snapshot is taken.
        var rawTemplates = (await _viewModel.LocalService.GetTemplatesAsync(token)).ToArray();
        var templates = rawTemplates
            .OrderBy(item => item.SortOrder)
            .Take(200)
            .Select(item => new RemoteTemplateInventoryItem(
                item.Id,
                item.Name,
                item.IsActive,
                File.Exists(item.ImagePath) ? "Pronto" : "Arquivo ausente",
                item.DisplaySeconds,
                item.IntervalSeconds,
                item.SortOrder,
                item.ClientName))
            .ToArray();
        var settings = await _viewModel.LocalService.GetGeneralAsync(token);
        // A missing logo section is replaced by default settings before use.
        var logoSettings = settings.PartnerLogos ?? new PartnerLogoRotationSettings();
        // One token over sponsors, templates and logo settings; ApplyRemoteLibraryContentAsync
        // rebuilds it from the same inputs before changing any of them.
        var libraryToken = RemoteLibraryToken.Create(rawSponsors, rawTemplates, logoSettings);
        // Logos keep their stored order, and index is their position in it. The shared rotation
        // values, such as position, opacity and interval, are repeated on every item; capped at
        // 100.
        var logos = logoSettings.Items
            .Take(100)
            .Select((item, index) => new RemoteLogoInventoryItem(
                item.Id, item.Name, item.IsActive,
                File.Exists(item.ImagePath) ? "Pronto" : "Arquivo ausente",
                item.DurationSeconds, item.Transition, logoSettings.Position,
                logoSettings.OpacityPercent, logoSettings.IntervalSeconds, index, item.ClientName))
            .ToArray();
        // Reports cover the local date range from 30 days before today through today.
        var to = DateOnly.FromDateTime(DateTime.Today);
        // The same query feeds the video and template calls; the template calls also clear
        // SponsorId with a with-expression.
        var baseQuery = new PlaybackQuery(to.AddDays(-30), to, PageSize: 100);
        var videoReports = _viewModel.LocalService.QueryPlaybacksAsync(baseQuery, token);
        var videoSummary = _viewModel.LocalService.GetPlaybackSummaryAsync(baseQuery, token);
        var templateReports = _viewModel.LocalService.QueryTemplatePlaybacksAsync(baseQuery with { SponsorId = null }, token);
        var templateSummary = _viewModel.LocalService.GetTemplatePlaybackSummaryAsync(baseQuery with { SponsorId = null }, token);
        var messages = _viewModel.LocalService.GetMessagesAsync(token);
        // All five queries start before this await, so they run together; reading Result
        // afterwards does not block.
        await Task.WhenAll(videoReports, videoSummary, templateReports, templateSummary, messages);
        var summary = videoSummary.Result;
        var templateSummaryResult = templateSummary.Result;
        var templateReportsResult = templateReports.Result;
        // Video and template records are merged. Template rows are always "Completed", completed,
        // and not counted toward a goal. The list is newest first, capped at 100; with 100 of each
        // kind, only the 100 newest overall remain.
        var recentReports = videoReports.Result.Items
            .Select(item => new RemotePlaybackReportItem(
                item.Record.Id, item.Record.SponsorId, item.SponsorName, item.ContentName,
                item.Record.StartedAtUtc, item.Record.FinishedAtUtc, item.Record.DurationSeconds,
                item.Record.CompletionStatus, item.Record.WasCompleted, item.Record.WasManualTest, item.CountsTowardGoal,
                ContentType: "video", ClientName: item.SponsorName))
            .Concat(templateReportsResult.Items.Select(item => new RemotePlaybackReportItem(
                item.Record.Id, item.Record.TemplateId, item.ClientName, item.TemplateName,
                item.Record.StartedAtUtc, item.Record.FinishedAtUtc, item.Record.DurationSeconds,
                "Completed", true, item.Record.WasManualTest, false,
                ContentType: "template", ClientName: item.ClientName)))
            .OrderByDescending(item => item.StartedAtUtc)
            .Take(100)
            .ToArray();
        // Totals, completed, manual tests and seconds add both kinds, while Failed and Interrupted
        // come from the video summary. The last valid playback takes the template value when the
        // video value is null or the template value is later.
        var combinedReport = new RemotePlaybackReport(
            summary.Total + templateSummaryResult.Total,
            summary.Completed + templateSummaryResult.Completed,
            summary.Failed,
            summary.Interrupted,
            summary.ManualTests + templateSummaryResult.ManualTests,
            summary.TotalAdvertisingSeconds + templateSummaryResult.TotalScreenSeconds,
            summary.LastValidPlayback is null || templateSummaryResult.LastValidPlayback > summary.LastValidPlayback ? templateSummaryResult.LastValidPlayback : summary.LastValidPlayback,
            recentReports);
        // The first 100 messages in the order the service returns them.
        var historyItems = messages.Result.Take(100)
            .Select(item => new RemoteMessageHistoryItem(
                item.Id, item.FinalMessage, item.Style, item.PositionMode,
                item.DurationSeconds, item.Status.ToString(), item.CreatedAt,
                item.DisplayedAt, item.CompletedAt))
            .ToArray();
        // Missing presentation sections are replaced by defaults, so the conversions below always
        // get a model.
        var logoSettingsForPresentation = settings.LogoPresentation ?? new LogoPresentationSettings();
        var messageSettingsForPresentation = settings.MessagePresentation ?? new MessagePresentationSettings();
        // Token over the general settings; ApplyRemoteConfigurationAsync compares a command's
        // expected value with it.
        var generalSettingsToken = RemoteConfigurationToken.Create(settings);
        var personalization = new RemotePersonalizationConfiguration(
            RemoteQrConfiguration.FromModel(settings.QrCode ?? new QrCodeSettings()),
            RemoteLogoConfiguration.FromModel(logoSettingsForPresentation),
            RemoteMessageConfiguration.FromModel(messageSettingsForPresentation));
        var ledOutput = RemoteLedOutputSettings.FromModel(settings.LedOutput ?? new LedOutputProfile());
        var templateWindow = RemoteTemplateWindowSettings.FromModel(settings.TemplateWindow ?? TemplateWindowSettings.Default);

        // Sequence is 0 without shared playback; the release trust is computed at the current UTC
        // time.
        return new RemoteOperationalSnapshot(
            SchemaVersion: 3,
            ObservedStateSequence: _viewModel.SharedPlayback?.SynchronizationSequence ?? 0,
            InventoryToken: inventoryToken,
            Source: screenSource,
            PlaybackStatus: observation.Status,
            CurrentContentId: contentId,
            CurrentContentName: contentTitle,
            PositionSeconds: observation.PositionSeconds,
            Volume: observation.Volume,
            Sponsors: sponsors,
            ChannelCatalogToken: futebol?.Token,
            Channels: futebol?.Channels,
            Templates: templates,
            PlaybackReport: combinedReport,
            Messages: historyItems,
            Logos: logos,
            LibraryToken: libraryToken,
            ConfigurationToken: generalSettingsToken,
            Personalization: personalization,
            LedOutput: ledOutput,
            TemplateWindow: templateWindow,
            ReleaseTrust: RemoteReleaseTrust.Current(DateTimeOffset.UtcNow));
    }

    public async Task<bool> ApplyRemoteConfigurationAsync(SupportCommand command, CancellationToken token)
    {
        // Optimistic check: if the settings changed since the sender's snapshot, the tokens differ
        // and nothing is changed. The comparison ignores case.
        var current = await _viewModel.LocalService.GetGeneralAsync(token);
        if (!string.Equals(RemoteConfigurationToken.Create(current), command.ExpectedConfigurationToken, StringComparison.OrdinalIgnoreCase))
            return false;
        var updated = current;
        // Three command kinds are handled, each only with its payload present; any other kind or a
        // missing payload returns false.
        if (command.Kind == "personalization-update" && command.Personalization is { } personalization)
        {
            personalization.Validate(current);
            // Missing sections start from defaults before the remote values are applied to them.
            updated = updated with
            {
                QrCode = personalization.QrCode.ApplyTo(current.QrCode ?? new QrCodeSettings()),
                LogoPresentation = personalization.Logo.ApplyTo(current.LogoPresentation ?? new LogoPresentationSettings()),
                MessagePresentation = personalization.Message.ApplyTo(current.MessagePresentation ?? new MessagePresentationSettings())
            };
        }
        else if (command.Kind == "led-output-update" && command.LedOutput is { } ledOutput)
        {
            // The monitor device name is kept from the local settings, not taken from the remote
            // profile.
            updated = updated with { LedOutput = ledOutput.ToModel() with { MonitorDeviceName = current.LedOutput?.MonitorDeviceName } };
        }
        else if (command.Kind == "template-window-update" && command.TemplateWindow is { } templateWindow)
        {
            updated = updated with { TemplateWindow = templateWindow.ToModel() };
        }
        else
        {
            return false;
        }

        // Runs before saving, so nothing is stored if it throws.
        updated.ValidatePlaybackIntervals();
        await _viewModel.LocalService.SaveGeneralAsync(updated, token);
        // Only a template-window change is pushed into the view model directly.
        if (command.Kind == "template-window-update")
            _viewModel.LoadTemplateWindow(updated.TemplateWindow ?? TemplateWindowSettings.Default);
        // Publishes the saved settings and pushes them to the screen only while it is running;
        // Personalization is reloaded either way.
        var configuration = await _viewModel.LocalService.PublishAsync(token);
        if (_viewModel.IsScreenRunning)
            await _viewModel.Interaction.ApplyScreenAsync(configuration);
        await _viewModel.Personalization.LoadAsync();
        return true;
    }

    public Task ShowRemoteMessageAsync(string text, int durationSeconds, string position, CancellationToken token)
    {
        // Cancellation is checked once, before the message is built.
        token.ThrowIfCancellationRequested();
        // The message has a fresh id, a fixed style and fixed layout values; only the text,
        // duration and position come from the caller. It is shown through the legacy screen
        // format.
        var message = new DisplayMessage(Guid.NewGuid(), text, "Elegante", position, durationSeconds, DisplayMessageStatus.Displaying, DisplayMessageSource.InstantSupport,
            DateTimeOffset.UtcNow, null, null, "Centro da tela", 40, 100, null);
        return _viewModel.Interaction.ShowSpecialMessageAsync(message.ToLegacyScreenMessage());
    }

    public async Task<bool> ApplyRemoteSponsorAsync(SupportCommand command, CancellationToken token)
    {
        // A sponsor id that is not a valid GUID returns false at once.
        if (!Guid.TryParse(command.SponsorId, out var sponsorId)) return false;
        // The token here is built from the view model's Sponsors collection, mapped to models, and
        // compared with the expected value ignoring case; a mismatch returns false.
        if (!string.Equals(RemoteInventoryToken.Create(_viewModel.Sponsors.Select(item => item.ToModel())), command.ExpectedInventoryToken, StringComparison.OrdinalIgnoreCase))
            return false;
        if (command.Kind == "sponsor-set-active" && command.Active is { } active)
            return await _viewModel.ApplyRemoteSponsorActivationAsync(sponsorId, active, token);
        // A schedule update needs duration, interval and sort order; the contract dates are passed
        // on even when null.
        if (command.Kind == "sponsor-update-schedule" && command.DurationSeconds is { } duration && command.IntervalSeconds is { } interval && command.SortOrder is { } sortOrder)
            return await _viewModel.ApplyRemoteSponsorScheduleAsync(sponsorId, duration, interval, sortOrder, command.ContractStart, command.ContractEnd, token);
        if (command.Kind == "sponsor-show-now")
        {
            var item = _viewModel.Sponsors.FirstOrDefault(value => value.Id == sponsorId)?.ToModel();
            // Show-now needs an active sponsor with status "Pronto" and a running screen; a
            // missing sponsor fails the IsActive test.
            if (item?.IsActive != true || item.Status != "Pronto" || !_viewModel.IsScreenRunning) return false;
            await _viewModel.Interaction.TestSponsorAsync(item);
            return true;
        }
        return false;
    }

    public async Task<bool> ApplyRemoteLibraryContentAsync(SupportCommand command, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Only three content kinds are accepted; any other value returns false before any data is
        // read.
        if (!Guid.TryParse(command.ContentId, out var contentId) ||
            command.ContentKind is not ("video" or "template" or "logo"))
            return false;

        var sponsors = (await _viewModel.LocalService.GetSponsorsAsync(token))
            .Where(item => !item.IsDeleted)
            .ToArray();
        var templates = (await _viewModel.LocalService.GetTemplatesAsync(token)).ToArray();
        var settings = await _viewModel.LocalService.GetGeneralAsync(token);
        var logoSettings = settings.PartnerLogos ?? new PartnerLogoRotationSettings();
        // Rebuilt from the same inputs as the snapshot, so any change since then leads to false
        // without changes.
        if (!string.Equals(RemoteLibraryToken.Create(sponsors, templates, logoSettings), command.ExpectedLibraryToken, StringComparison.OrdinalIgnoreCase))
            return false;

        // Publishes and pushes to a running screen; it is called after every change below, but not
        // for show-now.
        async Task RefreshPlaybackAsync()
        {
            var published = await _viewModel.LocalService.PublishAsync(token);
            if (_viewModel.IsScreenRunning)
                await _viewModel.Interaction.ApplyScreenAsync(published);
        }

        if (command.ContentKind == "video")
        {
            var sponsor = sponsors.FirstOrDefault(value => value.Id == contentId);
            if (sponsor is null) return false;
            if (command.Kind == "content-show-now")
            {
                // Show-now needs a running screen, status "Pronto" and the local file on disk.
                if (!_viewModel.IsScreenRunning || sponsor.Status != "Pronto" || !File.Exists(sponsor.LocalPath))
                    return false;
                await _viewModel.Interaction.TestSponsorAsync(sponsor);
                return true;
            }
            // Delete, activate and update each save once; content-update needs a name and all
            // three numbers, else false.
            if (command.Kind == "content-delete")
                await _viewModel.LocalService.DeleteSponsorAsync(sponsor.Id, token);
            else if (command.Kind == "content-set-active" && command.Active is { } active)
                await _viewModel.LocalService.SaveSponsorAsync(sponsor with { IsActive = active }, token);
            else if (command.Kind == "content-update" && command.Name is not null && command.DurationSeconds.HasValue && command.IntervalSeconds.HasValue && command.SortOrder.HasValue)
                await _viewModel.LocalService.SaveSponsorAsync(sponsor with
                {
                    Name = command.Name,
                    DurationSeconds = command.DurationSeconds.Value,
                    IntervalSeconds = command.IntervalSeconds.Value,
                    SortOrder = command.SortOrder.Value
                }, token);
            else
                return false;

            await RefreshPlaybackAsync();
            return true;
        }

        if (command.ContentKind == "template")
        {
            var template = templates.FirstOrDefault(value => value.Id == contentId);
            if (template is null) return false;
            if (command.Kind == "content-show-now")
            {
                // A template can be shown only on a running screen and if its image file exists.
                if (!_viewModel.IsScreenRunning || !File.Exists(template.ImagePath)) return false;
                await _viewModel.Interaction.TestTemplateAsync(template);
                return true;
            }
            if (command.Kind == "content-delete")
                await _viewModel.LocalService.DeleteTemplateAsync(template.Id, token);
            else if (command.Kind == "content-set-active" && command.Active is { } active)
                await _viewModel.LocalService.SaveTemplateAsync(template with { IsActive = active }, token);
            else if (command.Kind == "content-update" && command.Name is not null && command.DurationSeconds.HasValue && command.IntervalSeconds.HasValue && command.SortOrder.HasValue)
                await _viewModel.LocalService.SaveTemplateAsync(template with
                {
                    Name = command.Name,
                    DisplaySeconds = command.DurationSeconds.Value,
                    IntervalSeconds = command.IntervalSeconds.Value,
                    SortOrder = command.SortOrder.Value
                }, token);
            else
                return false;

            await RefreshPlaybackAsync();
            return true;
        }

        // Works on a copy of the logo list; the change is saved by writing the list back into the
        // settings.
        var logos = logoSettings.Items.ToList();
        var index = logos.FindIndex(value => value.Id == contentId);
        if (index < 0) return false;
        var logo = logos[index];
        if (command.Kind == "content-show-now")
            return _viewModel.IsScreenRunning && await _viewModel.Interaction.TestPartnerLogoAsync(contentId, token);
        if (command.Kind == "content-delete")
            logos.RemoveAt(index);
        else if (command.Kind == "content-set-active" && command.Active is { } activeValue)
            logos[index] = logo with { IsActive = activeValue };
        else if (command.Kind == "content-update" && command.Name is not null && command.DurationSeconds.HasValue && command.IntervalSeconds.HasValue && command.SortOrder.HasValue)
        {
            // The logo is taken out and reinserted at SortOrder, clamped to the shorter list.
            // Example: with 4 logos, updating index 1 with SortOrder 10 clamps to 3 and puts it
            // last. IntervalSeconds changes the whole rotation, not one logo.
            logos.RemoveAt(index);
            var updated = logo with { Name = command.Name, DurationSeconds = command.DurationSeconds.Value };
            logos.Insert(Math.Clamp(command.SortOrder.Value, 0, logos.Count), updated);
            logoSettings = logoSettings with { IntervalSeconds = command.IntervalSeconds.Value };
        }
        else
        {
            return false;
        }

        // The settings are saved with the edited list, and with the changed interval if any.
        await _viewModel.LocalService.SaveGeneralAsync(
            settings with { PartnerLogos = logoSettings with { Logos = logos } },
            token);
        await RefreshPlaybackAsync();
        return true;
    }

    public async Task<bool> ApplyRemoteFootballAsync(SupportCommand command, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Opening a channel needs the IPTV view, a channel id and the expected catalog token,
        // which the view checks.
        if (command.Kind == "iptv-open-channel")
        {
            if (_futebolTvView is null || command.ChannelId is null || command.ExpectedChannelCatalogToken is null)
                return false;
            return await _futebolTvView.ApplyRemoteChannelAsync(command.ChannelId, command.ExpectedChannelCatalogToken, token);
        }
        // Any other kind except "football-config" goes to the IPTV view, or returns false if there
        // is none.
        if (command.Kind != "football-config")
            return _futebolTvView is not null && await _futebolTvView.ApplyRemoteActionAsync(command.Kind, token);
        // Refused while the screen runs or a source is active. This is checked again after
        // authentication, since that awaits the network and the state can change meanwhile.
        if (_viewModel.IsScreenRunning || _viewModel.ActiveScreenSource.HasValue)
            return false;
        // Invalid input throws instead of returning false, so the caller sees an error rather than
        // a refusal.
        if (!XtreamClient.IsValidServerUrl(command.Server ?? "") ||
            string.IsNullOrWhiteSpace(command.Username) ||
            string.IsNullOrEmpty(command.Password))
            throw new InvalidDataException("Invalid remote football configuration.");
        var connection = XtreamConnection.Create(
            "Futebol TV", command.Server, command.Username, command.Password, true);
        // Unencrypted HTTP is accepted but traced.
        if (!XtreamClient.IsEncryptedServerUrl(connection.ServerUrl))
            Trace.TraceWarning("IPTV_REMOTE_SERVER_USES_UNENCRYPTED_HTTP");

        // A short-lived HttpClient serves only this authentication and is disposed at the end of
        // the method. The credentials are saved only if authentication finishes without throwing.
        using var http = new HttpClient();
        await new XtreamClient(http).AuthenticateAsync(connection, token);
        token.ThrowIfCancellationRequested();
        if (_viewModel.IsScreenRunning || _viewModel.ActiveScreenSource.HasValue)
            return false;

        // Saves a one-element collection holding only this connection.
        await new XtreamCredentialStore().SaveAsync([connection], token);
        // Refills the settings boxes from the store before setting the status text and reloading
        // the IPTV view.
        await LoadXtreamSettingsAsync();
        XtreamSettingsStatus.Text = XtreamClient.IsEncryptedServerUrl(connection.ServerUrl)
            ? "Lista HTTPS atualizada pelo suporte NORROVIO-AI."
            : "Lista atualizada; o provedor usa HTTP sem criptografia.";
        if (_futebolTvView is not null)
            await _futebolTvView.ReloadConnectionAsync();
        return true;
    }

    public async Task<bool> ApplyRemoteOperationalAsync(SupportCommand command, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Every operational command needs the concrete interaction service; otherwise it returns
        // false.
        if (_viewModel.Interaction is not AdminInteractionService interaction)
            return false;
        switch (command.Kind)
        {
            // Starting is idempotent: if the screen already runs, the result is true only when the
            // same source is active, and no switch is made.
            case "display-start" when command.Source == "youtube":
                if (_viewModel.IsScreenRunning)
                    return _viewModel.ActiveScreenSource == ScreenSource.YouTube;
                await _viewModel.StartYouTubeOnScreenAsync();
                // Success is judged from the state after the start, not from the call finishing.
                return _viewModel.IsScreenRunning && _viewModel.ActiveScreenSource == ScreenSource.YouTube;
            case "display-start" when command.Source == "sponsors":
                if (_viewModel.IsScreenRunning)
                    return _viewModel.ActiveScreenSource == ScreenSource.Sponsors;
                await _viewModel.StartSponsorsOnScreenAsync();
                return _viewModel.IsScreenRunning && _viewModel.ActiveScreenSource == ScreenSource.Sponsors;
            case "display-stop":
                await _viewModel.StopActiveScreenAsync();
                // Returns true when the screen is no longer running afterwards.
                return !_viewModel.IsScreenRunning;
            case "playback-play":
                return await interaction.RemotePlayAsync(token);
            case "playback-pause":
                return await interaction.RemotePauseAsync(token);
            case "playback-next":
                return await interaction.RemoteNextAsync(token);
            // The view model's volume is updated only if the screen accepted the new value.
            case "set-volume" when command.Volume is { } volume:
                var applied = await interaction.SetScreenVolumeAsync(volume, token);
                if (applied) _viewModel.Volume = volume;
                return applied;
            case "youtube-open" when command.Url is not null:
                return await _viewModel.ApplyRemoteYouTubeContentAsync(command.Url, token);
            default:
                return false;
        }
    }

    private async Task LoadXtreamSettingsAsync()
    {
        // Only the first stored connection fills the boxes; with none stored, the boxes stay as
        // they are.
        var stored = (await new XtreamCredentialStore().LoadAsync()).FirstOrDefault();
        if (stored is null) return;
        XtreamServerBox.Text = stored.ServerUrl;
        XtreamUsernameBox.Text = stored.Username;
        XtreamPasswordBox.Password = stored.Password;
    }

    private async void SaveXtreamSettings_Click(object sender, RoutedEventArgs e)
    {
        // Server and username are trimmed; the password is used exactly as typed.
        var server = XtreamServerBox.Text.Trim();
        var username = XtreamUsernameBox.Text.Trim();
        var password = XtreamPasswordBox.Password;
        if (!XtreamClient.IsValidServerUrl(server) || string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            XtreamSettingsStatus.Text = "Preencha servidor válido, usuário e senha.";
            return;
        }
        try
        {
            // Saved under the same fixed name as the remote configuration path, as a one-element
            // collection.
            await new XtreamCredentialStore().SaveAsync([XtreamConnection.Create("Futebol TV", server, username, password, true)]);
            XtreamSettingsStatus.Text = XtreamClient.IsEncryptedServerUrl(server)
                ? "Lista HTTPS salva com segurança."
                : "Lista salva; prefira HTTPS quando o provedor oferecer.";
            if (!XtreamClient.IsEncryptedServerUrl(server))
                Trace.TraceWarning("IPTV_LOCAL_SERVER_USES_UNENCRYPTED_HTTP");
            if (_futebolTvView is not null)
                await _futebolTvView.ReloadConnectionAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_SETTINGS_SAVE_FAILED: {0}", exception);
            XtreamSettingsStatus.Text = "Não foi possível salvar. Confira o acesso e tente novamente.";
        }
    }

    private async void ForgetXtreamSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears the store first; the boxes are cleared only if that call does not throw.
            new XtreamCredentialStore().ForgetAll();
            XtreamServerBox.Clear(); XtreamUsernameBox.Clear(); XtreamPasswordBox.Clear();
            XtreamSettingsStatus.Text = "Dados removidos.";
            if (_futebolTvView is not null)
                await _futebolTvView.ReloadConnectionAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("IPTV_SETTINGS_FORGET_FAILED: {0}", exception);
            XtreamSettingsStatus.Text = "Não foi possível remover os dados agora. Tente novamente.";
        }
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second Close call, made after cleanup, passes here without asking again.
        if (_closingAfterScreenStop)
            return;

        var interaction = _viewModel.Interaction as AdminInteractionService;
        // Cancelled at once, before any await; this async void handler returns at its first await,
        // and a later change to Cancel would come too late.
        e.Cancel = true;

        // The prompt text depends on whether the screen is running when the user closes.
        var screenRunning = _viewModel.IsScreenRunning;
        var confirmed = MessageBox.Show(
            this,
            screenRunning
                ? "O telão ainda está em execução. Fechar o NORROVIO PLAYER interromperá a exibição e o controle remoto desta unidade. Deseja continuar?"
                : "Fechar o NORROVIO PLAYER interromperá o controle remoto desta unidade. Deseja realmente fechar?",
            "Encerrar NORROVIO PLAYER",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmed != MessageBoxResult.Yes)
            return;

        // Stopped once closing is confirmed, so no reports reload starts during cleanup.
        _reportsRefreshTimer.Stop();

        try
        {
            if (_viewModel.IsScreenRunning)
                await _viewModel.StopActiveScreenAsync();

            if (_futebolTvView is not null)
                await _futebolTvView.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

            if (interaction is not null)
                await interaction.SetLicensePausedAsync(false);

            if (System.Windows.Application.Current is App app)
                app.RequestIntentionalStop();

            // The flag is set just before Close, so OnClosing lets this second close through.
            _closingAfterScreenStop = true;
            Close();
        }
        catch (Exception exception)
        {
            // On failure the flag stays unset, so the next close attempt asks and runs the cleanup
            // again.
            Trace.TraceError("ADMIN_WINDOW_CLOSE_FAILED: {0}", exception);
            MessageBox.Show(
                this,
                "Não foi possível encerrar o telão. Tente novamente.",
                "NORROVIO PLAYER",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
