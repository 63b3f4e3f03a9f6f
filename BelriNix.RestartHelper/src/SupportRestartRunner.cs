/*
 * Restarts a running parent process for a recovery request named by a GUID and reports progress
 * through result files under a shared root. While holding an exclusive lock file, it reads and
 * validates the request and checks the target against the parent process. It then asks the parent
 * to close, kills it after 15 seconds if needed, and starts the executable with a health flag.
 * Each side-effecting step runs through an authorization check that can abort the run.
 */
using System.Diagnostics;
using System.Text.Json;
using BelriNix.Infrastructure.Online;
internal static class SupportRestartRunner
{
    public static async Task<int> RunAsync(string id)
    {
        // Only the hyphenated "D" GUID form passes, which keeps the id usable inside the file
        // names built below; returning 2 here skips the finally.
        if (!Guid.TryParseExact(id, "D", out _)) return 2;
        // Set once the claim file exists, so the catch writes a "failed" result only for runs that
        // were claimed.
        var claimed = false;
        try
        {
            Directory.CreateDirectory(SupportProtocol.Root);
            // FileShare.None makes a concurrent helper throw here while this one holds the lock
            // until the method returns.
            using var setupLock = new FileStream(Path.Combine(SupportProtocol.Root, "restart-helper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var request = JsonSerializer.Deserialize<SupportRestartRequest>(await File.ReadAllTextAsync(Path.Combine(SupportProtocol.Root, id + ".restart.json")), SupportProtocol.Json) ?? throw new InvalidDataException("Missing recovery request.");
            var command = SupportProtocol.Validate(request.Envelope, request.InstallationId, DateTimeOffset.UtcNow);
            if (command.Id != id || command.Kind != "restart-app") throw new InvalidDataException("Wrong recovery command.");
            using var parent = Process.GetProcessById(request.ParentPid);
            var executable = SupportRestartPolicy.ValidateTarget(request, AppContext.BaseDirectory, parent.MainModule?.FileName ?? "", parent.StartTime.ToUniversalTime().Ticks);
            if (!BelriNix.Infrastructure.Online.SupportRestartAuthorization.TryExecuteAuthorized(id, () =>
            {
                // CreateNew throws if the claim file already exists, so each command id can be
                // claimed once.
                using var claim = new FileStream(Path.Combine(SupportProtocol.Root, id + ".restart-claimed"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            })) throw new OperationCanceledException("Restart authorization revoked.");
            claimed = true;
            SupportCommandFiles.WriteResult(id, "restarting");
            if (!BelriNix.Infrastructure.Online.SupportRestartAuthorization.TryExecuteAuthorized(id, () => parent.CloseMainWindow())) throw new OperationCanceledException("Restart authorization revoked.");
            // The parent gets up to 15 seconds to exit after its window is asked to close, polled
            // every 100 ms.
            var gracefulLimit = DateTime.UtcNow.AddSeconds(15);
            while (!parent.HasExited && DateTime.UtcNow < gracefulLimit)
            {
                if (BelriNix.Infrastructure.Online.SupportRestartAuthorization.IsRevoked(id)) throw new OperationCanceledException("Restart authorization revoked.");
                await Task.Delay(100);
            }
            if (!parent.HasExited)
            {
                if (!BelriNix.Infrastructure.Online.SupportRestartAuthorization.TryExecuteAuthorized(id, () =>
                {
                    // The target is validated again just before Kill(true), which ends the whole
                    // process tree.
                    SupportRestartPolicy.ValidateTarget(request, AppContext.BaseDirectory, parent.MainModule?.FileName ?? "", parent.StartTime.ToUniversalTime().Ticks);
                    parent.Kill(true);
                })) throw new OperationCanceledException("Restart authorization revoked.");
                using var killed = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // If the process has not exited within 15 seconds, this throws and the catch
                // reports failure.
                await parent.WaitForExitAsync(killed.Token);
            }
            var healthPath = Path.Combine(SupportProtocol.Root, id + ".restart-healthy");
            // Removing an old marker ensures only the new process can signal health.
            if (File.Exists(healthPath)) File.Delete(healthPath);
            var info = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            info.ArgumentList.Add("--restart-health");
            info.ArgumentList.Add(id);
            Process? restartedProcess = null;
            if (!BelriNix.Infrastructure.Online.SupportRestartAuthorization.TryExecuteAuthorized(id, () =>
            {
                restartedProcess = Process.Start(info) ?? throw new IOException("Unable to restart player.");
            })) throw new OperationCanceledException("Restart authorization revoked.");
            // The null-forgiving operator relies on the authorized lambda having assigned the
            // process.
            using var restarted = restartedProcess!;
            // Success needs the health file within two minutes while the new process is still
            // running.
            var limit = DateTime.UtcNow.AddMinutes(2);
            while (!restarted.HasExited && !File.Exists(healthPath) && DateTime.UtcNow < limit) await Task.Delay(500);
            SupportCommandFiles.WriteResult(id, !restarted.HasExited && File.Exists(healthPath) ? "applied" : "failed");
            return 0;
        }
        catch (Exception exception)
        {
            // Only the exception type name is recorded.
            File.WriteAllText(Path.Combine(SupportProtocol.Root, "restart-error.txt"), exception.GetType().Name);
            if (claimed) SupportCommandFiles.WriteResult(id, "failed");
            return 1;
        }
        finally
        {
            // Authorization state is cleaned up after every attempt that got past the id check.
            if (Guid.TryParseExact(id, "D", out _)) BelriNix.Infrastructure.Online.SupportRestartAuthorization.Cleanup(id);
        }
    }
}
