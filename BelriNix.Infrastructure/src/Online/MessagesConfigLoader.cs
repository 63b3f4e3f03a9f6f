/*
 * Reads messages.json from an explicit root or from the resolved product configuration file. It
 * falls back to enabled, a 15-second timeout and 10-second polling when the file is missing or is
 * not valid JSON.
 */
using System.Text.Json;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public static class MessagesConfigLoader
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so enabled binds to Enabled.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public static string DefaultConfigurationRoot => ProductDataPaths.ConfigurationRoot;

    public static MessagesConfig Load(string? configurationRoot = null)
    {
        var root = configurationRoot ?? DefaultConfigurationRoot;
        var path = configurationRoot is null
            ? ProductDataPaths.ResolveConfigurationFile("messages.json")
            : Path.Combine(root, "messages.json");
        if (!File.Exists(path))
            return new(Enabled: true, RequestTimeoutSeconds: 15, PollingIntervalSeconds: 10);

        try
        {
            var raw = JsonSerializer.Deserialize<LocalOptions>(
                File.ReadAllText(path),
                SerializerOptions);
            // Each value falls back on its own: a timeout of 3 becomes 15, and polling must be 5
            // to 300 seconds. A JSON null document yields all the defaults.
            var timeout = raw?.RequestTimeoutSeconds is >= 5 and <= 120
                ? raw.RequestTimeoutSeconds.Value
                : 15;
            var polling = raw?.PollingIntervalSeconds is >= 5 and <= 300
                ? raw.PollingIntervalSeconds.Value
                : 10;
            return new MessagesConfig(raw?.Enabled ?? true, timeout, polling);
        }
        catch (JsonException)
        {
            return new(Enabled: true, RequestTimeoutSeconds: 15, PollingIntervalSeconds: 10);
        }
    }

    // Accepts the published `{ "enabled": true }` shape.
    private sealed record LocalOptions(
        bool? Enabled = null,
        int? RequestTimeoutSeconds = null,
        int? PollingIntervalSeconds = null);
}
