using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Draws the QR code of a URL with QRCoder. Each URL and size is drawn once and kept frozen, since
/// previews and overlays ask for the same code on every refresh.
/// </summary>
public static class QrCodeImageFactory
{
    private static readonly ConcurrentDictionary<(string Url, int Size), ImageSource> Images = new();

    /// <summary>
    /// The PNG gets a whole number of pixels per module (quiet zone included), enough to reach
    /// sizePixels; the Image showing it scales it to the exact size.
    /// </summary>
    public static ImageSource GetOrCreate(string url, int sizePixels) => Images.GetOrAdd((url, sizePixels), key =>
    {
        using var data = QRCodeGenerator.GenerateQrCode(key.Url, QRCodeGenerator.ECCLevel.M);
        var pixelsPerModule = Math.Max(1, (int)Math.Ceiling((double)key.Size / data.ModuleMatrix.Count));
        using var png = new PngByteQRCode(data);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png.GetGraphic(pixelsPerModule));
        image.EndInit();
        image.Freeze();
        return image;
    });
}
