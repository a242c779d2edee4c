/*
 * Exception that carries only a message and adds no members of its own.
 */
using System;

namespace Vallalin.Common.Snmp;

public class SnmpException : Exception
{
    public SnmpException(string message)
        : base(message)
    {
    }
}
