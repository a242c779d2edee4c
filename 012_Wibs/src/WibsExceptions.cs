/*
 * Exception types for warranty lookups. Both subclasses derive from WibsException, so catching it
 * covers every client failure, while the subtypes mark socket errors and unreadable 200 replies.
 */
using System;

namespace Wibs
{
    public class WibsException : Exception
    {
        public WibsException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class WibsIoException : WibsException
    {
        public WibsIoException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
    
    public class WibsTokenException : WibsException
    {
        public WibsTokenException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
