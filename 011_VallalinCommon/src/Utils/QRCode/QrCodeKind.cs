namespace Vallalin.Common.Utils.QRCode;

public enum QrCodeKind
{
    SerialNum,
    /// <summary>
    /// SerialNumber is a second name for SerialNum (both 0), so ToString may give either name; Mac
    /// is 1, Mac2 is 2.
    /// </summary>
    SerialNumber = SerialNum,
    Mac,
    Mac2
}
