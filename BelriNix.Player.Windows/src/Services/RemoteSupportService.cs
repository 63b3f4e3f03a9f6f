/*
 * Keeps a player installation in touch with a remote support panel by outbound polling over HTTPS,
 * on three background loops started by Start: a full poll about every 20 seconds, a control poll
 * about every second, and a one-second authorization watchdog. Each reply carries a receipt
 * envelope, which is applied first through the shared coordinator so that the current license
 * authority decides whether module settings, content and commands from the same reply are taken.
 * Commands are validated and checked against the last command state held in memory and on disk.
 * They then run one at a time in ExecuteAsync, which dispatches by kind to UI-thread actions and
 * records progress through SetResult. The last-command fields are shared by every path under
 * _resultSync, and DisposeAsync cancels the loops and waits briefly for them.
 */
using Microsoft.Web.WebView2.Wpf;
using BelriNix.Application.Services;
using BelriNix.Infrastructure.Online;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelriNix.Player.Windows.Telemetry;
using System.Reflection;
using System.Runtime;
using System.Text.Json;
using System.Windows.Controls;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Remote support is intentionally polling-only. BelriNix never accepts inbound connections.
/// </summary>
public sealed class RemoteSupportService : IAsyncDisposable
{
    /// <summary>
    /// One client is shared by every request. Redirects are not followed, so a 3xx reply shows up
    /// as a non-success status instead of a second request. Buffered response content is capped at
    /// 256 * 1024 = 262,144 bytes. The 10-minute timeout is only an outer bound, because each
    /// caller links a shorter deadline (20 s, 5 s, 45 s, 3 or 6 minutes).
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10), MaxResponseContentBufferSize = 256 * 1024 };
    private readonly Guid _installationId;
    private readonly AdminWindow _window;
    private readonly AdminInteractionService _interaction;
    private readonly RemoteLicensePolicyService _licensePolicy;
    private readonly SupportLicenseAuthority _licenseAuthority;
    private readonly IDeviceRequestProof _deviceProof;
    /// <summary>
    /// Cancelled once, in DisposeAsync. Every loop, deadline and operation token is linked to it,
    /// so one cancel stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One-slot gate that PollAsync takes with a zero wait, so an overlapping full poll is skipped
    /// rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Same skip-if-busy gate for PollControlAsync, kept separate so fast control polls are not
    /// blocked by a slow full poll.
    /// </summary>
    private readonly SemaphoreSlim _fastGate = new(1, 1);
    /// <summary>
    /// Serializes license authority updates, payload capture, module persistence and command
    /// acceptance, so an authorization change and a command decision cannot interleave.
    /// </summary>
    private readonly SupportAuthorityCoordinator _commandGate = new();
    private readonly SupportPayloadAuthorization _payloadAuthorization = new();
    /// <summary>
    /// Guards _lastId, _lastCommandIssuedAtUtc and _commandState, which the fast poll and SetResult
    /// read or write without holding _commandGate.
    /// </summary>
    private readonly object _resultSync = new();
    /// <summary>
    /// _operation is the single command in flight. A new command starts only when it is null or
    /// completed, unless a restart-app command preempts it.
    /// </summary>
    private Task? _loop, _fastLoop, _authorizationLoop, _operation;
    private CancellationTokenSource? _operationStop;
    private string? _operationKind;
    private string? _operationCommandId;
    private string? _lastId;
    private string _commandState = "none";
    private DateTimeOffset? _lastCommandIssuedAtUtc;
    /// <summary>
    /// Together with the tick below, throttles repeated resume attempts for the same command id.
    /// The tick comes from Environment.TickCount64, in milliseconds.
    /// </summary>
    private string? _lastResumeCommandId;
    private long _lastResumeAttemptTick;
    /// <summary>
    /// Starts at -1, so a module revision of 0 or more counts as newer when no cached envelope was
    /// loaded.
    /// </summary>
    private long _moduleRevision = -1;
    /// <summary>
    /// Latched to true the first time a lease is seen as authorized and never reset. It is passed
    /// to ShouldEnforceLeaseAuthorization on every authorization check.
    /// </summary>
    private bool _leaseAuthorizationEverGranted;
    public SupportCredentialStore Credentials { get; }
    public RemoteContentService? Content { get; set; }
    public string Status { get; private set; } = "Suporte remoto não vinculado";
    /// <summary>
    /// Default GUID format in upper case, for example 36 characters with hyphens. It is also sent
    /// escaped in the preview upload query.
    /// </summary>
    public string InstallationId => _installationId.ToString().ToUpperInvariant();
    /// <summary>
    /// Linking is judged only by the presence of a token. Both poll loops skip network work while
    /// it is null.
    /// </summary>
    public bool IsLinked => Credentials.Token is not null;

    /// <summary>
    /// Restores the last command state, sweeps leftover support files and reapplies the cached
    /// module envelope before any loop starts. I/O, JSON and invalid-data failures are swallowed
    /// here, so a damaged cache does not stop construction.
    /// </summary>
    public RemoteSupportService(Guid id, AdminWindow window, AdminInteractionService interaction, SupportCredentialStore credentials, RemoteLicensePolicyService licensePolicy, SupportLicenseAuthority licenseAuthority, IDeviceRequestProof deviceProof)
    {
        _installationId = id; _window = window; _interaction = interaction; Credentials = credentials; _licensePolicy = licensePolicy;
        // Only deviceProof is null-checked. The lease latch is seeded from the authority's current
        // state.
        _licenseAuthority = licenseAuthority; _deviceProof = deviceProof ?? throw new ArgumentNullException(nameof(deviceProof)); _leaseAuthorizationEverGranted = licenseAuthority.IsLeaseAuthorized;
        // Seeds payload authorization before any poll can try to capture a payload lease.
        _payloadAuthorization.Update(licenseAuthority.IsCommercialAuthorized);
        try
        {
            // Both calls share one try, so if loading the state throws, the artifact sweep is
            // skipped for this start.
            var state = SupportCommandFiles.LoadCommandStateForStartup(DateTimeOffset.UtcNow);
            if (state is not null)
            {
                _lastId = state.CommandId;
                _lastCommandIssuedAtUtc = state.IssuedAtUtc;
                _commandState = state.Status;
            }
            SupportCommandFiles.SweepSupportArtifacts();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        try
        {
            // Same file name that ApplyRemoteModulesOutsideAuthorityGateAsync writes after a
            // successful apply.
            var path = Path.Combine(SupportProtocol.Root, "modules-envelope.json");
            if (File.Exists(path))
            {
                var envelope = JsonSerializer.Deserialize<SupportEnvelope>(File.ReadAllText(path), SupportProtocol.Json);
                if (envelope is not null)
                {
                    // The cached envelope is validated again against this installation and the
                    // current time. An InvalidDataException from here is logged and the cache is
                    // ignored.
                    var modules = SupportProtocol.ValidateModules(envelope, _installationId, DateTimeOffset.UtcNow);
                    _moduleRevision = modules.Revision;
                    _window.ApplyRemoteModules(modules);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException) { System.Diagnostics.Trace.TraceWarning("REMOTE_MODULE_CACHE_IGNORED: {0}", ex.GetType().Name); }
    }

    /// <summary>
    /// The ??= assignments make a repeated Start call reuse the running loops instead of launching
    /// duplicates.
    /// </summary>
    public void Start() { _loop ??= Task.Run(RunAsync); _fastLoop ??= Task.Run(RunFastAsync); _authorizationLoop ??= Task.Run(RunAuthorizationWatchdogAsync); }

    /// <summary>
    /// Rechecks license authority every second, so a lapse is acted on without waiting for a
    /// network reply. Any failure other than shutdown cancellation is logged and the loop
    /// continues.
    /// </summary>
    private async Task RunAuthorizationWatchdogAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token).ConfigureAwait(false);
                await EnforceCurrentAuthorizationAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("REMOTE_AUTHORIZATION_WATCHDOG_RECOVERED: {0}", ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Under the command gate, refreshes payload authorization, latches the lease flag and decides
    /// whether to enforce a block. When commercial authorization is gone, content is disabled and
    /// the in-flight operation is cancelled if its kind requires it.
    /// </summary>
    private async Task EnforceCurrentAuthorizationAsync(CancellationToken token)
    {
        bool enforce = false;
        await _commandGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var commercial = _licenseAuthority.IsCommercialAuthorized; _payloadAuthorization.Update(commercial);
            var lease = _licenseAuthority.IsLeaseAuthorized; if (lease) _leaseAuthorizationEverGranted = true;
            enforce = SupportProtocol.ShouldEnforceLeaseAuthorization(_leaseAuthorizationEverGranted, lease, _interaction.LicensePaused, _interaction.IsScreenRunning);
            if (!commercial)
            {
                Content?.SetLicenseAuthorization(false);
                var operation = _operation;
                // The operation is read into a local once, so the completion check and the cancel
                // decision use the same task.
                if (operation is not null && !operation.IsCompleted && SupportProtocol.ShouldCancelInFlightOperation(false, _operationKind)) CancelCommercialOperation();
            }
        }
        finally { _commandGate.Release(); }
        // The UI block is awaited only after the gate is released, so UI work does not hold up
        // other gate users. Send priority runs it ahead of the Background work queued by the other
        // paths, and Unwrap waits for the async method itself, not just its dispatch.
        if (enforce) await _window.Dispatcher.InvokeAsync(_window.ApplyEmergencyLicenseBlockAsync, System.Windows.Threading.DispatcherPriority.Send, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// The 20-second delay starts after each poll ends, so the real period is the poll time plus 20
    /// seconds. Failures other than shutdown only change Status and retry.
    /// </summary>
    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await PollAsync(); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("REMOTE_SUPPORT_LOOP_RECOVERED: {0}", ex.GetType().Name); Status = "Falha temporária no suporte remoto; nova tentativa automática"; }
            try { await Task.Delay(TimeSpan.FromSeconds(20), _stop.Token); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Public, so it can run alongside the loop. The zero-wait gate below makes a concurrent call
    /// return at once.
    /// </summary>
    public async Task PollAsync()
    {
        lock (_resultSync)
        {
            // The disk state replaces memory only when it is not older. For example, memory issued
            // at t and disk at t+5 min takes the disk values, while disk at t-5 min keeps memory.
            var disk = SupportCommandFiles.LoadCommandStateOrRecover(DateTimeOffset.UtcNow);
            if (disk is not null && (_lastCommandIssuedAtUtc is null || disk.IssuedAtUtc >= _lastCommandIssuedAtUtc.Value)) { _lastId = disk.CommandId; _lastCommandIssuedAtUtc = disk.IssuedAtUtc; _commandState = disk.Status; }
        }
        var requestToken = Credentials.Token;
        // Without a token, it returns before taking the gate, so nothing is sent.
        if (requestToken is null) { Status = "Aguardando o código de ativação autorizado pelo painel NORROVIO-AI."; return; }
        if (!await _gate.WaitAsync(0, _stop.Token)) return;
        try
        {
        // One 20-second deadline covers the UI reads, both sends, reading the reply, applying the
        // receipt and the module capture. Command acceptance below uses _stop instead.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token); deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var process = Process.GetCurrentProcess();
        // May be null when the UI thread does not answer within 3 s. The request then reports
        // hasUiState false and source "unknown".
        var state = await ReadUiStateAsync(deadline.Token);
        // Operational telemetry is an optional enrichment with its own short timeout,
        // so command polling and signed payload processing are not held up by it.
        var operational = await ReadOperationalSnapshotAsync(deadline.Token);
        // Builds a fresh message on each call because one HttpRequestMessage cannot be sent twice.
        // workingSetMiB uses integer division, so 157,286,400 bytes becomes 150.
        async Task<HttpRequestMessage> CreateDeviceRequestAsync(RemoteOperationalSnapshot? currentOperational)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://panel.example/.netlify/functions/resenha-device")
            {
                Content = JsonContent.Create(new { installationId = _installationId, version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), screenRunning = state?.ScreenRunning, screenMuted = state?.ScreenMuted, source = state?.Source ?? "unknown", hasUiState = state is not null, licenseStatus = state?.LicenseStatus, capabilities = BuildCapabilities(), contentStatus = Content?.Snapshot, telemetry = currentOperational, remoteModuleRevision = _moduleRevision, workingSetMiB = process.WorkingSet64 / 1048576, uptimeSeconds = (long)(DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds, lastCommandSeen = _lastId, lastCommandState = _commandState, errors = SupportDiagnostics.Snapshot() }, options: null)
            };
            // The proof is applied after the Authorization header is set, with the same token and
            // the same deadline.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", requestToken); await _deviceProof.ApplyAsync(request, _installationId, requestToken, deadline.Token).ConfigureAwait(false); return request;
        }

        HttpResponseMessage response;
        using (var request = await CreateDeviceRequestAsync(operational).ConfigureAwait(false))
            response = await Http.SendAsync(request, deadline.Token);
        // Retries once without telemetry after a 413. The operational check means a request that
        // already lacked telemetry is not resent.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge && operational is not null)
        {
            response.Dispose(); System.Diagnostics.Trace.TraceWarning("REMOTE_SUPPORT_TELEMETRY_REDUCED: HTTP_413");
            using var fallback = await CreateDeviceRequestAsync(null).ConfigureAwait(false);
            response = await Http.SendAsync(fallback, deadline.Token);
        }
        DeviceReply? reply;
        using (response)
        {
        // Non-success statuses return without throwing, so the gate is released in finally. A 401
        // keeps the stored credential and only changes Status.
        if (!response.IsSuccessStatusCode) { System.Diagnostics.Trace.TraceWarning("REMOTE_SUPPORT_HTTP_FAILED: {0}", (int)response.StatusCode); if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { Status = "Credencial recusada pelo painel; vínculo local preservado para nova validação automática."; return; } Status = "Suporte indisponível; reprodução local preservada"; return; }
        reply = await response.Content.ReadFromJsonAsync<DeviceReply>(SupportProtocol.Json, deadline.Token);
        }
        // A reply body that deserializes to null also lands here. The throw is caught below and
        // sets the failure status.
        if (reply?.Receipt is null) throw new InvalidDataException("Support receipt missing.");
        // The receipt is applied before anything else in the reply, so the authority that gates
        // modules, content and commands reflects this reply.
        var receipt = await ApplyReceiptAsync(reply.Receipt, deadline.Token).ConfigureAwait(false);
        PlayerAgentFiles.TryWriteRemoteSupportHeartbeat(DateTimeOffset.UtcNow);
        Status = receipt.CommercialAuthorized ? $"Conectado ao NORROVIO-AI • {DateTime.Now:HH:mm:ss}" : "Painel NORROVIO-AI paralisou esta instalação";
        // Runs only for an accepted receipt. The capture step decides what to take from the reply,
        // and the consume step gets its result and the deadline token.
        if (receipt.ReceiptAccepted) await _commandGate.RunCapturedAsync(
            capture: () =>
            {
                PendingRemoteModules? pendingModules = null;
                // Modules and content are taken only with commercial authorization and a captured
                // payload lease. The lease is checked again later through IsCurrent before
                // anything is applied or saved.
                if (_licenseAuthority.IsCommercialAuthorized && _payloadAuthorization.TryCapture(out var payloadLease))
                {
                    if (reply.Modules is { } modules)
                    {
                        var configuration = SupportProtocol.ValidateModules(modules, _installationId, DateTimeOffset.UtcNow);
                        // Only a strictly higher revision is queued. With _moduleRevision 7, an
                        // incoming 7 is ignored and an 8 becomes pending.
                        if (configuration.Revision > _moduleRevision) pendingModules = new(configuration, modules, payloadLease);
                    }
                    if (reply.Content is { } envelope) Content?.Accept(envelope);
                }
                return pendingModules;
            },
            consume: async (pendingModules, cancellationToken) =>
            {
                if (pendingModules is not null) await ApplyRemoteModulesOutsideAuthorityGateAsync(pendingModules.Modules, pendingModules.Envelope, pendingModules.Lease, cancellationToken).ConfigureAwait(false);
            },
            deadline.Token).ConfigureAwait(false);
        // The command is handled last, after the receipt and any payloads from the same reply.
        if (reply.Command is null) return; await AcceptCommandAsync(reply.Command).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { Status = "Suporte sem resposta; nova tentativa automática"; }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("REMOTE_SUPPORT_FAILED: {0}", ex.GetType().Name); Status = "Falha no suporte remoto; consulte o painel NORROVIO-AI"; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Applies validated modules on the UI thread, then records the revision and saves the
    /// envelope. Authorization is checked three times: before dispatch, on the UI thread, and under
    /// the gate before saving.
    /// </summary>
    private async Task ApplyRemoteModulesOutsideAuthorityGateAsync(RemoteModuleConfiguration modules, SupportEnvelope envelope, SupportPayloadLease lease, CancellationToken token)
    {
        // Cancelled by either the caller's deadline or the lease, so a license change stops a
        // pending apply.
        using var applyStop = CancellationTokenSource.CreateLinkedTokenSource(token, lease.CancellationToken);
        bool applied = false;
        try
        {
            if (!_payloadAuthorization.IsCurrent(lease) || !_licenseAuthority.IsCommercialAuthorized) return;
            await _window.Dispatcher.InvokeAsync(() =>
            {
                applyStop.Token.ThrowIfCancellationRequested();
                if (!_payloadAuthorization.IsCurrent(lease) || !_licenseAuthority.IsCommercialAuthorized) return;
                _window.ApplyRemoteModules(modules);
                applied = true;
            }, System.Windows.Threading.DispatcherPriority.Background, applyStop.Token).Task.WaitAsync(applyStop.Token).ConfigureAwait(false);
            // When the UI-thread check refused, nothing is saved and the revision stays unchanged.
            if (!applied) return;
            await _commandGate.WaitAsync(applyStop.Token).ConfigureAwait(false);
            try
            {
                // The revision is checked again under the gate, so a concurrent apply that already
                // saved a newer revision is not overwritten by an older one.
                if (!_payloadAuthorization.IsCurrent(lease) || !_licenseAuthority.IsCommercialAuthorized || modules.Revision <= _moduleRevision) return;
                _moduleRevision = modules.Revision;
                // The envelope is written only after the window accepted it, so the cache loaded
                // at startup matches what was shown.
                SupportCommandFiles.AtomicWrite("modules-envelope.json", JsonSerializer.Serialize(envelope, SupportProtocol.Json));
            }
            finally { _commandGate.Release(); }
        }
        catch (OperationCanceledException) when (lease.CancellationToken.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // Only cancellation caused by the lease is absorbed. Cancellation from the caller's
            // token propagates.
            System.Diagnostics.Trace.TraceInformation("REMOTE_MODULE_PAYLOAD_CANCELLED_BY_LICENSE");
        }
    }

    /// <summary>
    /// Checks for a token before each attempt and waits about one second between attempts.
    /// </summary>
    private async Task RunFastAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { if (Credentials.Token is not null) await PollControlAsync().ConfigureAwait(false); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("REMOTE_CONTROL_LOOP_RECOVERED: {0}", ex.GetType().Name); }
            try { await Task.Delay(TimeSpan.FromSeconds(1), _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
        }
    }

    private async Task PollControlAsync()
    {
        // The token check and the zero-wait gate both return quietly, so an overlapping control
        // poll is skipped.
        if (Credentials.Token is null || !await _fastGate.WaitAsync(0, _stop.Token).ConfigureAwait(false)) return;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // The whole control exchange, including the UI read and the receipt, must finish
            // within 5 s.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            var control = await _window.Dispatcher.InvokeAsync(() => new FastControlState(
                _interaction.IsScreenRunning,
                _interaction.IsScreenMuted,
                _interaction.ActiveScreenSource?.ToString() ?? "stopped",
                _interaction.GetRemoteSceneSnapshot()),
                System.Windows.Threading.DispatcherPriority.Background,
                deadline.Token).Task.WaitAsync(deadline.Token).ConfigureAwait(false);
            string? lastId, commandState;
            // A consistent pair is copied under the lock, because a command result may be written
            // concurrently.
            lock (_resultSync) { lastId = _lastId; commandState = _commandState; }

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://panel.example/.netlify/functions/resenha-control-device")
            { Content = JsonContent.Create(new { installationId = _installationId, version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), screenRunning = control.ScreenRunning, screenMuted = control.ScreenMuted, source = control.Source, fastControl = true, lastCommandSeen = lastId, lastCommandState = commandState, scene = control.Scene }) };
            // The token is read again because it can be cleared after the check at the top. The
            // throw is logged by RunFastAsync.
            var currentToken = Credentials.Token ?? throw new InvalidOperationException("Credencial remota ausente.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentToken);
            await _deviceProof.ApplyAsync(request, _installationId, currentToken, deadline.Token).ConfigureAwait(false);
            using var response = await Http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            // Unlike the full poll, a failed status here leaves Status unchanged and is not
            // logged.
            if (!response.IsSuccessStatusCode) return;
            var reply = await response.Content.ReadFromJsonAsync<FastDeviceReply>(SupportProtocol.Json, deadline.Token).ConfigureAwait(false);
            if (reply?.Receipt is null) throw new InvalidDataException("Support control receipt missing.");
            // Applies the receipt the same way as the full poll, but a fast reply carries no
            // modules or content.
            var receipt = await ApplyReceiptAsync(reply.Receipt, deadline.Token).ConfigureAwait(false);
            PlayerAgentFiles.TryWriteRemoteSupportHeartbeat(DateTimeOffset.UtcNow);
            Status = receipt.CommercialAuthorized ? $"Controle em tempo quase real • {DateTime.Now:HH:mm:ss}" : "Painel NORROVIO-AI paralisou esta instalação";
            if (reply.Command is not null) await AcceptCommandAsync(reply.Command).ConfigureAwait(false);
        }
        finally { _fastGate.Release(); }
    }

    /// <summary>
    /// Passes the receipt to the coordinator with a callback that gets the resulting authority
    /// state. The callback latches the lease flag, sets content authorization and may cancel the
    /// in-flight operation.
    /// </summary>
    private async Task<SupportAuthorityTransition> ApplyReceiptAsync(SupportEnvelope envelope, CancellationToken token)
    {
        var shouldEnforce = false;
        var transition = await _commandGate.ApplyReceiptAsync(_licenseAuthority, _payloadAuthorization, envelope, DateTimeOffset.UtcNow, current =>
        {
            var lease = _licenseAuthority.IsLeaseAuthorized; if (lease) _leaseAuthorizationEverGranted = true;
            shouldEnforce = SupportProtocol.ShouldEnforceLeaseAuthorization(_leaseAuthorizationEverGranted, lease, _interaction.LicensePaused, _interaction.IsScreenRunning);
            Content?.SetLicenseAuthorization(current.CommercialAuthorized);
            var operation = _operation; if (operation is not null && !operation.IsCompleted && SupportProtocol.ShouldCancelInFlightOperation(current.CommercialAuthorized, _operationKind)) CancelCommercialOperation();
        }, token).ConfigureAwait(false);
        // shouldEnforce is read after the await, so it counts only if the coordinator ran the
        // callback before its task completed. An emergency block reported by the transition or by
        // the policy also triggers the UI block.
        if (shouldEnforce || SupportProtocol.ShouldEnforceEmergencyBlock(_licensePolicy.IsEmergencyPanelBlocked, transition.EmergencyBlockApplied, _interaction.LicensePaused, _interaction.IsScreenRunning))
            await _window.Dispatcher.InvokeAsync(_window.ApplyEmergencyLicenseBlockAsync, System.Windows.Threading.DispatcherPriority.Send, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
        return transition;
    }

    /// <summary>
    /// Applies a lease validated elsewhere, with the same gate, authorization and cancellation
    /// steps as a receipt. With the default token, the gate wait has no limit.
    /// </summary>
    public async Task<SupportAuthorityTransition> ApplyValidatedLeaseAsync(BelriNix.Application.Models.LicenseState state, CancellationToken token = default)
    {
        bool shouldEnforce = false; await _commandGate.WaitAsync(token).ConfigureAwait(false);
        SupportAuthorityTransition transition;
        try
        {
            transition = _licenseAuthority.ApplyValidatedLease(state, DateTimeOffset.UtcNow);
            _payloadAuthorization.Update(transition.CommercialAuthorized);
            var lease = _licenseAuthority.IsLeaseAuthorized; if (lease) _leaseAuthorizationEverGranted = true;
            shouldEnforce = SupportProtocol.ShouldEnforceLeaseAuthorization(_leaseAuthorizationEverGranted, lease, _interaction.LicensePaused, _interaction.IsScreenRunning);
            Content?.SetLicenseAuthorization(transition.CommercialAuthorized);
            var operation = _operation;
            if (operation is not null && !operation.IsCompleted && SupportProtocol.ShouldCancelInFlightOperation(transition.CommercialAuthorized, _operationKind)) CancelCommercialOperation();
        }
        finally { _commandGate.Release(); }
        if (shouldEnforce || SupportProtocol.ShouldEnforceEmergencyBlock(_licensePolicy.IsEmergencyPanelBlocked, transition.EmergencyBlockApplied, _interaction.LicensePaused, _interaction.IsScreenRunning))
            await _window.Dispatcher.InvokeAsync(_window.ApplyEmergencyLicenseBlockAsync, System.Windows.Threading.DispatcherPriority.Send, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
        return transition;
    }

    /// <summary>
    /// Accepts one validated command under the command gate. It reconciles memory and disk state,
    /// drops duplicates and stale commands, and starts ExecuteAsync without awaiting it.
    /// </summary>
    private async Task AcceptCommandAsync(SupportEnvelope envelope)
    {
        await _commandGate.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
        // Throws for an envelope that fails validation. The exception reaches the calling poll's
        // catch.
        var command = SupportProtocol.Validate(envelope, _installationId, DateTimeOffset.UtcNow);
        var fingerprint = SupportProtocol.EnvelopeFingerprint(envelope);
        // A memory snapshot exists only when both the issued time and the id are known.
        var memory = _lastCommandIssuedAtUtc is { } issuedAt && _lastId is { } memoryId ? new SupportCommandState(issuedAt, memoryId, _commandState) : null;
        var durable = SupportCommandFiles.LoadCommandStateOrRecover(DateTimeOffset.UtcNow);
        var existing = SupportCommandFiles.SelectEffectiveState(durable, memory);
        if (existing is not null)
        {
            lock (_resultSync)
            {
                _lastId = existing.CommandId;
                _lastCommandIssuedAtUtc = existing.IssuedAtUtc;
                _commandState = existing.Status;
            }
        }
        // A repeat of the current id whose state is applied, failed, rolled back, executing or
        // restarting is dropped silently. Other states continue to the resume and acceptance
        // checks.
        if (command.Id == _lastId && _commandState is "applied" or "failed" or "rolled-back" or "executing" or "restarting") return;
        var now = DateTimeOffset.UtcNow;
        var resume = SupportCommandFiles.CanResumeCommand(existing, command, fingerprint, now);
        if (!SupportCommandFiles.CanAccept(existing, command) && !resume) throw new InvalidDataException("Stale remote command.");
        // Resumes of the same id are spaced at least 15,000 ms apart. Resumed at tick 100,000, a
        // repeat at 110,000 is skipped, while one at 116,000 proceeds.
        if (resume && string.Equals(_lastResumeCommandId, command.Id, StringComparison.Ordinal) && Environment.TickCount64 - _lastResumeAttemptTick < 15_000) return;
        // A license-blocked command is still recorded as begun and then marked failed, so its id
        // and issued time become the latest known state.
        if (!_licenseAuthority.CanExecuteCommand(command.Kind))
        {
            var blocked = SupportCommandFiles.BeginValidatedCommand(command, fingerprint, existing);
            lock (_resultSync)
            {
                _lastId = blocked.CommandId;
                _lastCommandIssuedAtUtc = blocked.IssuedAtUtc;
                _commandState = blocked.Status;
            }
            SetResult(command.Id, "failed");
            System.Diagnostics.Trace.TraceWarning("REMOTE_COMMAND_REJECTED_LICENSE_BLOCKED: {0}", command.Kind);
            return;
        }
        // While an operation runs, other kinds are ignored without any recorded state. Only a
        // restart-app with a new id, when no restart is already underway, cancels the current
        // operation and takes its place.
        if (_operation is { IsCompleted: false })
        {
            if (command.Kind != "restart-app" || command.Id == _lastId) return;
            if (_commandState == "restarting") return;
            CancelCommercialOperation();
        }
        var pending = resume
            ? SupportCommandFiles.ResumeValidatedCommand(command, fingerprint, existing, now)
            : SupportCommandFiles.BeginValidatedCommand(command, fingerprint, existing);
        if (resume)
        {
            _lastResumeCommandId = command.Id;
            _lastResumeAttemptTick = Environment.TickCount64;
        }
        lock (_resultSync)
        {
            // State written by the Begin or Resume call replaces the in-memory trio in one locked
            // step.
            if (command.Id != _lastId) _commandState = "none";
            _lastId = pending.CommandId;
            _lastCommandIssuedAtUtc = pending.IssuedAtUtc;
            _commandState = pending.Status;
        }
        // A still-running operation keeps its token source, because cancelling it later still
        // needs that source.
        if (_operation is null || _operation.IsCompleted) _operationStop?.Dispose();
        _operationStop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        _operationKind = command.Kind;
        _operationCommandId = command.Id;
        // Started without awaiting, so the gate is released while the command runs. The task is
        // kept for the preemption and cancellation checks.
        _operation = ExecuteAsync(envelope, command, _operationStop.Token);
        }
        finally { _commandGate.Release(); }
    }

    private static string[] BuildCapabilities()
    {
        // Gathers the environment facts and passes them to the overload below, which has no side
        // effects and can be tested on its own.
        var temporaryUnsignedRelease = TemporaryUnsignedReleasePolicy.FromAssembly(Assembly.GetEntryAssembly());
        return BuildCapabilities(
            File.Exists(Path.Combine(AppContext.BaseDirectory, "NORROVIO.Player.RestartHelper.exe")),
            PlayerAgentFiles.IsAgentHealthy(DateTimeOffset.UtcNow),
            temporaryUnsignedRelease,
            DateTimeOffset.UtcNow);
    }

    internal static string[] BuildCapabilities(bool restartHelperPresent, bool agentHealthy, TemporaryUnsignedReleasePolicy temporaryUnsignedRelease, DateTimeOffset now)
    {
        var capabilities = new List<string> { "content-sync", "license-pause", "module-config", "device-proof-v1", "remote-inventory-v1", "remote-operation-v1", "remote-channel-catalog-v1", "remote-library-v1", "remote-library-control-v1", "remote-reports-v1", "remote-messages-v1", "remote-scene-v1", "remote-personalization-v1", "remote-led-output-v1", "remote-template-window-v1" };
        // restart-app is advertised only when the helper executable that ExecuteAsync launches is
        // present beside the application.
        if (restartHelperPresent)
            capabilities.Add("restart-app");
        if (agentHealthy)
            capabilities.Add("watchdog-v1");
        // The null-conditional call treats a missing policy as inactive.
        if (temporaryUnsignedRelease?.IsActive(now) == true)
            capabilities.Add("temporary-unsigned-release-v1");
        return capabilities.ToArray();
    }

    private void SetResult(string id, string status)
    {
        // Local completion can race with a newer remote request.
        // Never overwrite a newer command's state.
        lock (_resultSync)
        {
            if (id != _lastId) return;
            _commandState = status;
            // The disk write happens inside the lock, so memory and disk record the same latest
            // status.
            SupportCommandFiles.WriteResult(id, status);
        }
    }
    /// <summary>
    /// Returns null only when its own 3-second timeout fires. Cancellation of the caller's token
    /// still propagates.
    /// </summary>
    private async Task<UiState?> ReadUiStateAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try { return await _window.Dispatcher.InvokeAsync(() => new UiState(_interaction.IsScreenRunning, _interaction.IsScreenMuted, _interaction.ActiveScreenSource?.ToString() ?? "stopped", _window.RemoteLicenseStatus), System.Windows.Threading.DispatcherPriority.Background, timeout.Token).Task.WaitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Any failure to get telemetry within 3 s yields null, so the poll continues without it. The
    /// final filter lets caller cancellation propagate instead of logging it.
    /// </summary>
    private async Task<RemoteOperationalSnapshot?> ReadOperationalSnapshotAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            return await _window.Dispatcher.InvokeAsync(
                () => _window.GetRemoteOperationalSnapshotAsync(timeout.Token),
                System.Windows.Threading.DispatcherPriority.Background,
                timeout.Token).Task.Unwrap().WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
        catch (TimeoutException) { return null; }
        catch (Exception ex) when (ex is not OperationCanceledException) { System.Diagnostics.Trace.TraceWarning("REMOTE_OPERATIONAL_SNAPSHOT_SKIPPED: {0}", ex.GetType().Name); return null; }
    }

    /// <summary>
    /// Runs one command and reports executing, then applied or failed. The football fallback
    /// reports waiting-idle instead of failed. Cancellation through _operationStop or a branch
    /// deadline reaches the general catch and records failed; only shutdown cancellation records
    /// nothing.
    /// </summary>
    private async Task ExecuteAsync(SupportEnvelope envelope, SupportCommand command, CancellationToken token)
    {
        try
        {
            // Authorization is checked again at execution, apart from the check in
            // AcceptCommandAsync.
            if (!_licenseAuthority.CanExecuteCommand(command.Kind)) { SetResult(command.Id, "failed"); return; }
        if (command.Kind == "restart-app")
        {
            SetResult(command.Id, "executing");
            // Resets restart authorization for this id. CancelCommercialOperation revokes it if
            // the restart is preempted.
            SupportRestartAuthorization.Reset(command.Id);
            using var process = Process.GetCurrentProcess();
            // The request records this process's id, its start time in UTC ticks and its
            // executable path, and is written before the helper is launched.
            var request = new SupportRestartRequest(envelope, _installationId, process.Id, process.StartTime.ToUniversalTime().Ticks, Environment.ProcessPath);
            SupportCommandFiles.AtomicWrite(command.Id + ".restart.json", JsonSerializer.Serialize(request, SupportProtocol.Json));
            var helperPath = Path.Combine(AppContext.BaseDirectory, "NORROVIO.Player.RestartHelper.exe");
            var startInfo = new ProcessStartInfo(helperPath) { UseShellExecute = false, CreateNoWindow = true };
            startInfo.ArgumentList.Add("--restart");
            startInfo.ArgumentList.Add(command.Id);
            // Set to restarting before launch. A helper that exits with 0 leaves that state in
            // place, while a nonzero exit, a launch failure or the 3-minute timeout ends as
            // failed.
            SetResult(command.Id, "restarting");
            using var helper = Process.Start(startInfo) ?? throw new IOException("Recovery helper unavailable.");
            using var restartDeadline = CancellationTokenSource.CreateLinkedTokenSource(token); restartDeadline.CancelAfter(TimeSpan.FromMinutes(3));
            await helper.WaitForExitAsync(restartDeadline.Token).ConfigureAwait(false);
            if (helper.ExitCode != 0) SetResult(command.Id, "failed");
            return;
        }
        // Fails without changing anything when the screen is stopped or no mute value was sent.
        if (command.Kind == "set-muted") { SetResult(command.Id, "executing"); if (!_interaction.IsScreenRunning || command.Muted is null) { SetResult(command.Id, "failed"); return; } await _interaction.SetScreenMutedAsync(command.Muted.Value, token).ConfigureAwait(false); SetResult(command.Id, "applied"); return; }
        if (command.Kind == "display-capture")
        {
            SetResult(command.Id, "executing");
            if (!_interaction.IsScreenRunning) { SetResult(command.Id, "failed"); return; }
            // WebView2 and WPF visual APIs are UI-thread bound, so the capture runs on the dispatcher.
            var image = await _window.Dispatcher.InvokeAsync(() => _interaction.CaptureDisplayPreviewAsync(token), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
            // Accepts images from 33 bytes up to 5 * 1024 * 1024 = 5,242,880 bytes. Anything
            // outside that range is failed without uploading.
            if (image is null || image.Length is < 33 or > 5 * 1024 * 1024) { SetResult(command.Id, "failed"); return; }
            // Both query values are escaped. The upload uses the same token and device proof as
            // the polls.
            using var upload = new HttpRequestMessage(HttpMethod.Put, $"https://panel.example/.netlify/functions/resenha-preview-device?installationId={Uri.EscapeDataString(InstallationId)}&commandId={Uri.EscapeDataString(command.Id)}") { Content = new ByteArrayContent(image) };
            var proofToken = Credentials.Token ?? throw new InvalidOperationException("Credencial remota ausente.");
            upload.Headers.Authorization = new AuthenticationHeaderValue("Bearer", proofToken);
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            await _deviceProof.ApplyAsync(upload, _installationId, proofToken, token).ConfigureAwait(false);
            using var response = await Http.SendAsync(upload, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) SetResult(command.Id, "failed"); else SetResult(command.Id, "applied");
            return;
        }
        if (command.Kind is "sponsor-set-active" or "sponsor-update-schedule" or "sponsor-show-now")
        {
            SetResult(command.Id, "executing");
            var applied = await _window.Dispatcher.InvokeAsync(() => _window.ApplyRemoteSponsorAsync(command, token), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
            SetResult(command.Id, applied ? "applied" : "failed");
            return;
        }
        if (command.Kind is "content-set-active" or "content-update" or "content-show-now" or "content-delete")
        {
            SetResult(command.Id, "executing");
            using var libraryDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Library changes get a 6-minute limit, longer than the 45 seconds allowed for
            // operational commands.
            libraryDeadline.CancelAfter(TimeSpan.FromMinutes(6));
            var applied = await _window.Dispatcher.InvokeAsync(() => _window.ApplyRemoteLibraryContentAsync(command, libraryDeadline.Token), System.Windows.Threading.DispatcherPriority.Background, libraryDeadline.Token).Task.Unwrap().WaitAsync(libraryDeadline.Token).ConfigureAwait(false);
            SetResult(command.Id, applied ? "applied" : "failed");
            return;
        }
        if (command.Kind is "personalization-update" or "led-output-update" or "template-window-update")
        {
            SetResult(command.Id, "executing");
            var applied = await _window.Dispatcher.InvokeAsync(() => _window.ApplyRemoteConfigurationAsync(command, token), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
            SetResult(command.Id, applied ? "applied" : "failed");
            return;
        }
        if (command.Kind == "message-show")
        {
            SetResult(command.Id, "executing");
            // All three message fields must be present and the screen must be running.
            if (!_interaction.IsScreenRunning || command.Message is null || command.DurationSeconds is null || command.Position is null) { SetResult(command.Id, "failed"); return; }
            await _window.Dispatcher.InvokeAsync(() => _window.ShowRemoteMessageAsync(command.Message, command.DurationSeconds.Value, command.Position, token), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap().WaitAsync(token).ConfigureAwait(false);
            SetResult(command.Id, "applied");
            return;
        }
        if (command.Kind is "display-start" or "playback-play" or "playback-next" or "display-stop" or "youtube-open" or "playback-pause" or "set-volume")
        {
            SetResult(command.Id, "executing");
            using var operationDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Operational commands share a 45-second limit, and their handler reports success as a
            // boolean.
            operationDeadline.CancelAfter(TimeSpan.FromSeconds(45));
            var applied = await _window.Dispatcher.InvokeAsync(
                () => _window.ApplyRemoteOperationalAsync(command, operationDeadline.Token),
                System.Windows.Threading.DispatcherPriority.Background,
                operationDeadline.Token).Task.Unwrap().WaitAsync(operationDeadline.Token).ConfigureAwait(false);
            SetResult(command.Id, applied ? "applied" : "failed");
            return;
        }
        // The Agent's kinds are carried out by the Agent, never by the player.
        if (command.Kind is "agent-diagnose" or "device-restart" or "agent-recover-player") { System.Diagnostics.Trace.TraceWarning("REMOTE_COMMAND_AGENT_KIND_REFUSED: {0}", command.Kind); SetResult(command.Id, "failed"); return; }
        // Every remaining kind is handled as a football command.
        SetResult(command.Id, "executing");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        var appliedFootball = await _window.Dispatcher.InvokeAsync(
            () =>
            {
                // Checked on the UI thread, because the deadline may have passed while the call
                // waited in the dispatcher queue.
                deadline.Token.ThrowIfCancellationRequested();
                return _window.ApplyRemoteFootballAsync(command, deadline.Token);
            },
            System.Windows.Threading.DispatcherPriority.Background,
            deadline.Token).Task.Unwrap().WaitAsync(deadline.Token).ConfigureAwait(false);
        SetResult(command.Id, appliedFootball ? "applied" : "waiting-idle");
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("REMOTE_COMMAND_FAILED: {0}", ex.GetType().Name); SetResult(command.Id, "failed"); }
    }

    /// <summary>
    /// Revokes restart authorization for an in-flight restart before cancelling, so an already
    /// launched helper can see the revocation. Callers invoke it from gate-protected sections.
    /// </summary>
    private void CancelCommercialOperation()
    {
        if (_operationKind == "restart-app" && _operationCommandId is not null) SupportRestartAuthorization.Revoke(_operationCommandId);
        _operationStop?.Cancel();
    }

    /// <summary>
    /// Cancels first so the loops leave their delays, then waits up to 4 s for them. The running
    /// operation is cancelled but not awaited, and the command gate is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel(); _operationStop?.Cancel(); _payloadAuthorization.Dispose();
        var tasks = new[] { _loop, _fastLoop, _authorizationLoop }.Where(task => task is not null).Cast<Task>().ToArray();
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { System.Diagnostics.Trace.TraceWarning("REMOTE_SUPPORT_SHUTDOWN_TIMEOUT"); }
        _commandGate.Dispose();
    }

    private sealed record UiState(bool ScreenRunning, bool ScreenMuted, string Source, string LicenseStatus);
    private sealed record FastControlState(bool ScreenRunning, bool ScreenMuted, string Source, RemoteSceneSnapshot Scene);
    private sealed record DeviceReply(SupportEnvelope Command, SupportEnvelope Receipt, SupportEnvelope? Content = null, SupportEnvelope? Modules = null);
    private sealed record FastDeviceReply(SupportEnvelope Command, SupportEnvelope Receipt);
    /// <summary>
    /// Carries the validated configuration, the raw envelope to save, and the payload lease that
    /// must still be current when the modules are applied.
    /// </summary>
    private sealed record PendingRemoteModules(RemoteModuleConfiguration Modules, SupportEnvelope Envelope, SupportPayloadLease Lease);
}
