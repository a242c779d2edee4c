/*
 * Pairs a value read from a QR code with the kind of value it is.
 */
using Vallalin.Common.Enums;

namespace Vallalin.Common.Utils.QRCode;

public class QrCodeData
{
    public string Value;
    public QrCodeKind Kind;

    public QrCodeData(string value, QrCodeKind kind)
    {
        Value = value;
        Kind = kind;
    }
}
