/*
 * Defers cleanup of WebView2 data and other local residue to a later call. The request methods
 * only write a timestamped marker file under the local data root. ApplyPendingReset then acts on
 * whichever markers exist. A reset deletes the WebView2 user data folder. A safe cleanup also
 * removes cached message images, player and application logs, and root temp files. Deletion throws
 * if a WebView still holds the files, so ApplyPendingReset must run while none does. Markers are
 * removed only after their work succeeds, so a failed attempt is retried on the next call.
 */
using System;
using System.IO;
using BelriNix.Infrastructure;

namespace BelriNix.Player.Windows.YouTube;

public static class WebView2CacheMaintenance
{
    private const string ResetMarkerFileName = "reset-webview2-cache.pending";
    private const string SafeCleanupMarkerFileName = "safe-system-cleanup.pending";

    public static string UserDataFolder => Path.Combine(ProductDataPaths.LocalRoot, "webview2");

    private static string ResetMarkerPath => Path.Combine(ProductDataPaths.LocalRoot, ResetMarkerFileName);

    private static string SafeCleanupMarkerPath => Path.Combine(ProductDataPaths.LocalRoot, SafeCleanupMarkerFileName);

    public static void RequestReset()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ResetMarkerPath)!);
        // The timestamp is informational; ApplyPendingReset only checks whether the file exists.
        File.WriteAllText(ResetMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
    }

    public static void RequestSafeSystemCleanup()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SafeCleanupMarkerPath)!);
        File.WriteAllText(SafeCleanupMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
    }

    public static void ApplyPendingReset()
    {
        var resetRequested = File.Exists(ResetMarkerPath);
        var safeCleanupRequested = File.Exists(SafeCleanupMarkerPath);
        if (!resetRequested && !safeCleanupRequested)
        {
            return;
        }

        try
        {
            // Either request wipes the WebView2 user data folder.
            if ((resetRequested || safeCleanupRequested) && Directory.Exists(UserDataFolder))
            {
                Directory.Delete(UserDataFolder, recursive: true);
            }

            if (safeCleanupRequested)
            {
                ApplySafeResidueCleanup();
            }

            // Markers are deleted only after every deletion above succeeded; an earlier exception
            // leaves both markers for the next call.
            if (resetRequested)
            {
                File.Delete(ResetMarkerPath);
            }

            if (safeCleanupRequested)
            {
                File.Delete(SafeCleanupMarkerPath);
            }
        }
        catch (IOException)
        {
            // The WebView may still be running on the next boot; keep the marker and retry safely later.
        }
        catch (UnauthorizedAccessException)
        {
            // The WebView may still be running on the next boot; keep the marker and retry safely later.
        }
    }

    /// <summary>
    /// Any exception here propagates to ApplyPendingReset, which then keeps both markers.
    /// </summary>
    private static void ApplySafeResidueCleanup()
    {
        var localRoot = ProductDataPaths.LocalRoot;
        DeleteDirectoryIfPresent(Path.Combine(localRoot, "cache", "message-images"));
        DeleteFilesIfPresent(Path.Combine(localRoot, "logs"), "player-*.jsonl");
        DeleteFilesIfPresent(Path.Combine(localRoot, "logs"), "application-*.log");
        DeleteFilesIfPresent(localRoot, "*.tmp");
    }

    private static void DeleteDirectoryIfPresent(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private static void DeleteFilesIfPresent(string directory, string pattern)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // TopDirectoryOnly: a matching file in a subfolder, such as logs/archive/player-1.jsonl,
        // is left alone.
        foreach (var filePath in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
        {
            File.Delete(filePath);
        }
    }
}
