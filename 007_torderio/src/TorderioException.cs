/*
 * Exception type that carries only a reason message, which it hands to the base Exception.
 */
using System;

namespace torderio
{
    public class TorderioException : Exception
    {
        public TorderioException(string reason) : base(reason) { }
    }
}
