/*
 * Builds a read-only notification with a required type and an optional message.
 */
using System;

namespace Vallalin.Common.ApiModels
{
    public class UserNotification
    {
        public UserNotification(string type, string message = null)
        {
            // A null type throws ArgumentNullException. An empty string is accepted, and the
            // message may stay null.
            if (type is null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            Type = type;
            Message = message;
        }

        public string Type { get; }

        public string Message { get; }
    }
}
