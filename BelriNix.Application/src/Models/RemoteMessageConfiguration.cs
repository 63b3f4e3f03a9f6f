/*
 * Converts between the remote form of the message presentation fields and
 * MessagePresentationSettings. ApplyTo lays the remote values over an existing settings object and
 * validates the merged result. FromModel copies the same fields back out.
 */
namespace BelriNix.Application.Models;

public sealed record RemoteMessageConfiguration(
    string PositionMode,
    double PositionX,
    double PositionY,
    double WidthPercent,
    int DurationSeconds,
    string Style,
    string EntranceAnimation,
    string ExitAnimation,
    string BackgroundColor,
    string TextColor,
    string AccentColor,
    int BackgroundOpacityPercent,
    int CornerRadius,
    int Padding)
{
    /// <summary>
    /// The with-expression keeps any fields of current that this record does not carry. The merged
    /// copy goes through Validate before it is returned, and current itself is left unchanged.
    /// </summary>
    public MessagePresentationSettings ApplyTo(MessagePresentationSettings current)
        => (current with
        {
            PositionMode = PositionMode,
            PositionX = PositionX,
            PositionY = PositionY,
            WidthPercent = WidthPercent,
            DurationSeconds = DurationSeconds,
            Style = Style,
            EntranceAnimation = EntranceAnimation,
            ExitAnimation = ExitAnimation,
            BackgroundColor = BackgroundColor,
            TextColor = TextColor,
            AccentColor = AccentColor,
            BackgroundOpacityPercent = BackgroundOpacityPercent,
            CornerRadius = CornerRadius,
            Padding = Padding
        }).Validate();

    /// <summary>
    /// Copies only the fourteen fields this record holds, in constructor order; any other fields of
    /// value are dropped.
    /// </summary>
    public static RemoteMessageConfiguration FromModel(MessagePresentationSettings value)
        => new(value.PositionMode, value.PositionX, value.PositionY, value.WidthPercent, value.DurationSeconds, value.Style, value.EntranceAnimation, value.ExitAnimation, value.BackgroundColor, value.TextColor, value.AccentColor, value.BackgroundOpacityPercent, value.CornerRadius, value.Padding);
}
