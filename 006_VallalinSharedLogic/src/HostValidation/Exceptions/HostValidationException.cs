/*
 * Common base for the host validation step exceptions, built with or without a message.
 */
using System;

namespace Vallalin.SharedLogic.HostValidation.Exceptions;

internal class HostValidationException : Exception
{
    public HostValidationException()
    {
    }

    public HostValidationException(string message) : base(message)
    {
    }
}
