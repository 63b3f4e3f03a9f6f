/*
 * Describes a free-text screen message, optionally with a photo, and maps it onto a
 * SpecialScreenMessage. Validate enforces the input rules and returns the same instance for
 * chaining; ComposePlainText validates before collapsing whitespace. ToLegacyScreenMessage fills
 * the legacy fields with fixed values and relies on that record's Validate.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Modelo de exibição de mensagens livres, adaptado ao SpecialScreenMessage sem alterar a entidade central do player.
/// </summary>
public sealed record DisplayMessage(
    Guid Id,
    string MessageText,
    string Style,
    string Position,
    int DurationSeconds,
    DisplayMessageStatus Status,
    DisplayMessageSource Source,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DisplayedAtUtc = null,
    string? PhotoPath = null,
    string? PhotoPosition = "Centro da tela",
    int PhotoSizePercent = 40,
    int MessageSizePercent = 100,
    MessagePresentationSettings? Presentation = null)
{
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoPath);

    public DisplayMessage Validate()
    {
        if (string.IsNullOrWhiteSpace(MessageText) && !HasPhoto)
            throw new ArgumentException("Informe a mensagem ou selecione uma foto.", nameof(MessageText));
        // The limit counts trimmed text before whitespace is collapsed, so "a   b" counts 5
        // characters though it becomes "a b".
        if (!string.IsNullOrWhiteSpace(MessageText) && MessageText.Trim().Length > 300)
            throw new ArgumentException("Mensagem permite no máximo 300 caracteres.", nameof(MessageText));
        // Bounds are inclusive: 5 and 60 pass, 4 or 61 throw.
        if (DurationSeconds is < 5 or > 60)
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds));
        // The disk check runs on every call, so a message can pass once and fail later if the file
        // is removed.
        if (HasPhoto && !File.Exists(PhotoPath))
            throw new ArgumentException("A foto selecionada não foi encontrada.", nameof(PhotoPath));
        if (PhotoSizePercent is < SpecialScreenMessage.MinPhotoSizePercent or > SpecialScreenMessage.MaxPhotoSizePercent)
            throw new ArgumentOutOfRangeException(nameof(PhotoSizePercent));
        if (MessageSizePercent is < SpecialScreenMessage.MinMessageSizePercent or > SpecialScreenMessage.MaxMessageSizePercent)
            throw new ArgumentOutOfRangeException(nameof(MessageSizePercent));
        return this;
    }

    public string ComposePlainText()
    {
        Validate();
        // With a photo and blank text, this returns an empty string.
        return Normalize(MessageText);
    }

    /// <summary>Compatibilidade técnica com os overlays atuais sem alterar SpecialScreenMessage.</summary>
    public SpecialScreenMessage ToLegacyScreenMessage()
    {
        var text = Normalize(MessageText);
        // This record's own Validate is not called here; a null Presentation gives "Fade" for both
        // animations.
        var legacy = new SpecialScreenMessage(Id, "", "", "", SpecialMessageType.Custom, "Mensagem livre", text, Style, Position,
            DurationSeconds, Presentation?.EntranceAnimation ?? "Fade", Presentation?.ExitAnimation ?? "Fade", "", false, null, 1, 0,
            SpecialMessageStatus.Pending, CreatedAtUtc, PhotoPath: PhotoPath, PhotoPositionMode: PhotoPosition ?? "Centro da tela",
            PhotoSizePercent: PhotoSizePercent, MessageSizePercent: MessageSizePercent, Presentation: Presentation);
        return legacy.Validate();
    }

    /// <summary>
    /// An empty separator array splits on any whitespace and dropping empty entries collapses runs,
    /// so "  Oi\n  mundo " becomes "Oi mundo" and null becomes "".
    /// </summary>
    private static string Normalize(string? value) => string.Join(' ', (value ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
}
