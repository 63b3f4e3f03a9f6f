namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Builds the resolutions offered for an output: the size detected on the monitor first, then the
/// common sizes it does not repeat, then the custom entry.
/// </summary>
public static class DisplayResolutionCatalog
{
    private static readonly (int Width, int Height)[] Common =
    [
        (3840, 2160), (2560, 1440), (1920, 1080), (1600, 900), (1366, 768), (1280, 720),
        (1280, 1024), (1024, 768), (1080, 1920), (768, 1024)
    ];

    /// <summary>
    /// A null device name means no monitor was found, so the detected size is the current one.
    /// </summary>
    public static IReadOnlyList<DisplayResolutionOption> GetOptions(string? deviceName, int detectedWidth, int detectedHeight)
    {
        var detectedLabel = deviceName is null ? "atual" : "detectada em " + deviceName;
        return
        [
            new(detectedWidth, detectedHeight, false, $"{detectedWidth} × {detectedHeight} px ({detectedLabel})"),
            .. Common.Where(size => size != (detectedWidth, detectedHeight))
                .Select(size => new DisplayResolutionOption(size.Width, size.Height, false, $"{size.Width} × {size.Height} px")),
            new(0, 0, true, "Personalizado")
        ];
    }
}
