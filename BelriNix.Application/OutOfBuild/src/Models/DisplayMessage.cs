/*
 * Holds a free-text screen message with an optional photo, checks its fields, and turns it into
 * whitespace-normalized text or a custom SpecialScreenMessage. ComposePlainText validates before
 * it normalizes. ToLegacyScreenMessage skips this record's own Validate and runs the Validate of
 * the SpecialScreenMessage it builds.
 */
namespace BelriNix.Application.Models;

public sealed record DisplayMessage(Guid Id, string MessageText, string Style, string Position, int DurationSeconds, DisplayMessageStatus Status, DisplayMessageSource Source, DateTimeOffset CreatedAtUtc, DateTimeOffset? DisplayedAtUtc = null, string? PhotoPath = null, string PhotoPosition = "Centro da tela", int PhotoSizePercent = 40, int MessageSizePercent = 100)
{
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoPath);

    public DisplayMessage Validate()
    {
        // Text and photo are each optional on their own, but at least one must be present.
        if (string.IsNullOrWhiteSpace(MessageText) && !HasPhoto)
            throw new ArgumentException("Informe a mensagem ou selecione uma foto.", nameof(MessageText));
        // The limit applies to the trimmed text, so runs of whitespace inside the text still count
        // toward 300.
        if (!string.IsNullOrWhiteSpace(MessageText) && MessageText.Trim().Length > 300)
            throw new ArgumentException("Mensagem permite no máximo 300 caracteres.", nameof(MessageText));
        if (DurationSeconds is < 5 or > 60)
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds));
        // Whether the photo file exists is checked against the file system at the moment Validate
        // runs.
        if (HasPhoto && !File.Exists(PhotoPath))
            throw new ArgumentException("A foto selecionada não foi encontrada.", nameof(PhotoPath));
        if (PhotoSizePercent is < 15 or > 70) throw new ArgumentOutOfRangeException(nameof(PhotoSizePercent));
        if (MessageSizePercent is < 50 or > 200) throw new ArgumentOutOfRangeException(nameof(MessageSizePercent));
        return this;
    }

    public string ComposePlainText()
    {
        Validate();
        return Normalize(MessageText);
    }

    /// <summary>
    /// Empty strings, Fade in and out, Custom type and Pending status are fixed here.
    /// </summary>
    public SpecialScreenMessage ToLegacyScreenMessage()
        => new(Id, "", "", null, SpecialMessageType.Custom, "Mensagem livre", Normalize(MessageText), Style, Position, DurationSeconds, "Fade", "Fade", null, default, null, 1, 0, SpecialMessageStatus.Pending, CreatedAtUtc, null, null, null, PhotoPath, PhotoPosition, PhotoSizePercent, MessageSizePercent).Validate();

    /// <summary>
    /// Passing a null separator splits on any whitespace, so "  Olá\n  mundo " becomes "Olá mundo",
    /// and null becomes an empty string.
    /// </summary>
    private static string Normalize(string? value) => string.Join(' ', (value ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
