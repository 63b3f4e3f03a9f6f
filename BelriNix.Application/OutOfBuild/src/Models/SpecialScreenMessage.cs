/*
 * Holds one scheduled on-screen message with its text, optional photo, display settings, repeat
 * schedule and status timestamps. Validate throws on the first broken content or range rule, and
 * otherwise returns the same instance so it can be chained.
 */
using System;

namespace BelriNix.Application.Models;

public sealed record SpecialScreenMessage(
    Guid Id,
    string PersonName,
    string Salutation,
    string CustomSalutation,
    SpecialMessageType MessageType,
    string MessageTemplate,
    string FinalMessage,
    string Style,
    string PositionMode,
    int DurationSeconds,
    string EntranceAnimation,
    string ExitAnimation,
    string LogoId,
    bool ShowToastAnimation,
    DateTimeOffset? ScheduledAt,
    int RepeatCount,
    int RepeatIntervalMinutes,
    SpecialMessageStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DisplayedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? FailureReason = null,
    string? PhotoPath = null,
    string PhotoPositionMode = "Centro da tela",
    int PhotoSizePercent = 40,
    int MessageSizePercent = 100)
{
    /// <summary>
    /// Validate treats these bounds as inclusive, so 15 and 70 pass while 14 or 71 throw.
    /// </summary>
    public const int MinPhotoSizePercent = 15;
    public const int MaxPhotoSizePercent = 70;
    public const int MinMessageSizePercent = 50;
    public const int MaxMessageSizePercent = 200;

    /// <summary>
    /// A whitespace-only path counts as no photo, so Validate skips the file check.
    /// </summary>
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoPath);

    public SpecialScreenMessage Validate()
    {
        // Either text or a photo must be present, so a photo with an empty message is accepted.
        if (string.IsNullOrWhiteSpace(FinalMessage) && !HasPhoto)
        {
            throw new ArgumentException("Informe uma mensagem ou selecione uma foto.");
        }

        // Length is counted in UTF-16 chars, so 300 is allowed and 301 throws.
        if (!string.IsNullOrWhiteSpace(FinalMessage) && FinalMessage.Length > 300)
        {
            throw new ArgumentException("Informe uma mensagem de até 300 caracteres.");
        }

        // Inclusive range, so 5 and 60 seconds both pass.
        if (DurationSeconds is < 5 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds));
        }

        // Only Custom messages may leave the person's name empty.
        if (MessageType != SpecialMessageType.Custom && string.IsNullOrWhiteSpace(PersonName))
        {
            throw new ArgumentException("Informe o nome da pessoa.");
        }

        // Reads the file system, so the result depends on the disk at call time.
        if (HasPhoto && !System.IO.File.Exists(PhotoPath))
        {
            throw new ArgumentException("A foto selecionada não foi encontrada.");
        }

        if (PhotoSizePercent is < MinPhotoSizePercent or > MaxPhotoSizePercent)
        {
            throw new ArgumentOutOfRangeException(nameof(PhotoSizePercent));
        }

        if (MessageSizePercent is < MinMessageSizePercent or > MaxMessageSizePercent)
        {
            throw new ArgumentOutOfRangeException(nameof(MessageSizePercent));
        }

        return this;
    }
}
