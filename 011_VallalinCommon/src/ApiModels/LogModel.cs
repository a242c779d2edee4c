/*
 * Carries one log entry: a LogName, the acting user's name and id, and a message.
 */
using Vallalin.Common.Logging;

namespace Vallalin.Common.ApiModels
{
    public class LogModel
    {
        public string UserName { get; set; }
        public int UserId { get; set; }

        public LogName Name { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Leaves both strings null and UserId at 0.
        /// </summary>
        public LogModel()
        {
        }

        /// <summary>
        /// The parameter order (name, username, userId, message) differs from the order of the
        /// property declarations.
        /// </summary>
        public LogModel(LogName name, string username, int userId, string message)
        {
            Name = name;
            UserName = username;
            UserId = userId;
            Message = message;
        }
    }
}
