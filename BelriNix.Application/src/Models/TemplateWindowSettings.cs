/*
 * Describes a rectangle inside the output as fractions from 0 to 1 of its width and height.
 * Validate requires each axis to be at least 5% wide and to stay within the output.
 */
using System;

namespace BelriNix.Application.Models;

public sealed record TemplateWindowSettings(
    double ViewportX = 0,
    double ViewportY = 0,
    double ViewportWidth = 1,
    double ViewportHeight = 1)
{
    public const double MinimumSize = 0.05;
    public static TemplateWindowSettings Default { get; } = new(0, 0, 1, 1);

    public TemplateWindowSettings Validate()
    {
        // Also rejects NaN and infinity. For example, X 0.9 with Width 0.2 sums to 1.1 and throws,
        // as does a Width of 0.04.
        if (double.IsFinite(ViewportX) is false
            || double.IsFinite(ViewportY) is false
            || double.IsFinite(ViewportWidth) is false
            || double.IsFinite(ViewportHeight) is false
            || ViewportX is < 0 or > 1
            || ViewportY is < 0 or > 1
            || ViewportWidth is < MinimumSize or > 1
            || ViewportHeight is < MinimumSize or > 1
            || ViewportX + ViewportWidth > 1
            || ViewportY + ViewportHeight > 1)
        {
            // Whichever field fails, ViewportWidth is the reported parameter name.
            throw new ArgumentOutOfRangeException(nameof(ViewportWidth), "A janela global dos templates deve permanecer dentro da saída e ter pelo menos 5% por eixo.");
        }

        return this;
    }
}
