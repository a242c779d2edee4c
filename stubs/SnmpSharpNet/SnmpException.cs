// Replacement for SnmpSharpNet.SnmpException (the SnmpSharpNet package is not served here).
namespace SnmpSharpNet;

public class SnmpException : Exception
{
    public SnmpException(string message) : base(message) { }

    public SnmpException(string message, Exception inner) : base(message, inner) { }
}
