/*
 * Reads a QR code string into a serial number or MAC value. An absolute URI is read through its sn
 * query parameter. Any other text is checked for the SERIALNUM=, MAC= and MAC2= markers in that
 * order, and anything else is rejected with VallalinBadRequestException.
 */
using System.Web;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;

namespace Vallalin.Common.Utils.QRCode;

public static class QrCodeDataParser
{
    public static readonly string SerialNumKey = "SERIALNUM";
    public static readonly string MacKey = "MAC";
    public static readonly string Mac2Key = "MAC2";
    public static readonly string KeyValueSeparator = "=";

    public static QrCodeData Parse(string qrCode)
    {
        QrCodeData value;
        
        // A URI without a non-empty sn is rejected outright, and the key markers are not tried for
        // it.
        if (Uri.TryCreate(qrCode, UriKind.Absolute, out var uri))
        {
            var sn = HttpUtility.ParseQueryString(uri.Query).Get("sn");
            if (!string.IsNullOrEmpty(sn))
            {
                value = new QrCodeData(sn, QrCodeKind.SerialNum);
            }
            else
            {
                throw new VallalinBadRequestException("Invalid QR code");
            }
        }
        else if (qrCode.Split($"{SerialNumKey}{KeyValueSeparator}").Length == 2)
        {
            // Getting exactly two parts means the marker occurs once. The value is everything
            // after it and any prefix is dropped, so "SERIALNUM=ABC123" gives "ABC123". If a
            // marker occurs twice, the text falls through to the next check.
            value = new QrCodeData(qrCode.Split($"{SerialNumKey}{KeyValueSeparator}")[1], QrCodeKind.SerialNum);
        }
        else if (qrCode.Split($"{MacKey}{KeyValueSeparator}").Length == 2)
        {
            value = new QrCodeData(qrCode.Split($"{MacKey}{KeyValueSeparator}")[1], QrCodeKind.Mac);
        }
        else if (qrCode.Split($"{Mac2Key}{KeyValueSeparator}").Length == 2)
        {
            value = new QrCodeData(qrCode.Split($"{Mac2Key}{KeyValueSeparator}")[1], QrCodeKind.Mac2);
        }
        else
        {
            throw new VallalinBadRequestException("Invalid QR code");
        }

        return value;
    }
}
