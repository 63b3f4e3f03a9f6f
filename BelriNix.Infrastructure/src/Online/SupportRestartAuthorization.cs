using System.Diagnostics;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Lets the player revoke a support restart that the helper process is carrying out. The
/// revocation is a marker file in the support folder, and each authorized step of the helper runs
/// under a per-command lock file, so a revocation lands either before a step or after it.
/// </summary>
public static class SupportRestartAuthorization
{
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(10);

    /// <summary>Starts a restart command with a fresh authorization.</summary>
    public static void Reset(string commandId) => WithLock(commandId, () => DeleteIfExists(RevokedPath(commandId)));

    public static void Revoke(string commandId)
        => WithLock(commandId, () => DurableFile.WriteAllTextAtomic(RevokedPath(commandId), DateTimeOffset.UtcNow.ToString("O")));

    public static bool IsRevoked(string commandId) => File.Exists(RevokedPath(commandId));

    /// <summary>
    /// Runs the step only while the command is not revoked; returns false without running it
    /// otherwise.
    /// </summary>
    public static bool TryExecuteAuthorized(string commandId, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var executed = false;
        WithLock(commandId, () =>
        {
            if (IsRevoked(commandId)) return;
            action();
            executed = true;
        });
        return executed;
    }

    /// <summary>Removes the command's marker and lock files once the restart has ended.</summary>
    public static void Cleanup(string commandId)
    {
        foreach (var path in new[] { RevokedPath(commandId), LockPath(commandId) })
        {
            try { DeleteIfExists(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("RESTART_AUTHORIZATION_CLEANUP_FAILED: {0}", exception.GetType().Name);
            }
        }
    }

    private static void WithLock(string commandId, Action action)
    {
        var path = LockPath(commandId);
        Directory.CreateDirectory(SupportProtocol.Root);
        var deadline = DateTime.UtcNow + LockWait;
        while (true)
        {
            FileStream? handle = null;
            try
            {
                handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
                continue;
            }

            using (handle)
            {
                action();
                return;
            }
        }
    }

    private static string RevokedPath(string commandId) => Path.Combine(SupportProtocol.Root, ValidId(commandId) + ".restart-revoked");

    private static string LockPath(string commandId) => Path.Combine(SupportProtocol.Root, ValidId(commandId) + ".restart-authorization.lock");

    // Only a GUID may name a file here, so an id cannot reach outside the support folder.
    private static string ValidId(string commandId)
        => Guid.TryParseExact(commandId, "D", out _) ? commandId : throw new ArgumentException("Invalid restart command id.", nameof(commandId));

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
