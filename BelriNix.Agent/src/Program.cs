/*
 * A single-instance background agent keeps a validated player executable running, reports its
 * state to a remote support endpoint about every 20 seconds, and carries out commands that
 * endpoint sends back. Startup exits early with distinct codes on a duplicate instance, an
 * untrusted distribution or a failed instance record, then obtains the installation identity under
 * a startup gate and loads the persisted command state. Each pass writes a heartbeat, stands aside
 * while a restart helper holds its lock, decides whether the player must be started or restarted,
 * posts status, applies the returned receipt, stages any offered update and runs at most one newly
 * accepted command. Command progress is saved to agent-result.json before and after execution, so
 * a result survives the agent or the machine going down mid-command.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Identity;

// The mutex is created already owned, and the "Local\\" prefix scopes it to the current session,
// so a second agent in the same session sees createdNew false and exits with code 0.
using var mutex = new Mutex(true, "Local\\NORROVIO-AI.NORROVIO-PLAYER.Agent", out var createdNew);
if (!createdNew) return 0;
var playerPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "NORROVIO.Player.exe"));
var agentPath = Environment.ProcessPath ?? throw new IOException("Agent executable path unavailable.");
// The version is formatted to three components, or empty when unavailable; that same string is
// checked against the installed distribution here and on every later player start.
var productVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";
var temporaryUnsignedRelease = TemporaryUnsignedReleasePolicy.FromAssembly(
    System.Reflection.Assembly.GetEntryAssembly());
// A lifetime exists only when the entry assembly carries a temporary unsigned release policy; once
// it reports inactive, the loop stops the player and the agent exits with code 4.
var temporaryUnsignedLifetime = temporaryUnsignedRelease is null
    ? null
    : new TemporaryUnsignedReleaseLifetime(temporaryUnsignedRelease);
// Exit code 2 covers both a non-canonical install location and a failed distribution check; with a
// temporary release, the check uses the lifetime's effective clock instead of the system clock.
if (!CanonicalInstallationPolicy.IsCanonicalAgentDistribution(agentPath, playerPath) ||
    !SupportCommandFiles.TryValidatePlayerDistribution(
        agentPath, playerPath, productVersion, temporaryUnsignedRelease,
        temporaryUnsignedLifetime?.EffectiveUtcNow ?? DateTimeOffset.UtcNow))
    return 2;
var policy = new PlayerWatchdogPolicy();
// Counts consecutive passes that saw a stale player heartbeat; three in a row trigger a restart,
// and any fresh heartbeat resets it to zero.
var staleChecks = 0;
// Only processes whose main module resolves to a path in this set are ever stopped or restarted;
// comparison ignores case, matching Windows path rules.
var trustedPlayerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { playerPath };
using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
// A separate client with a long timeout is used for update downloads, so the status client can
// keep its 10-second limit.
using var updateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
BelriNix.Application.Models.InstallationIdentity identity;
// The gate is held only for the compatibility migration and identity creation, and is released
// before the loop begins.
await using (var startupGate = await BelriNix.Infrastructure.ProductStartupGate.AcquireAsync()) {
    LegacyPortableUpdateCleanup.RetireAroundCompatibilityMigration(
        playerPath,
        productVersion,
        BelriNix.Infrastructure.ProductDataPaths.EnsureCompatibilityMigration);
    identity = await new InstallationIdentityService().GetOrCreateAsync();
}
var panelBlock = new AgentPanelBlockGuard(identity.InstallationId);
using (var processHandle = System.Diagnostics.Process.GetCurrentProcess())
{
    // The process ID together with the start time in UTC ticks identifies this exact agent
    // process; if the record cannot be written the agent exits with code 3.
    if (!PlayerAgentFiles.TryWriteAgentInstance(
        processHandle.Id,
        processHandle.StartTime.ToUniversalTime().Ticks,
        agentPath,
        productVersion,
        DateTimeOffset.UtcNow))
        return 3;
}
var localResultPath = Path.Combine(SupportProtocol.Root, "agent-result.json");
var persisted = AgentCommandReplayGuard.LoadAndMigrate(localResultPath, DateTimeOffset.UtcNow);
var lastCommandId = persisted.CommandId;
var lastCommandIssuedAtUtc = persisted.LastIssuedAtUtc;
var commandStatus = persisted.Status;
var diskFreeMb = persisted.DiskFreeMb;
// Kept only in memory, so a newly started agent stages the first update it is offered again.
string? stagedUpdateVersion = null;

// A restart left in flight by a previous Agent process is recorded as applied.
if (commandStatus == "restarting") {
    commandStatus = "applied";
    AgentCommandReplayGuard.Save(
        localResultPath,
        new AgentCommandState(
            lastCommandId,
            commandStatus,
            diskFreeMb,
            lastCommandIssuedAtUtc));
}

while (true)
{
    // On expiry the player is killed under a 10-second deadline and the agent exits; a failed stop
    // skips the rest of the pass, including the heartbeat, and retries after 5 seconds.
    if (temporaryUnsignedLifetime is not null && !temporaryUnsignedLifetime.IsActive)
    {
        try
        {
            using var expiryStopDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await StopTrustedPlayerAsync(trustedPlayerPaths, expiryStopDeadline.Token);
            return 4;
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "TEMPORARY_UNSIGNED_PLAYER_STOP_FAILED: {0}",
                exception.GetType().Name);
            // Termination may be denied; retry on a later pass.
            await Task.Delay(TimeSpan.FromSeconds(5));
            continue;
        }
    }

    try
    {
        // Written before any network work, so the agent's heartbeat advances even when the
        // endpoint is unreachable.
        PlayerAgentFiles.TryWriteAgentHeartbeat(DateTimeOffset.UtcNow);
        // While a helper holds the lock file the whole pass is skipped, with no status post, and
        // the stale counter is reset so the helper's own restart is never counted as a hang.
        if (IsRestartHelperPresent())
        {
            staleChecks = 0;
            if (args.Contains("--once")) break;
            await Task.Delay(TimeSpan.FromSeconds(20));
            continue;
        }
        // A returned process belongs to this block and is disposed by the using below.
        var process = FindInstance(trustedPlayerPaths);
        var playerRunning = false;
        var playerResponsive = false;
        var shouldStartPlayer = false;
        var shouldRestartStalePlayer = false;
        // With no player running, a start is planned only if no intentional stop is pending and
        // the watchdog policy permits a start at this moment.
        if (process is null)
        {
            staleChecks = 0;
            var now = DateTimeOffset.UtcNow;
            // Never restart the Player into a termination already
            // requested by an authorized operator.
            if (!PlayerAgentFiles.IsIntentionalStopRequested(
                    now,
                    TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64)))
                && policy.CanStart(now))
                shouldStartPlayer = true;
        }
        else using (process)
        {
            playerRunning = !process.HasExited;
            // Without a heartbeat file the player's start time stands in, so a player that never
            // writes one becomes stale once the policy's threshold passes.
            var heartbeat = PlayerAgentFiles.ReadHeartbeat()
                ?? new DateTimeOffset(process.StartTime.ToUniversalTime());
            if (PlayerWatchdogPolicy.IsHeartbeatStale(heartbeat, DateTimeOffset.UtcNow))
                staleChecks++;
            else
                staleChecks = 0;
            // Example: three consecutive 20-second passes with a stale heartbeat give staleChecks
            // 3, so roughly a minute of silence leads to a restart if the process is still alive.
            if (staleChecks >= 3 && !process.HasExited)
                shouldRestartStalePlayer = true;
            // Responsive means running with a fresh heartbeat on this pass; one stale reading
            // already makes it false.
            playerResponsive = playerRunning && staleChecks == 0;
        }
        async Task StopForPanelAsync(CancellationToken token)
            => await StopTrustedPlayerAsync(trustedPlayerPaths, token);
        // A panel block takes priority over any planned start or restart, and the flags are
        // cleared so the status posted below reports the player as stopped.
        if (panelBlock.IsBlocked)
        {
            await AgentPanelFallback.EnforceAsync(true, StopForPanelAsync);
            shouldRestartStalePlayer = false;
            shouldStartPlayer = false;
            playerRunning = false;
            playerResponsive = false;
            staleChecks = 0;
        }
        else if (shouldRestartStalePlayer)
        {
            await RestartTrustedPlayerAsync(
                agentPath,
                playerPath,
                productVersion,
                temporaryUnsignedRelease,
                trustedPlayerPaths,
                CancellationToken.None);
            // Recording the start feeds StartsInWindow, which is reported to the endpoint on every
            // post.
            policy.RecordStart(DateTimeOffset.UtcNow);
            staleChecks = 0;
        }
        else if (shouldStartPlayer)
        {
            StartTrustedPlayer(
                agentPath,
                playerPath,
                productVersion,
                temporaryUnsignedRelease);
            policy.RecordStart(DateTimeOffset.UtcNow);
        }
        var remoteHeartbeat = PlayerAgentFiles.ReadRemoteSupportHeartbeat();
        // Connected only when the support heartbeat is at most 90 seconds old; a 91-second-old
        // heartbeat counts as disconnected.
        var remoteConnected = remoteHeartbeat is not null
            && DateTimeOffset.UtcNow - remoteHeartbeat.Value <= TimeSpan.FromSeconds(90);

        // Used as the renewal callback while a long command runs; it re-posts the current status,
        // and if the fresh receipt blocks the panel, the player is stopped immediately.
        async Task<AgentReply?> RenewDuringRestartAsync(CancellationToken cancellationToken)
        {
            var renewal = await SendAgentReplyAsync(
                    http, identity.InstallationId, playerRunning, playerResponsive,
                    remoteConnected, policy.StartsInWindow(DateTimeOffset.UtcNow), diskFreeMb,
                    lastCommandId, commandStatus, cancellationToken);
            if (renewal?.Receipt is { } renewalReceipt &&
                panelBlock.ApplyReceipt(renewalReceipt, DateTimeOffset.UtcNow))
            {
                await AgentPanelFallback.EnforceAsync(
                    true,
                    token => StopTrustedPlayerAsync(trustedPlayerPaths, token));
            }

            return renewal;
        }
        var reply = await SendAgentReplyAsync(
                http, identity.InstallationId, playerRunning, playerResponsive,
                remoteConnected, policy.StartsInWindow(DateTimeOffset.UtcNow), diskFreeMb, lastCommandId, commandStatus);
        // A null reply, which includes a missing credential token or a non-5xx error status, ends
        // up here and is reported through agent-error.txt by the outer catch.
        if (reply?.Receipt is null) throw new InvalidDataException("Agent receipt missing.");
        // A blocking receipt persists status "blocked" and skips both update staging and command
        // handling for this pass.
        if (panelBlock.ApplyReceipt(reply.Receipt, DateTimeOffset.UtcNow))
        {
            commandStatus = "blocked";
            AgentCommandReplayGuard.Save(
                localResultPath,
                new AgentCommandState(
                    lastCommandId,
                    commandStatus,
                    diskFreeMb,
                    lastCommandIssuedAtUtc));
            await AgentPanelFallback.EnforceAsync(true, StopForPanelAsync);
            if (args.Contains("--once")) break;
            await Task.Delay(TimeSpan.FromSeconds(20));
            continue;
        }

        var update = reply.Update;
        if (update is not null)
        {
            try
            {
                // Staging runs only when the validated version differs from the last one staged,
                // so the same update is not downloaded again on each pass; after a listed failure,
                // stagedUpdateVersion stays unchanged, so the next pass retries.
                var validUpdate = SupportProtocol.ValidatePlayerUpdate(
                    update, identity.InstallationId, productVersion, DateTimeOffset.UtcNow);
                if (!string.Equals(stagedUpdateVersion, validUpdate.Version, StringComparison.Ordinal))
                {
                    await PlayerAutomaticUpdate.StageAsync(
                        updateHttp, update, validUpdate, agentPath,
                        temporaryUnsignedRelease,
                        DateTimeOffset.UtcNow,
                        CancellationToken.None);
                    stagedUpdateVersion = validUpdate.Version;
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or InvalidDataException
                or UnauthorizedAccessException or CryptographicException)
            {
                System.Diagnostics.Trace.TraceError(
                    "PLAYER_UPDATE_STAGE_FAILED: {0}", exception.GetType().Name);
            }
        }
        var envelope = reply?.Command;
        if (envelope is not null)
        {
            // A validation exception is not caught here and goes to the outer catch, leaving the
            // persisted command state untouched.
            var command = SupportProtocol.Validate(envelope, identity.InstallationId, DateTimeOffset.UtcNow);
            var persistedState = new AgentCommandState(
                lastCommandId,
                commandStatus,
                diskFreeMb,
                lastCommandIssuedAtUtc);
            // Acceptance is decided against the last command ID and issue time; a rejected command
            // changes nothing and is not executed.
            if (AgentCommandReplayGuard.CanAccept(
                persistedState.CommandId,
                persistedState.LastIssuedAtUtc,
                command))
            {
                // The state returned by Begin replaces all three tracked values, so later saves
                // and status posts refer to the new command.
                persistedState = AgentCommandReplayGuard.Begin(persistedState, command);
                lastCommandId = persistedState.CommandId;
                lastCommandIssuedAtUtc = persistedState.LastIssuedAtUtc;
                commandStatus = persistedState.Status;
                // Persist in-flight execution before any restart. This agent
                // process may die before a new one can report a receipt.
                AgentCommandReplayGuard.Save(localResultPath, persistedState);
                try
                {
                    if (command.Kind == "agent-diagnose")
                    {
                        var drive = Path.GetPathRoot(AppContext.BaseDirectory)!;
                        // Bytes are converted to MB and capped at 100,000,000 so the cast to int
                        // cannot overflow; e.g. 536,870,912,000 free bytes give 512,000.
                        diskFreeMb = (int)Math.Min(100_000_000, new DriveInfo(drive).AvailableFreeSpace / 1024 / 1024);
                        commandStatus = "applied";
                    }
                    else if (command.Kind == "agent-recover-player")
                    {
                        // The restart runs only while the receipt's authorization stays active,
                        // renewing it through RenewDuringRestartAsync; losing authorization
                        // cancels the token passed to the restart.
                        await AgentAuthorizationGuard.ExecuteWhileActiveAsync(
                            identity.InstallationId,
                            reply.Receipt!,
                            async token => (await RenewDuringRestartAsync(token))?.Receipt,
                            token => RestartTrustedPlayerAsync(
                                agentPath,
                                playerPath,
                                productVersion,
                                temporaryUnsignedRelease,
                                trustedPlayerPaths,
                                token));
                        policy.RecordStart(DateTimeOffset.UtcNow);
                        commandStatus = "applied";
                    }
                    else if (command.Kind == "device-restart")
                    {
                        // Saved as "restarting" before the reboot is scheduled; if the machine
                        // goes down, the next agent finds this status and records it as "applied"
                        // at startup. After a normal return the status stays "restarting" and is
                        // saved again below.
                        commandStatus = "restarting";
                        AgentCommandReplayGuard.Save(
                            localResultPath,
                            new AgentCommandState(
                                lastCommandId,
                                commandStatus,
                                diskFreeMb,
                                lastCommandIssuedAtUtc));
                        await AgentAuthorizationGuard.ExecuteWhileActiveAsync(
                            identity.InstallationId,
                            reply.Receipt!,
                            async token => (await RenewDuringRestartAsync(token))?.Receipt,
                            ScheduleWindowsRestartAsync);
                    }
                    else commandStatus = "failed";
                }
                catch { commandStatus = "failed"; }
                // Records the final outcome; any exception from a command has already been turned
                // into "failed".
                AgentCommandReplayGuard.Save(
                    localResultPath,
                    new AgentCommandState(
                        lastCommandId,
                        commandStatus,
                        diskFreeMb,
                        lastCommandIssuedAtUtc));
            }
        }
    }
    catch (Exception exception)
    {
        try
        {
            // Only the exception type name is written, and a failure to write it is ignored so the
            // loop keeps running.
            Directory.CreateDirectory(SupportProtocol.Root);
            await File.WriteAllTextAsync(
                Path.Combine(SupportProtocol.Root, "agent-error.txt"),
                exception.GetType().Name);
        }
        catch
        {
        }
    }
    // With --once the agent performs a single pass and exits with code 0.
    if (args.Contains("--once")) break;
    await Task.Delay(TimeSpan.FromSeconds(20));
}
return 0;

// Matches player processes by name, requires the current session and a main module path in the
// allowed set; reading MainModule can throw, and that is treated as no match. Unmatched processes
// are disposed here, while a match is returned undisposed for the caller to own.
static Process? FindInstance(IReadOnlySet<string> allowedPaths)
{
    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("NORROVIO.Player.exe")))
    {
        try
        {
            if (process.SessionId == Process.GetCurrentProcess().SessionId
                && allowedPaths.Contains(Path.GetFullPath(process.MainModule?.FileName ?? "")))
                return process;
        }
        catch
        {
        }
        process.Dispose();
    }
    return null;
}

// The distribution is checked again right before launch, and the intentional-stop marker is
// cleared so later passes do not hold back restarts of this player.
static void StartTrustedPlayer(
    string trustedExecutable,
    string playerPath,
    string declaredVersion,
    TemporaryUnsignedReleasePolicy? temporaryUnsignedRelease)
{
    if (!SupportCommandFiles.TryValidatePlayerDistribution(
        trustedExecutable, playerPath, declaredVersion, temporaryUnsignedRelease,
        DateTimeOffset.UtcNow))
        throw new InvalidDataException("Installed Player distribution is not trusted.");
    PlayerAgentFiles.ClearIntentionalStop();
    if (Process.Start(new ProcessStartInfo(playerPath)
    {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(playerPath)!,
        CreateNoWindow = true
    }) is null) throw new IOException("Unable to start player.");
}

// If the lock file opens with no sharing, no helper holds it and the handle is closed at once; a
// sharing violation or denied access is read as a helper being present, and so is any other
// IOException.
static bool IsRestartHelperPresent()
{
    try
    {
        Directory.CreateDirectory(SupportProtocol.Root);
        using (new FileStream(
            Path.Combine(SupportProtocol.Root, "restart-helper.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            return false;
        }
    }
    catch (IOException)
    {
        return true;
    }
    catch (UnauthorizedAccessException)
    {
        return true;
    }
}

// Returns null without a credential token; the JSON body is built first, then the bearer token is
// set and the device proof is applied to the finished request.
static async Task<AgentReply?> SendAgentReplyAsync(
    HttpClient http,
    Guid installationId,
    bool playerRunning,
    bool playerResponsive,
    bool remoteConnected,
    int startsInWindow,
    int? diskFreeMb,
    string? commandId,
    string? commandStatus,
    CancellationToken token = default)
{
    var credentials = new SupportCredentialStore();
    if (string.IsNullOrEmpty(credentials.Token)) return null;
    using var request = new HttpRequestMessage(
        HttpMethod.Post,
        "https://support-panel.example/.netlify/functions/resenha-agent-device")
    {
        Content = JsonContent.Create(new
        {
            installationId,
            playerVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown",
            running = playerRunning,
            responsive = playerResponsive,
            remoteConnected,
            startsInWindow,
            diskFreeMb,
            commandId,
            commandStatus
        })
    };
    request.Headers.Authorization = new("Bearer", credentials.Token);
    using var deviceProof = new CngDeviceRequestProof();
    await deviceProof.ApplyAsync(request, installationId, credentials.Token, token);
    using var response = await http.SendAsync(request, token);
    // Server errors throw, so a 5xx reaches the caller's catch, while other failing statuses
    // return null.
    if ((int)response.StatusCode >= 500) response.EnsureSuccessStatusCode();
    return response.IsSuccessStatusCode
        ? await response.Content.ReadFromJsonAsync<AgentReply>(SupportProtocol.Json, token)
        : null;
}

// Asks the player to close its main window, allows 15 seconds, then kills its whole process tree;
// cancellation of the caller's token propagates rather than causing a kill. A new player is
// started even when none was running.
static async Task RestartTrustedPlayerAsync(
    string trustedExecutable,
    string playerPath,
    string declaredVersion,
    TemporaryUnsignedReleasePolicy? temporaryUnsignedRelease,
    IReadOnlySet<string> trustedPaths,
    CancellationToken token)
{
    token.ThrowIfCancellationRequested();
    if (FindInstance(trustedPaths) is { } process)
        using (process)
        {
            token.ThrowIfCancellationRequested();
            process.CloseMainWindow();
            using var graceful = CancellationTokenSource.CreateLinkedTokenSource(token);
            graceful.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await process.WaitForExitAsync(graceful.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(token);
                }
            }
        }
    token.ThrowIfCancellationRequested();
    StartTrustedPlayer(
        trustedExecutable,
        playerPath,
        declaredVersion,
        temporaryUnsignedRelease);
}

// Kills the matched player's process tree with no graceful close; returns quietly when none is
// found or it has already exited.
static async Task StopTrustedPlayerAsync(
    IReadOnlySet<string> trustedPaths, CancellationToken token)
{
    token.ThrowIfCancellationRequested();
    if (FindInstance(trustedPaths) is not { } process) return;
    using (process)
    {
        if (process.HasExited) return;
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync(token);
    }
}

// Schedules a reboot in 60 seconds through the system's shutdown.exe, then stays pending so the
// authorization guard can still cancel it; a non-zero exit within 5 seconds counts as refusal.
static async Task ScheduleWindowsRestartAsync(CancellationToken token)
{
    token.ThrowIfCancellationRequested();
    var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
    var shutdown = Path.Combine(system, "shutdown.exe");
    if (!File.Exists(shutdown)) throw new IOException("Windows shutdown utility unavailable.");
    var startInfo = new ProcessStartInfo(shutdown)
    {
        UseShellExecute = false,
        CreateNoWindow = true
    };
    foreach (var argument in new[] { "/r", "/t", "60", "/d", "p:4:1", "/c", "Reinício remoto autorizado pelo painel NORROVIO PLAYER" })
        startInfo.ArgumentList.Add(argument);
    using var process = Process.Start(startInfo) ?? throw new IOException("Unable to schedule restart.");
    // If the tool is still running after 5 seconds, no exit code is checked and the countdown wait
    // proceeds.
    process.WaitForExit(5000);
    if (process.HasExited && process.ExitCode != 0) throw new InvalidOperationException("Windows restart refused.");
    try
    {
        // 65 seconds covers the Windows 60-second countdown plus a
        // small completion margin.
        await Task.Delay(TimeSpan.FromSeconds(65), token);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
        // Authorization was lost before the countdown ended; cancel the
        // scheduled restart.
        AbortWindowsRestart();
        throw;
    }
}

// Runs shutdown.exe with /a to cancel a pending restart; returns silently when the tool is missing
// or cannot be started.
static void AbortWindowsRestart()
{
    var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
    var shutdown = Path.Combine(system, "shutdown.exe");
    if (!File.Exists(shutdown)) return;
    var startInfo = new ProcessStartInfo(shutdown)
    {
        UseShellExecute = false,
        CreateNoWindow = true
    };
    startInfo.ArgumentList.Add("/a");
    using var process = Process.Start(startInfo);
    if (process is null) return;
    process.WaitForExit(5000);
}
