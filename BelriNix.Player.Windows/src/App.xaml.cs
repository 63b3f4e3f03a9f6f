/*
 * Starts the Windows player and tears it down again. Startup checks that the running executable is
 * the expected, valid distribution, enables tracing, and can run as a child process that only
 * validates a content file. Otherwise it allows a single instance, reads the installation identity
 * under a startup gate, and wires the database, media, licensing, messaging and remote-support
 * services into the admin window while a splash is shown. Timers write an agent heartbeat and shut
 * the app down when a temporary unsigned release expires. On exit it can write an intentional-stop
 * marker, disposes services within a time limit, and global handlers log unhandled exceptions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Infrastructure;
using BelriNix.Infrastructure.Identity;
using BelriNix.Infrastructure.Media;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.Telemetry;
using BelriNix.Player.Windows.ViewModels;
using BelriNix.Player.Windows.YouTube;
#pragma warning disable CS8632
#nullable enable

namespace BelriNix.Player.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Each client gets its own Timeout from its own config during OnStartup. HttpClient refuses
    /// Timeout changes once it has sent a request, so those assignments must stay ahead of the
    /// first use of the client.
    /// </summary>
    private static readonly System.Net.Http.HttpClient NetlifyHttpClient = new();
    private static readonly System.Net.Http.HttpClient MessagesHttpClient = new();
    /// <summary>
    /// Kept in a field so that ShutdownServicesAsync can dispose it. It stays null if startup fails
    /// before the window exists.
    /// </summary>
    private RemoteContentService? _remoteContent;
    /// <summary>
    /// Assigned only after the admin window is shown. The StateValidated callback set in OnStartup
    /// checks it for null and uses the license authority directly until it exists.
    /// </summary>
    internal RemoteSupportService? RemoteSupport { get; private set; }
    private System.Windows.Threading.DispatcherTimer? _agentHeartbeat;
    /// <summary>
    /// Created only when the entry assembly carries a temporary unsigned release policy.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _temporaryUnsignedExpiryTimer;
    /// <summary>
    /// OnExit writes the intentional-stop marker only when this flag and _intentionalStopRequested
    /// are both true and the exit code is 0.
    /// </summary>
    private bool _interactiveSessionStarted;
    private bool _intentionalStopRequested;
    /// <summary>
    /// The named mutex is held for the whole process lifetime and is disposed in OnExit, which
    /// frees the name for the next instance.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Stays null when online licensing is disabled, because StartNetlifyLicenseAsync returns
    /// before creating it.
    /// </summary>
    private NetlifyLicenseScheduler? _licenseScheduler;
    private NetlifyMessageDisplayCoordinator? _messageDisplayCoordinator;

    /// <summary>
    /// Only sets the flag. OnExit decides whether a marker is actually written.
    /// </summary>
    internal void RequestIntentionalStop() => _intentionalStopRequested = true;

    /// <summary>
    /// The trace listener and the three exception handlers are registered before OnStartup runs, so
    /// failures during startup are captured too.
    /// </summary>
    public App()
    {
        System.Diagnostics.Trace.Listeners.Add(new SupportDiagnostics());
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.AppDomain.CurrentDomain.UnhandledException +=
            OnAppDomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
            OnUnobservedTaskException;
    }

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        string processPath = Environment.ProcessPath ?? string.Empty;
        string runningVersion = typeof(App).Assembly.GetName().Version!.ToString(3);
        TemporaryUnsignedReleasePolicy? temporaryUnsignedPolicy =
            TemporaryUnsignedReleasePolicy.FromAssembly(
                System.Reflection.Assembly.GetEntryAssembly());
        // The lifetime exists only when a policy does. Its EffectiveUtcNow then replaces the wall
        // clock in the distribution check below.
        TemporaryUnsignedReleaseLifetime? temporaryUnsignedLifetime =
            temporaryUnsignedPolicy is null
                ? null
                : new TemporaryUnsignedReleaseLifetime(
                    temporaryUnsignedPolicy);
        // Both checks must pass. On failure the app exits with code 5 before it installs the
        // persistent log, takes the mutex or touches any data.
        if (!CanonicalInstallationPolicy.IsCanonicalPlayerPath(processPath)
            || !SupportCommandFiles.TryValidatePlayerDistribution(
            processPath,
            processPath,
            runningVersion,
            temporaryUnsignedPolicy,
            temporaryUnsignedLifetime?.EffectiveUtcNow
                ?? System.DateTimeOffset.UtcNow))
        {
            System.Diagnostics.Trace.TraceError(
                "NON_CANONICAL_PLAYER_EXECUTION_BLOCKED");
            Shutdown(5);
            return;
        }
        try
        {
            // Failure here is tolerated, because the SupportDiagnostics listener from the
            // constructor is already attached.
            PersistentTraceListener.Install();
        }
        catch (System.Exception)
        {
            // The existing fallback listener remains usable.
        }
        // The expiry timer starts before the mode branches, so the content-validation child below
        // is monitored as well.
        MonitorTemporaryUnsignedRelease(temporaryUnsignedLifetime);
        // Child mode needs exactly three arguments. The inspection runs on a thread-pool thread
        // and its return value becomes the process exit code, and this path skips the
        // single-instance mutex.
        if (e.Args.Length == 3 && e.Args[0] == "--validate-content-file")
        {
            int childExitCode = await System.Threading.Tasks.Task.Run(() =>
                    RemoteContentService.InspectFileInChildProcessAsync(
                        e.Args[1],
                        e.Args[2]))
                .ConfigureAwait(true);
            Shutdown(childExitCode);
            return;
        }
        // The mutex is requested as initially owned. When createdNew is false, another process in
        // the same session already holds the name, so this one releases its handle and exits with
        // code 3.
        _singleInstanceMutex = new System.Threading.Mutex(
            true,
            "Local\\NORROVIO-AI.NORROVIO-PLAYER.Player",
            out bool createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown(3);
            return;
        }
        InstallationIdentityService installationIdentity;
        InstallationIdentity identity;
        try
        {
            // The gate is held by await using only for the migration and the identity read, and is
            // released when this try block ends. Any failure in this block exits with code 4.
            await using var startupGate = await ProductStartupGate.AcquireAsync(
                cancellationToken: System.Threading.CancellationToken.None)
                .ConfigureAwait(true);
            LegacyPortableUpdateCleanup.RetireAroundCompatibilityMigration(
                processPath,
                runningVersion,
                ProductDataPaths.EnsureCompatibilityMigration);
            installationIdentity = new InstallationIdentityService();
            identity = await installationIdentity
                .GetOrCreateAsync()
                .ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                "INSTALLATION_IDENTITY_STARTUP_FAILED: {0}",
                ex);
            Shutdown(4);
            return;
        }
        // Keep the WebView2 file release synchronous and before WebView startup.
        WebView2CacheMaintenance.ApplyPendingReset();
        // The splash can be closed from two places, the first render of the window and the finally
        // block. The controller makes sure the window is closed only once.
        var splash = CreateSplash();
        var splashController = new StartupSplashController(() => splash.Close());
        splash.Show();
        try
        {
            // InitializeAsync must finish before the repository is built on the database.
            var database = new LocalDatabase(ProductDataPaths.DatabasePath);
            await database.InitializeAsync().ConfigureAwait(true);
            var repository = new SqliteLocalMvpRepository(database);
            var paths = new MediaLibraryPaths();
            paths.EnsureExists();
            var configuredFfmpeg = Environment.GetEnvironmentVariable(
                "BELRINIX_FFMPEG");
            // The one SQLite repository serves several constructor roles. The import service
            // receives 1024*1024*1024 = 1,073,741,824 bytes.
            var service = new LocalMvpService(
                repository,
                repository,
                repository,
                new MediaImportService(paths, 1024L * 1024 * 1024),
                new LocalMediaConversionService(configuredFfmpeg),
                paths,
                new LogoImportService(paths.Root),
                repository,
                repository,
                repository);
            var interaction = new AdminInteractionService(
                repository,
                new LocalTelemetrySink(),
                repository);
            var licenseRepository = new LicenseStateRepository(database);
            var onlineConfig = OnlineLicenseConfigLoader.Load();
            var supportCredentials = new SupportCredentialStore();
            var deviceRequestProof = new CngDeviceRequestProof();
            // The token is read through a lambda at each use, so credentials that change after
            // startup are picked up.
            var offlineValidator = new NetlifySignedLicenseStateValidator(
                onlineConfig,
                new Ed25519Verifier(),
                () => supportCredentials.Token);
            // The view model and StartNetlifyLicenseAsync get this wrapped repository, so license
            // state passes through the offline validator rather than the raw store.
            var secureLicenseRepository = new ValidatingLicenseStateRepository(
                licenseRepository,
                offlineValidator);
            var licensePolicy = new RemoteLicensePolicyService();
            var supportLicenseAuthority = new SupportLicenseAuthority(
                identity.InstallationId,
                licensePolicy);
            var messageActivation = new NetlifyMessageActivationService(
                MessagesHttpClient,
                supportCredentials);
            var messagesConfig = MessagesConfigLoader.Load();
            MessagesHttpClient.Timeout = TimeSpan.FromSeconds(
                messagesConfig.RequestTimeoutSeconds);
            // When messages are disabled, a disabled implementation is used, so consumers always
            // get a non-null service.
            INetlifyMessageService netlifyMessages = messagesConfig.Enabled
                ? new NetlifyMessageService(
                    MessagesHttpClient,
                    identity.InstallationId,
                    () => supportCredentials.Token,
                    deviceRequestProof)
                : new DisabledNetlifyMessageService();
            var licenseViewModel = new LicenseViewModel(
                installationIdentity,
                secureLicenseRepository,
                interaction,
                messageActivation,
                onlineConfig.Enabled,
                messagesConfig,
                netlifyMessages);
            // Awaited before LoadAsync because it runs one validation immediately. The view model
            // therefore loads state that has already been refreshed when online licensing is
            // enabled.
            await StartNetlifyLicenseAsync(
                onlineConfig,
                installationIdentity,
                secureLicenseRepository,
                licenseViewModel,
                supportLicenseAuthority,
                () => supportCredentials.Token,
                deviceRequestProof).ConfigureAwait(true);
            await licenseViewModel.LoadAsync().ConfigureAwait(true);
            // The status lambda reads licenseViewModel.Current each time it is called, so
            // moderation always sees the latest license status.
            var messageModeration = new MessageModerationViewModel(
                netlifyMessages,
                interaction,
                identity.InstallationId,
                () => licenseViewModel.Current.Status,
                TimeSpan.FromSeconds(messagesConfig.PollingIntervalSeconds))
                {
                    OnConnectionStateChanged =
                        licenseViewModel.RefreshMessagesStatus
                };
            // A false result is turned into an exception, which takes the shared failure path:
            // log, intentional-stop marker, error dialog, exit code -1.
            if (!await AgentBootstrap.EnsureRunningAsync(
                    runningVersion,
                    System.Threading.CancellationToken.None)
                .ConfigureAwait(true))
            {
                throw new System.IO.InvalidDataException(
                    "O Agent oficial não confirmou inicialização.");
            }
            var viewModel = new AdminViewModel(
                service,
                interaction,
                licenseViewModel,
                licensePolicy,
                messageModeration);
            var window = new AdminWindow(viewModel);
            // The handler removes itself, so the splash close is tied only to the first
            // ContentRendered event.
            EventHandler? closeSplashWhenRendered = null;
            closeSplashWhenRendered = delegate
            {
                window.ContentRendered -= closeSplashWhenRendered;
                splashController.Close();
            };
            window.ContentRendered += closeSplashWhenRendered;
            MainWindow = window;
            window.Show();

            // ClearIntentionalStop removes any marker left by a previous run. A heartbeat is
            // written at once and then every 10 seconds at Background dispatcher priority.
            _interactiveSessionStarted = true;
            PlayerAgentFiles.ClearIntentionalStop();
            PlayerAgentFiles.TryWriteHeartbeat(DateTimeOffset.UtcNow);
            _agentHeartbeat = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromSeconds(10),
                System.Windows.Threading.DispatcherPriority.Background,
                delegate
                {
                    PlayerAgentFiles.TryWriteHeartbeat(DateTimeOffset.UtcNow);
                },
                Dispatcher);
            _agentHeartbeat.Start();

            // This replaces the StateValidated handler set in StartNetlifyLicenseAsync. Leases go
            // through RemoteSupport once it exists. InvokeAsync returns a DispatcherOperation
            // whose result is the refresh task, so Task.Unwrap makes the await last until the
            // refresh itself finishes.
            if (_licenseScheduler is not null)
            {
                _licenseScheduler.StateValidated = async state =>
                {
                    if (RemoteSupport is not null)
                    {
                        await RemoteSupport.ApplyValidatedLeaseAsync(state)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        supportLicenseAuthority.ApplyValidatedLease(
                            state,
                            DateTimeOffset.UtcNow);
                    }
                    await window.Dispatcher.InvokeAsync(
                        window.RefreshRemoteLicenseAsync).Task.Unwrap()
                        .ConfigureAwait(false);
                };
            }
            // Restart-health mode needs exactly two arguments, the second a hyphenated GUID
            // (format "D"). The "<guid>.restart-healthy" file is written atomically, and only
            // after the window reports it is ready for interaction.
            if (e.Args.Length == 2
                && e.Args[0] == "--restart-health"
                && Guid.TryParseExact(e.Args[1], "D", out Guid restartId))
            {
                await window.ReadyForInteraction.ConfigureAwait(true);
                SupportCommandFiles.AtomicWrite(
                    restartId + ".restart-healthy",
                    "ready");
            }
            // Created after the window and the license wiring. Content is attached before Start so
            // the service has its content handler when it starts.
            RemoteSupport = new RemoteSupportService(
                identity.InstallationId,
                window,
                interaction,
                supportCredentials,
                licensePolicy,
                supportLicenseAuthority,
                deviceRequestProof);
            _remoteContent = new RemoteContentService(
                identity.InstallationId,
                window,
                service,
                database,
                supportCredentials,
                paths.Root,
                () => supportLicenseAuthority.IsCommercialAuthorized,
                deviceRequestProof);
            // The current authorization is pushed once here. The lambda passed to the constructor
            // supplies later values.
            _remoteContent.SetLicenseAuthorization(
                supportLicenseAuthority.IsCommercialAuthorized);
            RemoteSupport.Content = _remoteContent;
            RemoteSupport.Start();
            if (messagesConfig.Enabled)
            {
                // Approved messages are shown through DisplayApprovedMessageAsync. The last lambda
                // lets the coordinator check whether the screen is running, and moderation is
                // refreshed through its callback.
                _messageDisplayCoordinator = new NetlifyMessageDisplayCoordinator(
                    netlifyMessages,
                    (record, token) => DisplayApprovedMessageAsync(
                        interaction,
                        netlifyMessages,
                        service,
                        record,
                        token),
                    TimeSpan.FromSeconds(10),
                    messageModeration.RefreshFromSchedulerAsync,
                    () => interaction.IsScreenRunning);
                _messageDisplayCoordinator.Start();
            }
        }
        catch (Exception ex)
        {
            // Any failure after the splash appears ends up here. Only I/O and access errors from
            // writing the marker are caught and logged as a warning, and the app then exits with
            // code -1.
            System.Diagnostics.Trace.TraceError("APPLICATION_STARTUP_FAILED: {0}", ex);
            try
            {
                PlayerAgentFiles.MarkIntentionalStop(DateTimeOffset.UtcNow);
            }
            catch (Exception supervisorException)
                when (supervisorException is System.IO.IOException
                    or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "STARTUP_FAILURE_MARKER_FAILED: {0}",
                    supervisorException.GetType().Name);
            }
            System.Windows.MessageBox.Show(
                "O NORROVIO PLAYER não conseguiu iniciar. Consulte o arquivo de diagnóstico em AppData\\Local\\NORROVIO PLAYER\\logs\\application-current.log.",
                "Falha ao iniciar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(-1);
        }
        finally
        {
            // Runs on success and on failure. If the render handler already closed the splash,
            // this call does nothing.
            splashController.Close();
        }
    }

    /// <summary>
    /// Does nothing when there is no lifetime. The first check happens 30 seconds after start, then
    /// every 30 seconds on the UI dispatcher.
    /// </summary>
    private void MonitorTemporaryUnsignedRelease(
        TemporaryUnsignedReleaseLifetime? lifetime)
    {
        if (lifetime is null)
            return;
        _temporaryUnsignedExpiryTimer =
            new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30),
            };
        _temporaryUnsignedExpiryTimer.Tick += delegate
        {
            if (lifetime.IsActive)
            {
                return;
            }
            // The timer is stopped before Shutdown so that later ticks cannot call Shutdown again.
            _temporaryUnsignedExpiryTimer?.Stop();
            System.Diagnostics.Trace.TraceError(
                "TEMPORARY_UNSIGNED_RELEASE_EXPIRED");
            Shutdown(5);
        };
        _temporaryUnsignedExpiryTimer.Start();
    }

    /// <summary>
    /// The stop marker is skipped for non-zero exit codes and for sessions that never showed the
    /// window, so early-exit paths leave no marker from here.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        if (_interactiveSessionStarted && _intentionalStopRequested
            && e.ApplicationExitCode == 0)
        {
            try
            {
                PlayerAgentFiles.MarkIntentionalStop(DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
                when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "INTENTIONAL_STOP_MARKER_FAILED: {0}",
                    ex.GetType().Name);
            }
        }
        try
        {
            // Waiting blocks the UI thread for at most 5 seconds. ShutdownServicesAsync awaits
            // with ConfigureAwait(false), so its continuations do not need this blocked thread.
            if (!ShutdownServicesAsync().Wait(TimeSpan.FromSeconds(5)))
            {
                System.Diagnostics.Trace.TraceWarning(
                    "APPLICATION_SHUTDOWN_TIMEOUT");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                "APPLICATION_SHUTDOWN_FAILED: {0}",
                ex);
        }
        finally
        {
            // Runs even after a timeout or failure, so the single-instance name is always freed
            // here.
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            System.Diagnostics.Trace.TraceInformation(
                "APPLICATION_EXIT: code={0}",
                e.ApplicationExitCode);
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Services are disposed one after another in a fixed order. Each is null-checked because
    /// startup may have stopped before creating it.
    /// </summary>
    private async System.Threading.Tasks.Task ShutdownServicesAsync()
    {
        if (RemoteSupport is not null)
            await RemoteSupport.DisposeAsync().ConfigureAwait(false);
        if (_remoteContent is not null)
            await _remoteContent.DisposeAsync().ConfigureAwait(false);
        if (_messageDisplayCoordinator is not null)
        {
            await _messageDisplayCoordinator.DisposeAsync().ConfigureAwait(false);
        }
        if (_licenseScheduler is not null)
            await _licenseScheduler.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the optional image, builds a display record from the configured or default
    /// presentation, shows it, and then removes the cached image.
    /// </summary>
    private static async System.Threading.Tasks.Task DisplayApprovedMessageAsync(
        AdminInteractionService interaction,
        INetlifyMessageService netlifyMessages,
        LocalMvpService localService,
        PublicMessageRecord record,
        System.Threading.CancellationToken token)
    {
        string? photoPath = null;
        // The image is fetched only when the record flags one. A null result leaves photoPath
        // null, so the message is shown without a photo and no cache deletion is attempted.
        if (record.Image?.HasImage == true)
        {
            var image = await netlifyMessages.GetImageAsync(record.Id, token).ConfigureAwait(false);
            if (image is var (bytes, mediaType))
            {
                photoPath = MessageImageCache.Save(record.Id, bytes, mediaType);
            }
        }
        // Built-in settings are used when none are configured. Validate is applied in either case
        // before any field is read.
        var presentation = (await localService.GetGeneralAsync().ConfigureAwait(false)).MessagePresentation
            ?? new MessagePresentationSettings(
                "Centro da tela", 0.15, 0.35, 70, "Centro da tela", 0.30, 0.20,
                40, 100, 12, "Elegante", "Fade", "Fade", "#06183B", "#FFFFFF", "#EF2E3A", 88, 18, 24);
        presentation = presentation.Validate();
        // Each display gets a fresh Guid, so showing the same record twice produces two distinct
        // display records.
        var displayRecord = new DisplayMessage(
            Guid.NewGuid(), record.Message, presentation.Style,
            presentation.PositionMode, presentation.DurationSeconds,
            DisplayMessageStatus.Exibida, DisplayMessageSource.ALGARISMOS24horasAPI,
            DateTimeOffset.UtcNow, null, photoPath, presentation.PhotoPositionMode,
            presentation.PhotoSizePercent, presentation.MessageSizePercent, presentation);
        try
        {
            // The finally block deletes the cached image after the screen call finishes or throws,
            // so the cache file does not outlive the display.
            await interaction.ShowSpecialMessageAsync(displayRecord.ToLegacyScreenMessage());
        }
        finally
        {
            if (photoPath is not null)
            {
                MessageImageCache.Delete(record.Id);
            }
        }
    }

    private async Task StartNetlifyLicenseAsync(
        OnlineLicenseConfig config,
        InstallationIdentityService installationIdentity,
        ILicenseStateRepository licenseRepository,
        LicenseViewModel licenseViewModel,
        SupportLicenseAuthority supportLicenseAuthority,
        Func<string?> deviceToken,
        IDeviceRequestProof deviceRequestProof)
    {
        // When disabled, _licenseScheduler stays null and the view model's VerifyNow is never
        // assigned.
        if (!config.Enabled) return;
        var identity = await installationIdentity.GetOrCreateAsync();
        // On first run there is no stored state, so a not-configured state is saved for this
        // installation and device.
        if (await licenseRepository.GetAsync() is null)
            await licenseRepository.SaveAsync(LicenseState.NotConfiguredFor(
                identity.InstallationId,
                identity.DeviceId,
                DateTimeOffset.UtcNow));
        NetlifyHttpClient.Timeout = TimeSpan.FromSeconds(config.RequestTimeoutSeconds);
        var validation = new NetlifyLicenseValidationService(
            NetlifyHttpClient,
            config,
            new Ed25519Verifier(),
            deviceToken,
            deviceProof: deviceRequestProof);
        // The validation interval comes from the config in hours. The scheduler's second TimeSpan
        // argument is 30 seconds.
        _licenseScheduler = new NetlifyLicenseScheduler(
            validation,
            licenseRepository,
            TimeSpan.FromHours(config.ValidationIntervalHours),
            TimeSpan.FromSeconds(30));
        // This first handler only applies the lease. OnStartup replaces it after the window is
        // shown.
        _licenseScheduler.StateValidated = state =>
        {
            supportLicenseAuthority.ApplyValidatedLease(
                state,
                DateTimeOffset.UtcNow);
            return Task.CompletedTask;
        };
        licenseViewModel.VerifyNow = () => _licenseScheduler.TriggerNowAsync();
        // One validation is awaited before the periodic schedule starts, so startup waits for the
        // first result.
        await _licenseScheduler.TriggerNowAsync();
        _licenseScheduler.Start();
    }

    /// <summary>
    /// Builds the splash in code. The logo is added only if the asset file exists, inside a
    /// borderless, topmost 560x300 window centered on screen.
    /// </summary>
    private static System.Windows.Window CreateSplash()
    {
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(36) };
        var supportLogo = System.IO.Path.Combine(
            AppContext.BaseDirectory,
            "Assets", "branding", "norrovio-ai", "norrovio-ai-icon.png");
        if (System.IO.File.Exists(supportLogo))
        {
            stack.Children.Add(new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(supportLogo)),
                Height = 115,
                Stretch = System.Windows.Media.Stretch.Uniform
            });
        }
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "NORROVIO PLAYER",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 28,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 18, 0, 4)
        });
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Produto oficial NORROVIO-AI • Carregando",
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 199, 221)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        return new System.Windows.Window
        {
            Width = 560,
            Height = 300,
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 24, 59)),
            ShowInTaskbar = false,
            Topmost = true,
            Content = stack
        };
    }

    /// <summary>
    /// Only the exception type name is logged here, or "unknown" when the object is not an
    /// Exception.
    /// </summary>
    private static void OnAppDomainUnhandledException(
        object sender,
        System.UnhandledExceptionEventArgs args)
    {
        System.Diagnostics.Trace.TraceError(
            "APPDOMAIN_UNHANDLED_EXCEPTION: {0} (terminating: {1})",
            (args.ExceptionObject as Exception)?.GetType().Name ?? "unknown",
            args.IsTerminating);
    }

    private static void OnUnobservedTaskException(
        object? sender,
        System.Threading.Tasks.UnobservedTaskExceptionEventArgs args)
    {
        System.Diagnostics.Trace.TraceError(
            "UNOBSERVED_TASK_EXCEPTION: {0}",
            args.Exception.GetType().Name);
        // Marking the exception observed stops the runtime from treating it as unhandled.
        args.SetObserved();
    }

    /// <summary>
    /// Handled is set in both branches, so UI exceptions never end the process. An active main
    /// window shows its recovery view, and otherwise a generic warning dialog appears.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
    {
        System.Diagnostics.Trace.TraceError("UI_UNHANDLED_EXCEPTION: {0}", args.Exception);
        var active = BelriNix.Player.Windows.MainWindow.Active;
        if (active is not null)
        {
            active.ShowRecovery();
            args.Handled = true;
            return;
        }
        System.Windows.MessageBox.Show(
            "Não foi possível concluir a operação. Tente novamente.",
            "NORROVIO PLAYER",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        args.Handled = true;
    }
}

/// <summary>
/// Wraps a close action so that it runs at most once, whichever caller closes first.
/// </summary>
internal sealed class StartupSplashController
{
    private Action? _close;

    public StartupSplashController(Action close)
    {
        _close = close ?? throw new ArgumentNullException(nameof(close));
    }

    public void Close()
    {
        // Interlocked.Exchange swaps in null atomically, so only the first caller gets the
        // delegate and every later or concurrent call gets null and does nothing.
        Action? close = System.Threading.Interlocked.Exchange(ref _close, null);
        close?.Invoke();
    }
}
