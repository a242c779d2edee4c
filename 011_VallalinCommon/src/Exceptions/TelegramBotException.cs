/*
 * Message-only exception derived directly from System.Exception, outside the VallalinException
 * family.
 */
using System;

namespace Vallalin.Common.Exceptions
{
    public class TelegramBotException : Exception
    {
        public TelegramBotException(string message) : base(message)
        {

        }
    }
}
