/*
 * Turns a special message type and a person's name into a fixed Portuguese sentence.
 */
namespace BelriNix.Application.Models;

public static class SpecialMessageComposer
{
    /// <summary>
    /// Only the fallback arm uses the salutation, placing it before the name; that arm is taken by
    /// any other type.
    /// </summary>
    public static string Compose(SpecialMessageType type, string name, string salutation) => type switch
    {
        SpecialMessageType.Welcome => $"Seja bem-vindo ao ANDM PLAYER, {name}!",
        SpecialMessageType.Birthday => $"O ANDM PLAYER deseja um feliz aniversário a {name}!",
        SpecialMessageType.Congratulations => $"Parabéns, {name}! O ANDM PLAYER comemora com você.",
        _ => $"O ANDM PLAYER agradece a ilustre presença do(a) {salutation} {name}."
    };
}
