/*
 * WPF value converters for display only. One turns a screen-position label into either a
 * horizontal or a vertical alignment. The other turns fill-mode and crop-focus enum values into
 * Portuguese labels. Neither converts back: both throw NotSupportedException from ConvertBack, so
 * they suit one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using BelriNix.Application.Models;

namespace BelriNix.Player.Windows.Converters;

/// <summary>Converte a seleção visual do player mini/overlay em alinhamentos de layout.</summary>
public sealed class ScreenPositionToAlignmentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var position = value as string ?? "";
        // The converter parameter picks the axis. "H" in any letter case gives a
        // HorizontalAlignment, and any other or missing parameter gives a VerticalAlignment, so
        // one converter can serve both alignment properties.
        var horizontal = "H".Equals(parameter as string, StringComparison.OrdinalIgnoreCase);
        // Example: "Centro inferior" gives Center with "H" and Bottom otherwise. An unknown, empty
        // or non-string value falls to Center on both axes.
        return position switch
        {
            "Superior esquerdo" => horizontal ? HorizontalAlignment.Left : VerticalAlignment.Top,
            "Superior direito" => horizontal ? HorizontalAlignment.Right : VerticalAlignment.Top,
            "Inferior esquerdo" => horizontal ? HorizontalAlignment.Left : VerticalAlignment.Bottom,
            "Inferior direito" => horizontal ? HorizontalAlignment.Right : VerticalAlignment.Bottom,
            "Centro superior" => horizontal ? HorizontalAlignment.Center : VerticalAlignment.Top,
            "Centro inferior" => horizontal ? HorizontalAlignment.Center : VerticalAlignment.Bottom,
            _ => horizontal ? HorizontalAlignment.Center : VerticalAlignment.Center,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Texto do combo de modo de exibição e de foco de corte.</summary>
public sealed class DisplayOptionLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Fill modes are checked first, then crop focus. An enum value with no label here falls
        // back to its ToString name.
        if (value is ScreenFillMode fill)
        {
            return fill switch
            {
                ScreenFillMode.FitWithoutCropping => "Ajustar sem cortar",
                ScreenFillMode.FillScreen => "Preencher a tela",
                ScreenFillMode.Stretch => "Esticar para preencher",
                ScreenFillMode.OriginalSize => "Tamanho original",
                ScreenFillMode.Custom => "Personalizado",
                _ => value.ToString() ?? "",
            };
        }

        if (value is CropFocus crop)
        {
            return crop switch
            {
                CropFocus.Center => "Centro",
                CropFocus.Top => "Superior",
                CropFocus.Bottom => "Inferior",
                CropFocus.Left => "Esquerda",
                CropFocus.Right => "Direita",
                CropFocus.Custom => "Personalizado",
                _ => value.ToString() ?? "",
            };
        }

        // Any other type is shown through ToString, and null becomes an empty string.
        return value?.ToString() ?? "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
