/*
 * Defines the versioned JSON envelope exchanged with the YouTube player. Outgoing commands are
 * built by YouTubeCommand.Create and checked in SerializeCommand, while incoming events, responses
 * and errors are parsed in TryParseIncoming. Both paths go through ValidateEnvelope, which checks
 * the version, request id, payload presence and name allow-lists. Only outgoing commands also get
 * the per-command payload checks in ValidatePayload. Each failure is an ArgumentException whose
 * message is an error code, and TryParseIncoming hands that code back as its error.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BelriNix.Player.Windows.YouTube;

public sealed record YouTubeCommand(int ProtocolVersion, string Type, string Name, string RequestId, JsonElement Payload)
{
    /// <summary>
    /// The request id is a 32-character hex Guid, within the 64-character limit, and a null payload
    /// becomes an empty object so PAYLOAD_REQUIRED cannot fire. CamelCase serialization makes
    /// property names match what ValidatePayload looks up.
    /// </summary>
    public static YouTubeCommand Create(string name, object? payload = null)
        => new(YouTubeMessageProtocol.CurrentVersion, "command", name, Guid.NewGuid().ToString("N"), JsonSerializer.SerializeToElement(payload ?? new { }, YouTubeMessageProtocol.SerializerOptions));
}

/// <summary>
/// RequestId is nullable here, but ValidateEnvelope still rejects a blank or missing value.
/// </summary>
public sealed record YouTubeEvent(int ProtocolVersion, string Type, string Name, string? RequestId, JsonElement Payload);

public sealed class YouTubeEventArgs(YouTubeEvent message) : EventArgs
{
    public YouTubeEvent Message { get; } = message;
}

public static class YouTubeMessageProtocol
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// The limit is measured in UTF-8 bytes, not characters.
    /// </summary>
    public const int MaximumMessageBytes = 32 * 1024;

    private static readonly HashSet<string> AllowedCommands = new(StringComparer.Ordinal)
    {
        "initialize", "loadVideo", "loadPlaylist", "loadPlaylistItem", "play", "pause",
        "setVolume", "getState", "getCurrentTime", "seek", "nextVideo", "setLayout",
        "reload"
    };

    private static readonly HashSet<string> AllowedEvents = new(StringComparer.Ordinal)
    {
        "ready", "playing", "paused", "buffering", "ended", "error", "videoChanged", "stateChanged"
    };

    /// <summary>
    /// Responses and errors carry the name of the command they answer and are checked against
    /// AllowedCommands; events are checked against AllowedEvents.
    /// </summary>
    private static readonly HashSet<string> AllowedIncomingTypes = new(StringComparer.Ordinal)
    {
        "event", "response", "error"
    };

    /// <summary>
    /// Web defaults make property matching case-insensitive on read, and camelCase produces names
    /// such as requestId on write.
    /// </summary>
    internal static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string SerializeCommand(YouTubeCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // An invalid command throws an ArgumentException carrying the error code instead of
        // returning false.
        ValidateEnvelope(command.ProtocolVersion, command.Type, command.Name, command.RequestId, command.Payload, incoming: false);
        return JsonSerializer.Serialize(command, SerializerOptions);
    }

    public static bool TryParseIncoming(string json, out YouTubeEvent? message, out string? error)
    {
        message = null;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "MESSAGE_EMPTY";
            return false;
        }

        // The size is checked before deserializing; 20,000 two-byte characters make 40,000 bytes
        // and are rejected without being parsed.
        if (Encoding.UTF8.GetByteCount(json) > MaximumMessageBytes)
        {
            error = "MESSAGE_TOO_LARGE";
            return false;
        }

        try
        {
            // A JSON null literal deserializes to null and is reported as MESSAGE_INVALID.
            var parsed = JsonSerializer.Deserialize<YouTubeEvent>(json, SerializerOptions);
            if (parsed is null)
            {
                error = "MESSAGE_INVALID";
                return false;
            }

            // A missing payload property leaves a default JsonElement of kind Undefined, which
            // ValidateEnvelope rejects.
            ValidateEnvelope(parsed.ProtocolVersion, parsed.Type, parsed.Name, parsed.RequestId, parsed.Payload, incoming: true);
            message = parsed;
            return true;
        }
        catch (JsonException)
        {
            error = "MESSAGE_INVALID_JSON";
            return false;
        }
        catch (ArgumentException ex)
        {
            // The exception message is the error code itself, e.g. EVENT_NOT_ALLOWED.
            error = ex.Message;
            return false;
        }
    }

    private static void ValidateEnvelope(int version, string type, string name, string? requestId, JsonElement payload, bool incoming)
    {
        if (version != CurrentVersion)
        {
            throw new ArgumentException("PROTOCOL_VERSION_UNSUPPORTED");
        }

        // This runs before the type and name checks, so a message with both a bad request id and a
        // bad name reports REQUEST_ID_INVALID.
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
        {
            throw new ArgumentException("REQUEST_ID_INVALID");
        }

        // A missing payload and a JSON null payload are both refused; any other kind passes for
        // incoming messages.
        if (payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new ArgumentException("PAYLOAD_REQUIRED");
        }

        if (incoming)
        {
            if (!AllowedIncomingTypes.Contains(type))
            {
                throw new ArgumentException("MESSAGE_TYPE_NOT_ALLOWED");
            }

            if (type == "event" && !AllowedEvents.Contains(name))
            {
                throw new ArgumentException("EVENT_NOT_ALLOWED");
            }

            if ((type == "response" || type == "error") && !AllowedCommands.Contains(name))
            {
                throw new ArgumentException("RESPONSE_NAME_NOT_ALLOWED");
            }
        }
        else
        {
            if (type != "command" || !AllowedCommands.Contains(name))
            {
                throw new ArgumentException("COMMAND_NOT_ALLOWED");
            }
        }

        // For incoming messages only the payload's presence is checked, not its contents.
        if (!incoming)
        {
            ValidatePayload(name, payload);
        }
    }

    private static void ValidatePayload(string name, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        if (name == "loadVideo" && (!TryGetString(payload, "videoId", out var videoId) || !YouTubeIdValidator.IsValidVideoId(videoId)))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        // loadPlaylist uses IsLoadablePlaylistId and so refuses RD mixes, while loadPlaylistItem
        // accepts them through IsValidPlaylistId.
        if (name == "loadPlaylist" && (!TryGetString(payload, "playlistId", out var playlistId) || !YouTubeIdValidator.IsLoadablePlaylistId(playlistId)))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        if (name == "loadPlaylistItem" &&
            (!TryGetString(payload, "playlistId", out var itemPlaylistId) || !YouTubeIdValidator.IsValidPlaylistId(itemPlaylistId) ||
             !TryGetString(payload, "videoId", out var itemVideoId) || !YouTubeIdValidator.IsValidVideoId(itemVideoId)))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        // Volume must be an integral JSON number from 0 to 100 inclusive; 50.5 fails TryGetInt32
        // and 101 fails the range check.
        if (name == "setVolume" && (!TryGetInt32(payload, "volume", out var volume) || volume < 0 || volume > 100))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        // Any non-negative number is accepted, fractions included: 12.5 passes and -1 fails.
        if (name == "seek" && (!payload.TryGetProperty("seconds", out var seconds) || !seconds.TryGetDouble(out var value) || value < 0))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }

        // Both mode and focus are required and matched case-sensitively against fixed lists.
        if (name == "setLayout" && (!TryGetString(payload, "mode", out var mode) ||
                                      mode is not ("Uniform" or "UniformToFill" or "Stretch" or "Original" or "Custom") ||
                                      !TryGetString(payload, "focus", out var focus) ||
                                      focus is not ("Center" or "Left" or "Right" or "Top" or "Bottom" or "Custom")))
        {
            throw new ArgumentException("PAYLOAD_INVALID");
        }
    }

    /// <summary>
    /// A null from GetString becomes an empty string; the trailing is-not-null test always holds
    /// and serves only to run the assignment inside the condition.
    /// </summary>
    private static bool TryGetString(JsonElement payload, string property, out string value)
    {
        value = string.Empty;
        return payload.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               (value = element.GetString() ?? string.Empty) is not null;
    }

    /// <summary>
    /// Non-integral numbers and values outside the Int32 range fail.
    /// </summary>
    private static bool TryGetInt32(JsonElement payload, string property, out int value)
    {
        value = 0;
        return payload.TryGetProperty(property, out var element) && element.TryGetInt32(out value);
    }
}
