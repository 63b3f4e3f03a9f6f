/*
 * Keeps startup exclusive across processes by opening a lock file with FileShare.None, retrying
 * every 100 ms for about a minute while another process holds it. The gate stays held until the
 * caller disposes the returned stream.
 */
using BelriNix.Infrastructure;

namespace BelriNix.Infrastructure;

public static class ProductStartupGate
{
    public static async Task<FileStream> AcquireAsync(string? localRoot = null, CancellationToken cancellationToken = default)
    {
        var root = localRoot ?? ProductDataPaths.ConfigurationRoot;
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, ".product-startup.lock");
        var deadline = DateTime.UtcNow.AddMinutes(1);
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Past the deadline the filter stops matching, so the IOException itself escapes.
                // TimeoutException comes only when the deadline passes during a delay.
                await Task.Delay(100, cancellationToken);
            }
        }
        while (DateTime.UtcNow < deadline);
        throw new TimeoutException("Product startup migration gate timed out.");
    }
}
