/*
 * Exception that carries only a caller-supplied message and no other state.
 */
using System;

namespace Vallalin.Dal.Exceptions
{
    public class EntityIsBeingUsedException : Exception
    {
        public EntityIsBeingUsedException(string message) : base(message)
        {
        }
    }
}
