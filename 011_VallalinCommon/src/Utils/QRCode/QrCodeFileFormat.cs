namespace Vallalin.Common.Utils.QRCode;

public enum QrCodeFileFormat
{
    Png,
    Pdf
}
