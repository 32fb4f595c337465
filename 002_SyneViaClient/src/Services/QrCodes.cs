/*
 * Draws a QR code as a frozen black-on-white bitmap, with ZXing doing the encoding.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.QrCode;

namespace SyneVia.Client.Services;

public static class QrCodes
{
    public static ImageSource Create(string text, int pixelsPerModule = 8)
    {
        // Size 0 asks for the smallest matrix, one pixel per module, with ZXing's quiet zone.
        var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0);
        var size = matrix.Width * pixelsPerModule;
        var pixels = new byte[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[y * size + x] = matrix[x / pixelsPerModule, y / pixelsPerModule] ? (byte)0 : (byte)255;
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }
}
