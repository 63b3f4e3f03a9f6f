/*
 * Immutable settings record; every parameter has a default, so it can be built with none.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Timeout and polling values are whole seconds.
/// </summary>
public sealed record MessagesConfig(
    bool Enabled = true,
    string PublicFormBaseUrl = "https://www.player-messages.example/mensagem/",
    string FunctionsBaseUrl = "https://www.player-messages.example/.netlify/functions",
    int RequestTimeoutSeconds = 15,
    int PollingIntervalSeconds = 10);
