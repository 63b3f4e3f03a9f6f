namespace BelriNix.Domain;

/// <summary>The preset positions of an overlay (logo, QR code, message) on the screen, by their Portuguese labels.</summary>
public static class PreviewPosition
{
    public static IReadOnlyList<string> Names { get; } =
    [
        "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito",
        "Centro superior", "Centro inferior", "Centro da tela", "Posição personalizada",
    ];
}
