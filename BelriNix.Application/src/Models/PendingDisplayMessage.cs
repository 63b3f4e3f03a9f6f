/*
 * Immutable record pairing a message id and text with an optional sender name.
 */
using System;

namespace BelriNix.Application.Models;

public sealed record PendingDisplayMessage(
    Guid Id,
    string? SenderName,
    string Text);
