/*
 * Message-only exception derived directly from System.Exception, not from VallalinException.
 */
using System;

namespace Vallalin.Common.Exceptions
{
    public class InvalidJsonResultException : Exception
    {
        public InvalidJsonResultException(string message) : base(message)
        {

        }
    }
}
