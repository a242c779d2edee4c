using System;

namespace Selrelio.OBAC.Core
{
    /// <summary>
    /// Thrown for configuration conflicts, e.g. when EnsureSimpleObjectType meets another
    /// description and force is off.
    /// </summary>
    public class ObacException : Exception
    {
        public ObacException(string message) : base(message)
        {
        }
    }
}
