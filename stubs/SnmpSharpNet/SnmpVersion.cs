// Replacement for SnmpSharpNet.SnmpVersion (the SnmpSharpNet package is not served here).
// Values are the version numbers sent on the wire.
namespace SnmpSharpNet;

public enum SnmpVersion
{
    Ver1 = 0,
    Ver2 = 1,
    Ver3 = 3
}
