/*
 * Lazily creates one WebView2 environment and returns the same cached task to every caller, so all
 * WebViews share one setup and user data folder.
 */
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.IO;
using BelriNix.Infrastructure;

namespace BelriNix.Player.Windows.YouTube;

public static class SharedWebView2Environment
{
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// The first call starts creation; later calls get that same task, whether pending, completed
    /// or faulted.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync()
        => _environment ??= CreateAsync();

    private static Task<CoreWebView2Environment> CreateAsync()
    {
        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
        };

        var userDataFolder = WebView2CacheMaintenance.UserDataFolder;
        Directory.CreateDirectory(userDataFolder);

        return CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: userDataFolder,
            options: options);
    }
}
