/*
 * Base of the Vallalin exceptions, taking a reason and an optional inner exception that defaults
 * to null.
 */
using System;

namespace Vallalin.Common.Exceptions
{
    public class VallalinException: Exception
    {
        public VallalinException(string reason, Exception innerException = null) : base(reason, innerException)
        {

        }
    }
}
