namespace BelriNix.Application.Models;

/// <summary>Retângulo em coordenadas do monitor ou do viewport.</summary>
public readonly record struct LayoutRect(double X, double Y, double Width, double Height);

/// <summary>Calculadora pura para preservação de aspectos e foco.</summary>
public static class DisplayLayoutCalculator
{
    /// <summary>Calcula retângulo útil a partir de percentual horizontal e vertical equivalente.</summary>
    /// <param name="width">Largura do monitor.</param>
    /// <param name="height">Altura do monitor.</param>
    /// <param name="percent">Percentual de margem de 0 a 20.</param>
    /// <returns>Retângulo seguro.</returns>
    public static LayoutRect SafeArea(int width, int height, double percent)
    {
        // The percent applies to each side. For 1920x1080 at 5%, x=96 and y=54, leaving 1728x972.
        // Capping it at 20 keeps at least 60% of each dimension.
        if (width <= 0 || height <= 0 || percent is < 0 or > 20) throw new ArgumentOutOfRangeException(nameof(width));
        var x = width * percent / 100.0;
        var y = height * percent / 100.0;
        return new(x, y, width - 2 * x, height - 2 * y);
    }

    /// <summary>Coloca conteúdo no viewport usando uniform ou preenchimento com foco.</summary>
    /// <param name="viewportWidth">Largura útil.</param>
    /// <param name="viewportHeight">Altura útil.</param>
    /// <param name="contentWidth">Largura do conteúdo.</param>
    /// <param name="contentHeight">Altura do conteúdo.</param>
    /// <param name="layout">Regra visual.</param>
    /// <returns>Retângulo final em coordenadas do viewport.</returns>
    public static LayoutRect Place(int viewportWidth, int viewportHeight, int contentWidth, int contentHeight, ContentLayout layout)
    {
        if (viewportWidth <= 0 || viewportHeight <= 0 || contentWidth <= 0 || contentHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewportWidth));
        layout.Validate();

        // Stretch ignores the content aspect ratio and fills the whole viewport, so focus is
        // irrelevant.
        if (layout.FillMode == ScreenFillMode.Stretch) return new(0, 0, viewportWidth, viewportHeight);
        // Original and Custom keep the content at its native pixel size, positioned only by focus.
        if (layout.FillMode is ScreenFillMode.Original or ScreenFillMode.Custom)
            return Focus(viewportWidth, viewportHeight, contentWidth, contentHeight, layout);

        var scaleX = (double)viewportWidth / contentWidth;
        var scaleY = (double)viewportHeight / contentHeight;
        // Take 1080x1080 content in 1920x1080. UniformToFill uses the larger scale (1.78), giving
        // 1920x1920 and cropping vertically. Uniform uses the smaller scale (1), giving 1080x1080
        // with side bars.
        var scale = layout.FillMode == ScreenFillMode.UniformToFill ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
        return Focus(viewportWidth, viewportHeight, contentWidth * scale, contentHeight * scale, layout);
    }

    private static LayoutRect Focus(double vw, double vh, double width, double height, ContentLayout layout)
    {
        var fx = layout.Focus switch { CropFocus.Left => 0, CropFocus.Right => 1, CropFocus.Custom => layout.CustomFocusX, _ => .5 };
        var fy = layout.Focus switch { CropFocus.Top => 0, CropFocus.Bottom => 1, CropFocus.Custom => layout.CustomFocusY, _ => .5 };
        // When the content is larger than the viewport, the offset is negative and the overflow is
        // cropped. Focus 0 pins the left or top edge, 1 pins the right or bottom edge, and 0.5
        // centers. In the 1920x1920 case, y=(1080-1920)*0.5=-420.
        return new((vw - width) * fx, (vh - height) * fy, width, height);
    }
}
