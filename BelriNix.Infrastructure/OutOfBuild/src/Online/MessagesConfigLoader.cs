/*
 * Reads the messages settings from a messages.json file and falls back to one built-in default
 * set, enabled with a 15-second request timeout and at most 10 requests per minute, when the file
 * is absent, deserializes to null, or holds malformed JSON.
 */
using System.Text.Json;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public static class MessagesConfigLoader
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so a file key such as "publicUrl"
    /// binds to PublicUrl.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public static string DefaultConfigurationRoot => ProductDataPaths.ConfigurationRoot;

    public static MessagesConfig Load(string? configurationRoot = null)
    {
        var root = configurationRoot ?? DefaultConfigurationRoot;
        // Without an explicit root, the file location comes from ProductDataPaths' own lookup, so
        // root only matters when a caller passes one.
        var path = configurationRoot is null
            ? ProductDataPaths.ResolveConfigurationFile("messages.json")
            : Path.Combine(root, "messages.json");
        if (!File.Exists(path))
        {
            return new MessagesConfig(
                Enabled: true,
                PublicUrl: "https://www.site.example/mensagem/",
                FunctionsUrl: "https://www.site.example/.netlify/functions",
                RequestTimeoutSeconds: 15,
                MaxRequestsPerMinute: 10);
        }

        try
        {
            return JsonSerializer.Deserialize<MessagesConfig>(File.ReadAllText(path), SerializerOptions)
                ?? new MessagesConfig(
                    Enabled: true,
                    PublicUrl: "https://www.site.example/mensagem/",
                    FunctionsUrl: "https://www.site.example/.netlify/functions",
                    RequestTimeoutSeconds: 15,
                    MaxRequestsPerMinute: 10);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, so I/O errors from reading an existing file still
            // reach the caller.
            return new MessagesConfig(
                Enabled: true,
                PublicUrl: "https://www.site.example/mensagem/",
                FunctionsUrl: "https://www.site.example/.netlify/functions",
                RequestTimeoutSeconds: 15,
                MaxRequestsPerMinute: 10);
        }
    }
}
