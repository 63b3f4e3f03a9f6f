/*
 * Builds the online licensing configuration from an optional online-license.json file, always
 * through OnlineLicenseConfig.Official, so the file can only switch networking and set the request
 * timeout. A missing file or malformed JSON yields networking on with a 15-second timeout.
 */
using System.Text.Json;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public static class OnlineLicenseConfigLoader
{
    public static string DefaultConfigurationRoot => ProductDataPaths.ConfigurationRoot;

    public static OnlineLicenseConfig Load(string? configurationRoot = null)
    {
        var root = configurationRoot ?? DefaultConfigurationRoot;
        // An explicit root is used as given; only the default root goes through the shared
        // resolver.
        var path = configurationRoot is null
            ? ProductDataPaths.ResolveConfigurationFile("online-license.json")
            : Path.Combine(root, "online-license.json");
        if (!File.Exists(path))
        {
            return OnlineLicenseConfig.Official(networkEnabled: true, requestTimeoutSeconds: 15);
        }

        try
        {
            var local = JsonSerializer.Deserialize<LocalOptions>(File.ReadAllText(path), SerializerOptions);
            // Accepts 5 to 120 seconds; a missing or out-of-range value such as 3 or 300 becomes
            // 15.
            var timeout = local?.RequestTimeoutSeconds is >= 5 and <= 120 ? local.RequestTimeoutSeconds.Value : 15;
            // The local per-user JSON is not a trust anchor: the canonical server is fixed in code.
            return OnlineLicenseConfig.Official(
                networkEnabled: local?.Enabled is null || local.Enabled.Value,
                requestTimeoutSeconds: timeout);
        }
        catch (JsonException)
        {
            return OnlineLicenseConfig.Official(networkEnabled: true, requestTimeoutSeconds: 15);
        }
    }

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private sealed record LocalOptions(bool? Enabled = null, int? RequestTimeoutSeconds = null);

}
