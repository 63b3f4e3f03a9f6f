/*
 * Holds one special on-screen message: person, text, timing, animations, optional photo and
 * optional presentation settings. Validate checks the rules and returns the same instance, so it
 * can be chained after construction. EffectivePresentation gives the stored Presentation, or
 * builds one from the flat fields with fixed defaults.
 */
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
    int MessageSizePercent = 100,
    MessagePresentationSettings? Presentation = null)
{
    /// <summary>
    /// Inclusive bounds that Validate enforces on PhotoSizePercent and MessageSizePercent.
    /// </summary>
    public const int MinPhotoSizePercent = 15;
    public const int MaxPhotoSizePercent = 70;
    public const int MinMessageSizePercent = 50;
    public const int MaxMessageSizePercent = 200;

    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoPath);

    public SpecialScreenMessage Validate()
    {
        // Either text or a photo is enough; a whitespace-only message counts as empty.
        if (string.IsNullOrWhiteSpace(FinalMessage) && !HasPhoto)
            throw new ArgumentException("Informe uma mensagem ou selecione uma foto.");
        if (!string.IsNullOrWhiteSpace(FinalMessage) && FinalMessage.Length > 300)
            throw new ArgumentException("Informe uma mensagem de até 300 caracteres.");
        // Inclusive range: 5 and 60 pass, 4 or 61 throws.
        if (DurationSeconds is < 5 or > 60)
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds));
        // Only Custom messages may leave the person name blank.
        if (MessageType != SpecialMessageType.Custom && string.IsNullOrWhiteSpace(PersonName))
            throw new ArgumentException("Informe o nome da pessoa.");
        // Checks the disk when Validate runs, so a missing file fails validation.
        if (HasPhoto && !File.Exists(PhotoPath))
            throw new ArgumentException("A foto selecionada não foi encontrada.");
        if (PhotoSizePercent is < MinPhotoSizePercent or > MaxPhotoSizePercent)
            throw new ArgumentOutOfRangeException(nameof(PhotoSizePercent));
        if (MessageSizePercent is < MinMessageSizePercent or > MaxMessageSizePercent)
            throw new ArgumentOutOfRangeException(nameof(MessageSizePercent));
        // A null Presentation is skipped here; EffectivePresentation fills in defaults instead.
        Presentation?.Validate();
        return this;
    }

    /// <summary>
    /// Unknown Style or animation names fall back to "Elegante" or "Fade". The match is ordinal and
    /// case-sensitive, so "fade" becomes "Fade". Each read validates the result, and when
    /// Presentation is null each read builds a new instance.
    /// </summary>
    public MessagePresentationSettings EffectivePresentation => (Presentation ?? new MessagePresentationSettings(
        PositionMode,
        0.15,
        0.35,
        70d,
        PhotoPositionMode,
        0.3,
        0.2,
        PhotoSizePercent,
        MessageSizePercent,
        DurationSeconds,
        MessagePresentationSettings.Styles.Contains(Style, StringComparer.Ordinal) ? Style : "Elegante",
        MessagePresentationSettings.Animations.Contains(EntranceAnimation, StringComparer.Ordinal) ? EntranceAnimation : "Fade",
        MessagePresentationSettings.Animations.Contains(ExitAnimation, StringComparer.Ordinal) ? ExitAnimation : "Fade",
        "#06183B",
        "#FFFFFF",
        "#EF2E3A",
        88,
        18,
        24)).Validate();
}
