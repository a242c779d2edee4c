/*
 * Exception carrying a message and, optionally, the underlying exception that caused it.
 */
using System;

namespace NetworkFileSystem
{
    public class NfsException : Exception
    {
        /// <summary>
        /// Omitting innerException passes null to the base, meaning no wrapped cause.
        /// </summary>
        public NfsException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
