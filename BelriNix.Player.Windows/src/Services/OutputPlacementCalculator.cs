namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Turns a named placement of an output region inside its monitor into pixel offsets, and finds
/// the name back from offsets. "Personalizado" stands for offsets typed by hand.
/// </summary>
public static class OutputPlacementCalculator
{
    public const string Custom = "Personalizado";

    public static IReadOnlyList<string> Options { get; } =
    [
        "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito",
        "Centro superior", "Centro inferior", "Centro da tela", Custom
    ];

    /// <summary>
    /// Offsets never go below 0, so an output larger than its monitor is placed at its top-left
    /// edge on that axis.
    /// </summary>
    public static (int X, int Y) Calculate(string placement, int monitorWidth, int monitorHeight, int outputWidth, int outputHeight)
    {
        var right = Math.Max(0, monitorWidth - outputWidth);
        var bottom = Math.Max(0, monitorHeight - outputHeight);
        return placement switch
        {
            "Superior esquerdo" => (0, 0),
            "Superior direito" => (right, 0),
            "Inferior esquerdo" => (0, bottom),
            "Inferior direito" => (right, bottom),
            "Centro superior" => (right / 2, 0),
            "Centro inferior" => (right / 2, bottom),
            "Centro da tela" => (right / 2, bottom / 2),
            _ => throw new ArgumentException("Posição de saída desconhecida: " + placement, nameof(placement))
        };
    }

    /// <summary>
    /// The first named placement, in list order, whose offsets match wins; an output as large as
    /// its monitor therefore reads as "Superior esquerdo".
    /// </summary>
    public static string Identify(int monitorWidth, int monitorHeight, int outputWidth, int outputHeight, int offsetX, int offsetY)
        => Options.FirstOrDefault(name => name != Custom
            && Calculate(name, monitorWidth, monitorHeight, outputWidth, outputHeight) == (offsetX, offsetY)) ?? Custom;
}
