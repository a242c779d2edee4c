/*
 * Encodes a string as a QR code at the lowest error-correction level (L) and renders it as PNG
 * bytes at pixelsPerModule pixels per module. Those bytes are then decoded into an SKBitmap, which
 * the caller must dispose.
 */
using QRCoder;
using SkiaSharp;

namespace Vallalin.Common.Utils.QRCode;

public static class QrCodeGenerator
{
    public static SKBitmap PngFromStringData(string stringData, int pixelsPerModule = 8)
    {
        using var qrGenerator = new QRCodeGenerator();
        var qrCodeData = qrGenerator.CreateQrCode(stringData, QRCodeGenerator.ECCLevel.L);

        using var qrCode = new PngByteQRCode(qrCodeData);
        var qrCodeImage = qrCode.GetGraphic(pixelsPerModule);

        return SkiaImageUtils.ToPngImage(qrCodeImage);
    }
}
