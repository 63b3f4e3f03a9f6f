/*
 * Runs beside the Player and Agent executables and either launches a pending Player installer
 * silently or finalizes an update once the new Player is installed. Both entry points first
 * require that the helper's own path is the expected helper path in its directory and that the
 * agent/player pair passes CanonicalInstallationPolicy, returning 2 otherwise. RunAsync then
 * checks running processes, reads the installed Player version, loads and verifies any pending
 * update through PlayerAutomaticUpdate, marks it installing and starts the installer from
 * PlayerAutomaticUpdate.Root. The listed exception types become exit code 1 instead of
 * propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Identity;
using BelriNix.Infrastructure.Online;

internal static class AutomaticUpdateRunner
{
    /// <summary>
    /// Exit codes: 0 when nothing is pending, an installer is already running, or the installer was
    /// launched; 1 on a handled failure; 2 on a location mismatch; 3 while the Player runs; 4 when
    /// the Player version is unusable.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        try
        {
            var helperPath = Environment.ProcessPath
                             ?? throw new IOException("Helper path unavailable.");
            var directory = AppContext.BaseDirectory;
            var playerPath = Path.GetFullPath(Path.Combine(directory, "NORROVIO.Player.exe"));
            var agentPath = Path.GetFullPath(Path.Combine(directory, "NORROVIO.Player.Agent.exe"));
            var expectedHelper = Path.GetFullPath(Path.Combine(
                directory,
                "NORROVIO.Player.RestartHelper.exe"));
            // Both paths are fully normalized and compared case-insensitively, so a helper started
            // from any other folder stops here.
            if (!Path.GetFullPath(helperPath)
                .Equals(expectedHelper, StringComparison.OrdinalIgnoreCase)
                || !CanonicalInstallationPolicy
                .IsCanonicalAgentDistribution(agentPath, playerPath))
                return 2;
            // This runs before the process checks, so it happens even when the method later
            // returns 3 or 0.
            PlayerAutomaticUpdate.CleanupInstallerWithoutEnvelope();
            // No installer is started while the Player from this directory is running.
            if (IsCanonicalPlayerRunning(playerPath)) return 3;
            // Keeps a second installer from starting while one from InstallerPath is still alive.
            if (IsPendingInstallerRunning()) return 0;
            var identityService = new InstallationIdentityService();
            var identity = await identityService.GetOrCreateAsync(default)
                .ConfigureAwait(false);
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(playerPath)
                    .FileVersion, out var version) || version.Build < 0)
                return 4;
            var pending = PlayerAutomaticUpdate.LoadPending(
                identity.InstallationId,
                version.ToString(3),
                DateTimeOffset.UtcNow);
            if (!pending.HasValue) return 0;
            var unsignedReleasePolicy = TemporaryUnsignedReleasePolicy.FromAssembly(
                Assembly.GetEntryAssembly());
            // Verification precedes MarkInstalling, so if it throws one of the filtered exceptions
            // nothing is marked and the catch returns 1.
            PlayerAutomaticUpdate.VerifyInstaller(
                pending.Value.Update,
                helperPath,
                unsignedReleasePolicy,
                DateTimeOffset.UtcNow);
            PlayerAutomaticUpdate.MarkInstalling(pending.Value.Update.Version);
            // ArgumentList passes each switch as its own argument; no shell is used and no window
            // is created.
            var startInfo = new ProcessStartInfo(PlayerAutomaticUpdate.InstallerPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = PlayerAutomaticUpdate.Root
            };
            foreach (var argument in new[]
                         { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/SP-" })
                startInfo.ArgumentList.Add(argument);
            // A null start result is turned into an IOException so it goes through the same
            // error-recording path, after MarkInstalling has already run.
            if (Process.Start(startInfo) is null) throw new IOException(
                "Unable to start Player installer.");
            return 0;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or System.ComponentModel.Win32Exception
            or CryptographicException)
        {
            // Only the exception type name is written; any failure while recording it is swallowed
            // so the caller still receives 1.
            try
            {
                Directory.CreateDirectory(PlayerAutomaticUpdate.Root);
                File.WriteAllText(Path.Combine(
                    PlayerAutomaticUpdate.Root,
                    "last-update-error.txt"), exception.GetType().Name);
            }
            catch
            {
            }
            return 1;
        }
    }

    /// <summary>
    /// Hands the installed Player's FileVersion string to CompleteIfInstalled; a missing version
    /// becomes InvalidDataException and so exit code 1. No running-process checks are made here.
    /// </summary>
    public static int Complete()
    {
        try
        {
            var helperPath = Path.GetFullPath(Environment.ProcessPath
                ?? throw new IOException("Helper path unavailable."));
            var directory = AppContext.BaseDirectory;
            var playerPath = Path.GetFullPath(Path.Combine(directory, "NORROVIO.Player.exe"));
            var agentPath = Path.GetFullPath(Path.Combine(directory, "NORROVIO.Player.Agent.exe"));
            var expectedHelper = Path.GetFullPath(Path.Combine(
                directory,
                "NORROVIO.Player.RestartHelper.exe"));
            if (!helperPath.Equals(expectedHelper, StringComparison.OrdinalIgnoreCase)
                || !CanonicalInstallationPolicy
                .IsCanonicalAgentDistribution(agentPath, playerPath))
                return 2;
            PlayerAutomaticUpdate.CompleteIfInstalled(FileVersionInfo
                .GetVersionInfo(playerPath).FileVersion
                ?? throw new InvalidDataException(
                    "Installed Player version is unavailable."));
            return 0;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or SecurityException)
        {
            // Failures are traced by exception type name only.
            Trace.TraceError(
                "UPDATE_COMPLETION_FAILED: {0}",
                exception.GetType().Name);
            return 1;
        }
    }

    /// <summary>
    /// Matches candidates by the process name taken from InstallerPath, then confirms the full
    /// main-module path. A process whose module cannot be read counts as running, so uncertainty
    /// blocks a new launch instead of risking two installers.
    /// </summary>
    private static bool IsPendingInstallerRunning()
    {
        var expected = Path.GetFullPath(PlayerAutomaticUpdate.InstallerPath);
        // Each Process is disposed by the using, including when returning early.
        foreach (var process in Process.GetProcessesByName(
                     Path.GetFileNameWithoutExtension(expected)))
            using (process)
                try
                {
                    if (!process.HasExited
                        && Path.GetFullPath(process.MainModule?.FileName ?? "")
                            .Equals(expected, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception exception) when (
                    exception is System.ComponentModel.Win32Exception
                    or InvalidOperationException
                    or NotSupportedException)
                {
                    return true;
                }

        return false;
    }

    /// <summary>
    /// Same matching scheme against the Player path; an unreadable process counts as running, which
    /// makes RunAsync return 3.
    /// </summary>
    private static bool IsCanonicalPlayerRunning(string expectedPath)
    {
        foreach (var process in Process.GetProcessesByName(
                     Path.GetFileNameWithoutExtension(
                         "NORROVIO.Player.exe")))
            using (process)
                try
                {
                    if (!process.HasExited
                        && Path.GetFullPath(process.MainModule?.FileName ?? "")
                            .Equals(expectedPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception exception) when (
                    exception is System.ComponentModel.Win32Exception
                    or InvalidOperationException
                    or NotSupportedException)
                {
                    return true;
                }

        return false;
    }
}
