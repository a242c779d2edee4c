using System;

namespace Vallalin.Common.Exceptions;

public class VallalinCancelledException : VallalinException
{
    /// <summary>
    /// Reason and optional cause go straight to VallalinException.
    /// </summary>
    public VallalinCancelledException(string reason, Exception innerException = null)
        : base(reason, innerException)
    {
    }
}
