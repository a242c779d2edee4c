/*
 * Defines an exception carrying a message and an optional wrapped cause.
 */
using System;

namespace Vallalin.Radius.Exceptions
{
    public class RadiusException : Exception
    {
        /// <summary>
        /// Omitting innerException leaves InnerException null.
        /// </summary>
        public RadiusException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
